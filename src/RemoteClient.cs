using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;

namespace FenmeLia
{
    /// <summary>Cliente TCP (técnico): conecta, recebe frames, envia comandos de input usando o protocolo binário leve do FenmeLia.</summary>
    public sealed class RemoteClient : IDisposable
    {
        private IDisposable _transport;   // TcpClient (TCP direto) ou transporte do relay
        private Stream _stream;
        private readonly object _writeLock = new object();
        private readonly object _uploadLock = new object();
        private readonly object _inputLock = new object();
        private readonly Queue<Packet> _inputQueue = new Queue<Packet>();
        private readonly AutoResetEvent _inputWake = new AutoResetEvent(false);
        private byte[] _latestMouseMovePayload;
        private Thread _readThread;
        private Thread _inputThread;
        private volatile bool _connected;
        private static readonly byte[] AckBytes = new byte[] { 1 };
        private string _downloadFolder;
        private FileStream _downloadStream;
        private string _downloadFileName;
        private string _downloadFilePath;
        private long _downloadExpectedSize;
        private long _downloadWritten;

        public string ResolvedIp { get; private set; }
        public int ResolvedPort { get; private set; }
        public bool IsLoopback { get; private set; }
        /// <summary>True se a conexão foi feita pelo modo servidor relay (ID de 9 dígitos).</summary>
        public bool ConnectedViaRelay { get; private set; }

        /// <summary>Endereço do servidor relay (host:porta) usado em fallback. Pode ser null.</summary>
        public string RelayServerAddress { get; set; }
        /// <summary>ID deste PC; usado para detectar uma conexão a si mesmo pelo relay. Pode ser null/vazio.</summary>
        public string LocalDeviceId { get; set; }

        /// <summary>Nome exibido do técnico (do contato ou nome do Windows). Enviado na handshake.</summary>
        public string TechnicianName { get; set; }

        public string RemoteMachineName { get; private set; }
        public int RemoteWidth { get; private set; }
        public int RemoteHeight { get; private set; }
        public int RemoteMonitorCount { get; private set; }
        public bool RemoteIsAdmin { get; private set; }
        public string RemoteVersion { get; private set; }
        public bool IsEncrypted { get; private set; }
        public string TargetInput { get; private set; }
        public string AccessPassword { get; private set; }
        public string SessionMode { get; private set; }
        public bool IsConnected { get { return _connected; } }

        /// <summary>Frame completo recebido (a thread de UI deve renderizar).</summary>
        public event Action<byte[]> OnFrameReceived;
        /// <summary>Frame delta recebido: lista de retangulos modificados para aplicar sobre o bitmap atual.</summary>
        public event Action<byte[]> OnFrameDeltaReceived;
        public event Action<byte> OnCursorShapeReceived;
        public event Action<List<RemoteFileEntry>> OnFileListReceived;
        public event Action<string, long, long, bool> OnFileTransferProgress;
        public event Action<string, string, bool, bool> OnFileTransferCompleted;
        public event Action<long> OnPingReply;
        public event Action<string, string> OnChatMessageReceived;
        public event Action<string> OnClipboardReceived;
        public event Action<string, long> OnClipboardFileOffered;   // (fileName, size)
        public event Action<byte[]> OnAudioFrameReceived;
        public event Action<bool, string> OnRemoteSelfUpdateResult;   // (success, message)
        public event Action<string> OnSystemInfoReceived;
        public event Action<string> OnDisconnected;

