using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal partial class Module1
{
    // Adds a text (image false) or image entry; a file already listed gets a message.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjAddEntry(DaisyFarm.ProjController* proj, string path, [MarshalAs(UnmanagedType.U1)] bool image)
    {
        sbyte* text = ToNativeUtf8(path);
        // The add call returns false for an entry already listed.
        bool added = image ? DaisyFarmProjAddImage(ProjProject(proj), text) : DaisyFarmProjAddText(ProjProject(proj), text);
        delete(text);
        if (!added)
        {
            MessageBox.Show(ProjOwnerForm(proj), "既に追加されています。\n" + path, "DAISY Farm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        // The lists are refreshed whether or not the entry was added.
        GetProjectView(proj).refreshLists();
        return added;
    }

    // The full path of a listed entry: a relative one lies in the project folder.
    internal static unsafe string ProjEntryPath(DaisyFarm.ProjController* proj, CCC.JsonString* entry)
    {
        // Path.Combine returns the second path unchanged when it is rooted, so absolute entries
        // pass through.
        return Path.Combine(GetProjectDirectory(proj), FromNativeUtf8(StringChars(JsonStringValue(entry))));
    }

    /// <summary>
    /// Opens a file the way ShowHelp opens its page, or with the given program; a file that
    /// cannot be opened gets the message.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjOpenFile(DaisyFarm.ProjController* proj, string path, string program, string error)
    {
        try
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            // With no program the shell opens the file by its association. With a program, that
            // program starts directly, and the path is quoted so spaces survive.
            if (string.IsNullOrEmpty(program))
            {
                process.StartInfo.FileName = path;
                process.StartInfo.Verb = "Open";
            }
            else
            {
                process.StartInfo.FileName = program;
                process.StartInfo.Arguments = "\"" + path + "\"";
                process.StartInfo.UseShellExecute = false;
            }
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(ProjOwnerForm(proj), error + "\n" + path, "DAISY Farm", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return false;
        }
    }

    internal static unsafe void ProjAddText(DaisyFarm.ProjController* proj, string path)
    {
        ProjAddEntry(proj, path, false);
    }

    internal static unsafe void ProjAddImage(DaisyFarm.ProjController* proj, string path)
    {
        ProjAddEntry(proj, path, true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjEditTextFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        // A null entry disables the item and does nothing when run.
        CCC.JsonString* entry = DaisyFarmProjTextAt(ProjProject(proj), GetProjectView(proj).selectedTextIndex());
        if (entry == null || get_menu_status)
        {
            return entry != null;
        }
        return ProjOpenFile(proj, ProjEntryPath(proj, entry), GetTextEditorPath(*(DaisyFarm.AppController**)((nint)proj + 4)), "テキストファイルが開けません。");
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjEditImageFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        CCC.JsonString* entry = DaisyFarmProjImageAt(ProjProject(proj), GetProjectView(proj).selectedImageIndex());
        if (entry == null || get_menu_status)
        {
            return entry != null;
        }
        return ProjOpenFile(proj, ProjEntryPath(proj, entry), null, "画像ファイルが開けません。");
    }

    // Removes the selected text (image false) or image entry; the file stays on disk.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjRemoveEntry(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status, [MarshalAs(UnmanagedType.U1)] bool image)
    {
        DaisyFarm.ProjectView view = GetProjectView(proj);
        // The index is read once, so the enabled check and the removal use the same selection.
        int index = image ? view.selectedImageIndex() : view.selectedTextIndex();
        if (get_menu_status)
        {
            return (image ? DaisyFarmProjImageAt(ProjProject(proj), index) : DaisyFarmProjTextAt(ProjProject(proj), index)) != null;
        }
        // Only the list entry is removed; the view is refreshed either way.
        bool removed = image ? DaisyFarmProjRemoveImage(ProjProject(proj), index) : DaisyFarmProjRemoveText(ProjProject(proj), index);
        view.refreshLists();
        return removed;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjRemoveTextFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        return ProjRemoveEntry(proj, get_menu_status, false);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ProjRemoveImageFile(DaisyFarm.ProjController* proj, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        return ProjRemoveEntry(proj, get_menu_status, true);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SetTextEditor(DaisyFarm.AppController* app, [MarshalAs(UnmanagedType.U1)] bool get_menu_status)
    {
        if (get_menu_status)
        {
            return true;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.Filter = "全ファイル (*.*)|*.*|プログラム (*.exe)|*.exe";
        // With no editor set yet, the dialog starts with an empty name.
        dialog.FileName = GetTextEditorPath(app) ?? "";
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return false;
        }
        // The editor path lives at +20 of the app and is saved to the app settings at once.
        StringRootAssign((gcroot<string>*)((nint)app + 20), dialog.FileName);
        SaveAppSettings(app);
        return true;
    }
}
