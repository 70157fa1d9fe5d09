using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaisyFarm
{
    // +0 gcroot view; +4 AppController* owner; +8/+12/+16 gcroot file path, folder, name;
    // +20 DaisyFarmProj*; +24 Log*; +28 WString* log path; +32/+33/+34 span flags; +36 SyntaxType;
    // +40 Encoding.
    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct ProjController
    {
        /// <summary>
        /// Stored as ints in the registry and in project files, and ProjConvert indexes a
        /// four-entry table with it, so the order and range must stay.
        /// </summary>
        internal enum Encoding { Auto, ShiftJIS, UTF8, UTF16 }
    }
}

internal partial class Module1
{
    internal static unsafe DaisyFarm.ProjController* ProjControllerInit(DaisyFarm.ProjController* proj, DaisyFarm.AppController* app, string path)
    {
        // A full path makes the folder and the text and image base paths absolute.
        path = Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        ViewRootInit((gcroot<DaisyFarm.ProjectView>*)proj);
        *(DaisyFarm.AppController**)((nint)proj + 4) = app;
        StringRootAssign(StringRootInit((gcroot<string>*)((nint)proj + 8)), path);
        StringRootAssign(StringRootInit((gcroot<string>*)((nint)proj + 12)), folder);
        StringRootAssign(StringRootInit((gcroot<string>*)((nint)proj + 16)), name);
        LorlalorWa.DaisyFarmProj* project = DaisyFarmProjInit((LorlalorWa.DaisyFarmProj*)@new(28u));
        // Texts and images inside the project folder are listed relative to it.
        sbyte* basePath = ToNativeUtf8(folder);
        DaisyFarmProjSetTextBase(project, basePath);
        DaisyFarmProjSetImageBase(project, basePath);
        delete(basePath);
        *(LorlalorWa.DaisyFarmProj**)((nint)proj + 20) = project;
        *(LorlalorWa.Log**)((nint)proj + 24) = null;
        *(CCC.WString**)((nint)proj + 28) = ToWideString(Path.Combine(folder, name + ".log"));
        // Registry defaults come last. LoadProject overrides them with the file's settings;
        // CreateProject keeps them.
        ProjLoadSettings(proj);
        return proj;
    }

    internal static unsafe void ProjControllerFree(DaisyFarm.ProjController* proj)
    {
        DeleteDaisyFarmProj(*(LorlalorWa.DaisyFarmProj**)((nint)proj + 20), 1u);
        DeleteLog(proj);
        WStringFree(*(CCC.WString**)((nint)proj + 28));
        delete(*(void**)((nint)proj + 28));
        // The view stays open a moment longer while it closes: it must no longer reach here.
        DaisyFarm.ProjectView view = GetProjectView(proj);
        // The view may already be gone.
        if (view != null)
        {
            view.detachProjController();
        }
        // The view is detached before the roots it reaches through are freed.
        ViewRootFree((gcroot<DaisyFarm.ProjectView>*)proj);
        StringRootFree((gcroot<string>*)((nint)proj + 8));
        StringRootFree((gcroot<string>*)((nint)proj + 12));
        StringRootFree((gcroot<string>*)((nint)proj + 16));
    }

    /// <summary>
    /// The defaults of a new project are the settings that ProjSaveSettings wrote last; none
    /// saved: all spans off, S2, Auto.
    /// </summary>
    internal static unsafe void ProjLoadSettings(DaisyFarm.ProjController* proj)
    {
        // With no key, all five values stay 0.
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\LORLALOR\\DaisyFarm\\1.1");
        int[] values = new int[5];
        string[] names = { "SpanTenP", "SpanPeriodP", "SpanCommaP", "Syntax", "Encoding" };
        for (int index = 0; key != null && index < names.Length; index++)
        {
            object value = key.GetValue(names[index]);
            // A value that is not a DWORD counts as 0.
            values[index] = (value is int) ? (int)value : 0;
        }
        if (key != null)
        {
            key.Close();
        }
        SetSpanTen(proj, values[0] != 0);
        SetSpanPeriod(proj, values[1] != 0);
        SetSpanComma(proj, values[2] != 0);
        // Values are cast unchecked. A stored Encoding outside 0 to 3 would index past
        // ProjConvert's table.
        SetSyntaxType(proj, (LorlalorWa.SyntaxType)values[3]);
        SetEncoding(proj, (DaisyFarm.ProjController.Encoding)values[4]);
    }

    internal static unsafe CCC.JsonValue* JsonDictGetNamed(CCC.JsonDict* dict, string key)
    {
        sbyte* name = ToNativeString(key);
        CCC.JsonValue* value = JsonDictGet(dict, name);
        delete(name);
        return value;
    }

    internal static unsafe void JsonDictSetNamed(CCC.JsonDict* dict, string key, CCC.JsonValue* value)
    {
        sbyte* name = ToNativeString(key);
        JsonDictSet(dict, name, value);
        delete(name);
    }

    internal static unsafe LorlalorWa.DaisyFarmProj* ProjProject(DaisyFarm.ProjController* proj)
    {
        return *(LorlalorWa.DaisyFarmProj**)((nint)proj + 20);
    }