        public bool Connect(string targetInput, string password, string mode, int timeoutMs, out string error)
        {
            error = null;
            TargetInput = targetInput;
            AccessPassword = password;
            SessionMode = string.IsNullOrEmpty(mode) ? "SCREEN" : mode;
            Disconnect();
            ConnectedViaRelay = false;

            IDisposable transport = null;   // TcpClient ou transporte do relay
            Stream stream = null;
            string ip = "";
            int port = Protocol.DefaultTcpPort;
            bool loopback = false;
            string relayNote = null;
            string strippedTarget = Protocol.StripSeparators((targetInput ?? "").Trim());

            // 1º: se o input é um ID de 9 dígitos e há relay configurado, conecta pelo relay primeiro.
            if (Protocol.IsNineDigitId(strippedTarget) &&
                !string.IsNullOrEmpty((RelayServerAddress ?? "").Trim()))
            {
                Stream relayStream;
                IDisposable relayTransport;
                string relayIp;
                int relayPort;
                if (RelayConnector.ConnectViaRelay(RelayServerAddress, strippedTarget, timeoutMs,
                        out relayStream, out relayTransport, out relayIp, out relayPort, out relayNote))
                {
                    stream = relayStream;
                    transport = relayTransport;
                    ip = relayIp;
                    port = relayPort;
                    ConnectedViaRelay = true;
                    loopback = !string.IsNullOrEmpty(LocalDeviceId) &&
                        string.Equals(strippedTarget, Protocol.StripSeparators(LocalDeviceId), StringComparison.Ordinal);
                }
            }

            // 2º: se o relay falhou (ou não é ID/sem relay), tenta direto com IP/nome e portas.
            string resolveNote;
            if (stream == null && !Protocol.ResolveEndpoint(targetInput, 1500, out ip, out port, out loopback, out resolveNote))
            {
                error = string.IsNullOrEmpty(relayNote)
                    ? resolveNote
                    : relayNote + "\n\nRede local: " + resolveNote;
                return false;
            }

            ResolvedIp = ip;
            ResolvedPort = port;
            IsLoopback = loopback;

            if (stream == null)
            {
                var tcp = new TcpClient();
                try
                {
                    tcp.NoDelay = true;
                    var ar = tcp.BeginConnect(ip, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(Math.Max(1000, timeoutMs), false))
                    {
                        try { tcp.Close(); } catch { }
                        error = "Tempo esgotado ao conectar em " + ip + ":" + port + ".";
                        return false;
                    }
                    tcp.EndConnect(ar);
                    transport = tcp;
                    stream = tcp.GetStream();
                }
                catch (Exception ex)
                {
                    try { tcp.Close(); } catch { }
                    error = "Erro ao conectar em " + ip + ":" + port + " — " + ex.Message;
                    return false;
                }
            }

            try
            {
                stream.ReadTimeout = 10000;

                // Handshake: AUTH_REQ do técnico no formato "senha|modoSessão|nomeTécnico|ENC=AES256".
                string techName = !string.IsNullOrEmpty(TechnicianName)
                    ? TechnicianName.Replace("|", " ").Trim()
                    : (Environment.UserName ?? "Técnico");
                Protocol.SendText(stream, _writeLock, MessageType.AuthReq,
                    (password ?? "") + "|" + (mode ?? "SCREEN") + "|" + techName + "|ENC=AES256");

                Packet resp = Protocol.ReadPacket(stream);
                if (resp == null || resp.Type != MessageType.AuthResp)
                {
                    try { if (transport != null) transport.Dispose(); } catch { }
                    error = "Resposta inválida do servidor remoto.";
                    return false;
                }
                string body = Encoding.UTF8.GetString(resp.Payload);
                // body: "OK|Máquina|Largura|Altura|Monitores|Admin|Versão|AES256"; em falha, o segundo campo traz o motivo
                string[] pieces = body.Split('|');
                if (pieces.Length < 1 || pieces[0] != "OK")
                {
                    try { if (transport != null) transport.Dispose(); } catch { }
                    error = pieces.Length >= 2 ? pieces[1] : "Falha na autenticação.";
                    return false;
                }

                RemoteMachineName = pieces.Length >= 2 ? pieces[1] : ip;
                int rw = 1280, rh = 720, mons = 1;
                if (pieces.Length >= 3) int.TryParse(pieces[2], out rw);
                if (pieces.Length >= 4) int.TryParse(pieces[3], out rh);
                if (pieces.Length >= 5) int.TryParse(pieces[4], out mons);
                RemoteWidth = rw; RemoteHeight = rh; RemoteMonitorCount = Math.Max(1, mons);
                RemoteIsAdmin = pieces.Length >= 6 && pieces[5] == "1";
                RemoteVersion = (pieces.Length >= 7 && !string.IsNullOrEmpty(pieces[6])) ? pieces[6] : "antiga";
                IsEncrypted = pieces.Length >= 8 && string.Equals(pieces[7].Trim(), "AES256", StringComparison.OrdinalIgnoreCase);
                if (IsEncrypted)
                {
                    stream = new AesCtrStream(stream, (password ?? "") + ":" + RemoteMachineName, true);
                }

                stream.ReadTimeout = Timeout.Infinite;
                _transport = transport;
                _stream = stream;
                _connected = true;

                _readThread = new Thread(ReaderLoop);
                _readThread.IsBackground = true;
                _readThread.Name = "FenmeLia-ClientReader";
                _readThread.Start();

                _inputThread = new Thread(InputSenderLoop);
                _inputThread.IsBackground = true;
                _inputThread.Priority = ThreadPriority.AboveNormal;
                _inputThread.Name = "FenmeLia-ClientInputSender";
                _inputThread.Start();

                return true;
            }
            catch (Exception ex)
            {
                try { if (transport != null) transport.Dispose(); } catch { }
                error = "Erro ao conectar em " + ip + ":" + port + " — " + ex.Message;
                return false;
            }
        }

