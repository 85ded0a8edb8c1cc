using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenmeLia.Tests
{
    public class HostServerTests
    {
        internal static HostServer StartHost(string password, string sharedFolder)
        {
            return TestEnv.OnUi(delegate { return new HostServer(password, sharedFolder, Protocol.DefaultTcpPort); });
        }

        internal static RemoteClient Connect(HostServer host, string password, string mode)
        {
            RemoteClient client = new RemoteClient();
            client.TechnicianName = "Tec";
            string error;
            Assert.True(client.Connect("127.0.0.1:" + host.TcpPort, password, mode, 5000, out error), error);
            return client;
        }

        [Fact]
        public void AcceptsAccessOrUnattendedPasswordAndRefusesAWrongOne()
        {
            using (HostServer host = StartHost("acesso1", TestEnv.NewTempDir()))
            {
                host.UnattendedPassword = "fixa|99";
                List<string> connected = new List<string>();
                host.OnTechnicianConnected += delegate (string tech, string mode) { lock (connected) connected.Add(tech + "/" + mode); };

                using (RemoteClient byAccess = Connect(host, "acesso1", "FILES"))
                using (RemoteClient byUnattended = Connect(host, "fixa|99", "FILES"))
                {
                    Assert.True(byAccess.IsEncrypted);
                    Assert.Equal(Protocol.AppVersion, byAccess.RemoteVersion);
                    Assert.True(TestEnv.WaitUntil(delegate { return host.ActiveSessionCount == 2; }));
                    Assert.Equal("Tec", host.ActiveTechnicianName);
                    lock (connected) Assert.Contains("Tec/FILES", connected);

                    string error;
                    RemoteClient wrong = new RemoteClient();
                    Assert.False(wrong.Connect("127.0.0.1:" + host.TcpPort, "errada", "FILES", 5000, out error));
                    Assert.Contains("Senha incorreta", error);

                    string reason = null;
                    byAccess.OnDisconnected += delegate (string r) { reason = r; };
                    host.DisconnectAllClients();
                    Assert.True(TestEnv.WaitUntil(delegate { return reason != null && host.ActiveSessionCount == 0; }));
                }
            }
        }

        [Fact]
        public void ConnectsByIdOnTheLanAndThroughTheRelay()
        {
            using (HostServer host = StartHost("acesso1", TestEnv.NewTempDir()))
            {
                RemoteClient lan = new RemoteClient();
                string error;
                Assert.True(lan.Connect(host.FormattedDeviceId, "acesso1", "FILES", 5000, out error), error);
                Assert.Equal(host.TcpPort, lan.ResolvedPort);
                Assert.False(lan.ConnectedViaRelay);
                lan.Dispose();

                List<DiscoveredPeer> peers = Protocol.DiscoverLanPeers(1500, "");
                Assert.Contains(peers, delegate (DiscoveredPeer p) { return p.DeviceId == host.DeviceId && p.TcpPort == host.TcpPort; });

                int relayPort = TestEnv.FreeTcpPort();
                using (RelayServer relay = new RelayServer(relayPort))
                {
                    bool online = false;
                    host.OnRelayStatusChanged += delegate (bool ok, string text) { online = ok; };
                    host.SetRelayServer("127.0.0.1:" + relayPort);
                    Assert.True(TestEnv.WaitUntil(delegate { return online; }));

                    RemoteClient viaRelay = new RemoteClient();
                    viaRelay.RelayServerAddress = "127.0.0.1:" + relayPort;
                    Assert.True(viaRelay.Connect(host.DeviceId, "acesso1", "FILES", 5000, out error), error);
                    Assert.True(viaRelay.ConnectedViaRelay);
                    string pingOk = null;
                    viaRelay.OnPingReply += delegate (long ms) { pingOk = "ok"; };
                    viaRelay.SendPing();
                    Assert.True(TestEnv.WaitUntil(delegate { return pingOk != null; }));
                    viaRelay.Dispose();
                }
            }
        }

        [Fact]
        public void ListsUploadsAndDownloadsSharedFiles()
        {
            string shared = TestEnv.NewTempDir();
            string local = TestEnv.NewTempDir();
            File.WriteAllText(Path.Combine(shared, "relatorio.txt"), "conteúdo do host");
            File.WriteAllBytes(Path.Combine(local, "envio.bin"), new byte[150000]);
            using (HostServer host = StartHost("acesso1", shared))
            using (RemoteClient client = Connect(host, "acesso1", "FILES"))
            {
                List<RemoteFileEntry> listed = null;
                List<string> done = new List<string>();
                client.OnFileListReceived += delegate (List<RemoteFileEntry> entries) { listed = entries; };
                client.OnFileTransferCompleted += delegate (string name, string detail, bool upload, bool ok)
                {
                    lock (done) done.Add(name + (upload ? ":up:" : ":down:") + ok);
                };

                client.RequestFileList();
                Assert.True(TestEnv.WaitUntil(delegate { return listed != null; }));
                Assert.Equal("relatorio.txt", Assert.Single(listed).Name);
                Assert.Equal(new FileInfo(Path.Combine(shared, "relatorio.txt")).Length, listed[0].Size);

                Assert.True(client.SendFileSync(Path.Combine(local, "envio.bin")));
                Assert.True(TestEnv.WaitUntil(delegate { lock (done) return done.Contains("envio.bin:up:True"); }));
                Assert.Equal(150000, new FileInfo(Path.Combine(shared, "envio.bin")).Length);

                client.RequestFileDownload("relatorio.txt", local);
                Assert.True(TestEnv.WaitUntil(delegate { lock (done) return done.Contains("relatorio.txt:down:True"); }));
                Assert.Equal("conteúdo do host", File.ReadAllText(Path.Combine(local, "relatorio.txt")));

                client.RequestFileDownload("nao-existe.txt", local);
                Assert.True(TestEnv.WaitUntil(delegate { lock (done) return done.Contains("nao-existe.txt:down:False"); }));

                // A download that can't be written where it goes fails alone; the session stays.
                string taken = TestEnv.NewTempDir();
                Directory.CreateDirectory(Path.Combine(taken, "relatorio.txt"));
                client.RequestFileDownload("relatorio.txt", taken);
                Assert.True(TestEnv.WaitUntil(delegate { lock (done) return done.Contains("relatorio.txt:down:False"); }));
                Assert.True(client.IsConnected);
            }
        }

        [Fact]
        public void ChatsBothWaysAnswersPingAndSystemInfo()
        {
            using (HostServer host = StartHost("acesso1", TestEnv.NewTempDir()))
            using (RemoteClient client = Connect(host, "acesso1", "FILES"))
            {
                string atHost = null, atClient = null, info = null;
                long ping = -1;
                host.OnChatMessageReceived += delegate (string sender, string text) { atHost = sender + ": " + text; };
                client.OnChatMessageReceived += delegate (string sender, string text) { atClient = sender + ": " + text; };
                client.OnPingReply += delegate (long ms) { ping = ms; };
                client.OnSystemInfoReceived += delegate (string text) { info = text; };

                client.SendChatMessage("Tec", "Bom dia");
                Assert.True(TestEnv.WaitUntil(delegate { return host.ActiveSessionCount == 1; }));
                host.SendChatMessage("Pode entrar");
                client.SendPing();
                client.SendRemoteAction("SYSINFO");

                Assert.True(TestEnv.WaitUntil(delegate { return atHost != null && atClient != null && ping >= 0 && info != null; }));
                Assert.Equal("Tec: Bom dia", atHost);
                Assert.Equal(Environment.UserName + ": Pode entrar", atClient);
                Assert.Contains(Environment.MachineName, info);
                Assert.Contains(Protocol.AppVersion, info);
            }
        }
        [Fact]
        public void ClipboardTravelsBothWaysWithoutEchoAndUpdatesMustBeExecutables()
        {
            using (HostServer host = StartHost("acesso1", TestEnv.NewTempDir()))
            using (RemoteClient client = Connect(host, "acesso1", "SCREEN"))
            {
                List<string> clips = new List<string>();
                string update = null;
                client.OnClipboardReceived += delegate (string text) { lock (clips) clips.Add(text); };
                client.OnRemoteSelfUpdateResult += delegate (bool ok, string text) { update = ok + "|" + text; };

                client.SendClipboard("do técnico");
                Assert.True(TestEnv.WaitUntil(delegate { return TestEnv.OnUi(delegate { return Clipboard.GetText(); }) == "do técnico"; }), "host clipboard: " + TestEnv.OnUi(delegate { return Clipboard.GetText(); }));
                // The host's first clipboard poll of a session (once a second) only notes what is there.
                Thread.Sleep(1500);
                TestEnv.OnUi(delegate { Clipboard.SetDataObject("do cliente", false); });
                Assert.True(TestEnv.WaitUntil(delegate { lock (clips) return clips.Contains("do cliente"); }), "received: " + string.Join(";", clips));
                lock (clips) Assert.DoesNotContain("do técnico", clips);

                client.SendRemoteSelfUpdate(new byte[] { 1, 2, 3 });
                Assert.True(TestEnv.WaitUntil(delegate { return update != null; }));
                Assert.StartsWith("False|", update);
            }
        }
    }
}
