using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class Module1
{
    /// <summary>
    /// Converts the project into daisy3book/ in its folder, logging to the project's log file.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjConvert(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        LorlalorWa.DaisyFarmProj* project = ProjProject(proj);
        // The menu item is enabled only when the project lists at least one text.
        if (get_menu_status)
        {
            return JsonValueCount((CCC.JsonValue*)ProjTextList(project)) != 0u;
        }
        CreateLog(proj);
        // CreateLog fills +24, so the log is read only after it.
        LorlalorWa.Log* log = *(LorlalorWa.Log**)((nint)proj + 24);
        LorlalorWa.Model* model = ModelInit((LorlalorWa.Model*)@new(32u));
        ModelSetSyntax(model, GetSyntaxType(proj));
        LorlalorWa.Lexer* lexer = SyntaxLexer(ModelSyntax(model));
        // The lexer is cast to the type for the chosen syntax. Any syntax other than S2 and S3
        // takes the S4 options.
        switch (GetSyntaxType(proj))
        {
            case LorlalorWa.SyntaxType.S2:
                S2LexerSetOptions((LorlalorWa.S2Lexer*)lexer, GetSpanTen(proj), GetSpanPeriod(proj), GetSpanComma(proj));
                break;
            case LorlalorWa.SyntaxType.S3:
                S3LexerSetOptions((LorlalorWa.S3Lexer*)lexer, GetSpanTen(proj), GetSpanPeriod(proj), GetSpanComma(proj));
                break;
            default:
                S4LexerSetOptions((LorlalorWa.S4Lexer*)lexer, GetSpanTen(proj), GetSpanPeriod(proj), GetSpanComma(proj));
                break;
        }
        ModelSetGenerator(model, LorlalorWa.GeneratorType.Daisy3);
        sbyte* path = ToNativeUtf8(Path.Combine(GetProjectDirectory(proj), "daisy3book"));
        ModelSetOutputPath(model, path);
        delete(path);
        path = ToNativeUtf8(GetProjectDirectory(proj));
        ModelSetImagePath(model, path);
        delete(path);
        // A metadata error is logged and loading continues, so one run logs every problem. ok
        // stays false and blocks generation.
        bool ok = ModelSetMetadata(model, (CCC.JsonValue*)ProjMetadata(project));
        if (!ok)
        {
            LogWrite(log, "エラー: 書誌情報に正しくない項目があります。");
        }
        // Indexed by ProjController.Encoding, so the table needs four entries. Auto starts as
        // Shift_JIS, the result when the file cannot be opened for detection.
        CCC.CeId[] encodings = { CCC.CeId.SJIS, CCC.CeId.SJIS, CCC.CeId.UTF8, CCC.CeId.UTF16LE };
        for (int index = 0; index < (int)JsonValueCount((CCC.JsonValue*)ProjTextList(project)); index++)
        {
            CCC.JsonString* entry = DaisyFarmProjTextAt(project, index);
            path = ToNativeUtf8(ProjEntryPath(proj, entry));
            CCC.CeId encoding = encodings[(int)GetEncoding(proj)];
            if (GetEncoding(proj) == DaisyFarm.ProjController.Encoding.Auto)
            {
                sbyte* mode = ToNativeString("rb");
                _iobuf* file = fopen(path, mode);
                delete(mode);
                if (file != null)
                {
                    encoding = DetectEncoding(CCC.CeId.SJIS, file);
                    fclose(file);
                }
            }
            LogWrite(log, "読み込み: " + ProjEntryPath(proj, entry) + " (" + new string(EncodingName(encoding)) + ")");
            // A text that fails to load is logged and the rest still load.
            if (ModelLoadSource(model, path, encoding, StringChars(JsonStringValue(entry)), CCC.CeId.UTF8N, CCC.NLConv.LF) == null)
            {
                LogWrite(log, "エラー: テキストファイルが読めません: " + ProjEntryPath(proj, entry));
                ok = false;
            }
            delete(path);
        }
        // Output is generated only when metadata and every text succeeded.
        ok = ok && ModelGenerate(model, log);
        ModelFree(model);
        delete(model);
        DeleteLog(proj);
        // On failure the message names the log file, whose path stays at +28 after DeleteLog.
        MessageBox.Show(ProjOwnerForm(proj),
            ok ? "変換が終了しました。" : "変換できませんでした。ログファイルを見てください。\n" + FromWideString(*(CCC.WString**)((nint)proj + 28)),
            "DAISY Farm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        return ok;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjPreview(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        string book = Path.Combine(GetProjectDirectory(proj), "daisy3book", "book.xml");
        if (get_menu_status)
        {
            return File.Exists(book);
        }
        return ProjOpenFile(proj, book, null, "プレビューが開けません。");
    }
}
