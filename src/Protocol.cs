/*
 * Shared protocol helpers for a remote-control link: TCP packet framing, fixed binary layouts for
 * mouse, key and screen-region payloads, device IDs, and UDP discovery on the local network. Each
 * TCP packet is a 5-byte header (a type byte plus a little-endian 32-bit length) followed by the
 * payload, which is encrypted with CryptoHelper when a 32-byte key is passed, so both ends must
 * use the same key. Each payload builder has a matching parser, and both rely on the little-endian
 * read and write helpers in this class. ResolveEndpoint turns user input into an address: a
 * nine-digit ID is looked up over UDP with DiscoverById, and anything else is split into host and
 * port without a DNS lookup. DiscoverLanPeers sends to the same broadcast addresses to list every
 * device that answers. The text helpers normalise IDs, file names, byte sizes and fields that must
 * not contain '|' or '~'.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace FenmeLia
{
    public static class Protocol
    {
        public const string AppVersion = "2.6.6";
        public const int DefaultTcpPort = 49555;
        public const int DefaultUdpPort = 49554;
        /// <summary>
        /// Number of consecutive UDP ports, starting at DefaultUdpPort, that DiscoverById probes on
        /// loopback (49554 through 49564); its broadcast sends use only the first three of them.
        /// </summary>
        public const int PortRangeCount = 11;
        /// <summary>
        /// Limit of 64 MiB that ReadPacket enforces on the length field, which counts the encrypted
        /// bytes when a key is used; SendPacket does not check it, so a larger packet is refused by
        /// the reader.
        /// </summary>
        public const int MaxPacketPayload = 64 * 1024 * 1024;
        public const int FileChunkSize = 64 * 1024;

        // Mouse event actions
        public const byte MouseMove = 1;
        public const byte MouseLeftDown = 2;
        public const byte MouseLeftUp = 3;
        public const byte MouseRightDown = 4;
        public const byte MouseRightUp = 5;
        public const byte MouseMiddleDown = 6;
        public const byte MouseMiddleUp = 7;
        public const byte MouseWheel = 8;

        public static void SendPacket(Stream stream, object writeLock, MessageType type, byte[] payload)
        {
            SendPacket(stream, writeLock, type, payload, null);
        }

        /// <summary>
        /// Writes one framed packet. The key is used only when it is exactly 32 bytes, so a key of
        /// any other length sends plaintext, and an empty payload is never encrypted, giving a
        /// header with length 0 and no body.
        /// </summary>
        public static void SendPacket(Stream stream, object writeLock, MessageType type, byte[] payload, byte[] aesKey)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            byte[] data = payload ?? new byte[0];

            // Encrypt payload if AES key provided
            if (aesKey != null && aesKey.Length == 32 && data.Length > 0)
            {
                data = CryptoHelper.EncryptBytes(aesKey, data);
            }

            // Byte 0 holds the message type, and bytes 1-4 hold the length of the bytes actually
            // sent, lowest byte first. For example, a 300-byte body gives 2C 01 00 00.
            byte[] header = new byte[5];
            header[0] = (byte)type;
            int len = data.Length;
            header[1] = (byte)(len & 0xFF);
            header[2] = (byte)((len >> 8) & 0xFF);
            header[3] = (byte)((len >> 16) & 0xFF);
            header[4] = (byte)((len >> 24) & 0xFF);

            // Header, body and flush happen under one lock, so two threads writing this stream
            // cannot interleave their bytes; this works only if every writer of the stream passes
            // the same lock object.
            lock (writeLock)
            {
                stream.Write(header, 0, 5);
                if (len > 0)
                    stream.Write(data, 0, len);
                stream.Flush();
            }
        }

        public static void SendText(Stream stream, object writeLock, MessageType type, string text)
        {
            SendText(stream, writeLock, type, text, null);
        }

        /// <summary>
        /// A null string is sent as an empty payload, which also skips encryption.
        /// </summary>
        public static void SendText(Stream stream, object writeLock, MessageType type, string text, byte[] aesKey)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            SendPacket(stream, writeLock, type, data, aesKey);
        }

        public static Packet ReadPacket(Stream stream)
        {
            return ReadPacket(stream, null);
        }

        /// <summary>
        /// Returns null when the stream ends before the header or body is complete, and throws
        /// InvalidDataException for a bad length. The 32-byte key rule matches SendPacket, so a
        /// length of 0 yields an empty array that is not decrypted.
        /// </summary>
        public static Packet ReadPacket(Stream stream, byte[] aesKey)
        {
            byte[] header = new byte[5];
            if (!ReadExact(stream, header, 0, 5))
                return null;

            // The type byte is cast directly, so an unknown value still yields a packet, with an
            // undefined MessageType.
            MessageType type = (MessageType)header[0];
            // Rebuilds the little-endian length. A top byte of 0x80 or more makes the value
            // negative, and the next check rejects it along with anything over MaxPacketPayload.
            int len = (header[1] & 0xFF) | ((header[2] & 0xFF) << 8) |
                      ((header[3] & 0xFF) << 16) | ((header[4] & 0xFF) << 24);

            if (len < 0 || len > MaxPacketPayload)
                throw new InvalidDataException("Invalid packet length: " + len);

            byte[] payload = new byte[len];
            if (len > 0 && !ReadExact(stream, payload, 0, len))
                return null;

            // Decrypt payload if AES key provided
            if (aesKey != null && aesKey.Length == 32 && payload.Length > 0)
            {
                payload = CryptoHelper.DecryptBytes(aesKey, payload);
            }

            return new Packet(type, payload);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes are in
        /// place. A return of 0 means end of stream and yields false, leaving the buffer partly
        /// filled.
        /// </summary>
        private static bool ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = stream.Read(buffer, offset + totalRead, count - totalRead);
                if (read <= 0)
                    return false;
                totalRead += read;
            }
            return true;
        }

        /// <summary>
        /// Uses 13 bytes: the action byte, then normX, normY and wheelDelta as little-endian 32-bit
        /// integers at offsets 1, 5 and 9.
        /// </summary>
        public static byte[] BuildMousePayload(byte action, int normX, int normY, int wheelDelta)
        {
            byte[] b = new byte[13];
            b[0] = action;
            WriteInt32(b, 1, normX);
            WriteInt32(b, 5, normY);
            WriteInt32(b, 9, wheelDelta);
            return b;
        }

        /// <summary>
        /// Needs at least 13 bytes; a shorter array throws IndexOutOfRangeException, and any extra
        /// bytes are ignored.
        /// </summary>
        public static void ParseMousePayload(byte[] buf, out byte action, out int normX, out int normY, out int wheelDelta)
        {
            action = buf[0];
            normX = ReadInt32(buf, 1);
            normY = ReadInt32(buf, 5);
            wheelDelta = ReadInt32(buf, 9);
        }

        /// <summary>
        /// Uses 5 bytes: 1 for key down or 0 for key up, then vkCode as a little-endian 32-bit
        /// integer.
        /// </summary>
        public static byte[] BuildKeyPayload(bool isDown, int vkCode)
        {
            byte[] b = new byte[5];
            b[0] = isDown ? (byte)1 : (byte)0;
            WriteInt32(b, 1, vkCode);
            return b;
        }

        /// <summary>
        /// Any non-zero first byte counts as down, and the array needs at least 5 bytes.
        /// </summary>
        public static void ParseKeyPayload(byte[] buf, out bool isDown, out int vkCode)
        {
            isDown = buf[0] != 0;
            vkCode = ReadInt32(buf, 1);
        }

        /// <summary>
        /// Writes six little-endian 16-bit fields in 12 bytes (full width, full height, then x, y,
        /// w and h of the region), followed by the JPEG bytes. Only the low 16 bits of each value
        /// are stored, so 70000 is read back as 4464.
        /// </summary>
        public static byte[] BuildFrameDeltaPayload(int fullW, int fullH, int x, int y, int w, int h, byte[] jpegBytes)
        {
            int jLen = (jpegBytes != null) ? jpegBytes.Length : 0;
            byte[] b = new byte[12 + jLen];
            WriteUInt16(b, 0, fullW);
            WriteUInt16(b, 2, fullH);
            WriteUInt16(b, 4, x);
            WriteUInt16(b, 6, y);
            WriteUInt16(b, 8, w);
            WriteUInt16(b, 10, h);
            if (jLen > 0)
            {
                Buffer.BlockCopy(jpegBytes, 0, b, 12, jLen);
            }
            return b;
        }

        /// <summary>
        /// All outputs are set to 0 first, so they have a value on every return. The array must be
        /// longer than 12 bytes, so at least one image byte must follow the header. A zero full
        /// size or zero region size also fails. Values read back as 0 to 65535, so the &lt;= 0
        /// checks only catch zero, and x and y are not checked against the full size.
        /// </summary>
        public static bool ParseFrameDeltaHeader(byte[] buf, out int fullW, out int fullH, out int x, out int y, out int w, out int h)
        {
            fullW = fullH = x = y = w = h = 0;
            if (buf == null || buf.Length <= 12) return false;
            fullW = ReadUInt16(buf, 0);
            fullH = ReadUInt16(buf, 2);
            x = ReadUInt16(buf, 4);
            y = ReadUInt16(buf, 6);
            w = ReadUInt16(buf, 8);
            h = ReadUInt16(buf, 10);
            if (fullW <= 0 || fullH <= 0 || w <= 0 || h <= 0) return false;
            return true;
        }

        /// <summary>
        /// Stores the low 16 bits, lowest byte first.
        /// </summary>
        private static void WriteUInt16(byte[] buf, int offset, int value)
        {
            buf[offset] = (byte)(value & 0xFF);
            buf[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        private static int ReadUInt16(byte[] buf, int offset)
        {
            return (buf[offset] & 0xFF) | ((buf[offset + 1] & 0xFF) << 8);
        }

        private static void WriteInt32(byte[] buf, int offset, int value)
        {
            buf[offset] = (byte)(value & 0xFF);
            buf[offset + 1] = (byte)((value >> 8) & 0xFF);
            buf[offset + 2] = (byte)((value >> 16) & 0xFF);
            buf[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        /// <summary>
        /// Reverses WriteInt32. Shifting the fourth byte into the top bits restores negative
        /// values, so FF FF FF FF reads as -1.
        /// </summary>
        private static int ReadInt32(byte[] buf, int offset)
        {
            return (buf[offset] & 0xFF) | ((buf[offset + 1] & 0xFF) << 8) |
                   ((buf[offset + 2] & 0xFF) << 16) | ((buf[offset + 3] & 0xFF) << 24);
        }

        public static bool IsValidEmail(string email)
        {
            string e = (email ?? "").Trim();
            if (e.Length < 5) return false;
            if (e.Contains(" ") || e.Contains("|")) return false;
            int atIndex = e.IndexOf('@');
            if (atIndex <= 0 || atIndex != e.LastIndexOf('@')) return false;
            int dotIndex = e.IndexOf('.', atIndex + 1);
            if (dotIndex <= atIndex + 1 || dotIndex >= e.Length - 1) return false;
            return true;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, with null treated as empty, and returns 64 lowercase hex
        /// characters once BitConverter's dashes are removed.
        /// </summary>
        public static string ComputeSha256Hex(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds a nine-digit ID from the machine name and the TCP port, so the same name and port
        /// give the same ID on every run.
        /// </summary>
        public static string GenerateDeviceId(int tcpPort)
        {
            string name = (Environment.MachineName ?? "FENMELIA").ToUpperInvariant();
            // Runs 32-bit FNV-1a over the UTF-16 code units of the upper-cased name; the uint
            // multiply wraps in the default unchecked context.
            uint hash = 0x811C9DC5;
            for (int i = 0; i < name.Length; i++)
            {
                hash = hash ^ (uint)name[i];
                hash = hash * 0x01000193;
            }
            // hash % 899999000 is below 899999000, so baseId runs from 100000000 to 999998999, and
            // adding a suffix of at most 999 stays within nine digits.
            int baseId = 100000000 + (int)(hash % 899999000);
            // Ports 49555 to 50554 map to suffixes 0 to 999. Any other port uses its last three
            // decimal digits, so port 8080 gives suffix 80.
            int suffix = tcpPort - DefaultTcpPort;
            if (suffix < 0 || suffix > 999) suffix = Math.Abs(tcpPort) % 1000;
            // D9 pads to nine digits, though the value is already at least 100000000.
            return (baseId + suffix).ToString("D9");
        }

        /// <summary>
        /// Groups a nine-character ID as "123 456 789" once separators are removed; the length is
        /// checked, but not whether the characters are digits. Any other input is returned
        /// unchanged, and null becomes an empty string.
        /// </summary>
        public static string FormatDeviceId(string rawId)
        {
            string clean = StripSeparators(rawId);
            if (clean.Length == 9)
            {
                return clean.Substring(0, 3) + " " + clean.Substring(3, 3) + " " + clean.Substring(6, 3);
            }
            return rawId ?? "";
        }

        /// <summary>
        /// Removes only spaces, hyphens and tabs, so "123-456 789" becomes "123456789"; null or
        /// empty input gives an empty string.
        /// </summary>
        public static string StripSeparators(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c != ' ' && c != '-' && c != '\t')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        public static string NormalizeTarget(string input)
        {
            string t = (input ?? "").Trim();
            string stripped = StripSeparators(t);
            if (IsNineDigitId(stripped))
                return stripped;
            return t;
        }

        public static bool IsNineDigitId(string value)
        {
            // Each character is compared against ASCII '0' to '9', so other Unicode digits are
            // rejected.
            if (string.IsNullOrEmpty(value) || value.Length != 9) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Path.GetFileName drops any directory part, so "dir/sub/a.txt" becomes "a.txt". A name
        /// that ends up empty gets the fixed fallback name, and each character the platform reports
        /// as invalid for file names becomes '_'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            string name = Path.GetFileName(fileName ?? "");
            if (string.IsNullOrEmpty(name)) name = "arquivo_recebido.bin";
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
            {
                name = name.Replace(invalid[i], '_');
            }
            return name;
        }

        /// <summary>
        /// Uses 1024-based units, so 1023 gives "1023 B", 1536 gives "1.5 KB" and 5 MiB gives "5.00
        /// MB". The decimal separator follows the current culture, and values below 1024, negatives
        /// included, print as whole bytes.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 1024L) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024.0) return kb.ToString("0.0") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024.0) return mb.ToString("0.00") + " MB";
            double gb = mb / 1024.0;
            return gb.ToString("0.00") + " GB";
        }

        public static string GetBestLocalIpAddress()
        {
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                string fallback = null;
                for (int i = 0; i < interfaces.Length; i++)
                {
                    System.Net.NetworkInformation.NetworkInterface nic = interfaces[i];
                    if (nic == null || nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                        continue;
                    System.Net.NetworkInformation.IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null) continue;
                    System.Net.NetworkInformation.UnicastIPAddressInformationCollection addrs = props.UnicastAddresses;
                    for (int j = 0; j < addrs.Count; j++)
                    {
                        System.Net.IPAddress ip = addrs[j].Address;
                        if (ip == null || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        if (System.Net.IPAddress.IsLoopback(ip))
                            continue;
                        string ipStr = ip.ToString();
                        if (ipStr.StartsWith("169.254.", StringComparison.Ordinal))
                            continue;
                        bool hasGateway = props.GatewayAddresses != null && props.GatewayAddresses.Count > 0;
                        if (hasGateway)
                            return ipStr;
                        if (fallback == null)
                            fallback = ipStr;
                    }
                }
                if (fallback != null)
                    return fallback;
            }
            catch
            {
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// Collects every IPv4 address on interfaces that are up, loopback interfaces included. An
        /// exception ends the scan and returns whatever was gathered so far.
        /// </summary>
        private static System.Collections.Generic.List<System.Net.IPAddress> GetLocalIPv4Addresses()
        {
            System.Collections.Generic.List<System.Net.IPAddress> result = new System.Collections.Generic.List<System.Net.IPAddress>();
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < interfaces.Length; i++)
                {
                    System.Net.NetworkInformation.NetworkInterface nic = interfaces[i];
                    if (nic == null || nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    System.Net.NetworkInformation.IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null) continue;
                    System.Net.NetworkInformation.UnicastIPAddressInformationCollection addrs = props.UnicastAddresses;
                    for (int j = 0; j < addrs.Count; j++)
                    {
                        System.Net.IPAddress ip = addrs[j].Address;
                        if (ip == null || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        result.Add(ip);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        private static System.Collections.Generic.List<System.Net.IPAddress> GetSubnetBroadcastAddresses()
        {
            System.Collections.Generic.List<System.Net.IPAddress> broadcasts = new System.Collections.Generic.List<System.Net.IPAddress>();
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (System.Net.NetworkInformation.NetworkInterface nic in interfaces)
                {
                    if (nic == null || nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    System.Net.NetworkInformation.IPInterfaceProperties props = nic.GetIPProperties();
                    if (props == null) continue;
                    System.Net.NetworkInformation.UnicastIPAddressInformationCollection addrs = props.UnicastAddresses;
                    for (int j = 0; j < addrs.Count; j++)
                    {
                        System.Net.NetworkInformation.UnicastIPAddressInformation uni = addrs[j];
                        if (uni.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        if (uni.IPv4Mask == null)
                            continue;
                        byte[] ipBytes = uni.Address.GetAddressBytes();
                        byte[] maskBytes = uni.IPv4Mask.GetAddressBytes();
                        byte[] broadcastBytes = new byte[4];
                        for (int k = 0; k < 4; k++)
                        {
                            broadcastBytes[k] = (byte)(ipBytes[k] | (~maskBytes[k]));
                        }
                        System.Net.IPAddress broadcastIp = new System.Net.IPAddress(broadcastBytes);
                        if (!broadcasts.Contains(broadcastIp))
                            broadcasts.Add(broadcastIp);
                    }
                }
            }
            catch
            {
            }
            return broadcasts;
        }

        /// <summary>
        /// Text that is not an IP address counts as local only when it is "localhost", and no DNS
        /// lookup is made. A parsed address is local if it is a loopback address or equals one of
        /// this machine's IPv4 addresses, so a non-loopback IPv6 address never matches.
        /// </summary>
        public static bool IsLocalAddress(string hostOrIp)
        {
            System.Net.IPAddress parsed;
            if (!System.Net.IPAddress.TryParse(hostOrIp, out parsed))
            {
                if (string.Equals(hostOrIp, "localhost", StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            if (System.Net.IPAddress.IsLoopback(parsed))
                return true;
            System.Collections.Generic.List<System.Net.IPAddress> localIps = GetLocalIPv4Addresses();
            for (int i = 0; i < localIps.Count; i++)
            {
                if (localIps[i].Equals(parsed))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits trimmed "host[:port]" input. The text is split only when a colon is not first,
        /// something follows it, that text is a port from 1 to 65535, and the colon is the only one
        /// or follows a bracketed IPv6 address. Otherwise the whole input is the host with the
        /// default port. Brackets are removed so "[::1]:5000" yields host "::1".
        /// </summary>
        public static string SplitHostPort(string input, int defaultPort, out int port)
        {
            string host = input;
            port = defaultPort;
            int colonIdx = input.LastIndexOf(':');
            if (colonIdx > 0 && colonIdx < input.Length - 1 && (input.IndexOf(':') == colonIdx || input[colonIdx - 1] == ']'))
            {
                string portStr = input.Substring(colonIdx + 1);
                int parsedPort;
                if (int.TryParse(portStr, out parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                {
                    host = input.Substring(0, colonIdx).Trim();
                    port = parsedPort;
                }
            }
            if (host.StartsWith("[") && host.EndsWith("]"))
                host = host.Substring(1, host.Length - 2);
            return host;
        }

        /// <summary>
        /// Turns user input into an address and port without connecting. A nine-digit ID, once
        /// separators are removed, goes to UDP discovery. Anything else is split by SplitHostPort
        /// and accepted as is, so resolvedIp may be a host name and its reachability is not
        /// checked.
        /// </summary>
        public static bool ResolveEndpoint(string targetInput, int timeoutMs, out string resolvedIp, out int resolvedPort, out bool isLoopback, out string error)
        {
            resolvedIp = null;
            resolvedPort = DefaultTcpPort;
            isLoopback = false;
            error = null;
            string input = (targetInput ?? "").Trim();
            if (string.IsNullOrEmpty(input))
            {
                error = "Informe um ID de 9 dígitos ou um endereço IP.";
                return false;
            }
            string stripped = StripSeparators(input);
            if (IsNineDigitId(stripped))
            {
                return DiscoverById(stripped, timeoutMs, out resolvedIp, out resolvedPort, out isLoopback, out error);
            }
            int portPart;
            string hostPart = SplitHostPort(input, DefaultTcpPort, out portPart);
            if (string.IsNullOrEmpty(hostPart))
            {
                error = "Endereço IP ou host inválido.";
                return false;
            }
            resolvedIp = hostPart;
            resolvedPort = portPart;
            isLoopback = IsLocalAddress(hostPart);
            return true;
        }

        /// <summary>
        /// Sends "FENMELIA_WHOIS|&lt;id&gt;" every 400 ms until the budget runs out. It waits for
        /// "FENMELIA_HERE|&lt;id&gt;|&lt;port&gt;". Replies naming another ID are ignored and the loop
        /// keeps waiting.
        /// </summary>
        private static bool DiscoverById(string deviceId, int timeoutMs, out string resolvedIp, out int resolvedPort, out bool isLoopback, out string error)
        {
            resolvedIp = null;
            resolvedPort = DefaultTcpPort;
            isLoopback = false;
            error = null;
            // The query carries the stripped nine-digit form, and a reply must echo it exactly.
            byte[] query = Encoding.UTF8.GetBytes("FENMELIA_WHOIS|" + deviceId);
            // Broadcast addresses are computed once before the loop, so interface changes during
            // the search are not seen.
            System.Collections.Generic.List<System.Net.IPAddress> subnetBroadcasts = GetSubnetBroadcastAddresses();
            // Binds to an ephemeral port so replies come back to this socket. Creating it is not
            // inside a try, so a failure here reaches the caller rather than becoming the
            // not-found error.
            using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient(0))
            {
                client.EnableBroadcast = true;
                // A 200 ms receive timeout keeps Receive from blocking past the next send slot.
                // The timeout throws and is swallowed by the catch below, so the loop goes back to
                // checking the clock.
                client.Client.ReceiveTimeout = 200;
                System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Values under 400 are raised to 400. With timeoutMs 1000, send rounds happen near
                // 0, 400 and 800 ms, and a blocking Receive can carry the end up to about 200 ms
                // past the budget.
                long budget = Math.Max(400, timeoutMs);
                // Starting at -1000 makes the first pass send at once.
                long lastSendMs = -1000;
                while (stopwatch.ElapsedMilliseconds < budget)
                {
                    long now = stopwatch.ElapsedMilliseconds;
                    if (now - lastSendMs >= 400)
                    {
                        lastSendMs = now;
                        // Each round sends to 11 loopback ports, 49554 to 49564, so a responder on
                        // this machine listening on any of them can answer. It then sends to the
                        // limited broadcast and to every subnet broadcast, on the first three
                        // ports only.
                        for (int p = 0; p < PortRangeCount; p++)
                        {
                            int udpPort = DefaultUdpPort + p;
                            try { client.Send(query, query.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, udpPort)); }
                            catch { }
                        }
                        for (int p = 0; p < 3; p++)
                        {
                            int udpPort = DefaultUdpPort + p;
                            try { client.Send(query, query.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, udpPort)); }
                            catch { }
                            for (int i = 0; i < subnetBroadcasts.Count; i++)
                            {
                                try { client.Send(query, query.Length, new System.Net.IPEndPoint(subnetBroadcasts[i], udpPort)); }
                                catch { }
                            }
                        }
                    }
                    try
                    {
                        System.Net.IPEndPoint from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                        // The sender's address becomes resolvedIp, so a reply that arrives over
                        // loopback yields a loopback address and sets isLoopback to true.
                        byte[] data = client.Receive(ref from);
                        string resp = Encoding.UTF8.GetString(data);
                        string[] parts = resp.Split('|');
                        if (parts.Length >= 3 && parts[0] == "FENMELIA_HERE" && parts[1] == deviceId)
                        {
                            int port;
                            // A reply with the right ID but a bad port is ignored, and waiting
                            // continues.
                            if (int.TryParse(parts[2], out port) && port > 0 && port <= 65535)
                            {
                                resolvedIp = from.Address.ToString();
                                resolvedPort = port;
                                isLoopback = IsLocalAddress(resolvedIp);
                                return true;
                            }
                        }
                    }
                    catch { }
                }
            }
            // Reached only when the budget runs out without a matching reply.
            error = "ID " + FormatDeviceId(deviceId) + " não encontrado na rede local. Para acesso externo, use o IP:Porta.";
            return false;
        }

        /// <summary>
        /// Replaces '|', '~', CR and LF with spaces, then trims, so "a|b~c\n" becomes "a b c"; null
        /// or empty input gives an empty string.
        /// </summary>
        public static string SanitizeMetaField(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            return raw.Replace("|", " ").Replace("~", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Broadcasts "FENMELIA_SCAN" every 400 ms for at least 450 ms. It collects replies shaped
        /// "FENMELIA_PEER|id|port|machine[|tech[|version]]" and needs at least four fields.
        /// </summary>
        public static System.Collections.Generic.List<DiscoveredPeer> DiscoverLanPeers(int timeoutMs, string excludeDeviceId)
        {
            // Keyed by the stripped ID with ordinal comparison, so repeated replies from one
            // device across rounds collapse into one entry, and the latest reply wins.
            System.Collections.Generic.Dictionary<string, DiscoveredPeer> found = new System.Collections.Generic.Dictionary<string, DiscoveredPeer>(StringComparer.Ordinal);
            // Replies carrying this ID are dropped; a null or empty value disables the filter.
            string excludeClean = StripSeparators(excludeDeviceId);
            byte[] query = Encoding.UTF8.GetBytes("FENMELIA_SCAN");
            System.Collections.Generic.List<System.Net.IPAddress> subnetBroadcasts = GetSubnetBroadcastAddresses();
            try
            {
                using (System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient(0))
                {
                    client.EnableBroadcast = true;
                    // Shorter than DiscoverById's timeout, for the same reason: it returns control
                    // to the clock check between send rounds.
                    client.Client.ReceiveTimeout = 180;
                    System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    long budget = Math.Max(450, timeoutMs);
                    long lastSendMs = -1000;
                    while (stopwatch.ElapsedMilliseconds < budget)
                    {
                        long now = stopwatch.ElapsedMilliseconds;
                        if (now - lastSendMs >= 400)
                        {
                            lastSendMs = now;
                            // Unlike DiscoverById there is no loopback probe, so only peers that
                            // answer a broadcast are listed.
                            for (int p = 0; p < 3; p++)
                            {
                                int udpPort = DefaultUdpPort + p;
                                try { client.Send(query, query.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, udpPort)); }
                                catch { }
                                for (int i = 0; i < subnetBroadcasts.Count; i++)
                                {
                                    try { client.Send(query, query.Length, new System.Net.IPEndPoint(subnetBroadcasts[i], udpPort)); }
                                    catch { }
                                }
                            }
                        }
                        try
                        {
                            System.Net.IPEndPoint from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                            byte[] data = client.Receive(ref from);
                            string resp = Encoding.UTF8.GetString(data);
                            string[] parts = resp.Split('|');
                            // A reply needs the type plus ID, port and machine fields; the fifth
                            // and sixth fields are optional and default to empty strings.
                            if (parts.Length >= 4 && parts[0] == "FENMELIA_PEER")
                            {
                                string pid = StripSeparators(parts[1]);
                                // continue inside the try moves to the next loop pass, so a reply
                                // with a malformed ID, or with this machine's own ID, is dropped
                                // without notice.
                                if (!IsNineDigitId(pid)) continue;
                                if (!string.IsNullOrEmpty(excludeClean) && string.Equals(pid, excludeClean, StringComparison.Ordinal)) continue;
                                int pport = DefaultTcpPort;
                                int parsedPort;
                                // A port that cannot be parsed or is out of range falls back to
                                // DefaultTcpPort instead of dropping the peer.
                                if (int.TryParse(parts[2], out parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                                    pport = parsedPort;
                                string machine = parts.Length >= 4 ? parts[3].Trim() : "";
                                string tech = parts.Length >= 5 ? parts[4].Trim() : "";
                                string pversion = parts.Length >= 6 ? parts[5].Trim() : "";
                                string ipStr = (from != null && from.Address != null) ? from.Address.ToString() : "";
                                // IpAddress comes from the UDP sender, not from the reply text. An
                                // empty machine name is replaced by "PC " plus the formatted ID,
                                // such as "PC 123 456 789".
                                found[pid] = new DiscoveredPeer
                                {
                                    DeviceId = pid,
                                    MachineName = string.IsNullOrEmpty(machine) ? ("PC " + FormatDeviceId(pid)) : machine,
                                    TechnicianName = tech,
                                    IpAddress = ipStr,
                                    TcpPort = pport,
                                    Version = pversion,
                                    IsLan = true
                                };
                            }
                        }
                        catch { }
                    }
                }
            }
            catch
            {
            }
            // Any exception, including failure to create the socket, ends the scan but still
            // returns the peers found so far, sorted by machine name, ignoring case under the
            // current culture.
            System.Collections.Generic.List<DiscoveredPeer> result = new System.Collections.Generic.List<DiscoveredPeer>(found.Values);
            result.Sort(delegate (DiscoveredPeer a, DiscoveredPeer b)
            {
                return string.Compare(a.MachineName ?? "", b.MachineName ?? "", StringComparison.CurrentCultureIgnoreCase);
            });
            return result;
        }
    }
}
