/*
 * Tests loading, saving and closing project files. Each test hands its body to Ui.Run, so it runs
 * on the thread that owns the main window. Most tests end with Ui.CloseAll, so the next test
 * starts with no project window open. A file is either made from JSON text and opened through
 * Open, or read back through Reread into a project object of its own. Reading it back that way
 * checks what a save actually wrote, apart from the controller that wrote it. Message boxes are
 * answered from the queue filled by Ui.Answer, or with OK when the queue is empty.
 */
using System.IO;
using System.Text;
using Xunit;

namespace DaisyFarm.Tests
{
    public unsafe class ProjectTests
    {
        /// <summary>
        /// JSON for a project with two texts, one relative and one absolute, every setting given,
        /// and a title whose escaped quotes must come back as plain quotes. The tests read syntax 1
        /// as SyntaxType.S3 and encoding 2 as Encoding.UTF8.
        /// </summary>
        internal const string HandWritten = "{\"texts\": [\"a.txt\", \"/tmp/b.txt\"], \"images\": [\"p.jpg\"],\n" +
            " \"settings\": {\"spanTen\": true, \"spanPeriod\": false, \"spanComma\": true, \"syntax\": 1, \"encoding\": 2},\n" +
            " \"metadata\": {\"dc:Title\": \"吾輩は\\\"猫\\\"である\", \"dc:Language\": \"ja\"}}";

        /// <summary>
        /// Writes the text as a project file in a fresh folder and opens it through LoadProject. A
        /// null result means the open failed, as AMissingOrBrokenFileGivesAMessageAndNoWindow
        /// relies on.
        /// </summary>
        internal static ProjController* Open(string text)
        {
            string path = Path.Combine(Ui.NewFolder(), "book.dfp");
            // No byte order mark is written, so the file starts directly with the JSON.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return Module1.LoadProject(Ui.App, path);
        }

        // A project file read back into a project of its own.
        private static LorlalorWa.DaisyFarmProj* Reread(string path, out LorlalorWa.DaisyFarmProj.ReadStatus status)
        {
            // The caller owns the returned project and must release it with DeleteDaisyFarmProj
            // even when the read failed, as status2 does.
            LorlalorWa.DaisyFarmProj* project = Module1.DaisyFarmProjInit((LorlalorWa.DaisyFarmProj*)Module1.@new(28u));
            sbyte* file = Module1.ToNativeUtf8(path);
            status = Module1.DaisyFarmProjRead(project, file);
            // The native copy of the path is needed only for the read and is freed right after it.
            Module1.delete(file);
            return project;
        }

        private static string Chars(CCC.JsonValue* value) => Module1.FromNativeUtf8(Module1.JsonValueGetChars(value));

        [Fact]
        public void NewProjectIsWrittenAtOnceAndOpensItsWindow()
        {
            Ui.Run(() =>
            {
                string path = Path.Combine(Ui.NewFolder(), "新しい本.dfp");
                ProjController* proj = Module1.CreateProject(Ui.App, path);
                // Creating a project writes its file at once, before any save.
                Assert.True(File.Exists(path));
                // The window title is the file name without its extension.
                Assert.Equal("新しい本", Ui.MainForm.ActiveMdiChild.Text);
                Assert.True(Module1.GetActiveProjController(Ui.App) == proj);
                LorlalorWa.DaisyFarmProj* project = Reread(path, out var status);
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.Success, status);
                // The file of a new project holds an empty text list.
                Assert.Equal(0u, Module1.JsonValueCount((CCC.JsonValue*)Module1.ProjTextList(project)));
                Module1.DeleteDaisyFarmProj(project, 1u);
                Ui.CloseAll();
            });
        }

        [Fact]
        public void OpenShowsTheListsAndSettingsOfTheFile()
        {
            Ui.Run(() =>
            {
                ProjController* proj = Open(HandWritten);
                Assert.True(proj != null);
                // Tab 1 lists the texts in file order, with the relative and the absolute path
                // shown exactly as written.
                ListBox(1, out var texts);
                Assert.Equal(new object[] { "a.txt", "/tmp/b.txt" }, texts);
                Assert.True(Module1.GetSpanTen(proj) && !Module1.GetSpanPeriod(proj) && Module1.GetSpanComma(proj));
                Assert.Equal(LorlalorWa.SyntaxType.S3, Module1.GetSyntaxType(proj));
                Assert.Equal(ProjController.Encoding.UTF8, Module1.GetEncoding(proj));
                Assert.Equal("吾輩は\"猫\"である", Chars(Module1.JsonDictGetNamed(Module1.ProjMetadata(Module1.ProjProject(proj)), "dc:Title")));
                Ui.CloseAll();
            });
        }

