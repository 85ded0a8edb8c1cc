using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace FenmeLia.Tests
{
    public class RelayTests
    {
        [Theory]
        [InlineData("127.0.0.1:{0}")]
        [InlineData("ws://127.0.0.1:{0}/")]
        public void TechnicianReachesRegisteredHostThroughTheRelay(string addressFormat)
        {
            int port = TestEnv.FreeTcpPort();
            string relayAddress = string.Format(addressFormat, port);
            Stream hostSide = null;
            ManualResetEvent sessionReady = new ManualResetEvent(false);
            using (RelayServer relay = new RelayServer(port))
            using (RelayHostAgent agent = new RelayHostAgent("123456789", relayAddress,
                delegate (Stream s, IDisposable t, string label) { hostSide = s; sessionReady.Set(); }))
            {
                Assert.True(TestEnv.WaitUntil(delegate { return agent.IsConnected; }));

                Stream tech;
                IDisposable techTransport;
                string host, error;
                int relayPort;
                // Spaces in the ID are ignored: "123 456 789" reaches the host registered as
                // "123456789".
                Assert.True(RelayConnector.ConnectViaRelay(relayAddress, "123 456 789", 5000,
                    out tech, out techTransport, out host, out relayPort, out error), error);
                using (techTransport)
                {
                    // hostSide is set by the agent's callback, so the test waits for it before
                    // using it.
                    Assert.True(sessionReady.WaitOne(5000));
                    Protocol.SendText(tech, new object(), MessageType.ChatMessage, "Tec|oi");
                    Assert.Equal("Tec|oi", Encoding.UTF8.GetString(Protocol.ReadPacket(hostSide).Payload));
                    Protocol.SendText(hostSide, new object(), MessageType.ChatMessage, "Cliente|olá");
                    Assert.Equal("Cliente|olá", Encoding.UTF8.GetString(Protocol.ReadPacket(tech).Payload));
                }

                Dictionary<string, string> versions;
                // Only registered IDs come back. The version map gives each online ID the host's
                // AppVersion.
                HashSet<string> online = RelayConnector.QueryOnlineIds(relayAddress, new[] { "123456789", "987654321" }, 3000, out versions);
                Assert.Equal(new[] { "123456789" }, online);
                Assert.Equal(Protocol.AppVersion, versions["123456789"]);

                Assert.False(RelayConnector.ConnectViaRelay(relayAddress, "987654321", 5000,
                    out tech, out techTransport, out host, out relayPort, out error));
                // An ID with no registered host fails with an "offline" error.
                Assert.Contains("offline", error);

                // A second PC with the same ID doesn't take the ID from the host that holds it.
                using (RelayHostAgent second = new RelayHostAgent("123456789", relayAddress, null))
                {
                    // The wait is expected to time out after 1.5 s, while the first agent stays
                    // connected.
                    Assert.False(TestEnv.WaitUntil(delegate { return second.IsConnected; }, 1500));
                    Assert.True(agent.IsConnected);
                }
            }
        }

        [Fact]
        public void CloudAccountKeepsTheListAndListsSameAccountComputers()
        {
            int port = TestEnv.FreeTcpPort();
            string relayAddress = "127.0.0.1:" + port;
            string hash = Protocol.ComputeSha256Hex("minha-senha");
            string error, json;
            using (RelayServer relay = new RelayServer(port))
            {
                Assert.True(RelayConnector.CloudRegister(relayAddress, "ana@exemplo.com", hash, "[{\"Name\":\"A\"}]", out error), error);
                // Registering the same email again must fail.
                Assert.False(RelayConnector.CloudRegister(relayAddress, "ana@exemplo.com", hash, "", out error));

                Assert.True(RelayConnector.CloudLogin(relayAddress, "ana@exemplo.com", hash, out json, out error), error);
                Assert.Equal("[{\"Name\":\"A\"}]", json);
                Assert.True(RelayConnector.CloudSaveClients(relayAddress, "ana@exemplo.com", hash, "[{\"Name\":\"B\"}]", out error), error);
                Assert.True(RelayConnector.CloudLoadClients(relayAddress, "ana@exemplo.com", hash, out json, out error), error);
                Assert.Equal("[{\"Name\":\"B\"}]", json);
                Assert.False(RelayConnector.CloudLogin(relayAddress, "ana@exemplo.com", Protocol.ComputeSha256Hex("errada"), out json, out error));
                // A wrong password hash is refused with "Senha incorreta".
                Assert.Contains("Senha incorreta", error);

                // Only a host with the account's key is listed under it.
                using (RelayHostAgent agent = new RelayHostAgent("555666777", relayAddress, null, "Ana@Exemplo.com", "Ana", hash))
                using (RelayHostAgent other = new RelayHostAgent("555666778", relayAddress, null, "ana@exemplo.com", "Beto", Protocol.ComputeSha256Hex("errada")))
                {
                    Assert.True(TestEnv.WaitUntil(delegate { return agent.IsConnected && other.IsConnected; }));
                    List<DiscoveredPeer> peers;
                    Assert.True(RelayConnector.QueryAccountPeers(relayAddress, "ana@exemplo.com", hash, "", out peers, out error), error);
                    Assert.Equal("555666777", Assert.Single(peers).DeviceId);
                    Assert.Equal("Ana", peers[0].TechnicianName);
                }
            }
        }
    }
}
