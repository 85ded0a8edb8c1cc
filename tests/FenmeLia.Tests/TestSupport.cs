using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenmeLia.Tests
{
    /// <summary>Temporary settings, one UI thread for every window, and waiting helpers.</summary>
    internal static class TestEnv
    {
        /// <summary>
        /// Guards the one-time creation of _uiMarshal when several threads call OnUi first.
        /// </summary>
        private static readonly object UiLock = new object();
        private static Form _uiMarshal;
        /// <summary>
        /// One folder per test run; every temporary folder is created below it.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "fenmelia-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            UseNewSettingsFolder();
            // Cleanup failures at exit are ignored so they cannot fail the run.
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(Root, true); } catch { } };
        }

        /// <summary>Points Mono's ApplicationData at a new empty folder, so a new ClientStore starts fresh.</summary>
        public static string UseNewSettingsFolder()
        {
            string dir = NewTempDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreeTcpPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 50 ms and checks once more after the deadline, so a condition met during the
        /// last sleep still counts.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public static T OnUi<T>(Func<T> work)
        {
            EnsureUiThread();
            // Control.Invoke blocks until the work has run on the UI thread and rethrows its
            // exception here.
            return (T)_uiMarshal.Invoke(work);
        }

        public static void OnUi(Action work)
        {
            OnUi<object>(delegate { work(); return null; });
        }

        /// <summary>A private field of a window (its text boxes and lists), as a person would find them on screen.</summary>
        public static T Field<T>(object owner, string name)
        {
            // An unknown field name makes GetField return null, so this fails with
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// Depth-first search of the children; root itself is never matched, and null means no
        /// match.
        /// </summary>
        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T hit = c as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Runs a click on the UI thread while a timer answers each message box it opens with the
        /// given button; returns how many boxes were answered.
        /// </summary>
        public static int ClickAnswering(Button button, DialogResult answer)
        {
            return OnUi(delegate
            {
                int answered = 0;
                // This timer ticks on the UI thread while the message box's modal loop pumps
                // messages, so it can answer a box opened by the click.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        // Message boxes are recognised only by their form type name.
                        if (f.GetType().Name.IndexOf("MessageBox", StringComparison.Ordinal) < 0) continue;
                        // A button matches by DialogResult or by text equal to the enum name, e.g.
                        // "OK".
                        Button b = Find<Button>(f, delegate (Button x) { return x.DialogResult == answer || x.Text == answer.ToString(); });
                        // A box without the wanted button is closed and still counted.
                        if (b != null) b.PerformClick(); else f.Close();
                        answered++;
                        // One box per tick; a second box waits for the next 100 ms tick.
                        break;
                    }
                };
                timer.Start();
                button.PerformClick();
                // Only boxes opened before the click returns are answered.
                timer.Dispose();
                return answered;
            });
        }

        private static void EnsureUiThread()
        {
            lock (UiLock)
            {
                if (_uiMarshal != null) return;
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread ui = new Thread(delegate ()
                {
                    // The handle must exist before Invoke is used, so it is forced before
                    // signalling ready.
                    _uiMarshal = new Form();
                    IntPtr unused = _uiMarshal.Handle;
                    ready.Set();
                    // A loop with no main form runs until the process ends; IsBackground keeps it
                    // from holding the process open.
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                ready.WaitOne();
            }
        }
    }
}