        /// <summary>
        /// Copies the items of the list box that is the first control on the given tab page. It
        /// depends on the first control of the active project view being its TabControl.
        /// </summary>
        private static void ListBox(int tab, out object[] items)
        {
            var view = Module1.GetActiveProjectView(Ui.App);
            var list = (System.Windows.Forms.ListBox)((System.Windows.Forms.TabControl)view.Controls[0]).TabPages[tab].Controls[0];
            items = new object[list.Items.Count];
            list.Items.CopyTo(items, 0);
        }

        [Fact]
        public void AMissingOrBrokenFileGivesAMessageAndNoWindow()
        {
            Ui.Run(() =>
            {
                // Closing first means the ActiveMdiChild check below shows that none of the failed
                // opens left a window, rather than one left by an earlier test.
                Ui.CloseAll();
                Assert.True(Module1.LoadProject(Ui.App, Path.Combine(Ui.NewFolder(), "none.dfp")) == null);
                // Well-formed JSON with numbers where the text list needs strings counts as a
                // format error, like the truncated text on the next line.
                Assert.True(Open("{\"texts\": [1, 2]}") == null);
                Assert.True(Open("{\"texts\": [\"a\"") == null);
                Assert.Null(Ui.MainForm.ActiveMdiChild);
                // Ui.Shown holds every message box answered during this body. One is expected for
                // the missing file and exactly two for the two malformed files.
                Assert.Contains(Ui.Shown, text => text.Contains("プロジェクトファイルが開けません。"));
                Assert.Equal(2, Ui.Shown.FindAll(text => text.Contains("形式が正しくありません")).Count);
            });
        }

