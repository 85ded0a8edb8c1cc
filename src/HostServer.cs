using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>Lado do cliente atendido: aceita técnicos (TCP direto ou Relay), transmite a tela e executa os comandos recebidos.</summary>
    public sealed class HostServer : IDisposable
    {
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint dwFlags, int dx, int dy, int dwData, UIntPtr dwExtraInfo);
        [DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("user32.dll")] static extern bool BlockInput(bool fBlockIt);
        [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);
        [DllImport("user32.dll")] static extern bool LockWorkStation();
        [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr phwi, int uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
        [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);
        [DllImport("winmm.dll")] static extern int waveInStart(IntPtr hwi);
        [DllImport("winmm.dll")] static extern int waveInReset(IntPtr hwi);
        [DllImport("winmm.dll")] static extern int waveInClose(IntPtr hwi);

        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X; public int Y; }
        [StructLayout(LayoutKind.Sequential)] struct CURSORINFO { public int cbSize; public int flags; public IntPtr hCursor; public POINT ptScreenPos; }
        [StructLayout(LayoutKind.Sequential)] struct WAVEFORMATEX { public ushort wFormatTag; public ushort nChannels; public int nSamplesPerSec; public int nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize; }
        [StructLayout(LayoutKind.Sequential)] struct WAVEHDR { public IntPtr lpData; public int dwBufferLength; public int dwBytesRecorded; public IntPtr dwUser; public int dwFlags; public int dwLoops; public IntPtr lpNext; public IntPtr reserved; }

        private const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004, MOUSEEVENTF_RIGHTDOWN = 0x0008,
            MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020, MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_WHEEL = 0x0800;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2;
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        private const int WAVE_MAPPER = -1, WHDR_DONE = 0x1;
        private const int AudioBufferBytes = 3200, AudioBufferCount = 4;
        private const int TileSize = 32;
        // Cursor ids in the order of the CursorShape codes 0..6.
        private static readonly int[] CursorIds = { 32512, 32513, 32649, 32514, 32645, 32644, 32515 };
        private static ImageCodecInfo _jpegCodec;

        /// <summary>State of one technician connection (TCP or relay).</summary>
        private sealed class Session
        {
            public Stream Stream;
            public IDisposable Transport;
            public readonly object WriteLock = new object();
            public readonly object FileSendLock = new object();
            public readonly AutoResetEvent AckEvent = new AutoResetEvent(false);
            public string Technician = "Técnico";
            public string Mode = "SCREEN";
            public string Remote = "";
            public volatile bool Alive = true;
            public volatile bool ForceFull = true;
            public volatile int Quality = 70, Fps = 30, Scale = 100, MonitorIndex, AudioGen;
            public bool Blocking, Privacy;
            public FileStream Upload;
            public string UploadPath;
        }

        private readonly SynchronizationContext _uiContext;
        private readonly TcpListener _listener;
        private readonly UdpClient _udp;
        private volatile bool _running = true;
        private readonly object _sessionsLock = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private int _blockCount;
        private readonly object _relayLock = new object();
        private RelayHostAgent _relayAgent;
        private volatile string _accountEmail = "";
        private volatile string _accountKey = "";
        private volatile string _technicianName = "";
        private readonly object _clipLock = new object();
        private bool _clipBaseline;
        private string _lastClipText, _clipFromTech, _lastClipFile, _clipboardFilePath;
        private readonly object _privacyLock = new object();
        private int _privacyCount;
        private Form _privacyForm;

        public int TcpPort { get; private set; }
        public string DeviceId { get; private set; }
        public string FormattedDeviceId { get; private set; }
        public string LocalIp { get; private set; }
        public string Password { get; set; }
        public string UnattendedPassword { get; set; }
        public string SharedFolder { get; set; }

        public int ActiveSessionCount
        {
            get { lock (_sessionsLock) { return _sessions.Count; } }
        }

        /// <summary>Nome do técnico da sessão mais recente ("" sem sessão).</summary>
        public string ActiveTechnicianName
        {
            get { lock (_sessionsLock) { return _sessions.Count > 0 ? _sessions[_sessions.Count - 1].Technician : ""; } }
        }

        public event Action<int> OnSessionCountChanged;
        public event Action<string, string> OnTechnicianConnected;      // (técnico, modo)
        public event Action<string, string> OnTechnicianDisconnected;   // (técnico, modo)
        public event Action<string> OnClientActivity;
        public event Action<bool, string> OnRelayStatusChanged;
        public event Action<string, string> OnChatMessageReceived;      // (remetente, texto)
        public event Action<string> OnElevationRequested;

        public HostServer(string password, string sharedFolder, int preferredTcpPort)
        {
            Password = password ?? "";
            UnattendedPassword = "";
            SharedFolder = sharedFolder ?? "";
            _uiContext = SynchronizationContext.Current;

            _listener = StartListener(preferredTcpPort);
            TcpPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            DeviceId = Protocol.GenerateDeviceId(TcpPort);
            FormattedDeviceId = Protocol.FormatDeviceId(DeviceId);
            LocalIp = Protocol.GetBestLocalIpAddress();
            StartThread(AcceptLoop, "FenmeLia-HostAccept");

            int udpPort = Protocol.DefaultUdpPort + (TcpPort - Protocol.DefaultTcpPort);
            if (udpPort > 0 && udpPort <= 65535)
            {
                try
                {
                    _udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
                    _udp.EnableBroadcast = true;
                    StartThread(UdpLoop, "FenmeLia-HostUdp");
                }
                catch
                {
                    // Without UDP the host is still reachable by IP:port and relay.
                    _udp = null;
                }
            }
            StartThread(ClipboardLoop, "FenmeLia-HostClipboard");
        }

        private static TcpListener StartListener(int preferredPort)
        {
            List<int> ports = new List<int>();
            if (preferredPort > 0 && preferredPort <= 65535) ports.Add(preferredPort);
            for (int p = Protocol.DefaultTcpPort; p <= Protocol.DefaultTcpPort + 10; p++)
                if (!ports.Contains(p)) ports.Add(p);
            Exception last = null;
            foreach (int port in ports)
            {
                TcpListener listener = new TcpListener(IPAddress.Any, port);
                try
                {
                    listener.Start();
                    return listener;
                }
                catch (Exception ex) { last = ex; }
            }
            throw new InvalidOperationException("Nenhuma porta TCP livre entre 49555 e 49565.", last);
        }

        private static void StartThread(ThreadStart body, string name)
        {
            Thread t = new Thread(body);
            t.IsBackground = true;
            t.Name = name;
            t.Start();
        }

        // --- Relay ----------------------------------------------------------

        public void SetRelayServer(string address)
        {
            string addr = (address ?? "").Trim();
            lock (_relayLock)
            {
                if (_relayAgent != null)
                {
                    _relayAgent.OnStatusChanged -= HandleRelayStatus;
                    try { _relayAgent.Dispose(); } catch { }
                    _relayAgent = null;
                }
                if (!_running) return;
                if (addr.Length > 0)
                {
                    RelayHostAgent agent = new RelayHostAgent(DeviceId, addr, HandleRelaySession, _accountEmail, _technicianName, _accountKey);
                    agent.OnStatusChanged += HandleRelayStatus;
                    _relayAgent = agent;
                    return;
                }
            }
            HandleRelayStatus(false, "Modo LAN (sem servidor Relay)");
        }

        public void UpdateRelayAccountMeta(string accountEmail, string technicianName, string accountKey)
        {
            _accountEmail = accountEmail ?? "";
            _accountKey = accountKey ?? "";
            _technicianName = technicianName ?? "";
            lock (_relayLock)
            {
                if (_relayAgent != null) _relayAgent.UpdateMeta(_accountEmail, _technicianName, _accountKey);
            }
        }

        private void HandleRelayStatus(bool ok, string text)
        {
            Action<bool, string> h = OnRelayStatusChanged;
            if (h == null) return;
            // Through the UI context like the host's other UI work, so a status raised before the
            // window has its handle arrives once the message loop runs.
            if (_uiContext != null) RunOnUi(delegate { h(ok, text); }, false, false);
            else h(ok, text);
        }

        // Runs on the agent's own data-session thread.
        private void HandleRelaySession(Stream stream, IDisposable transport, string label)
        {
            if (!_running)
            {
                try { transport.Dispose(); } catch { }
                return;
            }
            RunSession(stream, transport, label);
        }

        // --- Network loops --------------------------------------------------

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch
                {
                    if (!_running) break;
                    Thread.Sleep(50);
                    continue;
                }
                string remote = "";
                try
                {
                    tcp.NoDelay = true;
                    remote = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString();
                }
                catch { }
                StartThread(delegate
                {
                    try { RunSession(tcp.GetStream(), tcp, remote); }
                    catch { try { tcp.Close(); } catch { } }
                }, "FenmeLia-HostSession");
            }
        }

        private void UdpLoop()
        {
            while (_running)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref from);
                    string msg = Encoding.UTF8.GetString(data).Trim();
                    string reply = null;
                    if (msg.StartsWith("FENMELIA_WHOIS|", StringComparison.Ordinal))
                    {
                        if (Protocol.StripSeparators(msg.Substring("FENMELIA_WHOIS|".Length)) == DeviceId)
                            reply = "FENMELIA_HERE|" + DeviceId + "|" + TcpPort;
                    }
                    else if (msg == "FENMELIA_SCAN")
                    {
                        reply = "FENMELIA_PEER|" + DeviceId + "|" + TcpPort + "|" + Protocol.SanitizeMetaField(Environment.MachineName) +
                            "|" + Protocol.SanitizeMetaField(_technicianName) + "|" + Protocol.SanitizeMetaField(Protocol.AppVersion);
                    }
                    if (reply != null)
                    {
                        byte[] r = Encoding.UTF8.GetBytes(reply);
                        _udp.Send(r, r.Length, from);
                    }
                }
                catch
                {
                    // Windows reports ICMP port-unreachable as a receive error; keep listening.
                    if (!_running) break;
                    Thread.Sleep(10);
                }
            }
        }

        // --- Session --------------------------------------------------------

        private void RunSession(Stream stream, IDisposable transport, string remote)
        {
            Session s = new Session();
            s.Transport = transport;
            s.Remote = remote ?? "";
            bool registered = false;
            try
            {
                try { stream.ReadTimeout = 10000; } catch { }
                Packet auth = Protocol.ReadPacket(stream);
                if (auth == null || auth.Type != MessageType.AuthReq) return;

                // "senha|modo|técnico|ENC=AES256": the password may itself hold '|', so the three
                // fields after it are counted from the end (the technician's name never holds one).
                string[] parts = Encoding.UTF8.GetString(auth.Payload).Split('|');
                int cut = Math.Max(1, parts.Length - 3);
                string pass = string.Join("|", parts, 0, cut);
                string mode = parts.Length > cut ? parts[cut].Trim().ToUpperInvariant() : "SCREEN";
                if (mode != "FILES") mode = "SCREEN";
                string tech = parts.Length > cut + 1 ? parts[cut + 1].Trim() : "";
                if (tech.Length == 0) tech = "Técnico";
                bool encrypt = false;
                for (int i = cut + 2; i < parts.Length; i++)
                    if (string.Equals(parts[i].Trim(), "ENC=AES256", StringComparison.OrdinalIgnoreCase)) encrypt = true;

                string access = Password ?? "";
                string unattended = UnattendedPassword ?? "";
                if (!((access.Length > 0 && pass == access) || (unattended.Length > 0 && pass == unattended)))
                {
                    RaiseActivity("Tentativa de acesso com senha incorreta (" + tech + ") de " + s.Remote);
                    Protocol.SendText(stream, s.WriteLock, MessageType.AuthResp, "ERRO|Senha incorreta.");
                    return;
                }

                Screen[] screens = Screen.AllScreens;
                s.MonitorIndex = PrimaryIndex(screens);
                Rectangle b = MonitorBounds(s.MonitorIndex);
                string machine = Environment.MachineName;
                string resp = "OK|" + machine + "|" + b.Width + "|" + b.Height + "|" + Math.Max(1, screens.Length) + "|" +
                    (StartupManager.IsRunningAsAdmin() ? "1" : "0") + "|" + Protocol.AppVersion + (encrypt ? "|AES256" : "");
                Protocol.SendText(stream, s.WriteLock, MessageType.AuthResp, resp);
                if (encrypt) stream = new AesCtrStream(stream, pass + ":" + machine, false);
                try { stream.ReadTimeout = Timeout.Infinite; } catch { }

                s.Stream = stream;
                s.Technician = tech;
                s.Mode = mode;
                lock (_sessionsLock)
                {
                    if (!_running) return;
                    _sessions.Add(s);
                }
                registered = true;
                RaiseActivity("Técnico " + tech + " conectado (" + mode + ") de " + s.Remote);
                RaiseSessionCount();
                Action<string, string> connected = OnTechnicianConnected;
                if (connected != null) connected(tech, mode);

                if (mode == "SCREEN")
                    StartThread(delegate { CaptureLoop(s); }, "FenmeLia-HostCapture");

                while (s.Alive && _running)
                {
                    Packet p = Protocol.ReadPacket(stream);
                    if (p == null) break;
                    HandlePacket(s, p);
                }
            }
            catch { }
            finally
            {
                EndSession(s, registered);
            }
        }

        // Runs on the session's reader thread (the one that may have called BlockInput).
        private void EndSession(Session s, bool registered)
        {
            s.Alive = false;
            s.AudioGen = s.AudioGen + 1;
            try { s.AckEvent.Set(); } catch { }
            try { s.Transport.Dispose(); } catch { }
            CloseUpload(s, true);
            SetBlock(s, false);
            SetPrivacy(s, false);
            if (!registered) return;
            lock (_sessionsLock) { _sessions.Remove(s); }
            RaiseActivity("Técnico " + s.Technician + " desconectado (" + s.Mode + ")");
            RaiseSessionCount();
            Action<string, string> h = OnTechnicianDisconnected;
            if (h != null) h(s.Technician, s.Mode);
        }

        private void HandlePacket(Session s, Packet p)
        {
            byte[] data = p.Payload;
            switch (p.Type)
            {
                case MessageType.FrameAck:
                    s.AckEvent.Set();
                    break;
                case MessageType.Quality:
                    if (data.Length >= 1) s.Quality = Clamp(data[0], 15, 100);
                    if (data.Length >= 2) s.Fps = Clamp(data[1], 1, 60);
                    if (data.Length >= 3) s.Scale = Clamp(data[2], 40, 100);
                    s.ForceFull = true;
                    break;
                case MessageType.SelectMonitor:
                    if (data.Length >= 1)
                    {
                        s.MonitorIndex = Clamp(data[0], 0, Math.Max(1, Screen.AllScreens.Length) - 1);
                        s.ForceFull = true;
                    }
                    break;
                case MessageType.Mouse:
                    if (data.Length >= 13) InjectMouse(s, data);
                    break;
                case MessageType.Key:
                    if (data.Length >= 5) InjectKey(data);
                    break;
                case MessageType.Clipboard:
                    SetHostClipboard(Encoding.UTF8.GetString(data));
                    break;
                case MessageType.ClipboardFilePullReq:
                {
                    string path;
                    lock (_clipLock) { path = _clipboardFilePath; }
                    SendFileAsync(s, path, string.IsNullOrEmpty(path) ? "arquivo" : Path.GetFileName(path));
                    break;
                }
                case MessageType.ChatMessage:
                {
                    string body = Encoding.UTF8.GetString(data);
                    int sep = body.IndexOf('|');
                    string sender = sep >= 0 ? body.Substring(0, sep) : s.Technician;
                    string text = sep >= 0 ? body.Substring(sep + 1) : body;
                    Action<string, string> h = OnChatMessageReceived;
                    if (h != null) h(string.IsNullOrEmpty(sender) ? s.Technician : sender, text);
                    break;
                }
                case MessageType.Ping:
                    Send(s, MessageType.Ping, data);
                    break;
                case MessageType.FileListReq:
                    SendFileList(s);
                    break;
                case MessageType.FileDownloadReq:
                {
                    string name = Protocol.SanitizeFileName(Encoding.UTF8.GetString(data));
                    string path = null;
                    try { path = Path.Combine(EnsureSharedFolder(), name); } catch { }
                    SendFileAsync(s, path, name);
                    break;
                }
                case MessageType.FileStart:
                    BeginUpload(s, Encoding.UTF8.GetString(data));
                    break;
                case MessageType.FileChunk:
                    if (s.Upload != null)
                    {
                        try { s.Upload.Write(data, 0, data.Length); }
                        catch (Exception ex)
                        {
                            string failed = Path.GetFileName(s.UploadPath);
                            CloseUpload(s, true);
                            SendText(s, MessageType.FileEnd, failed + "|Erro ao gravar o arquivo: " + ex.Message);
                        }
                    }
                    break;
                case MessageType.FileEnd:
                    EndUpload(s, Encoding.UTF8.GetString(data));
                    break;
                case MessageType.BlockClientInput:
                    SetBlock(s, data.Length >= 1 && data[0] != 0);
                    RaiseActivity(s.Blocking ? "Mouse e teclado bloqueados por " + s.Technician : "Mouse e teclado liberados");
                    break;
                case MessageType.PrivacyScreen:
                    SetPrivacy(s, data.Length >= 1 && data[0] != 0);
                    RaiseActivity(s.Privacy ? "Tela de privacidade ativada por " + s.Technician : "Tela de privacidade desativada");
                    break;
                case MessageType.ElevateAdminReq:
                {
                    RaiseActivity("Técnico " + s.Technician + " pediu execução como Administrador");
                    Action<string> h = OnElevationRequested;
                    if (h != null) h(s.Technician);
                    break;
                }
                case MessageType.AudioControl:
                {
                    bool on = data.Length >= 1 && data[0] != 0;
                    int gen = s.AudioGen + 1;
                    s.AudioGen = gen;
                    if (on) StartThread(delegate { AudioLoop(s, gen); }, "FenmeLia-HostAudio");
                    RaiseActivity(on ? "Áudio remoto ativado por " + s.Technician : "Áudio remoto desativado");
                    break;
                }
                case MessageType.RemoteSelfUpdate:
                    HandleSelfUpdate(s, data);
                    break;
                case MessageType.RemoteAction:
                    HandleRemoteAction(s, Encoding.UTF8.GetString(data).Trim().ToUpperInvariant());
                    break;
            }
        }

        private static void Send(Session s, MessageType type, byte[] payload)
        {
            if (!s.Alive || s.Stream == null) return;
            try { Protocol.SendPacket(s.Stream, s.WriteLock, type, payload); }
            catch
            {
                // A broken connection ends the reader thread, which cleans up.
                s.Alive = false;
                try { s.Transport.Dispose(); } catch { }
            }
        }

        private static void SendText(Session s, MessageType type, string text)
        {
            Send(s, type, Encoding.UTF8.GetBytes(text ?? ""));
        }

        private List<Session> SnapshotSessions()
        {
            lock (_sessionsLock) { return new List<Session>(_sessions); }
        }

        private void Broadcast(MessageType type, byte[] payload, bool screenOnly)
        {
            foreach (Session s in SnapshotSessions())
                if (!screenOnly || s.Mode == "SCREEN") Send(s, type, payload);
        }

        public void SendChatMessage(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Broadcast(MessageType.ChatMessage, Encoding.UTF8.GetBytes(Environment.UserName + "|" + text), false);
        }

        public void DisconnectAllClients()
        {
            foreach (Session s in SnapshotSessions())
            {
                s.Alive = false;
                try { s.Transport.Dispose(); } catch { }
            }
        }

        private void RaiseActivity(string text)
        {
            Action<string> h = OnClientActivity;
            if (h == null) return;
            try { h(text); } catch { }
        }

        private void RaiseSessionCount()
        {
            Action<int> h = OnSessionCountChanged;
            if (h != null) h(ActiveSessionCount);
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        // --- Screen ---------------------------------------------------------

        private static int PrimaryIndex(Screen[] screens)
        {
            for (int i = 0; i < screens.Length; i++)
                if (screens[i].Primary) return i;
            return 0;
        }

        private static Rectangle MonitorBounds(int index)
        {
            Screen[] all = Screen.AllScreens;
            if (all.Length == 0) return Screen.PrimaryScreen.Bounds;
            return all[Clamp(index, 0, all.Length - 1)].Bounds;
        }

        private void CaptureLoop(Session s)
        {
            IntPtr[] cursorHandles = new IntPtr[CursorIds.Length];
            try
            {
                for (int i = 0; i < CursorIds.Length; i++) cursorHandles[i] = LoadCursor(IntPtr.Zero, CursorIds[i]);
            }
            catch { }
            int lastCursor = -1;
            int[] prev = null;
            int prevW = 0, prevH = 0;
            Stopwatch sw = new Stopwatch();
            while (s.Alive && _running)
            {
                sw.Restart();
                int cursor = ReadCursorShape(cursorHandles);
                if (cursor != lastCursor)
                {
                    lastCursor = cursor;
                    Send(s, MessageType.CursorShape, new byte[] { (byte)cursor });
                }

                MessageType type = MessageType.Frame;
                byte[] payload = null;
                try { payload = CaptureFrame(s, ref prev, ref prevW, ref prevH, out type); }
                catch { prev = null; }
                if (payload != null && s.Alive)
                {
                    s.AckEvent.Reset();
                    Send(s, type, payload);
                    s.AckEvent.WaitOne(1000);
                }

                int interval = 1000 / Math.Max(1, s.Fps);
                int wait = interval - (int)sw.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
            }
        }

        private static int ReadCursorShape(IntPtr[] handles)
        {
            try
            {
                CURSORINFO ci = new CURSORINFO();
                ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                if (!GetCursorInfo(ref ci)) return 0;
                for (int i = 0; i < handles.Length; i++)
                    if (handles[i] != IntPtr.Zero && handles[i] == ci.hCursor) return i;
            }
            catch { }
            return 0;
        }

        /// <summary>Returns a full Frame or a FrameDelta payload, or null when nothing changed.</summary>
        private static byte[] CaptureFrame(Session s, ref int[] prev, ref int prevW, ref int prevH, out MessageType type)
        {
            type = MessageType.Frame;
            Rectangle b = MonitorBounds(s.MonitorIndex);
            int quality = s.Quality;
            int scale = s.Scale;
            bool full = s.ForceFull;
            s.ForceFull = false;
            int w = Math.Max(1, b.Width * scale / 100);
            int h = Math.Max(1, b.Height * scale / 100);

            using (Bitmap shot = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(shot))
                    g.CopyFromScreen(b.X, b.Y, 0, 0, b.Size, CopyPixelOperation.SourceCopy);
                Bitmap frame = shot;
                if (w != b.Width || h != b.Height)
                {
                    frame = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                    using (Graphics g = Graphics.FromImage(frame))
                    {
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.DrawImage(shot, 0, 0, w, h);
                    }
                }
                try
                {
                    int[] cur = new int[w * h];
                    BitmapData bd = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        for (int y = 0; y < h; y++)
                            Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), cur, y * w, w);
                    }
                    finally { frame.UnlockBits(bd); }

                    int[] old = prev;
                    bool sizeChanged = prevW != w || prevH != h;
                    prev = cur;
                    prevW = w;
                    prevH = h;
                    if (full || old == null || sizeChanged)
                        return EncodeJpeg(frame, quality);

                    int cols = (w + TileSize - 1) / TileSize, rows = (h + TileSize - 1) / TileSize;
                    int changed = 0, minTx = cols, minTy = rows, maxTx = -1, maxTy = -1;
                    for (int ty = 0; ty < rows; ty++)
                    {
                        for (int tx = 0; tx < cols; tx++)
                        {
                            if (!TileChanged(cur, old, w, h, tx, ty)) continue;
                            changed++;
                            if (tx < minTx) minTx = tx;
                            if (tx > maxTx) maxTx = tx;
                            if (ty < minTy) minTy = ty;
                            if (ty > maxTy) maxTy = ty;
                        }
                    }
                    if (changed == 0) return null;
                    if (changed * 2 > cols * rows) return EncodeJpeg(frame, quality);

                    int rx = minTx * TileSize, ry = minTy * TileSize;
                    Rectangle r = new Rectangle(rx, ry, Math.Min((maxTx + 1) * TileSize, w) - rx, Math.Min((maxTy + 1) * TileSize, h) - ry);
                    using (Bitmap part = frame.Clone(r, PixelFormat.Format32bppRgb))
                    {
                        type = MessageType.FrameDelta;
                        return Protocol.BuildFrameDeltaPayload(w, h, r.X, r.Y, r.Width, r.Height, EncodeJpeg(part, quality));
                    }
                }
                finally
                {
                    if (frame != shot) frame.Dispose();
                }
            }
        }

        private static bool TileChanged(int[] cur, int[] old, int w, int h, int tx, int ty)
        {
            int x0 = tx * TileSize, x1 = Math.Min(x0 + TileSize, w);
            int y0 = ty * TileSize, y1 = Math.Min(y0 + TileSize, h);
            for (int y = y0; y < y1; y++)
            {
                int row = y * w;
                for (int i = row + x0; i < row + x1; i++)
                    if (cur[i] != old[i]) return true;
            }
            return false;
        }

        private static byte[] EncodeJpeg(Bitmap bmp, int quality)
        {
            if (_jpegCodec == null)
            {
                foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                    if (codec.FormatID == ImageFormat.Jpeg.Guid) _jpegCodec = codec;
            }
            using (MemoryStream ms = new MemoryStream())
            using (EncoderParameters ep = new EncoderParameters(1))
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                bmp.Save(ms, _jpegCodec, ep);
                return ms.ToArray();
            }
        }

        // --- Input ----------------------------------------------------------

        private static void InjectMouse(Session s, byte[] payload)
        {
            byte action;
            int nx, ny, wheel;
            Protocol.ParseMousePayload(payload, out action, out nx, out ny, out wheel);
            Rectangle b = MonitorBounds(s.MonitorIndex);
            int x = b.X + (int)((long)Clamp(nx, 0, 65535) * (b.Width - 1) / 65535);
            int y = b.Y + (int)((long)Clamp(ny, 0, 65535) * (b.Height - 1) / 65535);
            uint flags = 0;
            int data = 0;
            switch (action)
            {
                case Protocol.MouseLeftDown: flags = MOUSEEVENTF_LEFTDOWN; break;
                case Protocol.MouseLeftUp: flags = MOUSEEVENTF_LEFTUP; break;
                case Protocol.MouseRightDown: flags = MOUSEEVENTF_RIGHTDOWN; break;
                case Protocol.MouseRightUp: flags = MOUSEEVENTF_RIGHTUP; break;
                case Protocol.MouseMiddleDown: flags = MOUSEEVENTF_MIDDLEDOWN; break;
                case Protocol.MouseMiddleUp: flags = MOUSEEVENTF_MIDDLEUP; break;
                case Protocol.MouseWheel: flags = MOUSEEVENTF_WHEEL; data = wheel; break;
            }
            try
            {
                SetCursorPos(x, y);
                if (flags != 0) mouse_event(flags, 0, 0, data, UIntPtr.Zero);
            }
            catch { }
        }

        private static void InjectKey(byte[] payload)
        {
            bool down;
            int vk;
            Protocol.ParseKeyPayload(payload, out down, out vk);
            if (vk <= 0 || vk > 255) return;
            uint flags = down ? 0u : KEYEVENTF_KEYUP;
            // PgUp/PgDn/End/Home/arrows (0x21..0x28), Ins, Del, Win keys, Apps, Divide, NumLock, right Ctrl/Alt
            if ((vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E || (vk >= 0x5B && vk <= 0x5D) ||
                vk == 0x6F || vk == 0x90 || vk == 0xA3 || vk == 0xA5)
                flags |= KEYEVENTF_EXTENDEDKEY;
            try { keybd_event((byte)vk, 0, flags, UIntPtr.Zero); } catch { }
        }

        // Called from the session's reader thread: on Windows only the blocking thread may still inject input.
        private void SetBlock(Session s, bool block)
        {
            int count;
            lock (_sessionsLock)
            {
                if (s.Blocking == block) return;
                s.Blocking = block;
                _blockCount += block ? 1 : -1;
                count = _blockCount;
            }
            try { BlockInput(count > 0); } catch { }
        }

        // --- UI thread work -------------------------------------------------

        /// <summary>Runs on the UI thread that created the host; without one, on a short-lived STA thread (staFallback) or not at all.</summary>
        private void RunOnUi(ThreadStart action, bool wait, bool staFallback)
        {
            SynchronizationContext ctx = _uiContext;
            if (ctx != null)
            {
                ManualResetEvent done = wait ? new ManualResetEvent(false) : null;
                try
                {
                    ctx.Post(delegate
                    {
                        try { action(); }
                        catch { }
                        finally { if (done != null) done.Set(); }
                    }, null);
                    if (done != null) done.WaitOne(3000);
                }
                catch { }
                return;
            }
            if (!staFallback) return;
            Thread t = new Thread(delegate () { try { action(); } catch { } });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (wait) t.Join(3000);
        }

        private void SetPrivacy(Session s, bool on)
        {
            bool show, hide;
            lock (_privacyLock)
            {
                if (s.Privacy == on) return;
                s.Privacy = on;
                _privacyCount += on ? 1 : -1;
                show = on && _privacyCount == 1;
                hide = !on && _privacyCount == 0;
            }
            if (show) RunOnUi(ShowPrivacyForm, false, false);
            else if (hide) RunOnUi(ClosePrivacyForm, false, false);
        }

        private void ShowPrivacyForm()
        {
            if (_privacyForm != null && !_privacyForm.IsDisposed) return;
            Form f = new Form();
            f.Text = "FenmeLia — Tela de privacidade";
            f.FormBorderStyle = FormBorderStyle.None;
            f.BackColor = Color.Black;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.StartPosition = FormStartPosition.Manual;
            f.Bounds = SystemInformation.VirtualScreen;
            f.Show();
            try { SetWindowDisplayAffinity(f.Handle, WDA_EXCLUDEFROMCAPTURE); } catch { }
            _privacyForm = f;
        }

        private void ClosePrivacyForm()
        {
            Form f = _privacyForm;
            _privacyForm = null;
            if (f != null && !f.IsDisposed)
            {
                f.Close();
                f.Dispose();
            }
        }

        private void SetHostClipboard(string text)
        {
            lock (_clipLock)
            {
                // Remembered so the poll does not send the technician's own text back.
                _clipFromTech = text;
                _lastClipText = text;
            }
            RunOnUi(delegate
            {
                // Not copied (false): under Mono a copy also hands the text to GTK's clipboard,
                // which nothing in this process services, so every later clipboard read stalls.
                if (string.IsNullOrEmpty(text)) Clipboard.Clear();
                else Clipboard.SetDataObject(text, false);
            }, false, true);
        }

        private void ClipboardLoop()
        {
            while (_running)
            {
                Thread.Sleep(1000);
                if (!_running) break;
                bool anyScreen = false;
                foreach (Session s in SnapshotSessions())
                    if (s.Mode == "SCREEN") anyScreen = true;
                if (!anyScreen)
                {
                    lock (_clipLock) { _clipBaseline = false; }
                    continue;
                }

                string text = null, file = null;
                RunOnUi(delegate
                {
                    if (Clipboard.ContainsFileDropList())
                    {
                        StringCollection files = Clipboard.GetFileDropList();
                        foreach (string f in files)
                        {
                            if (File.Exists(f)) { file = f; break; }
                        }
                    }
                    else if (Clipboard.ContainsText())
                    {
                        text = Clipboard.GetText();
                    }
                }, true, true);

                string sendText = null, offer = null;
                lock (_clipLock)
                {
                    // The first poll of a session period only records the current content.
                    bool baseline = _clipBaseline;
                    _clipBaseline = true;
                    if (text != null && text != _lastClipText)
                    {
                        _lastClipText = text;
                        if (baseline && text != _clipFromTech) sendText = text;
                    }
                    if (file != _lastClipFile)
                    {
                        _lastClipFile = file;
                        if (file != null)
                        {
                            _clipboardFilePath = file;
                            long size = 0;
                            try { size = new FileInfo(file).Length; } catch { }
                            if (baseline) offer = Path.GetFileName(file) + "|" + size;
                        }
                    }
                }
                if (sendText != null) Broadcast(MessageType.Clipboard, Encoding.UTF8.GetBytes(sendText), true);
                if (offer != null) Broadcast(MessageType.ClipboardFileOffer, Encoding.UTF8.GetBytes(offer), true);
            }
        }

        // --- Files ----------------------------------------------------------

        private string EnsureSharedFolder()
        {
            string folder = SharedFolder;
            if (string.IsNullOrEmpty(folder)) folder = AppConfig.GetDefaultSharedFolder();
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder;
        }

        private void SendFileList(Session s)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string[] files = Directory.GetFiles(EnsureSharedFolder());
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string f in files)
                {
                    FileInfo fi = new FileInfo(f);
                    sb.Append(fi.Name).Append('|').Append(fi.Length).Append('|')
                      .Append(fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            catch { }
            SendText(s, MessageType.FileListResp, sb.ToString());
        }

        /// <summary>Sends FileStart/FileChunk/FileEnd on a worker thread so input and acks keep flowing.</summary>
        private void SendFileAsync(Session s, string path, string name)
        {
            StartThread(delegate
            {
                lock (s.FileSendLock)
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        SendText(s, MessageType.FileEnd, name + "|Arquivo não encontrado no computador remoto.");
                        return;
                    }
                    try
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, Protocol.FileChunkSize))
                        {
                            SendText(s, MessageType.FileStart, name + "|" + fs.Length);
                            byte[] buf = new byte[Protocol.FileChunkSize];
                            int n;
                            while (s.Alive && (n = fs.Read(buf, 0, buf.Length)) > 0)
                            {
                                byte[] chunk = buf;
                                if (n < buf.Length)
                                {
                                    chunk = new byte[n];
                                    Buffer.BlockCopy(buf, 0, chunk, 0, n);
                                }
                                Send(s, MessageType.FileChunk, chunk);
                            }
                        }
                        if (!s.Alive) return;
                        SendText(s, MessageType.FileEnd, name + "|OK");
                        RaiseActivity("Arquivo enviado para " + s.Technician + ": " + name);
                    }
                    catch (Exception ex)
                    {
                        SendText(s, MessageType.FileEnd, name + "|Erro ao ler o arquivo: " + ex.Message);
                    }
                }
            }, "FenmeLia-HostFileSend");
        }

        private void BeginUpload(Session s, string meta)
        {
            CloseUpload(s, true);
            int sep = meta.LastIndexOf('|');
            string name = Protocol.SanitizeFileName(sep >= 0 ? meta.Substring(0, sep) : meta);
            try
            {
                string path = Path.Combine(EnsureSharedFolder(), name);
                s.Upload = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, Protocol.FileChunkSize);
                s.UploadPath = path;
            }
            catch (Exception ex)
            {
                SendText(s, MessageType.FileEnd, name + "|Erro ao salvar o arquivo: " + ex.Message);
            }
        }

        private void EndUpload(Session s, string meta)
        {
            int sep = meta.LastIndexOf('|');
            string name = sep >= 0 ? meta.Substring(0, sep) : meta;
            string status = sep >= 0 ? meta.Substring(sep + 1) : "OK";
            if (s.Upload == null) return;
            bool ok = string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase);
            string savedName = Path.GetFileName(s.UploadPath);
            CloseUpload(s, !ok);
            if (!ok) return;
            SendText(s, MessageType.FileEnd, name + "|SAVED");
            RaiseActivity("Arquivo recebido de " + s.Technician + ": " + savedName);
        }

        private static void CloseUpload(Session s, bool deletePartial)
        {
            FileStream fs = s.Upload;
            if (fs == null) return;
            s.Upload = null;
            try { fs.Dispose(); } catch { }
            if (deletePartial)
            {
                try { File.Delete(s.UploadPath); } catch { }
            }
        }

        // --- Audio ----------------------------------------------------------

        /// <summary>Captures the microphone (16 kHz, 16-bit mono) and sends each finished 100 ms buffer as AudioFrame.</summary>
        private void AudioLoop(Session s, int gen)
        {
            WAVEFORMATEX fmt = new WAVEFORMATEX();
            fmt.wFormatTag = 1;
            fmt.nChannels = 1;
            fmt.nSamplesPerSec = 16000;
            fmt.nAvgBytesPerSec = 32000;
            fmt.nBlockAlign = 2;
            fmt.wBitsPerSample = 16;
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            int flagsOffset = Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags").ToInt32();
            int recordedOffset = Marshal.OffsetOf(typeof(WAVEHDR), "dwBytesRecorded").ToInt32();
            IntPtr[] headers = new IntPtr[AudioBufferCount];
            IntPtr hwi = IntPtr.Zero;
            try
            {
                if (waveInOpen(out hwi, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0)
                {
                    hwi = IntPtr.Zero;
                    RaiseActivity("Não foi possível abrir o microfone para o áudio remoto.");
                    return;
                }
                for (int i = 0; i < AudioBufferCount; i++)
                {
                    WAVEHDR wh = new WAVEHDR();
                    wh.lpData = Marshal.AllocHGlobal(AudioBufferBytes);
                    wh.dwBufferLength = AudioBufferBytes;
                    headers[i] = Marshal.AllocHGlobal(hdrSize);
                    Marshal.StructureToPtr(wh, headers[i], false);
                    waveInPrepareHeader(hwi, headers[i], hdrSize);
                    waveInAddBuffer(hwi, headers[i], hdrSize);
                }
                waveInStart(hwi);
                int next = 0;
                while (s.Alive && s.AudioGen == gen && _running)
                {
                    IntPtr hdr = headers[next];
                    if ((Marshal.ReadInt32(hdr, flagsOffset) & WHDR_DONE) == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    int n = Marshal.ReadInt32(hdr, recordedOffset);
                    if (n > 0)
                    {
                        byte[] pcm = new byte[n];
                        Marshal.Copy(Marshal.ReadIntPtr(hdr, 0), pcm, 0, n);
                        Send(s, MessageType.AudioFrame, pcm);
                    }
                    waveInAddBuffer(hwi, hdr, hdrSize);
                    next = (next + 1) % AudioBufferCount;
                }
            }
            catch (Exception ex)
            {
                RaiseActivity("Falha na captura de áudio: " + ex.Message);
            }
            finally
            {
                try
                {
                    if (hwi != IntPtr.Zero)
                    {
                        waveInReset(hwi);
                        for (int i = 0; i < AudioBufferCount; i++)
                            if (headers[i] != IntPtr.Zero) waveInUnprepareHeader(hwi, headers[i], hdrSize);
                        waveInClose(hwi);
                    }
                }
                catch { }
                for (int i = 0; i < AudioBufferCount; i++)
                {
                    if (headers[i] == IntPtr.Zero) continue;
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(headers[i], 0));
                    Marshal.FreeHGlobal(headers[i]);
                }
            }
        }

        // --- Remote actions -------------------------------------------------

        private void HandleRemoteAction(Session s, string action)
        {
            if (action == "SYSINFO")
            {
                SendText(s, MessageType.SystemInfoResp, BuildSystemInfo());
            }
            else if (action == "LOCK")
            {
                RaiseActivity("Estação bloqueada a pedido de " + s.Technician);
                try { LockWorkStation(); } catch { }
            }
        }

        private static string BuildSystemInfo()
        {
            Screen[] screens = Screen.AllScreens;
            Rectangle primary = MonitorBounds(PrimaryIndex(screens));
            TimeSpan up = TimeSpan.FromMilliseconds((uint)Environment.TickCount);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Computador: " + Environment.MachineName);
            sb.AppendLine("Usuário: " + Environment.UserName);
            sb.AppendLine("Sistema: " + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 bits)" : " (32 bits)"));
            sb.AppendLine("Processadores: " + Environment.ProcessorCount);
            sb.AppendLine("Telas: " + Math.Max(1, screens.Length) + " (principal " + primary.Width + "x" + primary.Height + ")");
            sb.AppendLine("Administrador: " + (StartupManager.IsRunningAsAdmin() ? "Sim" : "Não"));
            sb.AppendLine("Versão FenmeLia: " + Protocol.AppVersion);
            sb.Append("Tempo ligado: " + up.Days + "d " + up.Hours + "h " + up.Minutes + "min");
            return sb.ToString();
        }

        private void HandleSelfUpdate(Session s, byte[] exe)
        {
            if (exe.Length < 2 || exe[0] != (byte)'M' || exe[1] != (byte)'Z')
            {
                SendText(s, MessageType.RemoteSelfUpdateResp, "ERRO|O arquivo enviado não é um executável válido.");
                return;
            }
            string path = Application.ExecutablePath;
            string old = path + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
                try { File.WriteAllBytes(path, exe); }
                catch
                {
                    try { if (File.Exists(path)) File.Delete(path); File.Move(old, path); } catch { }
                    throw;
                }
            }
            catch (Exception ex)
            {
                SendText(s, MessageType.RemoteSelfUpdateResp, "ERRO|Falha ao substituir o executável: " + ex.Message);
                return;
            }
            SendText(s, MessageType.RemoteSelfUpdateResp, "OK|Atualização instalada. O FenmeLia será reiniciado.");
            RaiseActivity("Atualização remota recebida de " + s.Technician + ". Reiniciando o FenmeLia...");
            try
            {
                int pid;
                using (Process me = Process.GetCurrentProcess()) pid = me.Id;
                ProcessStartInfo psi = new ProcessStartInfo(path, "--minimized --after-update " + pid);
                psi.UseShellExecute = false;
                Process started = Process.Start(psi);
                if (started != null) started.Dispose();
            }
            catch (Exception ex)
            {
                RaiseActivity("Falha ao iniciar a nova versão: " + ex.Message);
                return;
            }
            if (_uiContext != null) RunOnUi(Application.Exit, false, false);
            else Application.Exit();
        }

        public void Dispose()
        {
            if (!_running) return;
            _running = false;
            try { _listener.Stop(); } catch { }
            try { if (_udp != null) _udp.Close(); } catch { }
            lock (_relayLock)
            {
                if (_relayAgent != null)
                {
                    _relayAgent.OnStatusChanged -= HandleRelayStatus;
                    try { _relayAgent.Dispose(); } catch { }
                    _relayAgent = null;
                }
            }
            DisconnectAllClients();
            RunOnUi(ClosePrivacyForm, false, false);
        }
    }
}
