/*
 * Runs each xunit test body on one shared STA thread against a freshly shown MainForm, with
 * helpers that reach the form's non-public members by reflection, click buttons, wait for scans,
 * read grid rows and build temporary project folders. Run queues the body for that thread and
 * blocks the test thread until the body ends, then rethrows any failure. Parallel runs are turned
 * off for the assembly, so bodies execute one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TyranoTagScanner.Tests
{
    // Runs every test body on one STA thread (the form's thread) and reaches the form's private members.
    internal sealed class FormHarness : IDisposable
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once, on first use of the type, so every form and clipboard call in the tests
        /// happens on this single STA thread.
        /// </summary>
        static FormHarness()
        {
            Thread ui = new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }

        public static void Run(Action<FormHarness> body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                queue.Add(() =>
                {
                    // The harness is disposed before done is set, so the form is gone before the
                    // next queued body starts.
                    try { using (FormHarness h = new FormHarness()) body(h); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. Nothing
            // here times out, so a body that never returns blocks the test.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public MainForm Form;

        public FormHarness() { NewForm(); }

        public void NewForm()
        {
            if (Form != null && !Form.IsDisposed) Form.Close();
            Form = new MainForm();
            Form.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails with
        /// NullReferenceException; a wrong T fails the cast.
        /// </summary>
        public T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }

        public object Call(string method, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        public string Text(string control) { return Get<Control>(control).Text; }

        // Shows the page that holds the control, as a user would, then clicks it.
        public void Click(string button)
        {
            Button b = Get<Button>(button);
            // Selects every TabPage among the button's ancestors, because PerformClick raises
            // Click only when the button can be selected, and that needs it to be visible.
            for (Control c = b; c != null; c = c.Parent)
                if (c is TabPage) Get<TabControl>("tabs").SelectedTab = (TabPage)c;
            b.PerformClick();
            Application.DoEvents();
        }

        // For a handler that ends in a MessageBox: closes every other open window while it runs, and returns their titles.
        public void ClickClosingMessage(string button) { Closing(() => Click(button)); }

        public string Closing(Action act)
        {
            string titles = "";
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            // The timer ticks on this same thread while act waits in a modal loop. It copies
            // Application.OpenForms first because closing a form changes that collection. One
            // other window titled T gives "T;", and no other window gives "".
            closer.Tick += delegate { foreach (Form f in new List<Form>(Application.OpenForms.Cast<Form>())) if (f != Form) { titles += f.Text + ";"; f.Close(); } };
            closer.Start();
            act();
            closer.Stop();
            return titles;
        }

        public void Scan(string root)
        {
            Get<TextBox>("txtRoot").Text = root;
            bool completed = false;
            System.ComponentModel.BackgroundWorker worker = Get<System.ComponentModel.BackgroundWorker>("worker");
            System.ComponentModel.RunWorkerCompletedEventHandler mark = (s, e) => completed = true;
            worker.RunWorkerCompleted += mark;
            Click("btnScan");
            DateTime limit = DateTime.Now.AddSeconds(60);
            // RunWorkerCompleted is raised on this thread, so it fires only while DoEvents pumps;
            // the wait gives up after 60 seconds.
            while (!completed && DateTime.Now < limit) { Application.DoEvents(); Thread.Sleep(10); }
            worker.RunWorkerCompleted -= mark;
            Assert.True(completed, "scan did not finish");
        }

        public List<string[]> Rows(string grid, bool visibleOnly = true)
        {
            List<string[]> rows = new List<string[]>();
            foreach (DataGridViewRow row in Get<DataGridView>(grid).Rows)
            {
                // Filters hide rows rather than remove them, so visibleOnly decides whether
                // filtered-out rows count. Null cell values come back as empty strings.
                if (row.IsNewRow || (visibleOnly && !row.Visible)) continue;
                string[] cells = new string[row.Cells.Count];
                for (int i = 0; i < cells.Length; i++) cells[i] = Convert.ToString(row.Cells[i].Value);
                rows.Add(cells);
            }
            return rows;
        }

        // A small TyranoScript data folder: pairs of relative path and content.
        public static string Project(params string[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), "tts_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "scenario"));
            // Arguments are path/content pairs and an odd trailing path is ignored, so five
            // arguments write two files. The GUID folder is not deleted here.
            for (int i = 0; i + 1 < files.Length; i += 2)
            {
                string path = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return root;
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
