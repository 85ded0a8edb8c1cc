using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Entry point: "FenmeLia.exe [--minimized] [--test-gui] [--after-update &lt;pid&gt;] [target]" opens the
    /// main window (one instance per user); "FenmeLia.exe --relay [port]" runs the relay server.
    /// </summary>
    public static class Program
    {
        private const string ShowPanelEventName = "FenmeLia_ShowPanel_Event";

        /// <summary>Where a second launch leaves its connect target for the running instance.</summary>
        public static readonly string PendingConnectFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenmeLia", "pending_connect.txt");

        [STAThread]
        public static int Main(string[] args)
        {
            bool startMinimized = false;
            bool testGui = false;
            int afterUpdatePid = 0;
            string target = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (string.Equals(a, "--relay", StringComparison.OrdinalIgnoreCase))
                {
                    int port = RelayServer.DefaultRelayPort;
                    if (i + 1 < args.Length) int.TryParse(args[i + 1], out port);
                    return RunRelay(port);
                }
                if (string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase)) startMinimized = true;
                else if (string.Equals(a, "--test-gui", StringComparison.OrdinalIgnoreCase)) testGui = true;
                else if (string.Equals(a, "--after-update", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out afterUpdatePid);
                else if (!a.StartsWith("--", StringComparison.Ordinal)) target = a;
            }

            // After a remote update the old process must be gone before this one takes the ports.
            // Mono's WaitForExit returns at once for a process that is not this one's child, so the
            // wait goes on until GetProcessById no longer finds it (it throws then), for at most 15 s.
            if (afterUpdatePid > 0)
            {
                Stopwatch waited = Stopwatch.StartNew();
                try
                {
                    while (waited.ElapsedMilliseconds < 15000)
                    {
                        using (Process old = Process.GetProcessById(afterUpdatePid))
                            if (old.WaitForExit(200)) break;
                        Thread.Sleep(200);
                    }
                }
                catch { }
            }

            bool createdNew;
            EventWaitHandle showPanelEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowPanelEventName, out createdNew);
            if (!createdNew || !TryLockInstance())
            {
                // Another instance is running: hand it the target (or just wake it) and leave.
                if (!string.IsNullOrEmpty(target))
                {
                    try
                    {
                        // Written beside it and moved into place, so the running instance never
                        // reads it half-written.
                        Directory.CreateDirectory(Path.GetDirectoryName(PendingConnectFile));
                        string temp = PendingConnectFile + ".tmp";
                        File.WriteAllText(temp, target, Encoding.UTF8);
                        File.Delete(PendingConnectFile);
                        File.Move(temp, PendingConnectFile);
                    }
                    catch { }
                }
                showPanelEvent.Set();
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(startMinimized, testGui, showPanelEvent, target));
            return 0;
        }

        private static FileStream _instanceLock;

        /// <summary>
        /// Mono keeps named wait handles inside one process, so a lock on a file in the settings
        /// folder is what tells a second process that an instance is already running.
        /// </summary>
        private static bool TryLockInstance()
        {
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(PendingConnectFile), "instance.lock");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                _instanceLock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                _instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static int RunRelay(int port)
        {
            using (RelayServer relay = new RelayServer(port))
            {
                relay.OnLog += delegate (string msg) { Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg); };
                Console.WriteLine("FenmeLia Relay v" + Protocol.AppVersion + " ativo na porta TCP " + relay.Port + " (TCP + WebSocket). Ctrl+C encerra.");
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
