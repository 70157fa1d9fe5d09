/*
 * Checks how the project view lists text and image files and how the file commands act on the
 * selected entry. The first control of the view is a tab control, and the first control on each of
 * its pages is a list box. List and SelectTab reach these through the active project view, with
 * tab 1 for texts and tab 2 for images. The commands act on the selected tab, so the tests select
 * a tab before calling them.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaisyFarm.Tests
{
    public unsafe class FileTests
    {
        private static ListBox List(int tab)
        {
            var view = Module1.GetActiveProjectView(Ui.App);
            return (ListBox)((TabControl)view.Controls[0]).TabPages[tab].Controls[0];
        }

        private static void SelectTab(int tab)
        {
            ((TabControl)Module1.GetActiveProjectView(Ui.App).Controls[0]).SelectedIndex = tab;
        }

        [Fact]
        public void AddedTextsAreListedOnceAndRemovalKeepsTheOrder()
        {
            Ui.Run(() =>
            {
                string folder = Ui.NewFolder();
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(folder, "p.dfp"));
                string inside = Path.Combine(folder, "one.txt");
                File.WriteAllText(inside, "x");
                Module1.ProjAddText(proj, inside);
                // Files need not exist to be added. A path inside the project folder is listed
                // relative to that folder, and one outside keeps its full path.
                Module1.ProjAddText(proj, "/tmp/two.txt");
                Module1.ProjAddText(proj, Path.Combine(folder, "three.txt"));
                // Adding one.txt a second time shows the already-added message and leaves the list
                // at three entries.
                Module1.ProjAddText(proj, inside);
                Assert.Contains(Ui.Shown, text => text.Contains("既に追加されています。"));
                Assert.Equal(new[] { "one.txt", "/tmp/two.txt", "three.txt" }, List(1).Items.Cast<string>());
                SelectTab(1);
                // With nothing selected in the list, remove and edit both report unavailable.
                Assert.False(Module1.RemoveTextFile(Ui.App, true));
                Assert.False(Module1.EditTextFile(Ui.App, true));
                List(1).SelectedIndex = 1;
                Assert.True(Module1.RemoveTextFile(Ui.App, true));
                // The remove command drops the selected entry, two.txt, and keeps the others in
                // order; one.txt stays on disk.
                Module1.RemoveFileCommand(Ui.App);
                Assert.Equal(new[] { "one.txt", "three.txt" }, List(1).Items.Cast<string>());
                Assert.True(File.Exists(inside));
                Ui.CloseAll();
            });
        }

        [Fact]
        public void EditOpensTheTextInTheTextEditor()
        {
            Ui.Run(() =>
            {
                string folder = Ui.NewFolder();
                string editor = Path.Combine(folder, "editor.sh");
                string record = Path.Combine(folder, "record");
                // A shell script stands in for the editor and writes its first argument to the
                // record file.
                File.WriteAllText(editor, "#!/bin/sh\necho \"$1\" > '" + record + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x " + editor).WaitForExit();
                // Offset 20 of the controller is read as the editor path root. It is set to the
                // script here and set back to null after the wait.
                Module1.StringRootAssign((gcroot<string>*)((nint)Ui.App + 20), editor);
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(folder, "p.dfp"));
                Module1.ProjAddText(proj, Path.Combine(folder, "本文.txt"));
                SelectTab(1);
                List(1).SelectedIndex = 0;
                Module1.EditFileCommand(Ui.App);
                // Polls up to 100 times at 50 ms, about five seconds, since the editor runs as a
                // process of its own.
                for (int wait = 0; wait < 100 && !File.Exists(record); wait++) System.Threading.Thread.Sleep(50);
                Module1.StringRootAssign((gcroot<string>*)((nint)Ui.App + 20), null);
                // The editor receives the full path of the text, not the relative name shown in
                // the list.
                Assert.Equal(Path.Combine(folder, "本文.txt"), File.ReadAllText(record).Trim());
                Ui.CloseAll();
            });
        }

        [Fact]
        public void ImagesAreAddedAndRemovedLikeTexts()
        {
            Ui.Run(() =>
            {
                string folder = Ui.NewFolder();
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(folder, "p.dfp"));
                SelectTab(2);
                // Images are listed the same way as texts, and they need not exist either.
                Module1.ProjAddImage(proj, Path.Combine(folder, "a.jpg"));
                Module1.ProjAddImage(proj, Path.Combine(folder, "b.gif"));
                Assert.Equal(new[] { "a.jpg", "b.gif" }, List(2).Items.Cast<string>());
                // Edit on the image tab is available only when an entry is selected.
                Assert.False(Module1.EditImageFile(Ui.App, true));
                List(2).SelectedIndex = 0;
                Assert.True(Module1.EditImageFile(Ui.App, true));
                Module1.RemoveFileCommand(Ui.App);
                Assert.Equal(new[] { "b.gif" }, List(2).Items.Cast<string>());
                Assert.True(Module1.SaveProject(Ui.App, false));
                // Saving writes the project as JSON with a two-space indent and LF line ends, and
                // only b.gif remains under images.
                Assert.Contains("\"images\": [\n    \"b.gif\"\n  ]", File.ReadAllText(Path.Combine(folder, "p.dfp")));
                Ui.CloseAll();
            });
        }

        [Fact]
        public void TheToolBarOnAnotherTabAsksForTheListTab()
        {
            Ui.Run(() =>
            {
                Module1.CreateProject(Ui.App, Path.Combine(Ui.NewFolder(), "p.dfp"));
                // Tab 3 is neither of the list tabs, so the add command asks for the text or image
                // tab.
                SelectTab(3);
                Module1.AddFileCommand(Ui.App);
                Assert.Contains("DAISY Farm: テキストファイルもしくは画像ファイルのタブを選択してください", Ui.Shown);
                Ui.CloseAll();
            });
        }
    }
}
