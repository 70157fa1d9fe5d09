using System;
using System.Windows.Forms;

namespace DaisyFarm
{
    /// <summary>
    /// The MDI main window. Each menu item calls its Module1 handler with false; when a menu
    /// opens, each item is enabled by the same handler called with true.
    /// </summary>
    internal unsafe class Form1 : Form
    {
        /// <summary>
        /// One delegate serves two uses: called with false it runs the command, and called with
        /// true it reports whether the item is enabled.
        /// </summary>
        private delegate bool Handler(AppController* app, bool get_menu_status);
        private delegate void Command(AppController* app);

        private readonly AppController* app;

        internal Form1(AppController* app)
        {
            this.app = app;
            Module1.AppSetForm(app, this);
            Text = "DAISY Farm";
            IsMdiContainer = true;
            Width = 800;
            Height = 600;
            MenuStrip menu = new MenuStrip();
            menu.Items.Add(buildMenu("ファイル(&F)",
                "新規プロジェクト(&N)", (Handler)Module1.NewProject,
                "開く(&O)", (Handler)Module1.OpenProject,
                "上書き保存(&S)", (Handler)Module1.SaveProject,
                "閉じる(&C)", (Handler)Module1.CloseProject,
                "テキストエディタの設定(&E)", (Handler)Module1.SetTextEditor,
                "終了(&X)", (Handler)exitApplication));
            menu.Items.Add(buildMenu("編集(&E)",
                "テキストファイルの追加", (Handler)Module1.AddTextFile,
                "テキストファイルの編集", (Handler)Module1.EditTextFile,
                "テキストファイルの削除", (Handler)Module1.RemoveTextFile,
                "画像ファイルの追加", (Handler)Module1.AddImageFile,
                "画像ファイルの編集", (Handler)Module1.EditImageFile,
                "画像ファイルの削除", (Handler)Module1.RemoveImageFile));
            menu.Items.Add(buildMenu("変換(&C)",
                "変換", (Handler)Module1.ConvertProject,
                "プレビュー", (Handler)Module1.PreviewProject,
                "出力のクリア", (Handler)Module1.ClearOutput,
                "設定", (Handler)Module1.ShowSettings));
            menu.Items.Add(buildMenu("ヘルプ(&H)",
                "ヘルプ", (Handler)Module1.ShowHelp,
                "目次", (Handler)Module1.ShowHelpIndex,
                "バージョン情報", (Handler)Module1.ShowVersion));
            ToolStrip tools = new ToolStrip();
            tools.Items.Add(buildButton("追加", Module1.AddFileCommand));
            tools.Items.Add(buildButton("編集", Module1.EditFileCommand));
            tools.Items.Add(buildButton("削除", Module1.RemoveFileCommand));
            tools.Items.Add(new ToolStripSeparator());
            tools.Items.Add(buildButton("変換", Module1.ConvertCommand));
            tools.Items.Add(buildButton("出力のクリア", Module1.ClearOutputCommand));
            tools.Items.Add(buildButton("プレビュー", Module1.PreviewCommand));
            tools.Items.Add(buildButton("設定", Module1.SettingsCommand));
            // The menu is added last, so it docks above the toolbar.
            Controls.Add(tools);
            Controls.Add(menu);
            MainMenuStrip = menu;
            FormClosing += onFormClosing;
        }

        private ToolStripMenuItem buildMenu(string title, params object[] items)
        {
            ToolStripMenuItem menu = new ToolStripMenuItem(title);
            // Items alternate a title and its Handler; an odd count fails on the missing handler.
            for (int index = 0; index < items.Length; index += 2)
            {
                Handler handler = (Handler)items[index + 1];
                ToolStripMenuItem item = new ToolStripMenuItem((string)items[index]);
                item.Click += (sender, e) => handler(app, false);
                // The handler is kept in Tag so DropDownOpening can ask it for the item's state.
                item.Tag = handler;
                menu.DropDownItems.Add(item);
            }
            // Enabled states are recomputed each time the menu opens; nothing updates them in
            // between.
            menu.DropDownOpening += (sender, e) =>
            {
                foreach (ToolStripItem item in menu.DropDownItems)
                {
                    item.Enabled = ((Handler)item.Tag)(app, true);
                }
            };
            return menu;
        }

        private ToolStripButton buildButton(string title, Command command)
        {
            ToolStripButton button = new ToolStripButton(title);
            button.Click += (sender, e) => command(app);
            return button;
        }

        /// <summary>
        /// Exit is always enabled.
        /// </summary>
        private bool exitApplication(AppController* app, bool get_menu_status)
        {
            if (!get_menu_status)
            {
                Close();
            }
            return true;
        }

        private void onFormClosing(object sender, FormClosingEventArgs e)
        {
            // Declining the exit prompt stops before any project is touched.
            if (!Module1.ConfirmExit(app))
            {
                e.Cancel = true;
                return;
            }
            foreach (Form child in MdiChildren)
            {
                // CloseProject receives only the app, so each child is activated first to be the
                // one it closes. A refusal cancels the exit; projects already closed stay closed.
                child.Activate();
                if (!Module1.CloseProject(app, false))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
    }
}
