/*
 * Tests the settings tab and the metadata tab of a project view, and the rules for metadata
 * values. The settings test sets the controls as a user would and checks that the controller
 * follows them. It also shows that saved settings become the starting values of the next new
 * project. The metadata tests set values through the view, check that invalid ones are refused,
 * and check that accepted ones survive save and reload. A table of type, value and expected result
 * pairs is run through MetaTypeValidate.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DaisyFarm.Tests
{
    public unsafe class SettingTests
    {
        [Fact]
        public void SettingsAreSavedAndBecomeTheNextProjectsDefaults()
        {
            Ui.Run(() =>
            {
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(Ui.NewFolder(), "p.dfp"));
                // Showing the settings selects tab 3 of the active view.
                Assert.True(Module1.ShowSettings(Ui.App, false));
                ProjectView view = Module1.GetActiveProjectView(Ui.App);
                Assert.Equal(3, view.selectedTabIndex());
                // The controls of the tab, as the user changes them.
                Control[] controls = new Control[7];
                ((TabControl)view.Controls[0]).TabPages[3].Controls[0].Controls.CopyTo(controls, 0);
                ((CheckBox)controls[0]).Checked = true;
                ((CheckBox)controls[1]).Checked = false;
                ((CheckBox)controls[2]).Checked = true;
                ((ComboBox)controls[4]).SelectedIndex = 2;
                ((ComboBox)controls[6]).SelectedIndex = 1;
                // The controls are taken in collection order: 0 to 2 are check boxes, 4 and 6
                // combo boxes. The array holds 7, so CopyTo throws if the panel has more. Setting
                // the controls changes the controller at once, as the span flags show.
                Assert.True(Module1.GetSpanTen(proj) && !Module1.GetSpanPeriod(proj) && Module1.GetSpanComma(proj));
                Assert.True(Module1.SaveProject(Ui.App, false));
                // Encoding combo index 1 is saved as 1 and reads back below as ShiftJIS. Syntax
                // combo index 2 reads back as S4.
                Assert.Contains("\"encoding\": 1", File.ReadAllText(Module1.GetProjectFilePath(proj)));
                Ui.CloseAll();
                // A project created after the save starts with the saved values.
                ProjController* next = Module1.CreateProject(Ui.App, Path.Combine(Ui.NewFolder(), "q.dfp"));
                Assert.True(Module1.GetSpanTen(next) && !Module1.GetSpanPeriod(next) && Module1.GetSpanComma(next));
                Assert.Equal(LorlalorWa.SyntaxType.S4, Module1.GetSyntaxType(next));
                Assert.Equal(ProjController.Encoding.ShiftJIS, Module1.GetEncoding(next));
                // These values are saved too, so by the rule just checked they become the starting
                // values of the next project created.
                Module1.SetSpanTen(next, false);
                Module1.SetSpanComma(next, false);
                Module1.SetSyntaxType(next, LorlalorWa.SyntaxType.S2);
                Module1.SetEncoding(next, ProjController.Encoding.Auto);
                Module1.SaveProject(Ui.App, false);
                Ui.CloseAll();
            });
        }

        [Fact]
        public void MetadataIsKeptAndAnInvalidDateRefused()
        {
            Ui.Run(() =>
            {
                ProjController* proj = Module1.CreateProject(Ui.App, Path.Combine(Ui.NewFolder(), "p.dfp"));
                // The metadata grid is the first control on tab 0; row 0 is the title, and its
                // label carries an asterisk.
                DataGridView grid = (DataGridView)((TabControl)Module1.GetActiveProjectView(Ui.App).Controls[0]).TabPages[0].Controls[0];
                Assert.Equal("タイトル *", grid.Rows[0].Cells[0].Value);
                ProjectView view = Module1.GetActiveProjectView(Ui.App);
                Assert.True(view.setMetadata(LorlalorWa.Daisy3MetaType.DcTitle, "銀河鉄道の夜"));
                Assert.True(view.setMetadata(LorlalorWa.Daisy3MetaType.DcDate, "2024-05"));
                // Invalid values are refused with false: a language written as a word, and a date
                // with a thirteenth month.
                Assert.False(view.setMetadata(LorlalorWa.Daisy3MetaType.DcLanguage, "japanese"));
                Assert.False(view.setMetadata(LorlalorWa.Daisy3MetaType.DcDate, "2024-13-01"));
                Assert.True(Module1.SaveProject(Ui.App, false));
                string path = Module1.GetProjectFilePath(proj);
                Ui.CloseAll();
                // The project is reopened from disk to check what was saved.
                Module1.LoadProject(Ui.App, path);
                grid = (DataGridView)((TabControl)Module1.GetActiveProjectView(Ui.App).Controls[0]).TabPages[0].Controls[0];
                Assert.Equal("銀河鉄道の夜", grid.Rows[0].Cells[1].Value);
                // The date row has no fixed position, so any row holding the value passes.
                Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), row => (string)row.Cells[1].Value == "2024-05");
                Ui.CloseAll();
            });
        }

        [Fact]
        public void ValidationFollowsTheTypesRules()
        {
            // A bare year is a valid date, but trailing text or a two-digit year is not. A
            // lowercase language with a region passes and uppercase fails. A revision must be
            // digits only. A title of spaces fails, and the Unknown type refuses the value.
            var cases = new (LorlalorWa.Daisy3MetaType type, string value, bool valid)[]
            {
                (LorlalorWa.Daisy3MetaType.DcDate, "2024", true),
                (LorlalorWa.Daisy3MetaType.DcDate, "2024-02-30x", false),
                (LorlalorWa.Daisy3MetaType.DtbSourceDate, "24-01-01", false),
                (LorlalorWa.Daisy3MetaType.DcLanguage, "ja-JP", true),
                (LorlalorWa.Daisy3MetaType.DcLanguage, "JA", false),
                (LorlalorWa.Daisy3MetaType.DtbRevision, "12", true),
                (LorlalorWa.Daisy3MetaType.DtbRevision, "1a", false),
                (LorlalorWa.Daisy3MetaType.DcTitle, "  ", false),
                (LorlalorWa.Daisy3MetaType.Unknown, "x", false),
            };
            Ui.Run(() =>
            {
                foreach (var c in cases)
                {
                    sbyte* text = Module1.ToNativeUtf8(c.value);
                    // Each value is validated as a native UTF-8 copy, which is freed after its
                    // case. The message names the type and value of a failing case.
                    Assert.True(c.valid == Module1.MetaTypeValidate(c.type, text), c.type + " " + c.value);
                    Module1.delete(text);
                }
            });
        }
    }
}