        [Fact]
        public void SaveWritesSettingsAndMetadataBack()
        {
            Ui.Run(() =>
            {
                ProjController* proj = Open(HandWritten);
                Module1.SetSpanPeriod(proj, true);
                Module1.SetSyntaxType(proj, LorlalorWa.SyntaxType.S4);
                // The publisher value holds a backslash and a newline, which must survive escaping
                // on write and unescaping on read.
                Module1.GetActiveProjectView(Ui.App).setMetadata(LorlalorWa.Daisy3MetaType.DcPublisher, "出版\\社\n");
                Assert.True(Module1.SaveProject(Ui.App, false));
                // Reading the saved file into a separate project checks what is on disk, not what
                // the controller still holds.
                LorlalorWa.DaisyFarmProj* project = Reread(Module1.GetProjectFilePath(proj), out var status);
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.Success, status);
                CCC.JsonDict* settings = Module1.ProjSettings(project);
                Assert.True(Module1.JsonValueGetOr(Module1.JsonDictGetNamed(settings, "spanPeriod"), false));
                // S4 is written as 2, one above the 1 that HandWritten uses for S3.
                Assert.Equal(2, Module1.JsonValueGetOr(Module1.JsonDictGetNamed(settings, "syntax"), 0));
                CCC.JsonDict* metadata = Module1.ProjMetadata(project);
                Assert.Equal("出版\\社\n", Chars(Module1.JsonDictGetNamed(metadata, "dc:Publisher")));
                // Values the test did not touch, such as the title and the second text, are kept
                // by the save.
                Assert.Equal("吾輩は\"猫\"である", Chars(Module1.JsonDictGetNamed(metadata, "dc:Title")));
                Assert.Equal("/tmp/b.txt", Chars(Module1.JsonValueAt((CCC.JsonValue*)Module1.ProjTextList(project), 1)));
                Module1.DeleteDaisyFarmProj(project, 1u);
                Ui.CloseAll();
            });
        }

        [Fact]
        public void CloseAsksAndEachProjectClosesOnItsOwn()
        {
            Ui.Run(() =>
            {
                Ui.CloseAll();
                ProjController* first = Open(HandWritten);
                // The first view is held so it can be closed after the second project has become
                // the active one.
                ProjectView firstView = Module1.GetProjectView(first);
                ProjController* second = Open(HandWritten);
                string secondPath = Module1.GetProjectFilePath(second);
                // CloseProject acts on the active project, the second one. Cancel, queued for its
                // prompt, makes the call return false, and both windows stay open.
                Ui.Answer("Cancel");
                Assert.False(Module1.CloseProject(Ui.App, false));
                Assert.Equal(2, Ui.MainForm.MdiChildren.Length);
                // The close box of the window behind goes through ProjRequestClose for its own project.
                Ui.Answer("No");
                // Closing the window behind goes through a prompt of its own. With No, the view is
                // disposed, its controller link is cleared, and the second project becomes active.
                firstView.Close();
                Assert.True(firstView.IsDisposed);
                Assert.True(firstView.getProjController() == null);
                Assert.True(Module1.GetActiveProjController(Ui.App) == second);
                Module1.SetSpanPeriod(second, true);
                // After a change, Yes at the close prompt saves before closing, so the file on
                // disk shows the new value.
                Ui.Answer("Yes");
                Assert.True(Module1.CloseProject(Ui.App, false));
                Assert.Empty(Ui.MainForm.MdiChildren);
                // The writer puts one space after each colon.
                Assert.Contains("\"spanPeriod\": true", File.ReadAllText(secondPath));
            });
        }

        [Fact]
        public void TheFileRulesHold()
        {
            Ui.Run(() =>
            {
                string folder = Ui.NewFolder();
                string path = Path.Combine(folder, "rules.dfp");
                File.WriteAllText(path, "{\"metadata\": {\"x\": \"\\u00e9\\t\\\\\"}, \"extra\": [[1, {\"a\": null}], -3]}");
                LorlalorWa.DaisyFarmProj* project = Reread(path, out var status);
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.Success, status);
                Assert.Equal("é\t\\", Chars(Module1.JsonDictGetNamed(Module1.ProjMetadata(project), "x")));
                // Relative inside the base, full outside it; a duplicate is refused.
                sbyte* basePath = Module1.ToNativeUtf8(folder);
                // Paths under the text base are stored relative to it; other paths are stored as
                // given.
                Module1.DaisyFarmProjSetTextBase(project, basePath);
                sbyte* inside = Module1.ToNativeUtf8(Path.Combine(folder, "sub", "a.txt"));
                sbyte* outside = Module1.ToNativeUtf8("/elsewhere/b.txt");
                Assert.True(Module1.DaisyFarmProjAddText(project, inside));
                Assert.True(Module1.DaisyFarmProjAddText(project, outside));
                Assert.False(Module1.DaisyFarmProjAddText(project, inside));
                // Path.Combine gives the expected relative path with the platform's own separator.
                Assert.Equal(Path.Combine("sub", "a.txt"), Chars((CCC.JsonValue*)Module1.DaisyFarmProjTextAt(project, 0)));
                Assert.Equal("/elsewhere/b.txt", Chars((CCC.JsonValue*)Module1.DaisyFarmProjTextAt(project, 1)));
                Assert.True(Module1.DaisyFarmProjWrite(project, Module1.ToNativeUtf8(path)));
                string written = File.ReadAllText(path);
                // The writer indents two spaces per level and puts each array or object member on
                // its own line. For example, "extra" gets 2 spaces, its items 4, the inner array's
                // items 6, and the inner object's member 8.
                Assert.Contains("\"extra\": [\n    [\n      1,\n      {\n        \"a\": null\n      }\n    ],\n    -3\n  ]", written);
                // The read status was captured before the project is released.
                Module1.DeleteDaisyFarmProj(project, 1u);
                // A top-level array and text after the closing brace are format errors; a missing
                // file is an open error.
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.FormatError, status2(folder, "[1, 2]"));
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.FormatError, status2(folder, "{\"a\": 1} x"));
                Assert.Equal(LorlalorWa.DaisyFarmProj.ReadStatus.OpenError, status2(folder, null));
            });
        }

        /// <summary>
        /// Every call uses the same file name in the folder, so each call replaces the previous
        /// file. A null text deletes the file, so the next read finds nothing.
        /// </summary>
        private static string WriteText(string folder, string text)
        {
            string path = Path.Combine(folder, "x.dfp");
            if (text == null) File.Delete(path); else File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Reads the text as a project file, releases the project and returns only the status of
        /// the read.
        /// </summary>
        private static LorlalorWa.DaisyFarmProj.ReadStatus status2(string folder, string text)
        {
            LorlalorWa.DaisyFarmProj* project = Reread(WriteText(folder, text), out var status);
            Module1.DeleteDaisyFarmProj(project, 1u);
            return status;
        }
    }
}
