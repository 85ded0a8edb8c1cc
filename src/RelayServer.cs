/*
 * Runs a TCP relay that pairs remote hosts with controllers and copies bytes between them, plus a
 * small in-memory store of account keys and data blobs. A background accept thread gives each
 * socket its own thread, which reads one ASCII first line (upgrading to WebSocket first when that
 * line begins with "GET ") and dispatches on its prefix. Hosts that send REGISTER stay connected
 * in a read loop and are listed in _hosts. A controller's CONNECT creates a PendingSession, tells
 * the host over its registration stream to open a second connection with HOST_SESSION, waits for
 * that join, then starts two pipe threads between the streams. Hosts, pending sessions and cloud
 * accounts each have their own lock, and account keys also decide which hosts QUERY_ACCOUNT lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenmeLia
{
    /// <summary>
    /// Servidor FenmeLia Relay (porta TCP 49550 que suporta TCP + Websocket dinamico).
    /// Hosts (clientes) mantêm conexão persistente; Controllers pedem conexão a um ID de 9 dígitos.
    /// Sessões vão emparelhados: o Relay orquestra a ponte de dados.
    /// </summary>
    public sealed class RelayServer : IDisposable
    {
        /// <summary>
        /// The constructor falls back to this port whenever it is given a value outside 1 to 65535.
        /// </summary>
        public const int DefaultRelayPort = 49550;

        /// <summary>
        /// One entry per live REGISTER connection, keyed by DeviceId in _hosts. WriteLock
        /// serializes writes to Stream, because the registration thread (PONG replies) and
        /// controller threads (OPEN_SESSION) can both write to it at once.
        /// </summary>
        private sealed class RegisteredHost
        {
            public string DeviceId;
            public string MachineName;
            public string Version;
            /// <summary>
            /// Left empty unless the email and key matched a cloud account; UPDATE_META can set or
            /// clear it later.
            /// </summary>
            public string AccountEmail;
            public string TechnicianName;
            /// <summary>
            /// Either the TcpClient or the WebSocketStream wrapping it; disposing it is how the
            /// host connection is closed.
            /// </summary>
            public IDisposable Transport;
            public Stream Stream;
            public readonly object WriteLock = new object();
            /// <summary>
            /// Read without taking _hostsLock in several places. It is cleared by the registration
            /// loop's finally block or by Dispose.
            /// </summary>
            public volatile bool Alive = true;
        }

        /// <summary>
        /// Rendezvous between a controller thread waiting in HandleControllerConnect and the host's
        /// second connection arriving in HandleHostSessionJoin. Fields are written under
        /// _pendingLock.
        /// </summary>
        private sealed class PendingSession
        {
            public string SessionId;
            public IDisposable HostTransport;
            public Stream HostStream;
            public bool Expired;
            /// <summary>
            /// Set once the host's session stream is bound, which wakes the controller's Wait.
            /// </summary>
            public readonly ManualResetEventSlim ReadyEvent = new ManualResetEventSlim(false);
        }

        private readonly object _hostsLock = new object();
        private readonly Dictionary<string, RegisteredHost> _hosts = new Dictionary<string, RegisteredHost>(StringComparer.Ordinal);
        private readonly object _pendingLock = new object();
        private readonly Dictionary<string, PendingSession> _pending = new Dictionary<string, PendingSession>(StringComparer.Ordinal);
        private readonly object _cloudLock = new object();
        /// <summary>
        /// Keyed by email. Registration lowercases emails before storing them, and lookups also use
        /// case-insensitive matching.
        /// </summary>
        private readonly Dictionary<string, CloudAccountRecord> _cloudAccounts = new Dictionary<string, CloudAccountRecord>(StringComparer.OrdinalIgnoreCase);

        private sealed class CloudAccountRecord
        {
            /// <summary>
            /// Compared by exact ordinal match against the key a client sends. The string is stored
            /// exactly as received.
            /// </summary>
            public string PasswordHash;
            /// <summary>
            /// Opaque text that is saved and returned as is; an empty or null value is reported as
            /// EMPTY on load.
            /// </summary>
            public string B64Data;
        }

        private TcpListener _listener;
        private Thread _acceptThread;
        private volatile bool _running;
        private Action<string> _log;

        /// <summary>
        /// The custom accessors combine handlers directly into _log; Log reads a snapshot of that
        /// delegate.
        /// </summary>
        public event Action<string> OnLog { add { _log += value; } remove { _log -= value; } }

        public int Port { get; private set; }

        /// <summary>
        /// Counted under the lock. The total can include a host whose Alive flag was just cleared
        /// but whose entry has not yet been removed.
        /// </summary>
        public int RegisteredHostCount
        {
            get
            {
                lock (_hostsLock) { return _hosts.Count; }
            }
        }

        /// <summary>
        /// Starts listening on all interfaces at once, so construction throws if the port cannot be
        /// bound. Example: port 0 or 70000 both become 49550.
        /// </summary>
        public RelayServer(int port)
        {
            Port = port > 0 && port <= 65535 ? port : DefaultRelayPort;
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "FenmeLia-RelayAccept" };
            _acceptThread.Start();
            Log("Relay ativo na porta TCP " + Port + " (TCP + WebSocket)");
        }

        /// <summary>
        /// Each accepted client gets its own background thread. NoDelay keeps the short line
        /// messages from being delayed by Nagle batching.
        /// </summary>
        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(HandleConnection) { IsBackground = true, Name = "FenmeLia-RelayConn" }.Start(client);
                }
                catch
                {
                    // Dispose stops the listener, which makes AcceptTcpClient throw. With _running
                    // false the loop then ends; otherwise it pauses 50 ms so a repeated failure
                    // does not spin.
                    if (!_running) break;
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// keepAlive records whether ownership of the socket has passed elsewhere (registration
        /// loop, host session join or bridge). When it is true, the finally block must not close
        /// the connection.
        /// </summary>
        private void HandleConnection(object state)
        {
            TcpClient tcp = (TcpClient)state;
            IDisposable transport = tcp;
            Stream stream = null;
            bool keepAlive = false;
            try
            {
                NetworkStream ns = tcp.GetStream();
                // The 10-second timeout limits how long a silent client can hold this thread
                // before sending its first line.
                ns.ReadTimeout = 10000;
                stream = ns;

                string firstLine = RelayWire.ReadAsciiLine(stream, 1024 * 1024);
                if (string.IsNullOrEmpty(firstLine)) return;

                // The HTTP request line goes to AcceptServer. The real protocol line is then read
                // inside the WebSocket, and transport is replaced so that disposing it closes the
                // WebSocket layer too.
                if (firstLine.StartsWith("GET ", StringComparison.OrdinalIgnoreCase))
                {
                    WebSocketStream ws = WebSocketStream.AcceptServer(tcp, ns, firstLine);
                    transport = ws;
                    stream = ws;
                    stream.ReadTimeout = 10000;
                    firstLine = RelayWire.ReadAsciiLine(stream, 1024 * 1024);
                    if (string.IsNullOrEmpty(firstLine)) return;
                }

                if (firstLine.StartsWith("REGISTER|", StringComparison.Ordinal))
                {
                    HandleHostRegistration(transport, stream, firstLine);
                    keepAlive = true;
                    return;
                }

                // The host's second connection, answering OPEN_SESSION. keepAlive is true even
                // when no session matches, because HandleHostSessionJoin either hands the stream
                // to the controller thread or disposes it itself.
                if (firstLine.StartsWith("HOST_SESSION|", StringComparison.Ordinal))
                {
                    string sessionId = firstLine.Substring("HOST_SESSION|".Length).Trim();
                    HandleHostSessionJoin(transport, stream, sessionId);
                    keepAlive = true;
                    return;
                }

                if (firstLine.StartsWith("CONNECT|", StringComparison.Ordinal))
                {
                    string targetId = Protocol.StripSeparators(firstLine.Substring("CONNECT|".Length).Trim());
                    // True only when a bridge was started; any failure leaves the controller
                    // socket to be closed below.
                    keepAlive = HandleControllerConnect(transport, stream, targetId);
                    return;
                }

                // QUERY and the account commands are one-shot: after one reply, the finally block
                // closes the connection.
                if (firstLine.StartsWith("QUERY|", StringComparison.Ordinal))
                {
                    string csv = firstLine.Substring("QUERY|".Length).Trim();
                    HandleQuery(stream, csv);
                    return;
                }

                if (firstLine.StartsWith("QUERY_ACCOUNT|", StringComparison.Ordinal))
                {
                    HandleQueryAccount(stream, firstLine.Substring("QUERY_ACCOUNT|".Length));
                    return;
                }

                if (firstLine.StartsWith("CLOUD_REGISTER|", StringComparison.Ordinal))
                {
                    HandleCloudRegister(stream, firstLine.Substring("CLOUD_REGISTER|".Length));
                    return;
                }

                if (firstLine.StartsWith("CLOUD_LOGIN|", StringComparison.Ordinal))
                {
                    HandleCloudLogin(stream, firstLine.Substring("CLOUD_LOGIN|".Length));
                    return;
                }

                if (firstLine.StartsWith("CLOUD_SAVE|", StringComparison.Ordinal))
                {
                    HandleCloudSave(stream, firstLine.Substring("CLOUD_SAVE|".Length));
                    return;
                }

                if (firstLine.StartsWith("CLOUD_LOAD|", StringComparison.Ordinal))
                {
                    HandleCloudLoad(stream, firstLine.Substring("CLOUD_LOAD|".Length));
                    return;
                }
            }
            catch
            {
            }
            finally
            {
                // Any exception, such as a read timeout or malformed input, ends up here with no
                // reply. tcp is closed as well as transport because transport may be the WebSocket
                // wrapper rather than the client.
                if (!keepAlive)
                {
                    try { if (transport != null) transport.Dispose(); } catch { }
                    try { tcp.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Expected line: REGISTER|id|machine|version|email|technician|key, with missing trailing
        /// fields defaulting to empty. Example: "REGISTER|123456789|PC1|2.0" gives machine PC1,
        /// version 2.0 and no account.
        /// </summary>
        private void HandleHostRegistration(IDisposable transport, Stream stream, string line)
        {
            string[] parts = line.Split('|');
            string id = parts.Length >= 2 ? Protocol.StripSeparators(parts[1].Trim()) : "";
            string machine = parts.Length >= 3 ? Protocol.SanitizeMetaField(parts[2]) : "";
            string version = parts.Length >= 4 ? Protocol.SanitizeMetaField(parts[3]) : "";
            string accountEmail = parts.Length >= 5 ? parts[4].Trim().ToLowerInvariant() : "";
            string technician = parts.Length >= 6 ? Protocol.SanitizeMetaField(parts[5]) : "";
            // The account is taken only with its key, so no host lists itself under another's account.
            accountEmail = IsAccountKey(accountEmail, parts.Length >= 7 ? parts[6].Trim() : "") ? accountEmail : "";

            // A malformed ID is dropped without any error reply.
            if (!Protocol.IsNineDigitId(id))
            {
                try { transport.Dispose(); } catch { }
                return;
            }

            RegisteredHost newHost = new RegisteredHost { DeviceId = id, MachineName = machine, Version = version, AccountEmail = accountEmail, TechnicianName = technician, Transport = transport, Stream = stream };
            RegisteredHost old;
            bool taken;
            // The check and the insert happen under one lock, so two simultaneous registrations
            // for one ID cannot both succeed. An entry whose Alive is already false is simply
            // overwritten.
            lock (_hostsLock)
            {
                // An ID held by a host that is still online stays with it; a second registration is refused.
                taken = _hosts.TryGetValue(id, out old) && old.Alive;
                if (!taken) _hosts[id] = newHost;
            }
            // The refused connection gets an error line and is closed; the host already online is
            // left untouched.
            if (taken)
            {
                try { RelayWire.WriteAsciiLine(stream, newHost.WriteLock, "ERR|ID " + Protocol.FormatDeviceId(id) + " já está online no Relay."); } catch { }
                try { transport.Dispose(); } catch { }
                return;
            }

            try
            {
                // A host must send something, such as PING, within every 45 seconds. A timeout
                // raised by the read lands in the catch and drops the host.
                stream.ReadTimeout = 45000;
                RelayWire.WriteAsciiLine(stream, newHost.WriteLock, "REGISTERED|OK");
                Log("Host registrado no Relay: " + Protocol.FormatDeviceId(id) + " (" + machine + ")");

                while (_running && newHost.Alive)
                {
                    // Control messages are capped at 512 characters; a null read means the
                    // connection ended and leaves the loop.
                    string msg = RelayWire.ReadAsciiLine(stream, 512);
                    if (msg == null) break;
                    if (msg == "PING")
                    {
                        RelayWire.WriteAsciiLine(stream, newHost.WriteLock, "PONG");
                    }
                    else if (msg.StartsWith("UPDATE_META|", StringComparison.Ordinal))
                    {
                        // Format: UPDATE_META|email|technician|key. The key is checked again each
                        // time, so a wrong or missing key clears the account. Both fields change
                        // under _hostsLock so HandleQueryAccount sees them as a pair.
                        string[] metaParts = msg.Split('|');
                        string acc = metaParts.Length >= 2 ? metaParts[1].Trim().ToLowerInvariant() : "";
                        string tech = metaParts.Length >= 3 ? Protocol.SanitizeMetaField(metaParts[2]) : "";
                        bool accountOk = IsAccountKey(acc, metaParts.Length >= 4 ? metaParts[3].Trim() : "");
                        lock (_hostsLock)
                        {
                            newHost.AccountEmail = accountOk ? acc : "";
                            newHost.TechnicianName = tech;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Alive is cleared first so lookups stop treating the host as online. The entry is
                // removed only if it is still this object, which keeps a newer registration that
                // replaced it in place.
                newHost.Alive = false;
                lock (_hostsLock)
                {
                    RegisteredHost cur;
                    if (_hosts.TryGetValue(id, out cur) && object.ReferenceEquals(cur, newHost)) _hosts.Remove(id);
                }
                try { transport.Dispose(); } catch { }
                Log("Host desconectado do Relay: " + Protocol.FormatDeviceId(id));
            }
        }

        /// <summary>
        /// True only for a valid email whose stored key equals key exactly. Registration requires
        /// keys of at least 16 characters, so an empty key never matches.
        /// </summary>
        private bool IsAccountKey(string email, string key)
        {
            if (!Protocol.IsValidEmail(email)) return false;
            lock (_cloudLock)
            {
                CloudAccountRecord rec;
                return _cloudAccounts.TryGetValue(email, out rec) && string.Equals(rec.PasswordHash, key, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Binding happens under _pendingLock, the same lock the controller uses to remove the
        /// session. A join therefore either lands before the controller gives up or finds nothing.
        /// An unknown or expired session is closed with no reply.
        /// </summary>
        private void HandleHostSessionJoin(IDisposable transport, Stream stream, string sessionId)
        {
            bool bound = false;
            lock (_pendingLock)
            {
                PendingSession ps;
                if (_pending.TryGetValue(sessionId, out ps) && !ps.Expired)
                {
                    ps.HostTransport = transport;
                    ps.HostStream = stream;
                    ps.ReadyEvent.Set();
                    bound = true;
                }
            }
            if (!bound)
            {
                try { transport.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Returns true only after the bridge has started, which tells HandleConnection to leave
        /// the controller socket open.
        /// </summary>
        private bool HandleControllerConnect(IDisposable controllerTransport, Stream controllerStream, string targetId)
        {
            RegisteredHost host;
            lock (_hostsLock)
            {
                _hosts.TryGetValue(targetId, out host);
            }

            // Alive is read outside the lock. A host that drops right after this check shows up
            // instead as a failed OPEN_SESSION write or as the wait timing out.
            if (host == null || !host.Alive)
            {
                // A fresh lock object is enough here, since only this thread writes to the
                // controller stream.
                RelayWire.WriteAsciiLine(controllerStream, new object(), "ERR|ID " + Protocol.FormatDeviceId(targetId) + " está offline no Relay.");
                return false;
            }

            // Format "N" gives 32 hex digits with no hyphens, so the ID never contains the '|'
            // separator.
            string sessionId = Guid.NewGuid().ToString("N");
            PendingSession ps = new PendingSession { SessionId = sessionId };
            // Registered before OPEN_SESSION is sent, so a host that answers quickly still finds
            // the session.
            lock (_pendingLock) { _pending[sessionId] = ps; }

            try
            {
                RelayWire.WriteAsciiLine(host.Stream, host.WriteLock, "OPEN_SESSION|" + sessionId);
            }
            catch
            {
                lock (_pendingLock) { _pending.Remove(sessionId); }
                try { RelayWire.WriteAsciiLine(controllerStream, new object(), "ERR|Host desconectado do Relay."); } catch { }
                return false;
            }

            // Waits up to 7 seconds for the host's HOST_SESSION connection.
            bool ok = ps.ReadyEvent.Wait(7000);
            // The session is removed whether or not the wait succeeded, so after this block no
            // late join can bind to it.
            lock (_pendingLock)
            {
                _pending.Remove(sessionId);
                if (!ok) ps.Expired = true;
            }

            // A host that joined between the wait timing out and the lock above is bound but not
            // used, so its transport is disposed here.
            if (!ok || ps.HostStream == null)
            {
                try { RelayWire.WriteAsciiLine(controllerStream, new object(), "ERR|Tempo esgotado aguardando resposta do cliente no Relay."); } catch { }
                if (ps.HostTransport != null) { try { ps.HostTransport.Dispose(); } catch { } }
                return false;
            }

            try
            {
                // Timeouts are lifted on both sides because bridged traffic can stay idle for long
                // stretches.
                controllerStream.ReadTimeout = Timeout.Infinite;
                RelayWire.WriteAsciiLine(controllerStream, new object(), "SESSION_READY");
                ps.HostStream.ReadTimeout = Timeout.Infinite;
                Log("Sessão Relay iniciada -> ID " + Protocol.FormatDeviceId(targetId));
                // This thread returns after this call; from then on the two pipe threads own both
                // transports.
                StartBridge(controllerTransport, controllerStream, ps.HostTransport, ps.HostStream);
                return true;
            }
            catch
            {
                // Only the host side is closed here; returning false lets HandleConnection close
                // the controller.
                try { if (ps.HostTransport != null) ps.HostTransport.Dispose(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Example: "QUERY|111111111,222222222", where only the first is online with version 2.0,
        /// replies "ONLINE|111111111:2.0". If none are online, the reply is just "ONLINE|".
        /// </summary>
        private void HandleQuery(Stream stream, string csv)
        {
            string[] ids = csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> online = new List<string>();
            lock (_hostsLock)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    string id = Protocol.StripSeparators(ids[i].Trim());
                    RegisteredHost h;
                    if (_hosts.TryGetValue(id, out h) && h.Alive) online.Add(string.IsNullOrEmpty(h.Version) ? id : id + ":" + h.Version);
                }
            }
            RelayWire.WriteAsciiLine(stream, new object(), "ONLINE|" + string.Join(",", online.ToArray()));
        }

        /// <summary>
        /// Payload is email|key|data, split into at most three parts so anything after the second
        /// bar belongs to data. Keys shorter than 16 characters after trimming are rejected.
        /// </summary>
        private void HandleCloudRegister(Stream stream, string payload)
        {
            object wl = new object();
            string[] parts = payload.Split(new[] { '|' }, 3);
            string email = parts.Length >= 1 ? parts[0].Trim().ToLowerInvariant() : "";
            string pw = parts.Length >= 2 ? parts[1].Trim() : "";
            string b64 = parts.Length >= 3 ? parts[2].Trim() : "";
            if (!Protocol.IsValidEmail(email) || pw.Length < 16)
            {
                RelayWire.WriteAsciiLine(stream, wl, "ERR|Informe um e-mail válido e senha de no mínimo 4 caracteres.");
                return;
            }
            lock (_cloudLock)
            {
                // The existence check and the insert share one lock, so two registrations of the
                // same email cannot both succeed.
                if (_cloudAccounts.ContainsKey(email))
                {
                    RelayWire.WriteAsciiLine(stream, wl, "ERR|Já existe uma conta cadastrada com este e-mail. Use 'Entrar na Conta'.");
                    return;
                }
                _cloudAccounts[email] = new CloudAccountRecord { PasswordHash = pw, B64Data = b64 };
            }
            RelayWire.WriteAsciiLine(stream, wl, "CLOUD_REGISTERED|OK");
        }

        private void HandleCloudLogin(Stream stream, string payload)
        {
            HandleCloudRead(stream, payload, true);
        }

        /// <summary>
        /// The payload has the same layout as registration. The blob is replaced only after the key
        /// matches; empty data is accepted and later loads as EMPTY.
        /// </summary>
        private void HandleCloudSave(Stream stream, string payload)
        {
            object wl = new object();
            string[] parts = payload.Split(new[] { '|' }, 3);
            string email = parts.Length >= 1 ? parts[0].Trim().ToLowerInvariant() : "";
            string pw = parts.Length >= 2 ? parts[1].Trim() : "";
            string b64 = parts.Length >= 3 ? parts[2].Trim() : "";
            if (!Protocol.IsValidEmail(email) || pw.Length < 16)
            {
                RelayWire.WriteAsciiLine(stream, wl, "ERR|Credenciais de conta inválidas.");
                return;
            }
            lock (_cloudLock)
            {
                CloudAccountRecord rec;
                if (!_cloudAccounts.TryGetValue(email, out rec))
                {
                    RelayWire.WriteAsciiLine(stream, wl, "ERR|Conta não encontrada.");
                    return;
                }
                if (!string.Equals(rec.PasswordHash, pw, StringComparison.Ordinal))
                {
                    RelayWire.WriteAsciiLine(stream, wl, "ERR|Senha incorreta para este e-mail!");
                    return;
                }
                rec.B64Data = b64;
            }
            RelayWire.WriteAsciiLine(stream, wl, "CLOUD_SAVED|OK");
        }

        private void HandleCloudLoad(Stream stream, string payload)
        {
            HandleCloudRead(stream, payload, false);
        }

        /// <summary>
        /// Shared by CLOUD_LOGIN and CLOUD_LOAD; isLoginPrompt only changes the error text for an
        /// unknown account. The payload is split into two so the key keeps any later '|'
        /// characters.
        /// </summary>
        private void HandleCloudRead(Stream stream, string payload, bool isLoginPrompt)
        {
            object wl = new object();
            string[] parts = payload.Split(new[] { '|' }, 2);
            string email = parts.Length >= 1 ? parts[0].Trim().ToLowerInvariant() : "";
            string pw = parts.Length >= 2 ? parts[1].Trim() : "";
            if (!Protocol.IsValidEmail(email) || pw.Length < 16)
            {
                RelayWire.WriteAsciiLine(stream, wl, "ERR|E-mail ou senha inválidos.");
                return;
            }
            string b64 = null;
            lock (_cloudLock)
            {
                CloudAccountRecord rec;
                if (!_cloudAccounts.TryGetValue(email, out rec))
                {
                    string errMsg = isLoginPrompt ? "ERR|Nenhuma conta encontrada para este e-mail. Clique em 'Criar Nova Conta'." : "ERR|Conta não encontrada.";
                    RelayWire.WriteAsciiLine(stream, wl, errMsg);
                    return;
                }
                if (!string.Equals(rec.PasswordHash, pw, StringComparison.Ordinal))
                {
                    RelayWire.WriteAsciiLine(stream, wl, "ERR|Senha incorreta para este e-mail!");
                    return;
                }
                // The blob is copied out under the lock and written after the lock is released, so
                // a slow client does not block other account operations.
                b64 = rec.B64Data;
            }
            if (string.IsNullOrEmpty(b64))
            {
                RelayWire.WriteAsciiLine(stream, wl, "CLOUD_DATA|EMPTY");
                return;
            }
            RelayWire.WriteAsciiLine(stream, wl, "CLOUD_DATA|" + b64);
        }

        /// <summary>
        /// One thread per direction. Whichever ends first disposes both transports, which makes the
        /// other thread's Read fail so it ends too.
        /// </summary>
        private static void StartBridge(IDisposable aTransport, Stream aStream, IDisposable bTransport, Stream bStream)
        {
            Thread t1 = new Thread(delegate() { PipeStream(aStream, bStream, aTransport, bTransport); });
            t1.IsBackground = true;
            t1.Name = "FenmeLia-BridgeAB";
            Thread t2 = new Thread(delegate() { PipeStream(bStream, aStream, bTransport, aTransport); });
            t2.IsBackground = true;
            t2.Name = "FenmeLia-BridgeBA";
            t1.Start();
            t2.Start();
        }

        private static void PipeStream(Stream src, Stream dst, IDisposable srcTransport, IDisposable dstTransport)
        {
            // Each direction uses its own 64 KiB buffer; a read of zero bytes means the source
            // closed.
            byte[] buf = new byte[65536];
            try
            {
                while (true)
                {
                    int n = src.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    dst.Write(buf, 0, n);
                    // Flushing after every chunk keeps small interactive frames from being held in
                    // a buffer.
                    dst.Flush();
                }
            }
            catch
            {
            }
            finally
            {
                // Closing both sides here is how one side's disconnect reaches the other.
                try { if (srcTransport != null) srcTransport.Dispose(); } catch { }
                try { if (dstTransport != null) dstTransport.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Payload is email|key. The reply lists every live host whose AccountEmail matches, as
        /// "ACCOUNT_PEERS|id~machine~technician~version|…". Example: two matching hosts give two
        /// '|'-joined entries; none gives "ACCOUNT_PEERS|".
        /// </summary>
        private void HandleQueryAccount(Stream stream, string payload)
        {
            string[] parts = (payload ?? "").Split('|');
            string email = parts.Length >= 1 ? parts[0].Trim().ToLowerInvariant() : "";
            string pw = parts.Length >= 2 ? parts[1].Trim() : "";
            if (!Protocol.IsValidEmail(email) || pw.Length < 16)
            {
                try
                {
                    RelayWire.WriteAsciiLine(stream, new object(), "ERR|Credenciais de conta invalidas.");
                }
                catch
                {
                }
                return;
            }
            if (!IsAccountKey(email, pw))
            {
                try
                {
                    RelayWire.WriteAsciiLine(stream, new object(), "ERR|Conta nao autenticada.");
                }
                catch
                {
                }
                return;
            }
            List<string> peers = new List<string>();
            lock (_hostsLock)
            {
                foreach (KeyValuePair<string, RegisteredHost> kv in _hosts)
                {
                    RegisteredHost h = kv.Value;
                    if (h.Alive && string.Equals(h.AccountEmail, email, StringComparison.OrdinalIgnoreCase))
                    {
                        // Fields are passed through SanitizeMetaField again before being joined
                        // into the reply.
                        string mn = Protocol.SanitizeMetaField(h.MachineName);
                        string tn = Protocol.SanitizeMetaField(h.TechnicianName);
                        string ver = Protocol.SanitizeMetaField(h.Version);
                        peers.Add(h.DeviceId + "~" + mn + "~" + tn + "~" + ver);
                    }
                }
            }
            try
            {
                RelayWire.WriteAsciiLine(stream, new object(), "ACCOUNT_PEERS|" + string.Join("|", peers.ToArray()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copying _log to a local means an unsubscribe between the null check and the call cannot
        /// leave a null delegate to invoke.
        /// </summary>
        private void Log(string msg) { Action<string> log = _log; if (log != null) log(msg); }

        /// <summary>
        /// Stops accepting and closes every registration connection, which ends their read loops.
        /// Their finally blocks then find the table already empty. Bridges that have already
        /// started keep running on their own threads.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            lock (_hostsLock)
            {
                foreach (KeyValuePair<string, RegisteredHost> kv in _hosts)
                {
                    kv.Value.Alive = false;
                    try { kv.Value.Transport.Dispose(); } catch { }
                }
                _hosts.Clear();
            }
        }
    }
}
