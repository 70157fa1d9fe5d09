using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DaisyFarm
{
    // +0 gcroot form; +4 gcroot program folder; +20 gcroot text editor path; +24 byte ready flag.
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct AppController { }
}

internal partial class Module1
{
    private static unsafe sbyte* buildLabel;

    internal static unsafe DaisyFarm.AppController* AppControllerInit(DaisyFarm.AppController* app)
    {
        FormRootInit((gcroot<DaisyFarm.Form1>*)app);
        StringRootInit((gcroot<string>*)((nint)app + 4));
        StringRootInit((gcroot<string>*)((nint)app + 20));
        // The folder has no trailing separator: the help page names are appended to it.
        StringRootAssign((gcroot<string>*)((nint)app + 4), System.IO.Path.GetDirectoryName(typeof(Module1).Assembly.Location));
        LoadAppSettings(app);
        *(byte*)((nint)app + 24) = 1;
        return app;
    }

    internal static unsafe void AppControllerFree(DaisyFarm.AppController* app)
    {
        SaveAppSettings(app);
        *(byte*)((nint)app + 24) = 0;
        StringRootFree((gcroot<string>*)((nint)app + 20));
        StringRootFree((gcroot<string>*)((nint)app + 4));
        FormRootFree((gcroot<DaisyFarm.Form1>*)app);
    }

    /// <summary>
    /// Closes the active project after asking whether to save it; false when the user cancels.
    /// With closeView the view is closed here, skipping its own close check; without it the call
    /// comes from the view's close check and the view closes itself.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CloseActiveProject(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status, [MarshalAs(UnmanagedType.U1)] bool closeView)
    {
        DaisyFarm.ProjController* proj = GetActiveProjController(app);
        if (proj == null || get_menu_status)
        {
            return proj != null;
        }
        switch (MessageBox.Show(
  FormRootGet((gcroot<DaisyFarm.Form1>*)app),
  string.Format("プロジェクト「{0}」を保存しますか？", GetProjectName(proj)),
  "DAISY Farm",
  MessageBoxButtons.YesNoCancel,
  MessageBoxIcon.Question,
  MessageBoxDefaultButton.Button1))
        {
            case DialogResult.Yes:
                ProjSave(proj, false);
                break;
            case DialogResult.No:
                break;
            default:
                return false;
        }
        DaisyFarm.ProjectView view = GetProjectView(proj);
        if (closeView)
        {
            ProjSkipCloseCheck(proj);
            view.Close();
        }
        DeleteProjController(proj, 1u);
        return true;
    }

    internal static unsafe sbyte* GetBuildLabel()
    {
        // The build label is the write time of the executable, made once and kept.
        if (buildLabel == null)
        {
            buildLabel = ToNativeString(System.IO.File.GetLastWriteTime(typeof(Module1).Assembly.Location).ToString("yyyy/MM/dd HH:mm:ss"));
        }
        return buildLabel;
    }
}
