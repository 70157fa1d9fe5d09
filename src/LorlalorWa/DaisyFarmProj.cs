/*
 * Keeps a project as one JSON dictionary whose four members (the texts and images lists and the
 * settings and metadata dicts) are also held as pointers in the project, next to a text base
 * string and an image base string. DaisyFarmProjAdopt is the only way a document becomes the
 * project's: Init, Clear and Read all go through it, and it fills in members that are missing and
 * rejects members of the wrong kind. A list entry is made relative to the base as it stands at the
 * time of adding. Read and Write move the whole document to and from a UTF-8 file.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

internal partial class Module1
{
    /// <summary>
    /// The project is one JSON document (+0) whose members texts, images, settings and metadata
    /// are also kept at +4..+16; +20 and +24 are the text and image bases (String*).
    /// </summary>
    internal static unsafe partial LorlalorWa.DaisyFarmProj* DaisyFarmProjInit(LorlalorWa.DaisyFarmProj* project)
    {
        // The two bases start as empty strings; a fresh dict is then adopted, which adds the four
        // empty members.
        sbyte empty = 0;
        *(CCC.String**)((nint)project + 20) = StringInit((CCC.String*)@new(8u), &empty);
        *(CCC.String**)((nint)project + 24) = StringInit((CCC.String*)@new(8u), &empty);
        DaisyFarmProjAdopt(project, JsonDictInit((CCC.JsonDict*)@new(20u)));
        return project;
    }

    // Takes a document as the project's, adding the members it lacks; false when a member has
    // the wrong kind.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DaisyFarmProjAdopt(LorlalorWa.DaisyFarmProj* project, CCC.JsonDict* document)
    {
        string[] names = { "texts", "images", "settings", "metadata" };
        for (int index = 0; index < names.Length; index++)
        {
            sbyte* name = ToNativeString(names[index]);
            // The kinds are paired with what the code creates: 2 for the two lists made by
            // JsonArrayInit and 5 for the two dicts made by JsonDictInit.
            int kind = index < 2 ? 2 : 5;
            CCC.JsonValue* member = JsonDictGet(document, name);
            if (member == null)
            {
                member = index < 2 ? (CCC.JsonValue*)JsonArrayInit((CCC.JsonArray*)@new(20u)) : (CCC.JsonValue*)JsonDictInit((CCC.JsonDict*)@new(20u));
                JsonDictSet(document, name, member);
            }
            delete(name);
            // On this failure, or on a bad list entry, the document may already have gained new
            // members, and the earlier slots at +4.. already point into it, while +0 is not
            // changed; DaisyFarmProjRead handles this by adopting the old document again.
            if (*(int*)((nint)member + 4) != kind)
            {
                return false;
            }
            // A list of texts or images holds strings only.
            for (uint at = 0u; index < 2 && at < JsonValueCount(member); at++)
            {
                if (!IsJsonString(JsonValueAt(member, at)))
                {
                    return false;
                }
            }
            *(CCC.JsonValue**)((nint)project + 4 + index * 4) = member;
        }
        *(CCC.JsonDict**)project = document;
        return true;
    }

    internal static unsafe partial void DaisyFarmProjFree(LorlalorWa.DaisyFarmProj* project)
    {
        // Frees the document and both bases but not the project block itself.
        DeleteJsonValue(*(CCC.JsonValue**)project);
        for (int offset = 20; offset <= 24; offset += 4)
        {
            StringFree(*(CCC.String**)((nint)project + offset));
            delete(*(void**)((nint)project + offset));
        }
    }

    internal static unsafe partial void DaisyFarmProjClear(LorlalorWa.DaisyFarmProj* project)
    {
        // The bases are kept; only the document is replaced by an empty one with the four members.
        DeleteJsonValue(*(CCC.JsonValue**)project);
        DaisyFarmProjAdopt(project, JsonDictInit((CCC.JsonDict*)@new(20u)));
    }

    internal static unsafe partial LorlalorWa.DaisyFarmProj.ReadStatus DaisyFarmProjRead(LorlalorWa.DaisyFarmProj* project, sbyte* path)
    {
        string text;
        try
        {
            // Any failure to read the file, whatever the exception, is reported as OpenError.
            text = File.ReadAllText(FromNativeUtf8(path), Encoding.UTF8);
        }
        catch (System.Exception)
        {
            return LorlalorWa.DaisyFarmProj.ReadStatus.OpenError;
        }
        int pos = 0;
        CCC.JsonValue* document = JsonParse(text, ref pos);
        // The parse must reach the end of the text and give a dict (kind 5, as in
        // DaisyFarmProjAdopt); anything else is a FormatError.
        if (document == null || pos != text.Length || *(int*)((nint)document + 4) != 5)
        {
            DeleteJsonValue(document);
            return LorlalorWa.DaisyFarmProj.ReadStatus.FormatError;
        }
        CCC.JsonValue* old = *(CCC.JsonValue**)project;
        // Adoption is tried before the old document is freed, so a rejected file leaves the
        // project as it was.
        if (!DaisyFarmProjAdopt(project, (CCC.JsonDict*)document))
        {
            // The project keeps the document it had.
            DaisyFarmProjAdopt(project, (CCC.JsonDict*)old);
            DeleteJsonValue(document);
            return LorlalorWa.DaisyFarmProj.ReadStatus.FormatError;
        }
        // The old document is freed only after the new one has been taken.
        DeleteJsonValue(old);
        return LorlalorWa.DaisyFarmProj.ReadStatus.Success;
    }

    internal static unsafe partial bool DaisyFarmProjWrite(LorlalorWa.DaisyFarmProj* project, sbyte* path)
    {
        StringBuilder output = new StringBuilder();
        JsonWrite(output, *(CCC.JsonValue**)project, 0);
        output.Append('\n');
        try
        {
            // The JSON is written with a final newline and UTF-8 without a byte order mark; any
            // write failure returns false.
            File.WriteAllText(FromNativeUtf8(path), output.ToString(), new UTF8Encoding(false));
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    internal static unsafe partial void DaisyFarmProjSetTextBase(LorlalorWa.DaisyFarmProj* project, sbyte* text)
    {
        StringAssign(*(CCC.String**)((nint)project + 20), text);
    }

    internal static unsafe partial void DaisyFarmProjSetImageBase(LorlalorWa.DaisyFarmProj* project, sbyte* text)
    {
        StringAssign(*(CCC.String**)((nint)project + 24), text);
    }

    /// <summary>
    /// An entry is stored relative to its base when the file lies inside it, else as given. An
    /// entry already listed is refused.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DaisyFarmProjAddEntry(CCC.JsonArray* list, CCC.String* basePath, sbyte* text)
    {
        // Trailing separators are trimmed and the prefix is checked with one separator added, so
        // with base C:\book\ the file C:\book\img\a.jpg is stored as img\a.jpg, while
        // C:\bookx\a.jpg is kept as given.
        string folder = FromNativeUtf8(StringChars(basePath)).TrimEnd(Path.DirectorySeparatorChar);
        string entry = FromNativeUtf8(text);
        if (folder.Length != 0 && entry.StartsWith(folder + Path.DirectorySeparatorChar))
        {
            entry = entry.Substring(folder.Length + 1);
        }
        CCC.JsonValue* value = NewJsonString(entry);
        // Duplicates are found by comparing the stored form, so a path given in full and the same
        // path given relative count as the same entry.
        for (uint index = 0u; index < JsonValueCount((CCC.JsonValue*)list); index++)
        {
            if (JsonStringEquals((CCC.JsonString*)JsonValueAt((CCC.JsonValue*)list, index), JsonValueGetString(value)))
            {
                DeleteJsonValue(value);
                return false;
            }
        }
        // The value joins the list held at +8 of the array and is owned by it from now on.
        ListAppend((CCC.InnerLinkList*)((nint)list + 8), value);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool DaisyFarmProjRemoveEntry(CCC.JsonArray* list, int index)
    {
        CCC.JsonValue* value = JsonValueAt((CCC.JsonValue*)list, (uint)index);
        // False for a negative index or one with no value; otherwise the entry is taken out of the
        // list first and then freed.
        if (index < 0 || value == null)
        {
            return false;
        }
        ListRemove((CCC.InnerLinkList*)((nint)list + 8), (uint)index);
        DeleteJsonValue(value);
        return true;
    }

    internal static unsafe partial bool DaisyFarmProjAddText(LorlalorWa.DaisyFarmProj* project, sbyte* text)
    {
        return DaisyFarmProjAddEntry(ProjTextList(project), *(CCC.String**)((nint)project + 20), text);
    }

    internal static unsafe partial bool DaisyFarmProjRemoveText(LorlalorWa.DaisyFarmProj* project, int index)
    {
        return DaisyFarmProjRemoveEntry(ProjTextList(project), index);
    }

    internal static unsafe partial CCC.JsonString* DaisyFarmProjTextAt(LorlalorWa.DaisyFarmProj* project, int index)
    {
        // A negative index yields null without touching the list.
        return index < 0 ? null : (CCC.JsonString*)JsonValueAt((CCC.JsonValue*)ProjTextList(project), (uint)index);
    }

    internal static unsafe partial bool DaisyFarmProjAddImage(LorlalorWa.DaisyFarmProj* project, sbyte* text)
    {
        return DaisyFarmProjAddEntry(ProjImageList(project), *(CCC.String**)((nint)project + 24), text);
    }

    internal static unsafe partial bool DaisyFarmProjRemoveImage(LorlalorWa.DaisyFarmProj* project, int index)
    {
        return DaisyFarmProjRemoveEntry(ProjImageList(project), index);
    }

    internal static unsafe partial CCC.JsonString* DaisyFarmProjImageAt(LorlalorWa.DaisyFarmProj* project, int index)
    {
        // Same as DaisyFarmProjTextAt, for the images list.
        return index < 0 ? null : (CCC.JsonString*)JsonValueAt((CCC.JsonValue*)ProjImageList(project), (uint)index);
    }
}
