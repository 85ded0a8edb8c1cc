using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FenmeLia.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void PacketsRoundTripWithAndWithoutKey()
        {
            byte[] key = new byte[32];
            new Random(7).NextBytes(key);
            MemoryStream wire = new MemoryStream();
            object writeLock = new object();
            // A plain packet and a keyed packet share one stream. The reader must pass the same
            // key, or none, for each packet in order.
            Protocol.SendText(wire, writeLock, MessageType.ChatMessage, "Técnico|olá");
            Protocol.SendText(wire, writeLock, MessageType.Clipboard, "texto secreto", key);
            // The keyed payload must not appear in the raw bytes.
            Assert.DoesNotContain("texto secreto", Encoding.UTF8.GetString(wire.ToArray()));

            wire.Position = 0;
            Packet plain = Protocol.ReadPacket(wire);
            Packet secret = Protocol.ReadPacket(wire, key);
            Assert.Equal(MessageType.ChatMessage, plain.Type);
            Assert.Equal("Técnico|olá", Encoding.UTF8.GetString(plain.Payload));
            Assert.Equal(MessageType.Clipboard, secret.Type);
            Assert.Equal("texto secreto", Encoding.UTF8.GetString(secret.Payload));
            // At the end of the stream ReadPacket returns null instead of throwing.
            Assert.Null(Protocol.ReadPacket(wire));
        }

        [Fact]
        public void OversizedLengthIsRefusedBeforeAllocating()
        {
            // The length field declares a size above the limit and no payload follows, so the
            // exception has to come from the header check, before any read or allocation.
            MemoryStream wire = new MemoryStream(new byte[] { (byte)MessageType.Frame, 0x01, 0x00, 0x00, 0x08 });
            Assert.Throws<InvalidDataException>(delegate { Protocol.ReadPacket(wire); });
        }

        [Fact]
        public void CloudJsonNeedsTheSameAccountToDecrypt()
        {
            string hash = Protocol.ComputeSha256Hex("1234");
            string sealedJson = CryptoHelper.EncryptCloudJson("a@b.com", hash, "[{\"Name\":\"X\"}]");
            Assert.Equal("[{\"Name\":\"X\"}]", CryptoHelper.DecryptCloudJson("a@b.com", hash, sealedJson));
            // A different password hash for the same email must make decryption throw, not return
            // text.
            Assert.ThrowsAny<Exception>(delegate { CryptoHelper.DecryptCloudJson("a@b.com", Protocol.ComputeSha256Hex("9999"), sealedJson); });
        }

        [Fact]
        public void AesCtrStreamCarriesPacketsBothWaysBetweenClientAndHost()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient clientTcp = new TcpClient())
            {
                clientTcp.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient hostTcp = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    // Both ends use the same secret. The flag marks the client side, so the two
                    // ends must pass opposite values.
                    AesCtrStream client = new AesCtrStream(clientTcp.GetStream(), "senha:PC-1", true);
                    AesCtrStream host = new AesCtrStream(hostTcp.GetStream(), "senha:PC-1", false);
                    object clientLock = new object();
                    object hostLock = new object();
                    // The 100000-byte payload checks that both streams stay in step over many
                    // reads and writes.
                    byte[] big = new byte[100000];
                    new Random(3).NextBytes(big);

                    Protocol.SendText(client, clientLock, MessageType.ChatMessage, "Tec|oi");
                    Protocol.SendPacket(client, clientLock, MessageType.FileChunk, big);
                    // The host sends before it reads anything, so each direction must work on its
                    // own.
                    Protocol.SendText(host, hostLock, MessageType.Clipboard, "resposta");

                    Assert.Equal("Tec|oi", Encoding.UTF8.GetString(Protocol.ReadPacket(host).Payload));
                    Assert.Equal(big, Protocol.ReadPacket(host).Payload);
                    Assert.Equal("resposta", Encoding.UTF8.GetString(Protocol.ReadPacket(client).Payload));
                }
            }
        }
    }
}
