using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainFormStartsItsHostShowsTheTechnicianAndEndsTheAccess()
        {
            TestEnv.UseNewSettingsFolder();
            MainForm form = TestEnv.OnUi(delegate { MainForm f = new MainForm(false, true, null, null); f.Show(); return f; });
            try
            {
                Label badge = TestEnv.Field<Label>(form, "_lblServerStateBadge");
                // With no relay set, the badge shows LAN mode once the host has started. Waiting
                // for it makes sure the host is listening before the client connects.
                Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return badge.Text; }) == "● Modo LAN (sem servidor Relay)"; }));
                // The form has saved its config by now, so a new store gives the port and password
                // the host is using.
                AppConfig saved = new ClientStore().Config;
                RemoteClient client = new RemoteClient();
                client.TechnicianName = "Ana";
                string error, reason = null;
                Assert.True(client.Connect("127.0.0.1:" + saved.PreferredTcpPort, saved.AccessPassword, "FILES", 5000, out error), error);
                client.OnDisconnected += delegate (string r) { reason = r; };

                Label status = TestEnv.Field<Label>(form, "_lblHostStatus");
                // The host status label must show the name of the connected technician.
                Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return status.Text; }).Contains("Ana"); }));
                TestEnv.OnUi(delegate { TestEnv.Field<Button>(form, "_btnDisconnectVisitors").PerformClick(); });
                // "Disconnect visitors" must drop the client, which shows up as a non-null reason
                // in OnDisconnected.
                Assert.True(TestEnv.WaitUntil(delegate { return reason != null; }));
            }
            finally
            {
                TestEnv.OnUi(delegate { form.Close(); });
            }
        }

        private static Process Launch(string args, string configHome)
        {
            // The built assembly runs under mono as a separate process, so the single-instance
            // behaviour is tested across real processes.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            // XDG_CONFIG_HOME points the child at this test's folder, so every launch with the
            // same folder shares FenmeLia/instance.lock and the saved config.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            return Process.Start(psi);
        }

        private static void Stop(Process p)
        {
            // Errors are ignored because the process can exit between the HasExited check and
            // Kill. This runs in finally blocks, where a throw would hide the real failure.
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
        }

        [Fact]
        public void SecondLaunchHandsItsTargetToTheRunningInstance()
        {
            using (HostServer remote = HostServerTests.StartHost("acesso1", TestEnv.NewTempDir()))
            {
                List<string> technicians = new List<string>();
                remote.OnTechnicianConnected += delegate (string tech, string mode) { lock (technicians) technicians.Add(tech); };
                string configHome = TestEnv.UseNewSettingsFolder();
                ClientStore store = new ClientStore();
                store.Config.TechnicianName = "Instância";
                store.SaveConfig();
                store.AddOrUpdateClient(new SavedClient { Name = "Remoto", AddressOrId = "127.0.0.1:" + remote.TcpPort, Password = "acesso1" });

                Process first = Launch("--test-gui", configHome);
                try
                {
                    // The lock file shows the first instance is up. The 20 s limit leaves time for
                    // mono to start.
                    Assert.True(TestEnv.WaitUntil(delegate { return File.Exists(Path.Combine(configHome, "FenmeLia", "instance.lock")); }, 20000));
                    Process second = Launch("127.0.0.1:" + remote.TcpPort, configHome);
                    // The second launch must hand over its target and exit with code 0. The first
                    // instance makes the connection, as the configured technician name "Instância"
                    // proves.
                    Assert.True(second.WaitForExit(20000));
                    Assert.Equal(0, second.ExitCode);
                    Assert.True(TestEnv.WaitUntil(delegate { lock (technicians) return technicians.Contains("Instância"); }, 20000));
                }
                finally
                {
                    Stop(first);
                }
            }
        }

        [Fact]
        public void AfterAnUpdateTheNewInstanceWaitsForTheOldOneToLeaveAndThenRuns()
        {
            string configHome = TestEnv.UseNewSettingsFolder();
            string lockPath = Path.Combine(configHome, "FenmeLia", "instance.lock");
            Process old = Launch("--test-gui", configHome);
            Process updated = null;
            try
            {
                Assert.True(TestEnv.WaitUntil(delegate { return File.Exists(lockPath); }, 20000));
                // With --after-update and the old PID, the new instance must keep waiting while
                // that process lives, so it must still be running after 3 s.
                updated = Launch("--test-gui --after-update " + old.Id, configHome);
                Assert.False(updated.WaitForExit(3000), "the updated instance left while the old one ran");
                Stop(old);
                Assert.True(TestEnv.WaitUntil(delegate
                {
                    // Probe: if locking byte 0 throws IOException, another process holds the
                    // instance lock. If the lock succeeds, it is released again and polling goes
                    // on.
                    using (FileStream f = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        try { f.Lock(0, 1); f.Unlock(0, 1); return false; }
                        catch (IOException) { return true; }
                    }
                }, 20000), "the updated instance never took the instance lock");
                Assert.False(updated.HasExited);
            }
            finally
            {
                Stop(old);
                if (updated != null) Stop(updated);
            }
        }

        [Fact]
        public void RelayCommandServesHostsAndOnlineQueries()
        {
            int port = TestEnv.FreeTcpPort();
            Process relay = Launch("--relay " + port, TestEnv.NewTempDir());
            try
            {
                // The relay's first output line names its TCP port. Reading it also blocks until
                // the relay has started.
                Assert.Contains("porta TCP " + port, relay.StandardOutput.ReadLine());
                using (RelayHostAgent agent = new RelayHostAgent("123123123", "127.0.0.1:" + port, null))
                {
                    Assert.True(TestEnv.WaitUntil(delegate { return agent.IsConnected; }));
                    Assert.Contains("123123123", RelayConnector.QueryOnlineIds("127.0.0.1:" + port, new[] { "123123123" }, 3000));
                }
            }
            finally
            {
                Stop(relay);
            }
        }
    }
}
