using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenmeLia
{
    /// <summary>
    /// A byte stream over RFC 6455 binary frames (client frames masked, server frames not), used to
    /// reach the Relay through HTTP(S) proxies and tunnels.
    /// </summary>
    public sealed class WebSocketStream : Stream
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private readonly TcpClient _tcp;
        private readonly Stream _io;
        private readonly bool _isClient;
        private readonly object _writeLock = new object();
        private readonly object _readLock = new object();
        private readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        private readonly byte[] _header = new byte[14];

        // Read state: bytes left in the current data frame and its mask.
        private long _remaining;
        private bool _masked;
        private readonly byte[] _mask = new byte[4];
        private long _maskPos;
        private volatile bool _closed;
        private bool _closeSent;

        private WebSocketStream(TcpClient tcp, Stream io, bool isClient)
        {
            _tcp = tcp;
            _io = io;
            _isClient = isClient;
        }

        public static WebSocketStream ConnectClient(string address, int timeoutMs, out string host, out int port)
        {
            string authority = (address ?? "").Trim();
            bool secure = true;
            int schemeEnd = authority.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                string scheme = authority.Substring(0, schemeEnd).ToLowerInvariant();
                if (scheme == "ws" || scheme == "http") secure = false;
                else if (scheme != "wss" && scheme != "https")
                    throw new IOException("Endereço WebSocket inválido: " + address);
                authority = authority.Substring(schemeEnd + 3);
            }

            string path = "/";
            int pathStart = authority.IndexOfAny(new[] { '/', '?' });
            if (pathStart >= 0)
            {
                path = authority.Substring(pathStart);
                if (path.StartsWith("?")) path = "/" + path;
                authority = authority.Substring(0, pathStart);
            }

            port = secure ? 443 : 80;
            host = authority;
            bool explicitPort = false;
            if (authority.StartsWith("["))
            {
                int close = authority.IndexOf(']');
                if (close > 0)
                {
                    host = authority.Substring(1, close - 1);
                    string rest = authority.Substring(close + 1);
                    int p;
                    if (rest.StartsWith(":") && int.TryParse(rest.Substring(1), out p) && p > 0 && p <= 65535)
                    {
                        port = p;
                        explicitPort = true;
                    }
                }
            }
            else
            {
                int colon = authority.LastIndexOf(':');
                int p;
                if (colon > 0 && int.TryParse(authority.Substring(colon + 1), out p) && p > 0 && p <= 65535)
                {
                    host = authority.Substring(0, colon);
                    port = p;
                    explicitPort = true;
                }
            }
            if (string.IsNullOrEmpty(host))
                throw new IOException("Endereço WebSocket inválido: " + address);

            int timeout = Math.Max(1000, timeoutMs);
            TcpClient tcp = new TcpClient();
            Stream io = null;
            bool ok = false;
            try
            {
                tcp.NoDelay = true;
                IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeout, false))
                    throw new TimeoutException("Tempo esgotado ao conectar no servidor Relay " + host + ":" + port + ".");
                tcp.EndConnect(ar);

                NetworkStream ns = tcp.GetStream();
                ns.ReadTimeout = timeout;
                ns.WriteTimeout = timeout;
                io = ns;
                if (secure)
                {
                    SslStream ssl = new SslStream(ns, false);
                    io = ssl;
                    ssl.AuthenticateAsClient(host);
                }

                byte[] keyBytes = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(keyBytes);
                string key = Convert.ToBase64String(keyBytes);
                string hostHeader = host.IndexOf(':') >= 0 ? "[" + host + "]" : host;
                if (explicitPort) hostHeader += ":" + port;

                string request = "GET " + path + " HTTP/1.1\r\n" +
                                 "Host: " + hostHeader + "\r\n" +
                                 "Upgrade: websocket\r\n" +
                                 "Connection: Upgrade\r\n" +
                                 "Sec-WebSocket-Key: " + key + "\r\n" +
                                 "Sec-WebSocket-Version: 13\r\n\r\n";
                byte[] reqBytes = Encoding.ASCII.GetBytes(request);
                io.Write(reqBytes, 0, reqBytes.Length);
                io.Flush();

                string status = ReadHttpLine(io);
                if (status == null)
                    throw new IOException("O servidor Relay encerrou a conexão durante o handshake WebSocket.");
                string[] statusParts = status.Split(' ');
                if (statusParts.Length < 2 || statusParts[1] != "101")
                    throw new IOException("O servidor Relay recusou o WebSocket: " + status);
                Dictionary<string, string> headers = ReadHeaders(io);
                string accept;
                if (!headers.TryGetValue("sec-websocket-accept", out accept) || accept != ComputeAccept(key))
                    throw new IOException("Resposta WebSocket inválida do servidor Relay (Sec-WebSocket-Accept).");

                ns.ReadTimeout = Timeout.Infinite;
                ns.WriteTimeout = Timeout.Infinite;
                ok = true;
                return new WebSocketStream(tcp, io, true);
            }
            finally
            {
                if (!ok)
                {
                    try { if (io != null) io.Dispose(); } catch { }
                    try { tcp.Close(); } catch { }
                }
            }
        }

        public static WebSocketStream AcceptServer(TcpClient tcp, NetworkStream ns, string firstLine)
        {
            Dictionary<string, string> headers = ReadHeaders(ns);
            string key;
            if (!headers.TryGetValue("sec-websocket-key", out key) || string.IsNullOrEmpty(key))
                throw new IOException("Pedido WebSocket sem Sec-WebSocket-Key: " + (firstLine ?? ""));

            string response = "HTTP/1.1 101 Switching Protocols\r\n" +
                              "Upgrade: websocket\r\n" +
                              "Connection: Upgrade\r\n" +
                              "Sec-WebSocket-Accept: " + ComputeAccept(key) + "\r\n\r\n";
            byte[] data = Encoding.ASCII.GetBytes(response);
            ns.Write(data, 0, data.Length);
            ns.Flush();
            return new WebSocketStream(tcp, ns, false);
        }

        private static string ComputeAccept(string key)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key.Trim() + AcceptGuid)));
        }

        // Reads one CRLF/LF-terminated line a byte at a time, so nothing after the headers is consumed.
        private static string ReadHttpLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return sb.Length > 0 ? sb.ToString() : null;
                if (b == '\n') return sb.ToString();
                if (b == '\r') continue;
                if (sb.Length > 8192) throw new IOException("Cabeçalho HTTP muito longo.");
                sb.Append((char)b);
            }
        }

        // Header lines up to the blank line; names in lower case.
        private static Dictionary<string, string> ReadHeaders(Stream s)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            for (int i = 0; i < 200; i++)
            {
                string line = ReadHttpLine(s);
                if (line == null) throw new IOException("Conexão encerrada durante o handshake WebSocket.");
                if (line.Length == 0) return headers;
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
            }
            throw new IOException("Cabeçalhos HTTP demais no handshake WebSocket.");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0) return 0;
            lock (_readLock)
            {
                while (_remaining == 0)
                {
                    if (_closed || !ReadFrameHeader()) return 0;
                }
                int want = (int)Math.Min(count, _remaining);
                int n = _io.Read(buffer, offset, want);
                if (n <= 0)
                {
                    _closed = true;
                    return 0;
                }
                if (_masked)
                {
                    for (int i = 0; i < n; i++)
                        buffer[offset + i] ^= _mask[(int)((_maskPos + i) & 3)];
                    _maskPos += n;
                }
                _remaining -= n;
                return n;
            }
        }

        // Reads frame headers until a data frame with payload begins (true) or the stream ends (false).
        // Control frames are handled here.
        private bool ReadFrameHeader()
        {
            if (!ReadExact(_header, 0, 2)) { _closed = true; return false; }
            int opcode = _header[0] & 0x0F;
            bool masked = (_header[1] & 0x80) != 0;
            long len = _header[1] & 0x7F;
            if (len == 126)
            {
                if (!ReadExact(_header, 2, 2)) { _closed = true; return false; }
                len = (_header[2] << 8) | _header[3];
            }
            else if (len == 127)
            {
                if (!ReadExact(_header, 2, 8)) { _closed = true; return false; }
                len = 0;
                for (int i = 2; i < 10; i++) len = (len << 8) | _header[i];
                if (len < 0) throw new IOException("Quadro WebSocket inválido.");
            }
            if (masked && !ReadExact(_mask, 0, 4)) { _closed = true; return false; }

            if (opcode >= 8)
            {
                // Control frames carry at most 125 bytes.
                if (len > 125) throw new IOException("Quadro de controle WebSocket inválido.");
                byte[] payload = new byte[len];
                if (len > 0 && !ReadExact(payload, 0, (int)len)) { _closed = true; return false; }
                if (masked)
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= _mask[i & 3];
                if (opcode == 0x8)
                {
                    _closed = true;
                    try { SendFrame(0x8, payload, 0, Math.Min(payload.Length, 2)); } catch { }
                    return false;
                }
                if (opcode == 0x9)
                    SendFrame(0xA, payload, 0, payload.Length);
                return true; // pong or ping handled; _remaining stays 0, the caller reads the next frame
            }

            _masked = masked;
            _maskPos = 0;
            _remaining = len;
            return true;
        }

        private bool ReadExact(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = _io.Read(buf, offset, count);
                if (n <= 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count <= 0) return;
            SendFrame(0x2, buffer, offset, count);
        }

        private void SendFrame(int opcode, byte[] buffer, int offset, int count)
        {
            lock (_writeLock)
            {
                if (_closeSent) throw new IOException("A conexão WebSocket foi encerrada.");
                if (opcode == 0x8) _closeSent = true;
                int headerLen = 2 + (count < 126 ? 0 : count <= 0xFFFF ? 2 : 8) + (_isClient ? 4 : 0);
                byte[] frame = new byte[headerLen + count];
                frame[0] = (byte)(0x80 | opcode);
                int pos = 2;
                if (count < 126)
                {
                    frame[1] = (byte)count;
                }
                else if (count <= 0xFFFF)
                {
                    frame[1] = 126;
                    frame[2] = (byte)(count >> 8);
                    frame[3] = (byte)count;
                    pos = 4;
                }
                else
                {
                    frame[1] = 127;
                    long len = count;
                    for (int i = 0; i < 8; i++)
                        frame[2 + i] = (byte)(len >> (56 - 8 * i));
                    pos = 10;
                }
                Buffer.BlockCopy(buffer, offset, frame, headerLen, count);
                if (_isClient)
                {
                    frame[1] |= 0x80;
                    byte[] mask = new byte[4];
                    _rng.GetBytes(mask);
                    Buffer.BlockCopy(mask, 0, frame, pos, 4);
                    for (int i = 0; i < count; i++)
                        frame[headerLen + i] ^= mask[i & 3];
                }
                _io.Write(frame, 0, frame.Length);
                _io.Flush();
            }
        }

        public override void Flush()
        {
            lock (_writeLock)
                _io.Flush();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return true; } }

        public override int ReadTimeout
        {
            get { return _io.ReadTimeout; }
            set { _io.ReadTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return _io.WriteTimeout; }
            set { _io.WriteTimeout = value; }
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _closed = true;
                try { _io.Dispose(); } catch { }
                try { _tcp.Close(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
