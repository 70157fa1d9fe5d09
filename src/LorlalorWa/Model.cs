using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal partial class Module1
{
    // Model: +0 Syntax*, +4 GeneratorType, +8 String* output path, +12 String* image path,
    // +16 JsonDict* metadata, +20 InnerLinkList of SrcText*. Syntax: +0 SyntaxType, +4 Lexer*.
    // Lexer: +0 the heading levels it knows, +4/+5/+6 span flags ten, period, comma. SrcText:
    // +0 String* name, +4 String* text.
    internal static unsafe partial LorlalorWa.Model* ModelInit(LorlalorWa.Model* model)
    {
        sbyte empty = 0;
        *(LorlalorWa.Syntax**)model = null;
        *(LorlalorWa.GeneratorType*)((nint)model + 4) = LorlalorWa.GeneratorType.Daisy3;
        *(CCC.String**)((nint)model + 8) = StringInit((CCC.String*)@new(8u), &empty);
        *(CCC.String**)((nint)model + 12) = StringInit((CCC.String*)@new(8u), &empty);
        *(CCC.JsonDict**)((nint)model + 16) = JsonDictInit((CCC.JsonDict*)@new(20u));
        ListInit((CCC.InnerLinkList*)((nint)model + 20));
        ModelSetSyntax(model, LorlalorWa.SyntaxType.S2);
        return model;
    }

    // Drops the loaded texts and the metadata.
    internal static unsafe partial void ModelReset(LorlalorWa.Model* model)
    {
        CCC.InnerLinkList* texts = (CCC.InnerLinkList*)((nint)model + 20);
        for (uint index = 0u; index < ListCount(texts); index++)
        {
            void* source = ListAt(texts, index);
            for (int offset = 0; offset <= 4; offset += 4)
            {
                StringFree(*(CCC.String**)((nint)source + offset));
                delete(*(void**)((nint)source + offset));
            }
            delete(source);
        }
        ListClear(texts);
        DeleteJsonValue(*(CCC.JsonValue**)((nint)model + 16));
        *(CCC.JsonDict**)((nint)model + 16) = JsonDictInit((CCC.JsonDict*)@new(20u));
    }

    internal static unsafe partial void ModelFree(LorlalorWa.Model* model)
    {
        ModelReset(model);
        DeleteJsonValue(*(CCC.JsonValue**)((nint)model + 16));
        for (int offset = 8; offset <= 12; offset += 4)
        {
            StringFree(*(CCC.String**)((nint)model + offset));
            delete(*(void**)((nint)model + offset));
        }
        delete(SyntaxLexer(ModelSyntax(model)));
        delete(ModelSyntax(model));
    }

    // The syntax holds the lexer of its type: Sn knows heading levels 1..n.
    internal static unsafe partial void ModelSetSyntax(LorlalorWa.Model* model, LorlalorWa.SyntaxType syntax)
    {
        if (ModelSyntax(model) != null)
        {
            delete(SyntaxLexer(ModelSyntax(model)));
            delete(ModelSyntax(model));
        }
        LorlalorWa.Syntax* created = (LorlalorWa.Syntax*)@new(8u);
        LorlalorWa.Lexer* lexer = (LorlalorWa.Lexer*)@new(8u);
        *(int*)lexer = (int)syntax + 2;
        *(int*)((nint)lexer + 4) = 0;
        *(LorlalorWa.SyntaxType*)created = syntax;
        *(LorlalorWa.Lexer**)((nint)created + 4) = lexer;
        *(LorlalorWa.Syntax**)model = created;
    }

    internal static unsafe void LexerSetOptions(LorlalorWa.Lexer* lexer, bool ten, bool period, bool comma)
    {
        *(bool*)((nint)lexer + 4) = ten;
        *(bool*)((nint)lexer + 5) = period;
        *(bool*)((nint)lexer + 6) = comma;
    }

    internal static unsafe partial void S2LexerSetOptions(LorlalorWa.S2Lexer* lexer, bool option1, bool option2, bool option3)
    {
        LexerSetOptions((LorlalorWa.Lexer*)lexer, option1, option2, option3);
    }

    internal static unsafe partial void S3LexerSetOptions(LorlalorWa.S3Lexer* lexer, bool option1, bool option2, bool option3)
    {
        LexerSetOptions((LorlalorWa.Lexer*)lexer, option1, option2, option3);
    }

    internal static unsafe partial void S4LexerSetOptions(LorlalorWa.S4Lexer* lexer, bool option1, bool option2, bool option3)
    {
        LexerSetOptions((LorlalorWa.Lexer*)lexer, option1, option2, option3);
    }

    internal static unsafe partial void ModelSetGenerator(LorlalorWa.Model* model, LorlalorWa.GeneratorType generator)
    {
        *(LorlalorWa.GeneratorType*)((nint)model + 4) = generator;
    }

    internal static unsafe partial void ModelSetOutputPath(LorlalorWa.Model* model, sbyte* path)
    {
        StringAssign(*(CCC.String**)((nint)model + 8), path);
    }

    internal static unsafe partial void ModelSetImagePath(LorlalorWa.Model* model, sbyte* path)
    {
        StringAssign(*(CCC.String**)((nint)model + 12), path);
    }

    /// <summary>
    /// Copies the valid items of the dict; an empty value counts as not given. False when a name
    /// is unknown or a value invalid.
    /// </summary>
    internal static unsafe partial bool ModelSetMetadata(LorlalorWa.Model* model, CCC.JsonValue* metadata)
    {
        bool valid = true;
        CCC.JsonDict* target = *(CCC.JsonDict**)((nint)model + 16);
        for (uint index = 0u; index < JsonValueCount(metadata); index++)
        {
            sbyte* name = JsonDictKeyAt((CCC.JsonDict*)metadata, index);
            sbyte* value = JsonValueGetChars(JsonValueAt(metadata, index));
            if (value == null || *value == 0)
            {
                continue;
            }
            if (MetaTypeValidate(MetaTypeFromName(name), value))
            {
                JsonDictSet(target, name, JsonValueCopy(JsonValueAt(metadata, index)));
            }
            else
            {
                valid = false;
            }
        }
        return valid;
    }

    /// <summary>
    /// Reads a text file, converts it into the target encoding with LF newlines and keeps it for
    /// the generator; null when the file cannot be read or is not of its encoding.
    /// </summary>
    internal static unsafe partial LorlalorWa.SrcText* ModelLoadSource(LorlalorWa.Model* model, sbyte* path, CCC.CeId sourceEncoding, sbyte* name, CCC.CeId targetEncoding, CCC.NLConv newLine)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(FromNativeUtf8(path));
        }
        catch (System.Exception)
        {
            return null;
        }
        CCC.String source, target;
        sbyte empty = 0;
        fixed (byte* chars = bytes)
        {
            StringInit(&source, bytes.Length == 0 ? &empty : (sbyte*)chars, (uint)bytes.Length);
        }
        bool converted = ConvertEncoding(sourceEncoding, targetEncoding, &source, &target);
        StringFree(&source);
        if (!converted)
        {
            return null;
        }
        LorlalorWa.SrcText* text = (LorlalorWa.SrcText*)@new(8u);
        *(CCC.String**)text = StringInit((CCC.String*)@new(8u), name);
        *(CCC.String**)((nint)text + 4) = (CCC.String*)@new(8u);
        if (newLine == CCC.NLConv.LF)
        {
            sbyte* lines = ToNativeUtf8(FromNativeUtf8(StringChars(&target)).Replace("\r\n", "\n").Replace('\r', '\n'));
            StringInit(*(CCC.String**)((nint)text + 4), lines);
            delete(lines);
            StringFree(&target);
        }
        else
        {
            **(CCC.String**)((nint)text + 4) = target;
        }
        ListAppend((CCC.InnerLinkList*)((nint)model + 20), text);
        return text;
    }

    /// <summary>
    /// One line of text as the lexer reads it: a heading (its level), a paragraph (0) or an image
    /// (-1, its name as the only span); null for a blank line.
    /// </summary>
    internal static unsafe LorlalorWa.TextBlock LexerReadLine(LorlalorWa.Lexer* lexer, string line)
    {
        if (line.Trim().Length == 0)
        {
            return null;
        }
        Match image = Regex.Match(line.Trim(), "^\\[([^\\[\\]]+\\.(jpe?g|gif))\\]$", RegexOptions.IgnoreCase);
        if (image.Success)
        {
            return new LorlalorWa.TextBlock(-1, new List<string> { image.Groups[1].Value });
        }
        int level = 0;
        while (level < line.Length && line[level] == '#') level++;
        if (level > *(int*)lexer)
        {
            level = 0;
        }
        string text = line.Substring(level).Trim();
        // Spans end after each mark whose flag is on; the rest of the line is the last span.
        List<string> spans = new List<string>();
        int start = 0;
        for (int at = 0; at < text.Length; at++)
        {
            char ch = text[at];
            if ((ch == '、' && *(bool*)((nint)lexer + 4)) || (ch == '。' && *(bool*)((nint)lexer + 5)) || (ch == '，' && *(bool*)((nint)lexer + 6)))
            {
                spans.Add(text.Substring(start, at + 1 - start));
                start = at + 1;
            }
        }
        if (start < text.Length)
        {
            spans.Add(text.Substring(start));
        }
        return new LorlalorWa.TextBlock(level, spans);
    }
}

namespace LorlalorWa
{
    // A heading (its level), a paragraph (0) or an image (-1) and its spans.
    internal class TextBlock
    {
        internal readonly int Level;
        internal readonly System.Collections.Generic.List<string> Spans;

        internal TextBlock(int level, System.Collections.Generic.List<string> spans)
        {
            Level = level;
            Spans = spans;
        }
    }
}