        private void ReaderLoop()
        {
            string closedReason = "Conexão encerrada.";
            // This reader's own connection: after a Disconnect, a new Connect may already hold the fields.
            IDisposable transport = _transport;
            Stream stream = _stream;
            try
            {
                while (_connected)
                {
                    Packet pkt = Protocol.ReadPacket(stream);
                    if (pkt == null) break;

                    switch (pkt.Type)
                    {
                        case MessageType.Frame:
                            SafeSendPacket(MessageType.FrameAck, AckBytes);
                            if (OnFrameReceived != null) OnFrameReceived(pkt.Payload);
                            break;
                        case MessageType.FrameDelta:
                            SafeSendPacket(MessageType.FrameAck, AckBytes);
                            if (OnFrameDeltaReceived != null) OnFrameDeltaReceived(pkt.Payload);
                            break;
                        case MessageType.CursorShape:
                            if (pkt.Payload.Length >= 1 && OnCursorShapeReceived != null) OnCursorShapeReceived(pkt.Payload[0]);
                            break;
                        case MessageType.FileListResp:
                            var entries = ParseFileList(Encoding.UTF8.GetString(pkt.Payload));
                            if (OnFileListReceived != null) OnFileListReceived(entries);
                            break;
                        case MessageType.FileStart:
                            HandleDownloadStart(Encoding.UTF8.GetString(pkt.Payload));
                            break;
                        case MessageType.FileChunk:
                            HandleDownloadChunk(pkt.Payload);
                            break;
                        case MessageType.FileEnd:
                            HandleFileEnd(Encoding.UTF8.GetString(pkt.Payload));
                            break;
                        case MessageType.ClipboardFileOffer:
                        {
                            // payload: "fileName|size"
                            string body = Encoding.UTF8.GetString(pkt.Payload);
                            int sep = body.LastIndexOf('|');
                            string fileName = sep >= 0 ? body.Substring(0, sep) : body;
                            long fSize = 0;
                            if (sep >= 0) long.TryParse(body.Substring(sep + 1), out fSize);
                            if (OnClipboardFileOffered != null) OnClipboardFileOffered(fileName, fSize);
                            break;
                        }
                        case MessageType.AudioFrame:
                            if (OnAudioFrameReceived != null && pkt.Payload != null && pkt.Payload.Length > 0)
                                OnAudioFrameReceived(pkt.Payload);
                            break;
                        case MessageType.RemoteSelfUpdateResp:
                        {
                            string body = Encoding.UTF8.GetString(pkt.Payload);
                            int sep = body.IndexOf('|');
                            bool ok = sep >= 0
                                ? string.Equals(body.Substring(0, sep), "OK", StringComparison.OrdinalIgnoreCase)
                                : string.Equals(body, "OK", StringComparison.OrdinalIgnoreCase);
                            string info = sep >= 0 ? body.Substring(sep + 1) : body;
                            if (OnRemoteSelfUpdateResult != null) OnRemoteSelfUpdateResult(ok, info);
                            break;
                        }
                        case MessageType.SystemInfoResp:
                        {
                            string body = Encoding.UTF8.GetString(pkt.Payload);
                            if (OnSystemInfoReceived != null) OnSystemInfoReceived(body);
                            break;
                        }
                        case MessageType.ChatMessage:
                            string chatBody = Encoding.UTF8.GetString(pkt.Payload);
                            int chatSep = chatBody.IndexOf('|');
                            string senderName = chatSep < 0 ? 
                                (RemoteMachineName ?? "Cliente") : chatBody.Substring(0, chatSep);
                            string chatText = chatSep >= 0 ? chatBody.Substring(chatSep + 1) : chatBody;
                            if (OnChatMessageReceived != null) OnChatMessageReceived(senderName, chatText);
                            break;
                        case MessageType.Clipboard:
                            if (OnClipboardReceived != null) OnClipboardReceived(Encoding.UTF8.GetString(pkt.Payload));
                            break;
                        case MessageType.Ping:
                            if (pkt.Payload.Length >= 8)   // reply com timestamp original (8 bytes)
                            {
                                // avalia RTT no cliente (servidor repassa o timestamp original).
                                // Stopwatch.GetTimestamp() é o clock monotônico do sistema (mais estável que DateTime).
                            long origTs = BitConverter.ToInt64(pkt.Payload, 0);
                            long now = Stopwatch.GetTimestamp();
                            long deltaTicks = now - origTs;
                            long rttMs = (deltaTicks * 1000L) / Math.Max(1L, Stopwatch.Frequency);
                            if (OnPingReply != null)
                            {
                                OnPingReply(Math.Max(0, rttMs));
                            }
                            }
                            break;
                        case MessageType.SelectMonitor:
                        case MessageType.FileListReq:
                        case MessageType.FileDownloadReq:
                        case MessageType.ClipboardFilePullReq:
                        case MessageType.FrameAck:
                        case MessageType.AudioControl:
                        case MessageType.RemoteSelfUpdate:
                        case MessageType.RemoteAction:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (_connected) closedReason = "Conexão perdida: " + ex.Message;
            }
            finally
            {
                bool wasConnected = _connected && object.ReferenceEquals(_transport, transport);
                if (wasConnected) { _connected = false; CloseDownloadStream(); }
                try { if (transport != null) transport.Dispose(); } catch { }
                if (wasConnected && OnDisconnected != null)
                    OnDisconnected(closedReason);
            }
        }

        private static List<RemoteFileEntry> ParseFileList(string raw)
        {
            var list = new List<RemoteFileEntry>();
            if (string.IsNullOrEmpty(raw)) return list;
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split('|');
                if (parts.Length < 2) continue;
                long sz = 0; long.TryParse(parts[1], out sz);
                list.Add(new RemoteFileEntry {
                    Name = parts[0],
                    Size = sz,
                    LastModified = parts.Length >= 3 ? parts[2] : ""
                });
            }
            return list;
        }


        private void HandleDownloadStart(string meta)
        {
            // meta: "file.ext|size"
            CloseDownloadStream();
            int sep = meta.LastIndexOf('|');
            string name = sep >= 0 ? meta.Substring(0, sep) : meta;
            long size = 0;
            if (sep >= 0) long.TryParse(meta.Substring(sep + 1), out size);

            string safe = Protocol.SanitizeFileName(name);
            string folder = string.IsNullOrEmpty(_downloadFolder) ? AppConfig.GetDefaultSharedFolder() : _downloadFolder;

            _downloadFileName = safe;
            _downloadFilePath = Path.Combine(folder, safe);
            _downloadExpectedSize = size;
            _downloadWritten = 0;
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                _downloadStream = new FileStream(_downloadFilePath, FileMode.Create, FileAccess.Write, FileShare.None, Protocol.FileChunkSize);
            }
            catch (Exception ex)
            {
                // The file can't be written here: this download fails, the session goes on.
                if (OnFileTransferCompleted != null) OnFileTransferCompleted(safe, ex.Message, false, false);
                return;
            }
            if (OnFileTransferProgress != null) OnFileTransferProgress(_downloadFileName, 0, _downloadExpectedSize, false);
        }

