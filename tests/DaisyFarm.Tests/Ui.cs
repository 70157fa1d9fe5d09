/*
 * A static constructor starts a background STA thread that starts the engine, builds App and shows
 * the main form. That thread then runs queued bodies one at a time, and Run posts a body and
 * blocks until it finishes. A Windows Forms timer on the same thread calls answer every 30 ms. The
 * timer also ticks while a modal message box pumps messages, so a box opened inside a body is
 * clicked from the queue that Answer fills. Shown and answers are cleared at the start of each
 * body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DaisyFarm.Tests
{
    /// <summary>
    /// Runs test bodies on one STA thread, where the engine is started and the main window of
    /// the program lives, and answers the message boxes that the program shows.
    /// </summary>
    internal static unsafe class Ui
    {
        /// <summary>
        /// Bodies waiting to run on the UI thread, taken in the order they were added.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Buttons for the next message boxes, oldest first.
        /// </summary>
        private static readonly Queue<string> answers = new Queue<string>();
        /// <summary>
        /// The title and text of each message box answered during the current body.
        /// </summary>
        internal static readonly List<string> Shown = new List<string>();
        internal static AppController* App;

        static Ui()
        {
            Thread thread = new Thread(() =>
            {
                Module1.EngineStartup();
                // App is set before the loop below starts, so every body sees it.
                App = Module1.AppControllerInit((AppController*)Module1.@new(28u));
                Form1 form = new Form1(App);
                form.Show();
                // Ticks arrive through the message loop of this thread, which runs while a body
                // shows a modal box; that is when answer finds one.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 30;
                timer.Tick += (sender, e) => answer();
                timer.Start();
                // Nothing marks work as complete, so this loop waits for bodies for the life of
                // the thread. Being a background thread, it does not keep the process alive.
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        internal static void Run(Action body)
        {
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    Shown.Clear();
                    answers.Clear();
                    // The exception is kept and rethrown on the calling thread, because one thrown
                    // here would end the loop and every later test with it.
                    try { body(); } catch (Exception e) { failure = e; }
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null)
            {
                // The wrapper keeps the original exception and its stack as the inner exception.
                throw new TargetInvocationException(failure.Message, failure);
            }
        }

        // The next message boxes are answered with these buttons ("OK", "Cancel", "Yes", "No").
        internal static void Answer(params string[] buttons)
        {
            // Button names are compared against the button text with the & mnemonic marker
            // removed.
            foreach (string button in buttons) answers.Enqueue(button);
        }

        private static void answer()
        {
            foreach (Form form in Application.OpenForms)
            {
                // Only visible message box forms are answered, found by their type name.
                if (form.GetType().Name != "MessageBoxForm" || !form.Visible) continue;
                // The message text sits in a non-public field read by reflection; if the field is
                // absent, only the title is recorded.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Shown.Add(form.Text + ": " + text?.GetValue(form));
                // When nothing is queued, OK is clicked.
                string wanted = answers.Count > 0 ? answers.Dequeue() : "OK";
                foreach (Control control in form.Controls)
                {
                    if (control is Button button && button.Text.Replace("&", "") == wanted)
                    {
                        button.PerformClick();
                        return;
                    }
                }
                // If no button matches, the box is closed instead.
                form.Close();
                // One box is handled per tick; any further box waits for a later tick.
                return;
            }
        }

        internal static Form1 MainForm => Module1.FormRootGet((gcroot<DaisyFarm.Form1>*)App);

        internal static string NewFolder()
        {
            // The GUID in "N" form gives every call a folder of its own.
            string folder = Path.Combine(Path.GetTempPath(), "daisyfarm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Closes every project window without asking.
        internal static void CloseAll()
        {
            // MdiChildren returns an array, so closing windows does not disturb the loop. Each
            // window is activated because CloseProject acts on the active project, and No declines
            // saving changes.
            foreach (Form child in MainForm.MdiChildren)
            {
                child.Activate();
                Answer("No");
                Module1.CloseProject(App, false);
            }
        }
    }
}
