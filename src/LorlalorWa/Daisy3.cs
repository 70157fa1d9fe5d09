/*
 * Turns the model's loaded texts and metadata into a DAISY 3 book that has text but no audio.
 * ModelGenerate first runs every check (texts present, required items given, images found) and
 * logs each problem before giving up; it then lexes each line into a TextBlock, copies the images
 * and hands the blocks to Daisy3Write. Daisy3Write writes book.xml and numbers every sentence and
 * image in one shared pars list, so the id tN in book.xml and the par sN in book.smil come from
 * the same counter. It also gathers the headings for Daisy3WriteNcx, and Daisy3WriteOpf then lists
 * the files in the package. Each XML writer comes from Daisy3Writer and is closed by its using
 * block.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

internal partial class Module1
{
    // The items that the generator writes itself; the user gives the others.
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool MetaTypeIsGenerated(LorlalorWa.Daisy3MetaType type)
    {
        // Daisy3WriteOpf writes these four with fixed values, so ModelGenerate does not ask the
        // user for them even when they are marked required.
        return type == LorlalorWa.Daisy3MetaType.DcFormat || type == LorlalorWa.Daisy3MetaType.DtbMultimediaType
            || type == LorlalorWa.Daisy3MetaType.DtbMultimediaContent || type == LorlalorWa.Daisy3MetaType.DtbTotalTime;
    }

    internal static unsafe string ModelMetadata(LorlalorWa.Model* model, LorlalorWa.Daisy3MetaType type)
    {
        // The metadata dict at +16 is keyed by the item's name, such as "dc:Title"; when no
        // characters come back, the result is "", and callers treat that as not given.
        sbyte* value = JsonValueGetChars(JsonDictGet(*(CCC.JsonDict**)((nint)model + 16), MetaTypeToName(type)));
        return value == null ? "" : FromNativeUtf8(value);
    }

    /// <summary>
    /// Writes the DAISY 3 text book of the loaded texts into the output path: book.xml, book.smil,
    /// book.ncx, book.opf and the images used. Fails, writing nothing and saying why in the log,
    /// when there is no text, a required item is not given or an image is missing.
    /// </summary>
    internal static unsafe partial bool ModelGenerate(LorlalorWa.Model* model, LorlalorWa.Log* log)
    {
        // ok gathers the failures instead of returning at the first one, so the log lists every
        // missing text, item and image in one run.
        bool ok = true;
        CCC.InnerLinkList* texts = (CCC.InnerLinkList*)((nint)model + 20);
        if (ListCount(texts) == 0u)
        {
            LogWrite(log, "エラー: テキストファイルがありません。");
            ok = false;
        }
        // Only items that are both required and not generated are checked; optional items may stay
        // empty and are left out of the output.
        for (LorlalorWa.Daisy3MetaType type = 0; type < LorlalorWa.Daisy3MetaType.Count; type++)
        {
            if (MetaTypeIsRequired(type) && !MetaTypeIsGenerated(type) && ModelMetadata(model, type).Length == 0)
            {
                LogWrite(log, "エラー: 必須の書誌情報がありません: " + new string(MetaTypeToName(type)));
                ok = false;
            }
        }
        List<LorlalorWa.TextBlock> blocks = new List<LorlalorWa.TextBlock>();
        List<string> images = new List<string>();
        // Image names found in the texts are taken relative to this path.
        string imagePath = FromNativeUtf8(StringChars(*(CCC.String**)((nint)model + 12)));
        LorlalorWa.Lexer* lexer = SyntaxLexer(ModelSyntax(model));
        for (uint index = 0u; index < ListCount(texts); index++)
        {
            void* source = ListAt(texts, index);
            // The text at +4 of each source is split on '\n' only; a '\r' left at a line end is
            // dropped by the Trim calls in LexerReadLine.
            foreach (string line in FromNativeUtf8(StringChars(*(CCC.String**)((nint)source + 4))).Split('\n'))
            {
                LorlalorWa.TextBlock block = LexerReadLine(lexer, line);
                // Blank lines yield null and add no block.
                if (block == null)
                {
                    continue;
                }
                if (block.Level < 0)
                {
                    // For an image block the only span is the name from the [name.jpg] line.
                    string image = Path.Combine(imagePath, block.Spans[0]);
                    if (!File.Exists(image))
                    {
                        LogWrite(log, "エラー: 画像ファイルがありません: " + image + " (" + FromNativeUtf8(StringChars(*(CCC.String**)source)) + ")");
                        ok = false;
                    }
                    // The image is kept even when it is missing, but ok is then false and nothing
                    // is copied or written.
                    images.Add(image);
                }
                blocks.Add(block);
            }
        }
        // Reaching this point with ok true means all texts were lexed and all images exist, so
        // output starts only after every check has passed.
        if (!ok)
        {
            return false;
        }
        string output = FromNativeUtf8(StringChars(*(CCC.String**)((nint)model + 8)));
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(output);
        List<string> names = new List<string>();
        foreach (string image in images)
        {
            // Images are copied flat under their file name and overwrite any file of that name,
            // because book.xml refers to them by file name only.
            File.Copy(image, Path.Combine(output, Path.GetFileName(image)), true);
            // names drops repeats, so the manifest lists each file once even when the text shows
            // the same image twice.
            if (!names.Contains(Path.GetFileName(image)))
            {
                names.Add(Path.GetFileName(image));
            }
        }
        Daisy3Write(model, blocks, output, names);
        LogWrite(log, "出力: " + output);
        return true;
    }

    /// <summary>
    /// Creates a writer that indents and writes UTF-8 without a byte order mark, then writes the
    /// XML declaration and DOCTYPE; the caller writes the root element and must dispose the writer
    /// to flush the file.
    /// </summary>
    internal static XmlWriter Daisy3Writer(string path, string root, string publicId, string systemId)
    {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.Encoding = new UTF8Encoding(false);
        XmlWriter writer = XmlWriter.Create(path, settings);
        writer.WriteStartDocument();
        writer.WriteDocType(root, publicId, systemId, null);
        return writer;
    }

    /// <summary>
    /// Writes one empty meta element with the given name and content attributes, as used in the
    /// heads of book.xml, book.smil, book.ncx and the x-metadata of book.opf.
    /// </summary>
    internal static void Daisy3Meta(XmlWriter writer, string name, string content)
    {
        writer.WriteStartElement("meta");
        writer.WriteAttributeString("name", name);
        writer.WriteAttributeString("content", content);
        writer.WriteEndElement();
    }

    internal static unsafe void Daisy3Write(LorlalorWa.Model* model, List<LorlalorWa.TextBlock> blocks, string output, List<string> images)
    {
        const string dtbook = "http://www.daisy.org/z3986/2005/dtbook/";
        string title = ModelMetadata(model, LorlalorWa.Daisy3MetaType.DcTitle);
        string uid = ModelMetadata(model, LorlalorWa.Daisy3MetaType.DcIdentifier);
        string language = ModelMetadata(model, LorlalorWa.Daisy3MetaType.DcLanguage);
        // Each span and image is one par of the SMIL, pointing at its element in the book and
        // back: tN in book.xml, sN in book.smil.
        List<string> pars = new List<string>();
        List<(int level, string label, string src)> headings = new List<(int, string, string)>();
        // book.xml must be written before book.smil, because the SMIL writes one par for each
        // entry that pars holds once the book is finished.
        using (XmlWriter book = Daisy3Writer(Path.Combine(output, "book.xml"), "dtbook", "-//NISO//DTD dtbook 2005-3//EN", "http://www.daisy.org/z3986/2005/dtbook-2005-3.dtd"))
        {
            book.WriteStartElement("dtbook", dtbook);
            book.WriteAttributeString("version", "2005-3");
            // xml:lang comes from the dc:Language item, whose form MetaTypeValidate checks, for
            // example "ja" or "en-US".
            book.WriteAttributeString("xml", "lang", null, language);
            book.WriteStartElement("head");
            Daisy3Meta(book, "dtb:uid", uid);
            // Every Dublin Core item that has a value is also repeated as a meta in the book's
            // head.
            for (LorlalorWa.Daisy3MetaType type = 0; type <= LorlalorWa.Daisy3MetaType.DcRights; type++)
            {
                if (ModelMetadata(model, type).Length != 0)
                {
                    Daisy3Meta(book, new string(MetaTypeToName(type)), ModelMetadata(model, type));
                }
            }
            book.WriteEndElement();
            book.WriteStartElement("book");
            book.WriteStartElement("frontmatter");
            // The title goes through Daisy3Sent like any sentence, so it is always t1 and s1.
            Daisy3Sent(book, "doctitle", title, pars);
            book.WriteEndElement();
            book.WriteStartElement("bodymatter");
            // depth counts the levelN elements that are open now.
            int depth = 0;
            foreach (LorlalorWa.TextBlock block in blocks)
            {
                // A heading closes the levels at or below its own and opens the ones up to it;
                // text before any heading lies in a level1.
                while (block.Level > 0 && depth >= block.Level)
                {
                    book.WriteEndElement();
                    depth--;
                }
                // For example, with blocks paragraph, h1, h2, h1: the paragraph opens level1; the
                // first h1 closes it and opens a new level1; h2 opens level2 inside it; the second
                // h1 closes level2 and level1 and then opens level1 again. An image (level -1)
                // only opens level1 when none is open.
                while (depth < block.Level || depth == 0)
                {
                    book.WriteStartElement("level" + ++depth);
                }
                // An image takes one par number of its own, like a sentence, and is written in an
                // imggroup with no sentence.
                if (block.Level < 0)
                {
                    book.WriteStartElement("imggroup");
                    string name = Path.GetFileName(block.Spans[0]);
                    // The entry is added before the ids are written, so for the fifth entry the
                    // ids are t5 and s5.
                    pars.Add(name);
                    book.WriteStartElement("img");
                    book.WriteAttributeString("id", "t" + pars.Count);
                    book.WriteAttributeString("smilref", "book.smil#s" + pars.Count);
                    book.WriteAttributeString("src", name);
                    book.WriteAttributeString("alt", name);
                    book.WriteEndElement();
                    book.WriteEndElement();
                    continue;
                }
                if (block.Level > 0)
                {
                    // The heading points at the par its first sentence is about to take, which is
                    // pars.Count + 1, since Daisy3Sent adds before it numbers.
                    headings.Add((block.Level, string.Concat(block.Spans), "book.smil#s" + (pars.Count + 1)));
                }
                // Each span becomes one sent element inside an h1..hN or a p.
                book.WriteStartElement(block.Level > 0 ? "h" + block.Level : "p");
                foreach (string span in block.Spans)
                {
                    Daisy3Sent(book, "sent", span, pars);
                }
                book.WriteEndElement();
            }
            // WriteEndDocument closes all elements still open: the open levels, bodymatter, book
            // and dtbook.
            book.WriteEndDocument();
        }
        using (XmlWriter smil = Daisy3Writer(Path.Combine(output, "book.smil"), "smil", "-//NISO//DTD dtbsmil 2005-2//EN", "http://www.daisy.org/z3986/2005/dtbsmil-2005-2.dtd"))
        {
            // The SMIL holds a single seq with one par for each numbered entry; every par points
            // back to its tN in book.xml.
            smil.WriteStartElement("smil", "http://www.w3.org/2001/SMIL20/");
            smil.WriteStartElement("head");
            Daisy3Meta(smil, "dtb:uid", uid);
            // The elapsed time is zero because the SMIL has no audio.
            Daisy3Meta(smil, "dtb:totalElapsedTime", "0:00:00");
            smil.WriteEndElement();
            smil.WriteStartElement("body");
            smil.WriteStartElement("seq");
            smil.WriteAttributeString("id", "seq1");
            // Only the count of pars is used here; the numbers 1..Count match the ids written into
            // book.xml.
            for (int index = 1; index <= pars.Count; index++)
            {
                smil.WriteStartElement("par");
                smil.WriteAttributeString("id", "s" + index);
                smil.WriteStartElement("text");
                smil.WriteAttributeString("src", "book.xml#t" + index);
                smil.WriteEndElement();
                smil.WriteEndElement();
            }
            smil.WriteEndDocument();
        }
        Daisy3WriteNcx(output, title, uid, language, headings);
        Daisy3WriteOpf(model, output, images);
    }

    /// <summary>
    /// Adds one numbered entry to pars and writes it as an element whose id is tN and whose smilref
    /// is book.smil#sN, with the same N.
    /// </summary>
    internal static void Daisy3Sent(XmlWriter writer, string element, string text, List<string> pars)
    {
        pars.Add(text);
        writer.WriteStartElement(element);
        writer.WriteAttributeString("id", "t" + pars.Count);
        writer.WriteAttributeString("smilref", "book.smil#s" + pars.Count);
        writer.WriteString(text);
        writer.WriteEndElement();
    }

    // The navMap nests each heading under the last one of a lower level.
    internal static void Daisy3WriteNcx(string output, string title, string uid, string language, List<(int level, string label, string src)> headings)
    {
        using (XmlWriter ncx = Daisy3Writer(Path.Combine(output, "book.ncx"), "ncx", "-//NISO//DTD ncx 2005-1//EN", "http://www.daisy.org/z3986/2005/ncx-2005-1.dtd"))
        {
            // dtb:depth is the deepest heading level used, or 0 when the text has no headings.
            int deepest = 0;
            headings.ForEach(heading => deepest = System.Math.Max(deepest, heading.level));
            ncx.WriteStartElement("ncx", "http://www.daisy.org/z3986/2005/ncx/");
            ncx.WriteAttributeString("version", "2005-1");
            ncx.WriteAttributeString("xml", "lang", null, language);
            ncx.WriteStartElement("head");
            Daisy3Meta(ncx, "dtb:uid", uid);
            Daisy3Meta(ncx, "dtb:depth", deepest.ToString());
            Daisy3Meta(ncx, "dtb:totalPageCount", "0");
            Daisy3Meta(ncx, "dtb:maxPageNumber", "0");
            ncx.WriteEndElement();
            ncx.WriteStartElement("docTitle");
            ncx.WriteElementString("text", title);
            ncx.WriteEndElement();
            ncx.WriteStartElement("navMap");
            Stack<int> open = new Stack<int>();
            for (int index = 0; index < headings.Count; index++)
            {
                // The stack holds the levels of the open navPoints. For levels 1, 2, 2, 1: the
                // first 2 opens inside the 1; the second 2 closes the first 2 and opens beside it;
                // the last 1 closes both open points and starts a new top-level navPoint.
                while (open.Count > 0 && open.Peek() >= headings[index].level)
                {
                    ncx.WriteEndElement();
                    open.Pop();
                }
                ncx.WriteStartElement("navPoint");
                ncx.WriteAttributeString("id", "n" + (index + 1));
                // playOrder follows the order of the headings in the text, starting at 1.
                ncx.WriteAttributeString("playOrder", (index + 1).ToString());
                ncx.WriteStartElement("navLabel");
                ncx.WriteElementString("text", headings[index].label);
                ncx.WriteEndElement();
                ncx.WriteStartElement("content");
                ncx.WriteAttributeString("src", headings[index].src);
                ncx.WriteEndElement();
                open.Push(headings[index].level);
            }
            // WriteEndDocument closes the navPoints still open, then navMap and ncx.
            ncx.WriteEndDocument();
        }
    }

    /// <summary>
    /// Writes the package file: the Dublin Core items, then the DTB items in x-metadata, then a
    /// manifest of the four book files and the copied images, and finally a spine with the SMIL as
    /// its only entry.
    /// </summary>
    internal static unsafe void Daisy3WriteOpf(LorlalorWa.Model* model, string output, List<string> images)
    {
        const string dc = "http://purl.org/dc/elements/1.1/";
        using (XmlWriter opf = Daisy3Writer(Path.Combine(output, "book.opf"), "package", "+//ISBN 0-9673008-1-9//DTD OEB 1.2 Package//EN", "http://openebook.org/dtds/oeb-1.2/oebpkg12.dtd"))
        {
            opf.WriteStartElement("package", "http://openebook.org/namespaces/oeb-package/1.0/");
            opf.WriteAttributeString("unique-identifier", "uid");
            opf.WriteStartElement("metadata");
            opf.WriteStartElement("dc-metadata");
            opf.WriteAttributeString("xmlns", "dc", null, dc);
            for (LorlalorWa.Daisy3MetaType type = 0; type <= LorlalorWa.Daisy3MetaType.DcRights; type++)
            {
                // dc:Format is fixed to the DAISY 3 standard name, so it is always written,
                // whatever the metadata holds.
                string value = type == LorlalorWa.Daisy3MetaType.DcFormat ? "ANSI/NISO Z39.86-2005" : ModelMetadata(model, type);
                if (value.Length != 0)
                {
                    // Substring(3) drops the "dc:" prefix from the item's name, so "dc:Title"
                    // becomes Title in the dc namespace.
                    opf.WriteStartElement("dc", new string(MetaTypeToName(type)).Substring(3), dc);
                    if (type == LorlalorWa.Daisy3MetaType.DcIdentifier)
                    {
                        // The identifier gets the id that unique-identifier on the package names.
                        opf.WriteAttributeString("id", "uid");
                    }
                    opf.WriteString(value);
                    opf.WriteEndElement();
                }
            }
            opf.WriteEndElement();
            opf.WriteStartElement("x-metadata");
            for (LorlalorWa.Daisy3MetaType type = LorlalorWa.Daisy3MetaType.DtbSourceDate; type < LorlalorWa.Daisy3MetaType.Count; type++)
            {
                string value = ModelMetadata(model, type);
                // The three generated DTB items get fixed text-only values here; the others keep
                // the user's value and are skipped when that value is empty.
                value = type == LorlalorWa.Daisy3MetaType.DtbMultimediaType ? "textNCX" : type == LorlalorWa.Daisy3MetaType.DtbMultimediaContent ? "text" : type == LorlalorWa.Daisy3MetaType.DtbTotalTime ? "0:00:00" : value;
                if (value.Length != 0)
                {
                    Daisy3Meta(opf, new string(MetaTypeToName(type)), value);
                }
            }
            opf.WriteEndElement();
            opf.WriteEndElement();
            opf.WriteStartElement("manifest");
            string[,] items = { { "opf", "book.opf", "text/xml" }, { "xml", "book.xml", "application/x-dtbook+xml" }, { "smil", "book.smil", "application/smil" }, { "ncx", "book.ncx", "application/x-dtbncx+xml" } };
            for (int index = 0; index < items.GetLength(0); index++)
            {
                Daisy3Item(opf, items[index, 0], items[index, 1], items[index, 2]);
            }
            for (int index = 0; index < images.Count; index++)
            {
                // The lexer only accepts jpg, jpeg and gif names, so every image that is not a
                // .gif is listed as JPEG; images are numbered img1, img2, and so on in the order
                // of names.
                Daisy3Item(opf, "img" + (index + 1), images[index], images[index].ToLowerInvariant().EndsWith(".gif") ? "image/gif" : "image/jpeg");
            }
            opf.WriteEndElement();
            opf.WriteStartElement("spine");
            opf.WriteStartElement("itemref");
            opf.WriteAttributeString("idref", "smil");
            // WriteEndDocument closes itemref, spine and package.
            opf.WriteEndDocument();
        }
    }

    /// <summary>
    /// Writes one manifest item with its href, id and media-type.
    /// </summary>
    internal static void Daisy3Item(XmlWriter writer, string id, string href, string type)
    {
        writer.WriteStartElement("item");
        writer.WriteAttributeString("href", href);
        writer.WriteAttributeString("id", id);
        writer.WriteAttributeString("media-type", type);
        writer.WriteEndElement();
    }
}