        private void HandleDownloadChunk(byte[] chunk)
        {
            if (_downloadStream == null || chunk == null || chunk.Length == 0) return;
            _downloadStream.Write(chunk, 0, chunk.Length);
            _downloadWritten += chunk.Length;
            if (OnFileTransferProgress != null) OnFileTransferProgress(_downloadFileName, _downloadWritten, _downloadExpectedSize, false);
        }

        private void HandleFileEnd(string msg)
        {
            // msg: "nome|OK" (download) ou "nome|SAVED" (transferência concluída no destino)
            int sep = msg.LastIndexOf('|');
            string name = sep >= 0 ? msg.Substring(0, sep) : msg;
            string status = sep >= 0 ? msg.Substring(sep + 1) : "OK";

            if (string.Equals(status, "SAVED", StringComparison.OrdinalIgnoreCase))
            {
                if (OnFileTransferCompleted != null)
                    OnFileTransferCompleted(name, "Enviado com sucesso para o destino.", true, true);
                return;
            }

            string path = _downloadFilePath;
            bool opened = _downloadStream != null;
            CloseDownloadStream();
            bool ok = string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase);
            // A file that couldn't be created was reported as failed when it started.
            if (ok && !opened) return;
            if (OnFileTransferCompleted != null)
                OnFileTransferCompleted(name, ok ? (path ?? name) : status, false, ok);
        }

