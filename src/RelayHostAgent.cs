/*
 * Keeps this PC registered on a relay server and hands off the data sessions the relay asks it to
 * open, and also provides client calls for connecting through the relay, checking which IDs are
 * online and storing account data. RelayHostAgent runs a background loop that opens a control
 * stream, sends REGISTER and waits for REGISTERED|OK. It then reads OPEN_SESSION lines while a
 * second thread writes PING about every 12 s. Each OPEN_SESSION gets its own new relay connection,
 * which is passed to the callback. RelayConnector's static methods each open a short-lived
 * connection, send one command line and read one reply line. RelayWire chooses a WebSocket tunnel
 * or plain TCP from the address and reads and writes newline-terminated UTF-8 lines, with writes
 * serialized on a lock object the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;

namespace FenmeLia
{
    /// <summary>
    /// Registers this PC on the Relay server and accepts incoming data sessions.
    /// </summary>
    public sealed class RelayHostAgent : IDisposable
    {
        private readonly string _deviceId;
        private readonly string _relayAddress;
        /// <summary>
        /// Receives the data stream, its transport and the label "Relay:" plus the control
        /// connection's host. Once called, it owns the transport: the agent disposes it only if
        /// there is no callback or the callback throws.
        /// </summary>
        private readonly Action<Stream, IDisposable, string> _onDataSessionReady;
        private readonly Thread _worker;
        /// <summary>
        /// Cleared only by Dispose; both the reconnect loop and the pinger thread poll it to know
        /// when to stop.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// True only from a successful REGISTERED|OK until that attempt's teardown in RunLoop's
        /// finally block.
        /// </summary>
        private volatile bool _connected;
        /// <summary>
        /// Set for each connection attempt and cleared in its finally block, so Dispose can close
        /// whatever connection is current.
        /// </summary>
        private IDisposable _activeControlTransport;
        /// <summary>
        /// Published together with the write lock under _metaLock, so UpdateMeta writes on the same
        /// lock as the pinger and never interleaves bytes with it.
        /// </summary>
        private Stream _activeControlStream;
        private object _activeControlWriteLock;

        public bool IsConnected { get { return _connected; } }
        public string RelayAddress { get { return _relayAddress; } }

        public event Action<bool, string> OnStatusChanged;

        /// <summary>
        /// Guards the three account fields and the current control stream/lock pair.
        /// </summary>
        private readonly object _metaLock = new object();
        private string _accountEmail = "";
        private string _technicianName = "";
        private string _accountKey = "";

        public RelayHostAgent(string deviceId, string relayAddress, Action<Stream, IDisposable, string> onDataSessionReady)
            : this(deviceId, relayAddress, onDataSessionReady, "", "", "") { }

        public RelayHostAgent(string deviceId, string relayAddress, Action<Stream, IDisposable, string> onDataSessionReady,
            string accountEmail, string technicianName, string accountKey)
        {
            _deviceId = deviceId;
            _relayAddress = (relayAddress ?? "").Trim();
            _onDataSessionReady = onDataSessionReady;
            // Email is trimmed and lowercased and the key trimmed, the same normalization
            // UpdateMeta applies.
            _accountEmail = (accountEmail ?? "").Trim().ToLowerInvariant();
            _technicianName = Protocol.SanitizeMetaField(technicianName);
            _accountKey = (accountKey ?? "").Trim();
            // Set before the thread starts so RunLoop's first check passes; the constructor itself
            // begins connecting, as there is no separate start call.
            _running = true;
            _worker = new Thread(RunLoop);
            _worker.IsBackground = true;
            _worker.Name = "FenmeLia-RelayAgent";
            _worker.Start();
        }

        /// <summary>Updates account/technician shown to other peers in account lists; the relay takes the account only with its key.</summary>
        public void UpdateMeta(string accountEmail, string technicianName, string accountKey)
        {
            string em = (accountEmail ?? "").Trim().ToLowerInvariant();
            string tech = Protocol.SanitizeMetaField(technicianName);
            string key = (accountKey ?? "").Trim();
            Stream st;
            object wl;
            // Stores the new values and takes a snapshot of the current connection in the same
            // lock that RunLoop uses to read them for REGISTER.
            lock (_metaLock)
            {
                _accountEmail = em;
                _technicianName = tech;
                _accountKey = key;
                st = _activeControlStream;
                wl = _activeControlWriteLock;
            }
            // Pushes only while registered. Otherwise, or if the write fails, the stored values go
            // out with the next REGISTER.
            if (_connected && st != null && wl != null)
            {
                try { RelayWire.WriteAsciiLine(st, wl, "UPDATE_META|" + em + "|" + tech + "|" + key); }
                catch { /* reconnect will resend */ }
            }
        }

        private void RunLoop()
        {
            // Each pass is one connection attempt. Failures after a valid address lead to a 3 s
            // pause (15 × 200 ms) and another attempt, until Dispose clears _running.
            while (_running)
            {
                IDisposable transport = null;
                Stream stream = null;
                // A fresh box per attempt, captured by that attempt's pinger, so a pinger from a
                // dead connection cannot see a later connection's flag.
                var connBox = new VolatileBoolBox();
                try
                {
                    RaiseStatus(false, "Conectando ao Relay...");
                    string host; int port;
                    // A false return means the address itself is unusable, so the loop ends for
                    // good instead of retrying; connect errors throw and are retried.
                    if (!RelayWire.OpenRelayStream(_relayAddress, 5000, out stream, out transport, out host, out port))
                    {
                        RaiseStatus(false, "Endereço de Relay inválido.");
                        break;
                    }
                    // Register transport for disposal
                    _activeControlTransport = transport;
                    // 10 s limit for the registration reply only.
                    stream.ReadTimeout = 10000;
                    object writeLock = new object();

                    string acc, tech, key;
                    lock (_metaLock) { acc = _accountEmail ?? ""; tech = _technicianName ?? ""; key = _accountKey; _activeControlStream = stream; _activeControlWriteLock = writeLock; }
                    // Fields in order: device id, sanitized machine name, app version, email,
                    // technician, key, joined by '|'.
                    string reg = "REGISTER|" + _deviceId + "|" + Protocol.SanitizeMetaField(Environment.MachineName) + "|" + Protocol.AppVersion + "|" + acc + "|" + tech + "|" + key;
                    RelayWire.WriteAsciiLine(stream, writeLock, reg);
                    string resp = RelayWire.ReadAsciiLine(stream, 256);
                    // Any other reply, including null when the relay closes first, ends this
                    // attempt. Because connBox is still false here, the filtered catch reports the
                    // relay's text as the status before retrying.
                    if (resp != "REGISTERED|OK")
                        throw new InvalidOperationException("Falha no registro Relay: " + (resp ?? "sem resposta"));

                    // After registration, reads may wait 35 s. That is longer than the roughly 12
                    // s ping interval, so only a silent link should trip it on a stream that
                    // honours ReadTimeout.
                    stream.ReadTimeout = 35000;
                    _connected = true;
                    connBox.Value = true;
                    RaiseStatus(true, "Online no Relay (" + host + ":" + port + ")");

                    // Pinger: sleeps in 200 ms slices (60 slices, about 12 s) so it exits within
                    // 200 ms of shutdown or a drop. If a write fails, it marks the connection dead
                    // and disposes the transport, which breaks the reader's blocking read.
                    new Thread(delegate()
                    {
                        while (_running && connBox.Value)
                        {
                            for (int i = 0; i < 60 && _running && connBox.Value; i++)
                                Thread.Sleep(200);
                            if (!_running) break;
                            if (!connBox.Value) return;
                            try { RelayWire.WriteAsciiLine(stream, writeLock, "PING"); }
                            catch { connBox.Value = false; try { if (transport != null) transport.Dispose(); } catch { } break; }
                        }
                    })
                    { IsBackground = true }.Start();

                    while (_running && connBox.Value)
                    {
                        // Null means the relay closed the stream; the loop then falls through to
                        // the finally block and a reconnect.
                        string line = RelayWire.ReadAsciiLine(stream, 512);
                        if (line == null) break;
                        // Only OPEN_SESSION lines are acted on; any other line is read and
                        // ignored.
                        if (line.StartsWith("OPEN_SESSION|", StringComparison.Ordinal))
                        {
                            // The session id is everything after the prefix, trimmed, and is
                            // passed on as is.
                            string sid = line.Substring("OPEN_SESSION|".Length).Trim();
                            SpawnDataSession(sid, host);
                        }
                    }
                }
                catch (InvalidOperationException ex) when (_running && !connBox.Value)
                {
                    // the relay refused the registration or answered something else: say why, then retry below
                    RaiseStatus(false, ex.Message);
                }
                catch
                {
                    // connection dropped or init failed — will retry below
                }
                finally
                {
                    // Tears down every attempt. Clearing the box stops the pinger, and the
                    // stream/lock pair is cleared under the lock so UpdateMeta stops using it.
                    // wasConnected is read before _connected is reset, so "Reconectando" is shown
                    // only after a registered connection and not for each failed attempt.
                    connBox.Value = false;
                    bool wasConnected = _connected;
                    _connected = false;
                    _activeControlTransport = null;
                    lock (_metaLock) { _activeControlStream = null; _activeControlWriteLock = null; }
                    // The pinger may already have disposed this transport; a second dispose is
                    // swallowed.
                    if (transport != null) try { transport.Dispose(); } catch { }
                    if (_running)
                    {
                        // Only emit a status message when our connection was active.
                        if (wasConnected) RaiseStatus(false, "Reconectando ao Relay...");
                    }
                }

                // Brief wait before reconnect
                for (int w = 0; w < 15 && _running; w++)
                    Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Runs on its own thread so the control read loop keeps serving OPEN_SESSION while this
        /// connection opens. The data path uses a new relay connection, not the control stream, and
        /// announces itself with HOST_SESSION and the id.
        /// </summary>
        private void SpawnDataSession(string sessionId, string relayHost)
        {
            new Thread(delegate()
            {
                IDisposable t = null;
                Stream s = null;
                try
                {
                    string h; int p;
                    // If the address cannot be opened, the session is dropped without notice.
                    if (!RelayWire.OpenRelayStream(_relayAddress, 5000, out s, out t, out h, out p))
                        return;
                    // A new lock object is enough because no other thread has this stream yet.
                    RelayWire.WriteAsciiLine(s, new object(), "HOST_SESSION|" + sessionId);
                    if (_onDataSessionReady != null)
                        _onDataSessionReady(s, t, "Relay:" + relayHost);
                    else
                        t.Dispose();
                }
                catch
                {
                    // Covers failures while connecting or announcing, and a callback that throws.
                    try { if (t != null) t.Dispose(); }
                    catch { }
                }
            })
            { IsBackground = true, Name = "FenmeLia-RelayDataSession" }.Start();
        }

        /// <summary>
        /// Runs on whichever thread raises it, usually the worker, so handlers must marshal to a UI
        /// thread themselves. The local copy keeps a concurrent unsubscribe from nulling the
        /// delegate between check and call.
        /// </summary>
        private void RaiseStatus(bool ok, string text)
        {
            var h = OnStatusChanged;
            if (h != null) h(ok, text);
        }

        /// <summary>
        /// Does not wait for the worker. Disposing the control transport breaks a blocking read so
        /// RunLoop reaches its finally block and sees _running false; data sessions already handed
        /// off are not touched.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            _connected = false;
            try { if (_activeControlTransport != null) _activeControlTransport.Dispose(); }
            catch { }
        }

        /// <summary>
        /// A reference wrapper, so the loop and the pinger closure share one volatile flag per
        /// attempt.
        /// </summary>
        private sealed class VolatileBoolBox
        {
            public volatile bool Value;
        }
    }

    /// <summary>
    /// Client-side relay operations. Each call opens its own connection, sends one command and
    /// reads one reply.
    /// </summary>
    public static class RelayConnector
    {
        /// <summary>
        /// On success the caller receives the stream and transport and must dispose the transport;
        /// on failure every connection opened here is closed and error is set.
        /// </summary>
        public static bool ConnectViaRelay(
            string relayAddress,
            string targetDeviceId,
            int timeoutMs,
            out Stream connectedStream,
            out IDisposable transport,
            out string relayHost,
            out int relayPort,
            out string error)
        {
            connectedStream = null;
            transport = null;
            relayHost = "";
            relayPort = RelayServer.DefaultRelayPort;
            error = null;

            // The target must be nine digits once separators are stripped; otherwise no connection
            // is made.
            string tgt = Protocol.StripSeparators(targetDeviceId);
            if (!Protocol.IsNineDigitId(tgt))
            {
                error = "ID inválido para conexão via Relay.";
                return false;
            }

            try
            {
                Stream stream;
                IDisposable streamTransport;
                if (!RelayWire.OpenRelayStream(relayAddress, timeoutMs, out stream, out streamTransport, out relayHost, out relayPort))
                {
                    error = "Endereço de Relay inválido.";
                    return false;
                }
                try
                {
                    // 8 s to wait for the relay to pair the target.
                    stream.ReadTimeout = 8000;
                    object writeLock = new object();
                    RelayWire.WriteAsciiLine(stream, writeLock, "CONNECT|" + tgt);
                    string resp = RelayWire.ReadAsciiLine(stream, 512);
                    if (resp == "SESSION_READY")
                    {
                        // No read limit once paired, since session traffic can be idle for any
                        // length of time.
                        stream.ReadTimeout = Timeout.Infinite;
                        connectedStream = stream;
                        transport = streamTransport;
                        return true;
                    }
                    // Any reply other than SESSION_READY closes the connection. An ERR| reply
                    // supplies its own text, e.g. "ERR|offline" gives "offline".
                    try { streamTransport.Dispose(); } catch { }
                    if (resp != null && resp.StartsWith("ERR|", StringComparison.Ordinal))
                        error = resp.Substring(4);
                    else
                        error = "Resposta inesperada do servidor Relay.";
                    return false;
                }
                catch
                {
                    // Closes the connection, then rethrows so the outer catch turns the exception
                    // into an error message.
                    try { streamTransport.Dispose(); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                error = "Erro ao acessar Relay " + relayAddress + " — " + ex.Message;
                return false;
            }
        }

        /// <summary>Returns the set of 9-digit IDs currently registered on the Relay.</summary>
        public static HashSet<string> QueryOnlineIds(string relayAddress, IEnumerable<string> deviceIds, int timeoutMs)
        {
            Dictionary<string, string> versions;
            // Same query with the version map discarded.
            return QueryOnlineIds(relayAddress, deviceIds, timeoutMs, out versions);
        }

        /// <summary>Variant that also collects advertised app versions from the relay.</summary>
        public static HashSet<string> QueryOnlineIds(string relayAddress, IEnumerable<string> deviceIds, int timeoutMs,
            out Dictionary<string, string> versions)
        {
            var online = new HashSet<string>(StringComparer.Ordinal);
            versions = new Dictionary<string, string>(StringComparer.Ordinal);
            // With no address, an empty set is returned without touching the network.
            if (string.IsNullOrEmpty((relayAddress ?? "").Trim()))
                return online;

            var ids = new List<string>();
            // Invalid IDs are skipped silently; if none remain, no connection is made.
            foreach (string device in deviceIds)
            {
                string id = Protocol.StripSeparators(device);
                if (Protocol.IsNineDigitId(id))
                    ids.Add(id);
            }
            if (ids.Count == 0)
                return online;

            IDisposable transport = null;
            try
            {
                Stream stream;
                string host;
                int port;
                // Both the connect and read timeouts are at least 800 ms, even for smaller or
                // negative inputs.
                if (!RelayWire.OpenRelayStream(relayAddress, Math.Max(800, timeoutMs), out stream, out transport, out host, out port))
                    return online;
                stream.ReadTimeout = Math.Max(800, timeoutMs);
                object writeLock = new object();
                RelayWire.WriteAsciiLine(stream, writeLock, "QUERY|" + string.Join(",", ids.ToArray()));
                // The reply may be up to 1 MiB, enough for long ID lists.
                string line = RelayWire.ReadAsciiLine(stream, 1024 * 1024);
                if (line != null && line.StartsWith("ONLINE|", StringComparison.Ordinal))
                {
                    // Entries are comma-separated, each "id" or "id:version". For example,
                    // "ONLINE|123456789:2.1,987654321" marks both IDs online and records a version
                    // only for the first.
                    string payload = line.Substring("ONLINE|".Length);
                    foreach (string item in payload.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string entry = item.Trim();
                        int sep = entry.IndexOf(':');
                        // sep > 0 requires at least one character before the colon.
                        if (sep > 0)
                        {
                            string idPart = entry.Substring(0, sep).Trim();
                            string verPart = entry.Substring(sep + 1).Trim();
                            online.Add(idPart);
                            if (!string.IsNullOrEmpty(verPart))
                                versions[idPart] = verPart;
                        }
                        else if (!string.IsNullOrEmpty(entry))
                        {
                            online.Add(entry);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Errors are swallowed, so an unreachable relay yields an empty set, the same
                // result as nobody being online.
                if (transport != null)
                {
                    try { transport.Dispose(); }
                    catch { }
                }
            }
            return online;
        }

        /// <summary>
        /// Creates an account, optionally seeding it with an encrypted client list. An empty list
        /// sends an empty data field.
        /// </summary>
        public static bool CloudRegister(string relayAddress, string email, string passHash,
            string initialClientsJson, out string error)
        {
            error = null;
            string em = (email ?? "").Trim().ToLowerInvariant();
            // passHash must be at least 16 characters; it is sent as given.
            if (!Protocol.IsValidEmail(em) || string.IsNullOrEmpty(passHash) || passHash.Length < 16)
            {
                error = "Informe um e-mail válido e senha de no mínimo 4 caracteres.";
                return false;
            }
            string encPayload = string.IsNullOrEmpty(initialClientsJson)
                ? "" : CryptoHelper.EncryptCloudJson(em, passHash, initialClientsJson);
            // Encrypted text is Base64-encoded so it cannot contain the '|' separator or a
            // newline.
            string dataB64 = string.IsNullOrEmpty(encPayload)
                ? ""
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(encPayload));
            string cmd = "CLOUD_REGISTER|" + em + "|" + passHash + "|" + dataB64;
            string resp;
            if (!SendCloudCommand(relayAddress, cmd, 2048, out resp, out error))
                return false;
            if (resp == "CLOUD_REGISTERED|OK")
                return true;
            error = ExtractCloudError(resp, "Falha ao criar conta na nuvem");
            return false;
        }

        public static bool CloudLogin(string relayAddress, string email, string passHash,
            out string clientsJson, out string error)
        {
            // Fetches the account's stored data with the CLOUD_LOGIN verb; see CloudFetch.
            return CloudFetch(relayAddress, "CLOUD_LOGIN", email, passHash, out clientsJson, out error);
        }

        public static bool CloudSaveClients(string relayAddress, string email, string passHash,
            string clientsJson, out string error)
        {
            error = null;
            string em = (email ?? "").Trim().ToLowerInvariant();
            if (!Protocol.IsValidEmail(em) || string.IsNullOrEmpty(passHash) || passHash.Length < 16)
            {
                error = "Conta na nuvem inválida.";
                return false;
            }
            // Unlike CloudRegister, this always encrypts, so even an empty list is stored as a
            // non-empty blob.
            string encPayload = CryptoHelper.EncryptCloudJson(em, passHash, clientsJson ?? "");
            string dataB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(encPayload));
            string cmd = "CLOUD_SAVE|" + em + "|" + passHash + "|" + dataB64;
            string resp;
            if (!SendCloudCommand(relayAddress, cmd, 2048, out resp, out error))
                return false;
            if (resp == "CLOUD_SAVED|OK")
                return true;
            error = ExtractCloudError(resp, "Falha ao salvar na nuvem");
            return false;
        }

        public static bool CloudLoadClients(string relayAddress, string email, string passHash,
            out string clientsJson, out string error)
        {
            // Same fetch as CloudLogin, using the CLOUD_LOAD verb.
            return CloudFetch(relayAddress, "CLOUD_LOAD", email, passHash, out clientsJson, out error);
        }

        /// <summary>Queries same-account peers registered on the Relay (requires cloud login credentials).</summary>
        public static bool QueryAccountPeers(string relayAddress, string email, string passHash,
            string excludeDeviceId, out List<DiscoveredPeer> peers, out string error)
        {
            // Returns true even when no peers are listed; peers is never null.
            peers = new List<DiscoveredPeer>();
            error = null;
            string em = (email ?? "").Trim().ToLowerInvariant();
            if (!Protocol.IsValidEmail(em) || string.IsNullOrEmpty(passHash) || passHash.Length < 16)
            {
                error = "Faça login em uma conta na nuvem para visualizar computadores da mesma conta.";
                return false;
            }
            string cmd = "QUERY_ACCOUNT|" + em + "|" + passHash;
            string resp;
            // The reply may be up to 256 KiB.
            if (!SendCloudCommand(relayAddress, cmd, 262144, out resp, out error))
                return false;
            if (resp != null && resp.StartsWith("ACCOUNT_PEERS|", StringComparison.Ordinal))
            {
                string exclude = Protocol.StripSeparators(excludeDeviceId);
                string payload = resp.Substring("ACCOUNT_PEERS|".Length);
                if (!string.IsNullOrEmpty(payload))
                {
                    // Rows are separated by '|' and fields by '~' as
                    // id~machine~technician~version; missing trailing fields become empty. For
                    // example, "987654321" alone gets the machine name "PC " plus the formatted
                    // ID.
                    foreach (string item in payload.Split(new[] { '|' }))
                    {
                        string row = (item ?? "").Trim();
                        if (string.IsNullOrEmpty(row)) continue;
                        string[] parts = row.Split('~');
                        string id = parts.Length >= 1 ? Protocol.StripSeparators(parts[0]) : "";
                        if (!Protocol.IsNineDigitId(id)) continue;
                        // This device's own ID is left out when an exclude ID is given.
                        if (!string.IsNullOrEmpty(exclude) && string.Equals(id, exclude, StringComparison.Ordinal))
                            continue;
                        string machine = parts.Length >= 2 ? parts[1].Trim() : "";
                        string tech = parts.Length >= 3 ? parts[2].Trim() : "";
                        string ver = parts.Length >= 4 ? parts[3].Trim() : "";
                        peers.Add(new DiscoveredPeer
                        {
                            DeviceId = id,
                            MachineName = string.IsNullOrEmpty(machine) ? ("PC " + Protocol.FormatDeviceId(id)) : machine,
                            TechnicianName = tech,
                            Version = ver,
                            IsSameAccount = true
                        });
                    }
                }
                // Sorts by technician name, falling back to machine name, ignoring case under the
                // current culture.
                peers.Sort(delegate(DiscoveredPeer a, DiscoveredPeer b)
                {
                    string la = string.IsNullOrEmpty(a.TechnicianName) ? a.MachineName : a.TechnicianName;
                    string lb = string.IsNullOrEmpty(b.TechnicianName) ? b.MachineName : b.TechnicianName;
                    return string.Compare(la ?? "", lb ?? "", StringComparison.CurrentCultureIgnoreCase);
                });
                return true;
            }
            error = ExtractCloudError(resp, "Falha ao consultar computadores da conta");
            return false;
        }

        /// <summary>
        /// Shared by login and load. "CLOUD_DATA|EMPTY" succeeds with an empty string. Otherwise
        /// the payload is Base64-decoded, read as UTF-8 and decrypted with the email and pass hash,
        /// and any decode or decrypt failure is reported as invalid data.
        /// </summary>
        private static bool CloudFetch(string relayAddress, string verb, string email, string passHash,
            out string clientsJson, out string error)
        {
            clientsJson = "";
            error = null;
            string em = (email ?? "").Trim().ToLowerInvariant();
            if (!Protocol.IsValidEmail(em) || string.IsNullOrEmpty(passHash) || passHash.Length < 16)
            {
                error = "E-mail ou senha inválidos.";
                return false;
            }
            string cmd = verb + "|" + em + "|" + passHash;
            string resp;
            // The reply may be up to 1 MiB.
            if (!SendCloudCommand(relayAddress, cmd, 1048576, out resp, out error))
                return false;
            if (resp == "CLOUD_DATA|EMPTY")
            {
                clientsJson = "";
                return true;
            }
            if (resp != null && resp.StartsWith("CLOUD_DATA|", StringComparison.Ordinal))
            {
                string b64 = resp.Substring("CLOUD_DATA|".Length).Trim();
                try
                {
                    byte[] raw = Convert.FromBase64String(b64);
                    string encPayload = Encoding.UTF8.GetString(raw);
                    clientsJson = CryptoHelper.DecryptCloudJson(em, passHash, encPayload);
                    return true;
                }
                catch (Exception ex)
                {
                    error = "Dados da nuvem inválidos: " + ex.Message;
                    return false;
                }
            }
            error = ExtractCloudError(resp, "Falha na autenticação na nuvem");
            return false;
        }

        /// <summary>
        /// Returns the relay's own text after "ERR|". Otherwise it returns fallback + ": " + the
        /// raw reply, or "sem resposta" when the connection closed first.
        /// </summary>
        private static string ExtractCloudError(string resp, string fallback)
        {
            if (resp == null || !resp.StartsWith("ERR|", StringComparison.Ordinal))
                return fallback + ": " + (resp ?? "sem resposta");
            return resp.Substring(4);
        }

        /// <summary>
        /// True means one command and reply round trip completed, not that the command succeeded;
        /// response can be null if the relay closed without replying. The connection is always
        /// closed before returning.
        /// </summary>
        private static bool SendCloudCommand(string relayAddress, string commandLine, int maxRespLen,
            out string response, out string error)
        {
            response = null;
            error = null;
            if (string.IsNullOrEmpty((relayAddress ?? "").Trim()))
            {
                error = "Endereço do servidor Relay não configurado.";
                return false;
            }
            IDisposable transport = null;
            try
            {
                Stream stream;
                string host;
                int port;
                if (!RelayWire.OpenRelayStream(relayAddress, 5000, out stream, out transport, out host, out port))
                {
                    error = "Endereço de Relay inválido.";
                    return false;
                }
                stream.ReadTimeout = 8000;
                object writeLock = new object();
                RelayWire.WriteAsciiLine(stream, writeLock, commandLine);
                response = RelayWire.ReadAsciiLine(stream, maxRespLen);
                return true;
            }
            catch (Exception ex)
            {
                error = "Erro de comunicação com a nuvem: " + ex.Message;
                return false;
            }
            finally
            {
                if (transport != null)
                {
                    try { transport.Dispose(); }
                    catch { }
                }
            }
        }
    }

    /// <summary>Line-oriented ASCII helpers for the Relay control protocol.</summary>
    internal static class RelayWire
    {
        /// <summary>True when the address should use an HTTPS/WebSocket tunnel.</summary>
        public static bool IsWebSocketAddress(string address)
        {
            string a = (address ?? "").Trim();
            if (string.IsNullOrEmpty(a)) return false;
            return a.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
                || a.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || a.IndexOf(".workers.dev", StringComparison.OrdinalIgnoreCase) >= 0
                || a.IndexOf('/') >= 0;
        }

        /// <summary>
        /// Returns false only for an empty or unparsable address; connect failures and timeouts
        /// throw. On the tunnel path, stream and transport are the same object.
        /// </summary>
        public static bool OpenRelayStream(string relayAddress, int timeoutMs, out Stream stream,
            out IDisposable transport, out string resolvedHost, out int resolvedPort)
        {
            stream = null;
            transport = null;
            resolvedHost = "";
            resolvedPort = RelayServer.DefaultRelayPort;

            string addr = (relayAddress ?? "").Trim();
            if (string.IsNullOrEmpty(addr))
                return false;

            if (IsWebSocketAddress(addr))
            {
                var ws = WebSocketStream.ConnectClient(addr, timeoutMs, out resolvedHost, out resolvedPort);
                stream = ws;
                transport = ws;
                return true;
            }

            string host;
            int port;
            if (!ParseRelayAddress(addr, out host, out port))
                return false;
            resolvedHost = host;
            resolvedPort = port;
            var tcp = new TcpClient();
            bool connected = false;
            try
            {
                tcp.NoDelay = true;
                var ar = tcp.BeginConnect(host, port, null, null);
                // Waits at least 1000 ms, whatever timeoutMs is.
                if (!ar.AsyncWaitHandle.WaitOne(Math.Max(1000, timeoutMs), false))
                    throw new TimeoutException("Tempo esgotado ao conectar no servidor Relay " + host + ":" + port + ".");
                // Raises the socket error if the connect completed with a failure, e.g. when the
                // connection is refused.
                tcp.EndConnect(ar);
                connected = true;
                stream = tcp.GetStream();
                transport = tcp;
                return true;
            }
            finally
            {
                // Closes the client on timeout or failure; on success it belongs to the caller
                // through transport.
                if (!connected)
                {
                    try { tcp.Close(); }
                    catch { }
                }
            }
        }

        public static bool ParseRelayAddress(string address, out string host, out int port)
        {
            host = "";
            port = RelayServer.DefaultRelayPort;
            string addr = (address ?? "").Trim();
            if (string.IsNullOrEmpty(addr))
                return false;
            // Uses the default relay port when the address names none; fails if no host remains.
            host = Protocol.SplitHostPort(addr, RelayServer.DefaultRelayPort, out port);
            return !string.IsNullOrEmpty(host);
        }

        /// <summary>
        /// Encodes as UTF-8 and appends "\n"; null sends an empty line. The lock keeps whole lines
        /// from interleaving when the pinger and UpdateMeta write to the same control stream.
        /// </summary>
        public static void WriteAsciiLine(Stream stream, object writeLock, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes((line ?? "") + "\n");
            lock (writeLock)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Reads byte by byte, so nothing after the newline is consumed. For example, "OK\r\nX"
        /// returns "OK" and leaves "X" for the next read. At maxLen bytes it returns what it has
        /// and leaves the rest unread. End of stream returns the partial line, or null if no bytes
        /// arrived. Read timeouts propagate as exceptions.
        /// </summary>
        public static string ReadAsciiLine(Stream stream, int maxLen)
        {
            var buf = new MemoryStream(128);
            while (buf.Length < maxLen)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return buf.Length > 0 ? Encoding.UTF8.GetString(buf.ToArray()) : null;
                if (b == '\n') break;
                if (b == '\r') continue;
                buf.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(buf.ToArray());
        }
    }
}
