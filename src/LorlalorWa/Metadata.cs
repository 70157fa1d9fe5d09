/*
 * Holds the table of metadata items: EngineStartup parses MetaTable into three native arrays
 * indexed by Daisy3MetaType, and the name, label, lookup and required functions read those arrays,
 * so they are usable only between EngineStartup and EngineShutdown. MetaTypeValidate checks the
 * form of a value according to its item type.
 */
using System.Text.RegularExpressions;

internal partial class Module1
{
    // Native tables of the metadata types, built by EngineStartup: name (sbyte*), Japanese label
    // (WString*) and mark (1 required, 2 recommended, 3 optional), indexed by Daisy3MetaType.
    private static unsafe sbyte** metaNames;
    private static unsafe CCC.WString** metaLabels;
    private static unsafe byte* metaMarks;

    /// <summary>
    /// Rows are split on '|' and cells on ' ', so names and labels must not contain a space or '|';
    /// the row order gives each item's index.
    /// </summary>
    private const string MetaTable =
        "dc:Title タイトル 1|dc:Creator 著者 2|dc:Subject 件名 2|dc:Description 説明 3|" +
        "dc:Publisher 出版者 1|dc:Contributor 寄与者 3|dc:Date 出版日 1|dc:Type 種類 3|" +
        "dc:Format 形式 1|dc:Identifier 識別子 1|dc:Source 底本 2|dc:Language 言語 1|" +
        "dc:Relation 関連資料 3|dc:Coverage 対象範囲 3|dc:Rights 権利 3|" +
        "dtb:sourceDate 底本の出版日 2|dtb:sourceEdition 底本の版 2|dtb:sourcePublisher 底本の出版者 2|" +
        "dtb:sourceRights 底本の権利 2|dtb:sourceTitle 底本のタイトル 3|" +
        "dtb:multimediaType マルチメディアの種類 1|dtb:multimediaContent マルチメディアの内容 1|" +
        "dtb:narrator ナレーター 2|dtb:producer 製作者 2|dtb:producedDate 製作日 2|" +
        "dtb:revision 改訂番号 3|dtb:revisionDate 改訂日 3|dtb:revisionDescription 改訂の説明 3|" +
        "dtb:totalTime 総再生時間 1|dtb:audioFormat 音声形式 2";

    internal static partial bool EngineStartup()
    {
        unsafe
        {
            string[] rows = MetaTable.Split('|');
            metaNames = (sbyte**)@new((uint)(rows.Length * 4));
            metaLabels = (CCC.WString**)@new((uint)(rows.Length * 4));
            metaMarks = (byte*)@new((uint)rows.Length);
            for (int index = 0; index < rows.Length; index++)
            {
                string[] cells = rows[index].Split(' ');
                metaNames[index] = ToNativeString(cells[0]);
                metaLabels[index] = ToWideString(cells[1]);
                // The mark is the single digit of the third cell, for example 1 for dc:Title.
                metaMarks[index] = (byte)(cells[2][0] - '0');
            }
            return true;
        }
    }

    internal static partial bool EngineShutdown()
    {
        unsafe
        {
            // Returns false when the tables were never built or are already freed; metaNames is
            // set to null so a second call does nothing.
            if (metaNames == null)
            {
                return false;
            }
            for (int index = 0; index < (int)LorlalorWa.Daisy3MetaType.Count; index++)
            {
                delete(metaNames[index]);
                WStringFree(metaLabels[index]);
                delete(metaLabels[index]);
            }
            delete(metaNames);
            delete(metaLabels);
            delete(metaMarks);
            metaNames = null;
            return true;
        }
    }

    internal static unsafe partial sbyte* MetaTypeToName(LorlalorWa.Daisy3MetaType type)
    {
        return metaNames[(int)type];
    }

    internal static unsafe partial ushort* MetaTypeToLabel(LorlalorWa.Daisy3MetaType type, int language)
    {
        // Only Japanese (0) has labels; another language gets the name.
        if (language != 0)
        {
            // A wide copy of the name is made for each call, for example dc:Title.
            return WStringChars(ToWideString(new string(metaNames[(int)type])));
        }
        return WStringChars(metaLabels[(int)type]);
    }

    internal static unsafe partial LorlalorWa.Daisy3MetaType MetaTypeFromName(sbyte* name)
    {
        // A linear search over the names; a name that is not in the table gives Unknown.
        for (int index = 0; index < (int)LorlalorWa.Daisy3MetaType.Count; index++)
        {
            if (NativeEquals(metaNames[index], name))
            {
                return (LorlalorWa.Daisy3MetaType)index;
            }
        }
        return LorlalorWa.Daisy3MetaType.Unknown;
    }

    internal static partial bool MetaTypeIsRequired(LorlalorWa.Daisy3MetaType type)
    {
        unsafe
        {
            // Only mark 1 counts as required; marks 2 and 3 do not.
            return metaMarks[(int)type] == 1;
        }
    }

    internal static unsafe partial bool MetaTypeValidate(LorlalorWa.Daisy3MetaType type, sbyte* value)
    {
        string text = FromNativeUtf8(value);
        switch (type)
        {
            case LorlalorWa.Daisy3MetaType.Unknown:
                return false;
            case LorlalorWa.Daisy3MetaType.DcDate:
            case LorlalorWa.Daisy3MetaType.DtbSourceDate:
            case LorlalorWa.Daisy3MetaType.DtbProducedDate:
            case LorlalorWa.Daisy3MetaType.DtbRevisionDate:
                // Accepts YYYY, YYYY-MM or YYYY-MM-DD, with a month of 01..12 and a day of 01..31;
                // \z also rejects a trailing newline.
                return Regex.IsMatch(text, "^[0-9]{4}(-(0[1-9]|1[0-2])(-(0[1-9]|[12][0-9]|3[01]))?)?\\z");
            case LorlalorWa.Daisy3MetaType.DcLanguage:
                // Two lowercase letters with an optional uppercase region, for example "ja" or
                // "en-US".
                return Regex.IsMatch(text, "^[a-z]{2}(-[A-Z]{2})?\\z");
            case LorlalorWa.Daisy3MetaType.DtbRevision:
                return Regex.IsMatch(text, "^[0-9]+\\z");
            default:
                // Any other item needs only some text that is not blank.
                return text.Trim().Length != 0;
        }
    }
}