        private void CloseDownloadStream()
        {
            if (_downloadStream != null)
            {
                try { _downloadStream.Flush(); } catch { }
                try { _downloadStream.Dispose(); } catch { }
                _downloadStream = null;
            }
        }

        public void SendQuality(int quality, int fps)
        {
            SendQuality(quality, fps, 100);
        }

        public void SendQuality(int quality, int fps, int scalePercent)
        {
            if (!_connected) return;
            var p = new byte[3];
            p[0] = (byte)Math.Max(15, Math.Min(100, quality));
            p[1] = (byte)Math.Max(1, Math.Min(60, fps));
            p[2] = (byte)Math.Max(40, Math.Min(100, scalePercent));
            SafeSendPacket(MessageType.Quality, p);
        }

        public void SendMouse(byte action, int normX, int normY, int wheelDelta)
        {
            if (!_connected) return;
            var payload = Protocol.BuildMousePayload(action, normX, normY, wheelDelta);
            lock (_inputLock)
            {
                // 1 = movimento: só o mais recente é enviado
                if (action == Protocol.MouseMove)
                    _latestMouseMovePayload = payload;
                else
                    _inputQueue.Enqueue(new Packet(MessageType.Mouse, payload));
            }
            try { _inputWake.Set(); } catch { }
        }

        public void SendKey(bool isDown, int vkCode)
        {
            if (!_connected) return;
            var payload = Protocol.BuildKeyPayload(isDown, vkCode);
            lock (_inputLock)
            {
                _inputQueue.Enqueue(new Packet(MessageType.Key, payload));
            }
            try { _inputWake.Set(); } catch { }
        }