    internal static unsafe DaisyFarm.Form1 ProjOwnerForm(DaisyFarm.ProjController* proj)
    {
        return FormRootGet(*(gcroot<DaisyFarm.Form1>**)((nint)proj + 4));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjSave(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        if (GetProjectView(proj) != null)
        {
            // A metadata edit still open in the view is ended before the project is written.
            GetProjectView(proj).endMetadataEdit();
        }
        CCC.JsonDict* settings = ProjSettings(ProjProject(proj));
        // JsonDictSet replaces the previous setting, so each save overwrites the file's settings.
        JsonDictSetNamed(settings, "spanTen", JsonScalarInit(NewJsonValue(0), 0, GetSpanTen(proj) ? 1 : 0));
        JsonDictSetNamed(settings, "spanPeriod", JsonScalarInit(NewJsonValue(0), 0, GetSpanPeriod(proj) ? 1 : 0));
        JsonDictSetNamed(settings, "spanComma", JsonScalarInit(NewJsonValue(0), 0, GetSpanComma(proj) ? 1 : 0));
        JsonDictSetNamed(settings, "syntax", JsonScalarInit(NewJsonValue(1), 1, (int)GetSyntaxType(proj)));
        JsonDictSetNamed(settings, "encoding", JsonScalarInit(NewJsonValue(1), 1, (int)GetEncoding(proj)));
        sbyte* path = ToNativeUtf8(GetProjectFilePath(proj));
        bool written = DaisyFarmProjWrite(ProjProject(proj), path);
        delete(path);
        // The registry is updated even when the write fails, so these settings become the next new
        // project's defaults.
        ProjSaveSettings(proj);
        if (!written)
        {
            MessageBox.Show(ProjOwnerForm(proj), "プロジェクトファイルが保存できません。\n" + GetProjectFilePath(proj), "DAISY Farm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        return written;
    }

    /// <summary>
    /// A new project: an empty project file is written at once, then its window opens. Null when
    /// the file cannot be written.
    /// </summary>
    internal static unsafe DaisyFarm.ProjController* CreateProject(DaisyFarm.AppController* app, string path)
    {
        DaisyFarm.ProjController* proj = ProjControllerInit((DaisyFarm.ProjController*)@new(44u), app, path);
        // Saving first means a project whose file cannot be written never gets a window.
        if (!ProjSave(proj, false))
        {
            DeleteProjController(proj, 1u);
            return null;
        }
        OpenProjectView(app, proj);
        return proj;
    }

    internal static unsafe DaisyFarm.ProjController* LoadProject(DaisyFarm.AppController* app, string path)
    {
        DaisyFarm.ProjController* proj = ProjControllerInit((DaisyFarm.ProjController*)@new(44u), app, path);
        sbyte* file = ToNativeUtf8(GetProjectFilePath(proj));
        LorlalorWa.DaisyFarmProj.ReadStatus status = DaisyFarmProjRead(ProjProject(proj), file);
        delete(file);
        if (status != LorlalorWa.DaisyFarmProj.ReadStatus.Success)
        {
            // The app's form root is at +0 of the app, as ProjOwnerForm also reads it.
            MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app),
  (status == LorlalorWa.DaisyFarmProj.ReadStatus.OpenError ? "プロジェクトファイルが開けません。\n" : "プロジェクトファイルの形式が正しくありません。\n") + path,
  "DAISY Farm",
  MessageBoxButtons.OK,
  MessageBoxIcon.Asterisk);
            DeleteProjController(proj, 1u);
            return null;
        }
        // The file's settings override the defaults; a setting it lacks keeps its default.
        CCC.JsonDict* settings = ProjSettings(ProjProject(proj));
        // The current values, set by ProjLoadSettings in ProjControllerInit, serve as the
        // fallbacks.
        SetSpanTen(proj, JsonValueGetOr(JsonDictGetNamed(settings, "spanTen"), GetSpanTen(proj)));
        SetSpanPeriod(proj, JsonValueGetOr(JsonDictGetNamed(settings, "spanPeriod"), GetSpanPeriod(proj)));
        SetSpanComma(proj, JsonValueGetOr(JsonDictGetNamed(settings, "spanComma"), GetSpanComma(proj)));
        SetSyntaxType(proj, (LorlalorWa.SyntaxType)JsonValueGetOr(JsonDictGetNamed(settings, "syntax"), (int)GetSyntaxType(proj)));
        SetEncoding(proj, (DaisyFarm.ProjController.Encoding)JsonValueGetOr(JsonDictGetNamed(settings, "encoding"), (int)GetEncoding(proj)));
        OpenProjectView(app, proj);
        return proj;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool NewProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        SaveFileDialog dialog = new SaveFileDialog();
        dialog.Filter = "DAISY Farm プロジェクト (*.dfp)|*.dfp";
        dialog.DefaultExt = "dfp";
        // A cancelled dialog returns false without creating anything.
        return dialog.ShowDialog() == DialogResult.OK && CreateProject(app, dialog.FileName) != null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool OpenProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "DAISY Farm プロジェクト (*.dfp)|*.dfp|全ファイル (*.*)|*.*";
        return dialog.ShowDialog() == DialogResult.OK && LoadProject(app, dialog.FileName) != null;
    }
}
