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
        private static readonly object UiLock = new object();
        private static Form _uiMarshal;

        static TestEnv()
        {
            UseNewSettingsFolder();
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
            string dir = Path.Combine(Path.GetTempPath(), "fenmelia-test-" + Guid.NewGuid().ToString("N"));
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
            return (T)_uiMarshal.Invoke(work);
        }

        public static void OnUi(Action work)
        {
            OnUi<object>(delegate { work(); return null; });
        }

        private static void EnsureUiThread()
        {
            lock (UiLock)
            {
                if (_uiMarshal != null) return;
                ManualResetEvent ready = new ManualResetEvent(false);
                Thread ui = new Thread(delegate ()
                {
                    _uiMarshal = new Form();
                    IntPtr unused = _uiMarshal.Handle;
                    ready.Set();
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