        private void InputSenderLoop()
        {
            while (_connected)
            {
                try
                {
                    // Dorme ate haver input para enviar (no maximo 50ms).
                    _inputWake.WaitOne(50);
                    if (!_connected) break;
                while (_connected)
                {
                    Packet nextPacket = null;
                    byte[] moveToSend = null;
                    lock (_inputLock)
                    {
                        if (_inputQueue.Count > 0)
                        {
                            nextPacket = _inputQueue.Dequeue();
                        }
                        else if (_latestMouseMovePayload != null)
                        {
                            moveToSend = _latestMouseMovePayload;
                            _latestMouseMovePayload = null;
                        }
                    }
                    if (nextPacket != null)
                    {
                        SafeSendPacket(nextPacket.Type, nextPacket.Payload);
                    }
                    else if (moveToSend != null)
                    {
                        SafeSendPacket(MessageType.Mouse, moveToSend);
                    }
                    else
                    {
                        break;
                    }
                }
                }
                catch { }
            }
        }

        public void SendClipboard(string text)
        {
            if (!_connected || text == null) return;
            SafeSendPacket(MessageType.Clipboard, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Pede ao cliente que troque o monitor transmitido (0..N-1).</summary>
        public void SendSelectMonitor(int monitorIndex)
        {
            if (!_connected) return;
            byte idx = (byte)Math.Max(0, Math.Min(255, monitorIndex));
            SafeSendPacket(MessageType.SelectMonitor, new[] { idx });
        }

        public void SendChatMessage(string senderName, string messageText)
        {
            if (!_connected || string.IsNullOrEmpty(messageText)) return;
            string name = string.IsNullOrEmpty(senderName) ? 
                (string.IsNullOrEmpty(TechnicianName) ? "Técnico" : TechnicianName) : senderName;
            byte[] payload = Encoding.UTF8.GetBytes(name + "|" + messageText);
            SafeSendPacket(MessageType.ChatMessage, payload);
        }

        /// <summary>Pede ao cliente que bloqueie o input físico (usuário no PC remoto). payload: [1 bloqueia, 0 libera]</summary>
        public void SendBlockClientInput(bool block)
        {
            if (!_connected) return;
        SafeSendPacket(MessageType.BlockClientInput, new[] { block ? (byte)1 : (byte)0 });
        }

        /// <summary>Liga/desliga a tela de privacidade no cliente.</summary>
        public void SendPrivacyScreen(bool enable)
        {
            if (!_connected) return;
            SafeSendPacket(MessageType.PrivacyScreen, new[] { enable ? (byte)1 : (byte)0 });
        }

        /// <summary>Pede ao cliente elevação de privilégios (administrador). Payload vazio.</summary>
        public void SendElevateAdminRequest()
        {
            if (!_connected) return;
            SafeSendPacket(MessageType.ElevateAdminReq, new byte[0]);
        }

        public void SendAudioControl(bool enable)
        {
            if (!_connected) return;
            SafeSendPacket(MessageType.AudioControl, new[] { enable ? (byte)1 : (byte)0 });
        }

        /// <summary>Envia um .exe para o cliente substituir-se a si mesmo (auto-atualização remota).</summary>
        public void SendRemoteSelfUpdate(byte[] exeBytes)
        {
            if (!_connected || exeBytes == null || exeBytes.Length == 0) return;
            SafeSendPacket(MessageType.RemoteSelfUpdate, exeBytes);
        }

        /// <summary>Envia uma ação administrativa rápida ao cliente (texto UTF-8).</summary>
        public void SendRemoteAction(string action)
        {
            if (!_connected || string.IsNullOrEmpty(action)) return;
            SafeSendPacket(MessageType.RemoteAction, Encoding.UTF8.GetBytes(action));
        }

        // --- Arquivos -------------------------------------------------------

        public void RequestFileList()
        {
            if (!_connected) return;
            SafeSendPacket(MessageType.FileListReq, new byte[0]);
        }

        /// <summary>Pede ao cliente um arquivo para baixar.</summary>
        public void RequestFileDownload(string remoteFileName, string localDestinationFolder)
        {
            if (!_connected || string.IsNullOrEmpty(remoteFileName)) return;
            _downloadFolder = localDestinationFolder;
            SafeSendPacket(MessageType.FileDownloadReq, Encoding.UTF8.GetBytes(remoteFileName));
        }

        /// <summary>Pede ao cliente o arquivo copiado (Ctrl+C) dele; chega via FileStart/Chunk/End.</summary>
        public void RequestClipboardFileDownload(string localDestinationFolder)
        {
            if (!_connected) return;
            _downloadFolder = localDestinationFolder;
            SafeSendPacket(MessageType.ClipboardFilePullReq, new byte[0]);
        }

        public void SendPing()
        {
            if (!_connected) return;
            // Payload de 8 bytes com Stopwatch.GetTimestamp(); a resposta devolve o valor para calcular o RTT.
            byte[] timedPayload = BitConverter.GetBytes(Stopwatch.GetTimestamp());
            SafeSendPacket(MessageType.Ping, timedPayload);
        }

        /// <summary>Envia um arquivo do técnico para o cliente em segundo plano.</summary>
        public void SendFileAsync(string localFilePath)
        {
            if (!_connected || string.IsNullOrEmpty(localFilePath)) return;
            ThreadStart worker = delegate
            {
                SendFileSync(localFilePath);
            };
            Thread t = new Thread(worker);
            t.IsBackground = true;
            t.Name = "FenmeLia-FileUpload";
            t.Start();
        }

        /// <summary> Envia um arquivo do técnico para o cliente, em chunks de 64 KB.</summary>
        public bool SendFileSync(string localFilePath)
        {
            if (!_connected || !File.Exists(localFilePath)) return false;
            lock (_uploadLock)
            {
                string name = Path.GetFileName(localFilePath);
                try
                {
                    FileInfo fi = new FileInfo(localFilePath);
                    long size = fi.Length;
                    long sent = 0;
                    Protocol.SendText(_stream, _writeLock, MessageType.FileStart, name + "|" + size);
                    if (OnFileTransferProgress != null) OnFileTransferProgress(name, 0, size, true);
                    byte[] buf = new byte[Protocol.FileChunkSize];
                    using (var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, Protocol.FileChunkSize))
                    {
                        while (_connected)
                        {
                            int n = fs.Read(buf, 0, buf.Length);
                            if (n <= 0) break;
                            byte[] chunk;
                            if (n == buf.Length) chunk = buf;
                            else
                            {
                                chunk = new byte[n];
                                Buffer.BlockCopy(buf, 0, chunk, 0, n);
                            }
                            Protocol.SendPacket(_stream, _writeLock, MessageType.FileChunk, chunk);
                            sent += n;
                            if (OnFileTransferProgress != null) OnFileTransferProgress(name, sent, size, true);
                        }
                    }

                    if (!_connected) return false;

                    // A conclusão no destino chega depois como "nome|SAVED" (ver HandleFileEnd).
                    Protocol.SendText(_stream, _writeLock, MessageType.FileEnd, name + "|OK");
                    return true;
                }
                catch (Exception ex)
                {
                    if (OnFileTransferCompleted != null) OnFileTransferCompleted(name, "Erro no envio: " + ex.Message, true, false);
                    return false;
                }
            }
        }

        private void SafeSendPacket(MessageType type, byte[] payload)
        {
            try
            {
                if (_connected && _stream != null)
                    Protocol.SendPacket(_stream, _writeLock, type, payload);
            }
            catch { /* envio best effort */ }
        }

        public void Disconnect()
        {
            _connected = false;
            lock (_inputLock)
            {
                _inputQueue.Clear();
                _latestMouseMovePayload = null;
            }
            try { _inputWake.Set(); } catch { }
            CloseDownloadStream();
            try { if (_transport != null) _transport.Dispose(); } catch { }
            _transport = null;
            _stream = null;
        }

        public void Dispose() { Disconnect(); }
    }
}
