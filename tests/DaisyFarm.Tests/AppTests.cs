/*
 * Runs the program's start-up and app-level commands inside Ui.Run and checks what they leave
 * behind: the help files and main menu after start, the metadata name and label tables, the exit
 * prompt, the build label in the version box, and which commands refuse when no project is open.
 * The tests reach the controller through Ui.App and read some of its fields at raw byte offsets,
 * so those offsets must follow the controller's layout. Shown messages are checked through
 * Ui.Shown, and answers to the dialogs are supplied with Ui.Answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaisyFarm.Tests
{
    public unsafe class AppTests
    {
        [Fact]
        public void StartBuildsTheControllerAndTheMainWindow()
        {
            Ui.Run(() =>
            {
                Assert.True(Module1.IsReady(Ui.App));
                // Offset 4 of the controller is read as a string root holding the folder where the
                // help pages are looked up; both html files must be there.
                string folder = Module1.StringRootGet((gcroot<string>*)((nint)Ui.App + 4));
                Assert.True(File.Exists(Path.Combine(folder, "jp_help_pc.html")));
                Assert.True(File.Exists(Path.Combine(folder, "index.html")));
                Assert.True(Ui.MainForm.IsMdiContainer);
                // The four top-level menus in order are file, edit, convert and help, each with an
                // ampersand marking its access key.
                Assert.Equal(new[] { "ファイル(&F)", "編集(&E)", "変換(&C)", "ヘルプ(&H)" },
                    Ui.MainForm.MainMenuStrip.Items.Cast<ToolStripItem>().Select(item => item.Text));
            });
        }

        [Fact]
        public void MetadataTablesHoldNamesLabelsAndMarks()
        {
            Ui.Run(() =>
            {
                Assert.Equal("dc:Title", new string(Module1.MetaTypeToName(LorlalorWa.Daisy3MetaType.DcTitle)));
                // Label kind 0 gives the Japanese display label, while kind 1, in the next line,
                // gives the element name itself.
                Assert.Equal("タイトル", new string((char*)Module1.MetaTypeToLabel(LorlalorWa.Daisy3MetaType.DcTitle, 0)));
                Assert.Equal("dtb:audioFormat", new string((char*)Module1.MetaTypeToLabel(LorlalorWa.Daisy3MetaType.DtbAudioFormat, 1)));
                // Walks every value from 0 to Count - 1 and keeps those marked required, so the
                // nine names come out in enum order.
                var required = Enumerable.Range(0, (int)LorlalorWa.Daisy3MetaType.Count)
                    .Select(i => (LorlalorWa.Daisy3MetaType)i).Where(Module1.MetaTypeIsRequired)
                    .Select(t => new string(Module1.MetaTypeToName(t)));
                Assert.Equal(new[] { "dc:Title", "dc:Publisher", "dc:Date", "dc:Format", "dc:Identifier", "dc:Language",
                    "dtb:multimediaType", "dtb:multimediaContent", "dtb:totalTime" }, required);
                // The name goes in as a native narrow string, which the test frees with delete
                // after the lookup.
                sbyte* name = Module1.ToNativeString("dtb:narrator");
                Assert.Equal(LorlalorWa.Daisy3MetaType.DtbNarrator, Module1.MetaTypeFromName(name));
                Module1.delete(name);
            });
        }

        [Fact]
        public void ExitAsksAndCancelKeepsTheWindow()
        {
            Ui.Run(() =>
            {
                // 28 bytes are allocated for the controller before AppControllerInit fills them.
                AppController* app = Module1.AppControllerInit((AppController*)Module1.@new(28u));
                Form1 form = new Form1(app);
                form.Show();
                // With Cancel as the answer to the exit question, Close leaves the form
                // undisposed; with OK, the form is disposed.
                Ui.Answer("Cancel");
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.Contains("DAISY Farm: 終了しますか？", Ui.Shown);
                Ui.Answer("OK");
                form.Close();
                Assert.True(form.IsDisposed);
                Module1.DeleteAppController(app, 1u);
            });
        }

        [Fact]
        public void VersionShowsTheBuildLabel()
        {
            Ui.Run(() =>
            {
                string label = new string(Module1.GetBuildLabel());
                // The label is the last write time of the assembly file, in the yyyy/MM/dd
                // HH:mm:ss form.
                Assert.Equal(File.GetLastWriteTime(typeof(Module1).Assembly.Location).ToString("yyyy/MM/dd HH:mm:ss"), label);
                Assert.True(Module1.ShowVersion(Ui.App, false));
                Assert.Contains(Ui.Shown, text => text.Contains("ビルド: " + label));
            });
        }

        [Fact]
        public void WithNoProjectTheCommandsSayItAndTheMenusAreOff()
        {
            Ui.Run(() =>
            {
                // Every project is closed first, so each command meets the no-project case and
                // shows the same message, three times in all.
                Ui.CloseAll();
                Module1.AddFileCommand(Ui.App);
                Module1.ConvertCommand(Ui.App);
                Module1.SettingsCommand(Ui.App);
                Assert.Equal(3, Ui.Shown.Count(text => text == "DAISY Farm: プロジェクトがありません。"));
                // Calls with true return whether a command is available, which the test name ties
                // to the menus: save, close and convert are off, and new and help stay on.
                Assert.False(Module1.SaveProject(Ui.App, true));
                Assert.False(Module1.CloseProject(Ui.App, true));
                Assert.False(Module1.ConvertProject(Ui.App, true));
                Assert.True(Module1.NewProject(Ui.App, true));
                Assert.True(Module1.ShowHelp(Ui.App, true));
            });
        }
    }
}
