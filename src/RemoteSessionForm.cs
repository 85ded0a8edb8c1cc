using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>The technician's session window: one tab per remote session.</summary>
    public sealed class RemoteSessionForm : Form
    {
        /// <summary>
        /// The one session window per process. It is cleared in OnFormClosed, and OpenSessionTab
        /// recreates it after disposal.
        /// </summary>
        private static RemoteSessionForm _instance;

        private readonly TabControl _tabs;
        private readonly List<SessionTab> _sessions = new List<SessionTab>();
        private readonly System.Windows.Forms.Timer _clipboardTimer;
        private string _lastClipboardText;
        private bool _closingAll;

        /// <summary>
        /// Opens a new tab in the shared window, creating the window on first use. A minimized
        /// window is restored before the tab is added.
        /// </summary>
        public static RemoteSessionForm OpenSessionTab(Form owner, RemoteClient client, string localFolder, string title, string technicianName, AppConfig config)
        {
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new RemoteSessionForm();
                if (owner != null && owner.Icon != null) _instance.Icon = owner.Icon;
                _instance.Show();
            }
            else if (_instance.WindowState == FormWindowState.Minimized)
            {
                _instance.WindowState = FormWindowState.Normal;
            }
            _instance.AddSession(client, localFolder, title, technicianName, config);
            _instance.Activate();
            return _instance;
        }

        private RemoteSessionForm()
        {
            Text = "FenmeLia — Sessões Remotas";
            Size = new Size(1100, 740);
            MinimumSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.BgDeep;
            ForeColor = UiTheme.TextPrimary;
            Font = new Font("Segoe UI", 9F);

            _tabs = new TabControl { Dock = DockStyle.Fill };
            // A middle click on a tab header closes that session.
            _tabs.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Middle) return;
                for (int i = 0; i < _tabs.TabCount; i++)
                {
                    if (_tabs.GetTabRect(i).Contains(e.Location))
                    {
                        SessionTab t = _tabs.TabPages[i].Tag as SessionTab;
                        if (t != null) CloseSession(t);
                        return;
                    }
                }
            };
            Controls.Add(_tabs);

            // Seeds the last-seen text so whatever is already on the clipboard is not sent on the
            // first tick. Clipboard access can throw while another program holds it.
            try { _lastClipboardText = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { _lastClipboardText = ""; }
            _clipboardTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _clipboardTimer.Tick += OnClipboardTick;
            _clipboardTimer.Start();
        }

        /// <summary>
        /// The tab is added to _sessions and to the TabPages in the same order. CloseSession relies
        /// on the two lists matching.
        /// </summary>
        private void AddSession(RemoteClient client, string localFolder, string title, string technicianName, AppConfig config)
        {
            SessionTab tab = new SessionTab(this, client, localFolder, title, technicianName, config);
            _sessions.Add(tab);
            _tabs.TabPages.Add(tab.Page);
            _tabs.SelectedTab = tab.Page;
            // Start runs after the page is in the control, so its early status text and focus land
            // on a visible page.
            tab.Start();
        }

        private void CloseSession(SessionTab tab)
        {
            if (!_sessions.Contains(tab)) return;
            // The last tab closes the window, whose closing shuts every session down. (Removing the
            // last page while it holds the focus also throws inside Mono's TabControl.)
            if (_sessions.Count == 1 && !_closingAll)
            {
                Close();
                return;
            }
            _sessions.Remove(tab);
            // Shutdown unbinds the client events before the page is removed, so no late callback
            // touches a page that is being disposed.
            tab.Shutdown();
            if (_closingAll) return;   // the pages go with the window
            // Another tab is selected and focused first: Mono's TabControl throws when the removed
            // page is selected and holds the focus.
            if (_tabs.SelectedTab == tab.Page)
            {
                // Picks the tab now at the removed index, or the new last one. With A,B,C, closing
                // B selects C, and closing C selects B.
                SessionTab next = _sessions[Math.Max(0, Math.Min(_tabs.TabPages.IndexOf(tab.Page), _sessions.Count - 1))];
                _tabs.SelectedTab = next.Page;
                next.FocusView();
            }
            _tabs.TabPages.Remove(tab.Page);
            tab.Page.Dispose();
        }

        // Local clipboard text goes to the selected session when it changes while this window is active.
        private void OnClipboardTick(object sender, EventArgs e)
        {
            // ContainsFocus also covers X11 without a window manager, where Mono has no ActiveForm.
            if ((Form.ActiveForm != this && !ContainsFocus) || _tabs.SelectedTab == null) return;
            SessionTab tab = _tabs.SelectedTab.Tag as SessionTab;
            if (tab == null || !tab.Client.IsConnected) return;
            string text;
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { return; }
            if (string.IsNullOrEmpty(text) || text == _lastClipboardText) return;
            _lastClipboardText = text;
            tab.Client.SendClipboard(text);
        }

        private void SetLocalClipboard(string text)
        {
            if (string.IsNullOrEmpty(text) || text == _lastClipboardText) return;
            // Recorded before SetText so the next tick sees no change and does not echo the remote
            // text straight back.
            _lastClipboardText = text;
            try { Clipboard.SetText(text); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set first: with it, closing the last tab does not call Close() again, and pages are
            // left for the window to dispose.
            _closingAll = true;
            // A copy, because CloseSession removes entries from _sessions while this loop runs.
            SessionTab[] all = _sessions.ToArray();
            for (int i = 0; i < all.Length; i++) CloseSession(all[i]);
            _clipboardTimer.Stop();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Only this window clears the singleton, so a newer instance is never forgotten.
            if (_instance == this) _instance = null;
            _clipboardTimer.Dispose();
            base.OnFormClosed(e);
        }

        private sealed class SessionTab
        {
            /// <summary>
            /// Toolbar names for the rows of Presets, in the same order. The quality combo index
            /// selects both.
            /// </summary>
            private static readonly string[] PresetNames = { "Alta", "Equilibrada", "Rápida", "Econômica" };
            /// <summary>
            /// Each row holds the three values passed to SendQuality, in that order.
            /// </summary>
            private static readonly int[,] Presets = { { 85, 30, 100 }, { 70, 30, 100 }, { 50, 20, 75 }, { 35, 12, 50 } };

            private readonly RemoteSessionForm _form;
            private readonly RemoteClient _client;
            private readonly string _localFolder;
            private readonly string _title;
            private readonly string _technicianName;

            public readonly TabPage Page;
            private readonly RemoteScreenView _view;
            private FlowLayoutPanel _toolbar;
            private ComboBox _cbQuality;
            private ComboBox _cbMonitor;
            private GradientButton _btnClipFile;
            private GradientButton _btnBlock;
            private GradientButton _btnPrivacy;
            private GradientButton _btnAudio;
            private GradientButton _btnDisconnect;
            private Panel _chatPanel;
            private TextBox _chatHistory;
            private TextBox _chatInput;
            private Label _lblInfo;
            private Label _lblPing;
            private Label _lblStatus;
            private readonly System.Windows.Forms.Timer _pingTimer;
            private readonly AudioPlayer _audio = new AudioPlayer();
            private FileTransferForm _filesForm;

            /// <summary>
            /// Volatile because network threads read these flags while the UI thread sets them.
            /// </summary>
            private volatile bool _closed;
            private volatile bool _disconnected;
            private volatile bool _audioOn;
            private bool _blockOn;
            private bool _privacyOn;

            public RemoteClient Client { get { return _client; } }

            public SessionTab(RemoteSessionForm form, RemoteClient client, string localFolder, string title, string technicianName, AppConfig config)
            {
                _form = form;
                _client = client;
                _localFolder = !string.IsNullOrEmpty(localFolder) ? localFolder
                    : (config != null && !string.IsNullOrEmpty(config.SharedFolder) ? config.SharedFolder : AppConfig.GetDefaultSharedFolder());
                // The tab title falls back to the remote machine name, then to the resolved IP.
                _title = !string.IsNullOrEmpty(title) ? title : (client.RemoteMachineName ?? client.ResolvedIp);
                _technicianName = !string.IsNullOrEmpty(technicianName) ? technicianName
                    : (config != null && !string.IsNullOrEmpty(config.TechnicianName) ? config.TechnicianName : Environment.UserName);

                // Tag points back to this tab so the middle-click handler can find the session
                // from its page.
                Page = new TabPage(_title) { BackColor = UiTheme.BgDeep, ForeColor = UiTheme.TextPrimary, Tag = this };
                _view = new RemoteScreenView { Dock = DockStyle.Fill };
                BuildToolbar();
                BuildChatPanel();
                Panel status = BuildStatusBar();

                // Docking runs from the last-added control backwards: status, toolbar, chat, then the fill view.
                Page.Controls.Add(_view);
                Page.Controls.Add(_chatPanel);
                Page.Controls.Add(_toolbar);
                Page.Controls.Add(status);

                _view.MouseMove += OnViewMouseMove;
                _view.MouseDown += OnViewMouseDown;
                _view.MouseUp += OnViewMouseUp;
                _view.MouseWheel += OnViewMouseWheel;
                _view.KeyDown += OnViewKeyDown;
                _view.KeyUp += OnViewKeyUp;

                // Created here but started only in Start, and only when the client is connected.
                _pingTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                _pingTimer.Tick += delegate { _client.SendPing(); };
            }

            private void BuildToolbar()
            {
                _toolbar = new FlowLayoutPanel
                {
                    Dock = DockStyle.Top,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = true,
                    BackColor = Color.FromArgb(27, 34, 48),
                    Padding = new Padding(6, 4, 6, 4)
                };

                _cbQuality = AddCombo("Qualidade:", 110);
                _cbQuality.Items.AddRange(PresetNames);
                // Set before the handler is attached, so building the toolbar sends no quality
                // message. Start sends the first one.
                _cbQuality.SelectedIndex = 1;
                _cbQuality.SelectedIndexChanged += delegate { SendQualityPreset(); };

                _cbMonitor = AddCombo("Monitor:", 95);
                // At least one entry even when the host reports zero monitors. The combo stays
                // disabled unless there are two or more.
                for (int i = 1; i <= Math.Max(1, _client.RemoteMonitorCount); i++) _cbMonitor.Items.Add("Monitor " + i);
                _cbMonitor.SelectedIndex = 0;
                _cbMonitor.Enabled = _client.RemoteMonitorCount > 1;
                _cbMonitor.SelectedIndexChanged += delegate
                {
                    // The 0-based combo index is sent as the monitor number.
                    _client.SendSelectMonitor(_cbMonitor.SelectedIndex);
                    _view.Focus();
                };

                AddButton("Arquivos", UiTheme.BlueStart, UiTheme.BlueEnd, OnFilesClick);
                AddButton("Chat", UiTheme.PurpleStart, UiTheme.PurpleEnd, delegate { ShowChat(!_chatPanel.Visible); });
                _btnClipFile = AddButton("Baixar copiado", UiTheme.TealStart, UiTheme.TealEnd, OnClipFileClick);
                _btnClipFile.Enabled = false;
                _btnBlock = AddButton("Bloquear Entrada", UiTheme.SlateStart, UiTheme.SlateEnd, delegate
                {
                    _blockOn = !_blockOn;
                    _client.SendBlockClientInput(_blockOn);
                    SetToggle(_btnBlock, "Bloquear Entrada", _blockOn);
                    SetStatus(_blockOn ? "Entrada do usuário remoto bloqueada." : "Entrada do usuário remoto liberada.");
                });
                _btnPrivacy = AddButton("Tela de Privacidade", UiTheme.SlateStart, UiTheme.SlateEnd, delegate
                {
                    _privacyOn = !_privacyOn;
                    _client.SendPrivacyScreen(_privacyOn);
                    SetToggle(_btnPrivacy, "Tela de Privacidade", _privacyOn);
                    SetStatus(_privacyOn ? "Tela de privacidade ligada." : "Tela de privacidade desligada.");
                });
                _btnAudio = AddButton("Áudio", UiTheme.SlateStart, UiTheme.SlateEnd, OnAudioClick);
                AddButton("Elevar Admin", UiTheme.AmberStart, UiTheme.AmberEnd, delegate
                {
                    _client.SendElevateAdminRequest();
                    SetStatus("Pedido de elevação para administrador enviado.");
                });
                AddButton("Enviar Atualização", UiTheme.SlateStart, UiTheme.SlateEnd, OnSendUpdateClick);
                AddButton("Info do Sistema", UiTheme.SlateStart, UiTheme.SlateEnd, delegate
                {
                    _client.SendRemoteAction("SYSINFO");
                    SetStatus("Pedindo informações do sistema...");
                });
                AddButton("Bloquear PC", UiTheme.SlateStart, UiTheme.SlateEnd, delegate
                {
                    _client.SendRemoteAction("LOCK");
                    SetStatus("Comando de bloqueio do PC enviado.");
                });
                _btnDisconnect = AddButton("Desconectar", UiTheme.RoseStart, UiTheme.RoseEnd, delegate { _form.CloseSession(this); });
            }

            private ComboBox AddCombo(string label, int width)
            {
                Label caption = new Label
                {
                    Text = label,
                    AutoSize = true,
                    ForeColor = UiTheme.TextSecondary,
                    Margin = new Padding(6, 9, 0, 0)
                };
                ComboBox cb = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = UiTheme.BgInput,
                    ForeColor = UiTheme.TextPrimary,
                    Width = width,
                    Margin = new Padding(3, 5, 6, 3)
                };
                _toolbar.Controls.Add(caption);
                _toolbar.Controls.Add(cb);
                return cb;
            }

            private GradientButton AddButton(string text, Color start, Color end, EventHandler click)
            {
                // Room for the "● " prefix toggles show when on.
                int width = TextRenderer.MeasureText("● " + text, _form.Font).Width + 18;
                GradientButton b = new GradientButton(text, start, end, width, 28);
                b.Margin = new Padding(3);
                b.Click += click;
                _toolbar.Controls.Add(b);
                return b;
            }

            private static void SetToggle(GradientButton b, string text, bool on)
            {
                b.Text = on ? "● " + text : text;
                if (on) b.SetGradient(UiTheme.AmberStart, UiTheme.AmberEnd);
                else b.SetGradient(UiTheme.SlateStart, UiTheme.SlateEnd);
            }

            private void BuildChatPanel()
            {
                _chatPanel = new Panel
                {
                    Dock = DockStyle.Right,
                    Width = 270,
                    Visible = false,
                    BackColor = Color.FromArgb(22, 28, 40),
                    Padding = new Padding(6)
                };
                Label header = new Label
                {
                    Text = "Chat com " + _title,
                    Dock = DockStyle.Top,
                    Height = 22,
                    ForeColor = UiTheme.TextCyan
                };
                _chatHistory = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill,
                    BackColor = UiTheme.BgInput,
                    ForeColor = UiTheme.TextPrimary,
                    BorderStyle = BorderStyle.None
                };
                Panel inputRow = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 6, 0, 0) };
                _chatInput = new TextBox
                {
                    Dock = DockStyle.Fill,
                    BackColor = UiTheme.BgInput,
                    ForeColor = UiTheme.TextPrimary,
                    BorderStyle = BorderStyle.FixedSingle
                };
                _chatInput.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode != Keys.Enter) return;
                    // Suppressed so Enter neither adds a line nor beeps in the single-line box.
                    e.SuppressKeyPress = true;
                    SendChat();
                };
                GradientButton send = new GradientButton("Enviar", UiTheme.PurpleStart, UiTheme.PurpleEnd, 64, 26);
                send.Dock = DockStyle.Right;
                send.Click += delegate { SendChat(); };
                inputRow.Controls.Add(_chatInput);
                inputRow.Controls.Add(send);

                // Added Fill first, then Bottom, then Top, because docking lays out the last-added
                // control first.
                _chatPanel.Controls.Add(_chatHistory);
                _chatPanel.Controls.Add(inputRow);
                _chatPanel.Controls.Add(header);
            }

            private Panel BuildStatusBar()
            {
                Panel status = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 24,
                    BackColor = Color.FromArgb(27, 34, 48),
                    Padding = new Padding(8, 0, 8, 0)
                };
                _lblInfo = new Label { Dock = DockStyle.Left, AutoSize = true, ForeColor = UiTheme.TextCyan, TextAlign = ContentAlignment.MiddleLeft };
                _lblPing = new Label { Dock = DockStyle.Right, AutoSize = true, ForeColor = UiTheme.TextGreen, TextAlign = ContentAlignment.MiddleRight, Text = "Ping: —" };
                _lblStatus = new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = UiTheme.TextSecondary,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 0, 0),
                    AutoEllipsis = true,
                    Text = "Conectado a " + _title + " (" + _client.ResolvedIp + ":" + _client.ResolvedPort + ")"
                };

                string info = (_client.RemoteMachineName ?? _title) + "  •  " + _client.RemoteWidth + "x" + _client.RemoteHeight;
                if (_client.IsEncrypted) info += "  •  AES-256";
                if (_client.ConnectedViaRelay) info += "  •  via Relay";
                if (_client.IsLoopback) info += "  •  Este PC";
                if (_client.RemoteIsAdmin) info += "  •  Administrador";
                info += "  •  v" + _client.RemoteVersion;
                _lblInfo.Text = info;

                // Fill first, then Right, then Left: the left and right labels take their widths
                // and the status text fills what remains.
                status.Controls.Add(_lblStatus);
                status.Controls.Add(_lblPing);
                status.Controls.Add(_lblInfo);
                return status;
            }

            public void Start()
            {
                // Handlers are bound before the connection check, so a disconnect after that check
                // still reaches HandleDisconnected.
                _client.OnFrameReceived += HandleFrame;
                _client.OnFrameDeltaReceived += HandleFrameDelta;
                _client.OnCursorShapeReceived += HandleCursorShape;
                _client.OnPingReply += HandlePingReply;
                _client.OnChatMessageReceived += HandleChat;
                _client.OnClipboardReceived += HandleClipboard;
                _client.OnClipboardFileOffered += HandleClipboardFileOffered;
                _client.OnAudioFrameReceived += HandleAudioFrame;
                _client.OnRemoteSelfUpdateResult += HandleSelfUpdateResult;
                _client.OnSystemInfoReceived += HandleSystemInfo;
                _client.OnFileTransferProgress += HandleTransferProgress;
                _client.OnFileTransferCompleted += HandleTransferCompleted;
                _client.OnDisconnected += HandleDisconnected;

                if (!_client.IsConnected)
                {
                    MarkDisconnected("Conexão encerrada.");
                    return;
                }
                // The first full frame may have arrived before the handlers were bound; a quality
                // message makes the host send a new full frame.
                SendQualityPreset();
                _client.SendPing();
                _pingTimer.Start();
                _view.Focus();
            }

            /// <summary>
            /// Safe to call twice: only the first call does anything. _closed is set before
            /// unbinding so callbacks already running on network threads bail out.
            /// </summary>
            public void Shutdown()
            {
                if (_closed) return;
                _closed = true;
                _client.OnFrameReceived -= HandleFrame;
                _client.OnFrameDeltaReceived -= HandleFrameDelta;
                _client.OnCursorShapeReceived -= HandleCursorShape;
                _client.OnPingReply -= HandlePingReply;
                _client.OnChatMessageReceived -= HandleChat;
                _client.OnClipboardReceived -= HandleClipboard;
                _client.OnClipboardFileOffered -= HandleClipboardFileOffered;
                _client.OnAudioFrameReceived -= HandleAudioFrame;
                _client.OnRemoteSelfUpdateResult -= HandleSelfUpdateResult;
                _client.OnSystemInfoReceived -= HandleSystemInfo;
                _client.OnFileTransferProgress -= HandleTransferProgress;
                _client.OnFileTransferCompleted -= HandleTransferCompleted;
                _client.OnDisconnected -= HandleDisconnected;
                _pingTimer.Stop();
                _pingTimer.Dispose();
                _audioOn = false;
                _audio.Close();
                if (_filesForm != null && !_filesForm.IsDisposed)
                {
                    try { _filesForm.Close(); } catch { }
                }
                // The client is disposed after its events are unbound, so its own disconnect
                // notice does not reach this tab.
                _client.Dispose();
                _view.ClearImage();
            }

            public void FocusView()
            {
                _view.Focus();
            }

            private void SendQualityPreset()
            {
                // SelectedIndex is -1 when nothing is selected; preset 0 is used then.
                int preset = Math.Max(0, _cbQuality.SelectedIndex);
                _client.SendQuality(Presets[preset, 0], Presets[preset, 1], Presets[preset, 2]);
            }

            private void SetStatus(string text)
            {
                _lblStatus.Text = text;
            }

            // Runs an update on the UI thread unless the tab or the window is gone.
            private void RunOnUiThread(MethodInvoker action)
            {
                // Checked here and again on the UI thread, because the tab can close between the
                // post and the run. BeginInvoke throws once the window handle is gone.
                if (_closed || _form.IsDisposed) return;
                try
                {
                    _form.BeginInvoke((MethodInvoker)delegate
                    {
                        if (_form.IsDisposed || _closed) return;
                        action();
                    });
                }
                catch { }
            }

            // --- Picture ---------------------------------------------------

            private void HandleFrame(byte[] jpeg)
            {
                // Decoding runs on the calling network thread, so the UI thread only swaps the
                // bitmap.
                if (_closed) return;
                Bitmap bmp;
                try { bmp = DecodeJpeg(jpeg, 0); } catch { return; }
                try
                {
                    _form.BeginInvoke((MethodInvoker)delegate
                    {
                        // The bitmap is disposed on every path where it is not handed to the view.
                        // SetImage takes ownership and disposes the previous one.
                        if (_form.IsDisposed || _closed) { bmp.Dispose(); return; }
                        _view.SetImage(bmp);
                    });
                }
                catch { bmp.Dispose(); }
            }

            private void HandleFrameDelta(byte[] payload)
            {
                if (_closed) return;
                int fullW, fullH, x, y, w, h;
                if (!Protocol.ParseFrameDeltaHeader(payload, out fullW, out fullH, out x, out y, out w, out h)) return;
                Bitmap patch;
                // The patch JPEG is read from byte 12 on, past the header that
                // ParseFrameDeltaHeader reads.
                try { patch = DecodeJpeg(payload, 12); } catch { return; }
                try
                {
                    _form.BeginInvoke((MethodInvoker)delegate
                    {
                        if (_form.IsDisposed || _closed) { patch.Dispose(); return; }
                        _view.DrawDelta(fullW, fullH, x, y, w, h, patch);
                        // DrawDelta has already painted the patch into the view's bitmap, so the
                        // patch is no longer needed.
                        patch.Dispose();
                    });
                }
                catch { patch.Dispose(); }
            }

            private static Bitmap DecodeJpeg(byte[] buf, int offset)
            {
                // The picture is copied into a new bitmap, because an image from Image.FromStream
                // needs its stream open for its lifetime. Here the stream is disposed on return.
                using (MemoryStream ms = new MemoryStream(buf, offset, buf.Length - offset))
                using (Image src = Image.FromStream(ms))
                {
                    // Premultiplied 32-bit format, the same format DrawDelta uses for resized
                    // pictures.
                    Bitmap bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                    }
                    return bmp;
                }
            }

            private void HandleCursorShape(byte shape)
            {
                RunOnUiThread(delegate
                {
                    Cursor c;
                    switch (shape)
                    {
                        case 1: c = Cursors.IBeam; break;
                        case 2: c = Cursors.Hand; break;
                        case 3: c = Cursors.WaitCursor; break;
                        case 4: c = Cursors.SizeNS; break;
                        case 5: c = Cursors.SizeWE; break;
                        case 6: c = Cursors.Cross; break;
                        // Any unknown shape code shows the default arrow.
                        default: c = Cursors.Default; break;
                    }
                    _view.Cursor = c;
                });
            }

            // --- Input from the picture ------------------------------------

            private bool MapPoint(Point p, out int normX, out int normY)
            {
                normX = normY = 0;
                Rectangle r = _view.GetImageRectangle();
                if (r.Width <= 0 || r.Height <= 0) return false;
                // Dividing by Width - 1 maps the last pixel column to exactly 65535. Max(1, ...)
                // avoids division by zero for a 1 px picture.
                double fx = (p.X - r.X) / (double)Math.Max(1, r.Width - 1);
                double fy = (p.Y - r.Y) / (double)Math.Max(1, r.Height - 1);
                normX = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fx)) * 65535.0);
                normY = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fy)) * 65535.0);
                return true;
            }

            private void SendMouse(byte action, Point p, int wheel)
            {
                if (_disconnected || _closed) return;
                int normX, normY;
                // No picture means no mapping, so the input is dropped.
                if (!MapPoint(p, out normX, out normY)) return;
                _client.SendMouse(action, normX, normY, wheel);
            }

            private void OnViewMouseMove(object sender, MouseEventArgs e)
            {
                SendMouse(Protocol.MouseMove, e.Location, 0);
            }

            private void OnViewMouseDown(object sender, MouseEventArgs e)
            {
                // Focus goes to the view so the keys that follow are sent to the remote PC.
                _view.Focus();
                if (e.Button == MouseButtons.Left) SendMouse(Protocol.MouseLeftDown, e.Location, 0);
                else if (e.Button == MouseButtons.Right) SendMouse(Protocol.MouseRightDown, e.Location, 0);
                else if (e.Button == MouseButtons.Middle) SendMouse(Protocol.MouseMiddleDown, e.Location, 0);
            }

            private void OnViewMouseUp(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) SendMouse(Protocol.MouseLeftUp, e.Location, 0);
                else if (e.Button == MouseButtons.Right) SendMouse(Protocol.MouseRightUp, e.Location, 0);
                else if (e.Button == MouseButtons.Middle) SendMouse(Protocol.MouseMiddleUp, e.Location, 0);
            }

            private void OnViewMouseWheel(object sender, MouseEventArgs e)
            {
                SendMouse(Protocol.MouseWheel, e.Location, e.Delta);
            }

            private void OnViewKeyDown(object sender, KeyEventArgs e)
            {
                e.Handled = true;
                // Suppressed so no KeyPress follows. Only key codes are sent, and modifier keys
                // travel as their own down and up events.
                e.SuppressKeyPress = true;
                if (_disconnected || _closed) return;
                _client.SendKey(true, (int)e.KeyCode);
            }

            private void OnViewKeyUp(object sender, KeyEventArgs e)
            {
                e.Handled = true;
                if (_disconnected || _closed) return;
                _client.SendKey(false, (int)e.KeyCode);
            }

            // --- Toolbar actions -------------------------------------------

            private void OnFilesClick(object sender, EventArgs e)
            {
                // One file window per tab; a second click brings the open one forward.
                if (_filesForm != null && !_filesForm.IsDisposed)
                {
                    _filesForm.Activate();
                    return;
                }
                // The file window is shown with the session window as owner.
                _filesForm = new FileTransferForm(_client, false, _localFolder, _title);
                _filesForm.Show(_form);
            }

            private void OnClipFileClick(object sender, EventArgs e)
            {
                _client.RequestClipboardFileDownload(_localFolder);
                SetStatus("Baixando o arquivo copiado para " + _localFolder + "...");
            }

            private void OnAudioClick(object sender, EventArgs e)
            {
                if (!_audioOn)
                {
                    if (!_audio.Open())
                    {
                        SetStatus("Não foi possível abrir a saída de áudio.");
                        return;
                    }
                    _audioOn = true;
                    _client.SendAudioControl(true);
                    SetStatus("Áudio remoto ligado.");
                }
                else
                {
                    _audioOn = false;
                    _client.SendAudioControl(false);
                    _audio.Close();
                    SetStatus("Áudio remoto desligado.");
                }
                SetToggle(_btnAudio, "Áudio", _audioOn);
            }

            private void OnSendUpdateClick(object sender, EventArgs e)
            {
                string path;
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "Selecionar o novo FenmeLia.exe";
                    dialog.Filter = "Executável (*.exe)|*.exe";
                    if (dialog.ShowDialog(_form) != DialogResult.OK) return;
                    path = dialog.FileName;
                }
                if (MessageBox.Show(_form, "Enviar " + Path.GetFileName(path) + " para " + _title + "?\n\nO FenmeLia remoto será substituído e reiniciado.",
                        "FenmeLia — Atualização Remota", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                byte[] bytes;
                // The whole executable is read into memory before sending.
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception ex)
                {
                    MessageBox.Show(_form, "Não foi possível ler o arquivo: " + ex.Message, "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SetStatus("Enviando atualização (" + Protocol.FormatBytes(bytes.Length) + ")...");
                // A large exe would block the window while it is written to the socket.
                new System.Threading.Thread(delegate() { _client.SendRemoteSelfUpdate(bytes); }) { IsBackground = true }.Start();
            }

            // --- Chat --------------------------------------------------------

            private void ShowChat(bool show)
            {
                _chatPanel.Visible = show;
                if (show) _chatInput.Focus();
            }

            private void SendChat()
            {
                string text = _chatInput.Text.Trim();
                // Blank messages and messages after a disconnect are not sent. The local copy goes
                // into the history only after the send call.
                if (text.Length == 0 || _disconnected) return;
                _client.SendChatMessage(_technicianName, text);
                AppendChat(_technicianName, text);
                _chatInput.Clear();
            }

            private void AppendChat(string sender, string text)
            {
                string line = "[" + DateTime.Now.ToString("HH:mm") + "] " + sender + ": " + text;
                // A newline goes only between lines, so the history has no leading blank line.
                _chatHistory.AppendText((_chatHistory.TextLength > 0 ? Environment.NewLine : "") + line);
            }

            private void HandleChat(string sender, string text)
            {
                RunOnUiThread(delegate
                {
                    AppendChat(sender, text);
                    // An incoming message opens the chat panel if it was hidden.
                    if (!_chatPanel.Visible) _chatPanel.Visible = true;
                    SetStatus("Nova mensagem de " + sender + ".");
                });
            }

            // --- Other events ------------------------------------------------

            private void HandleClipboard(string text)
            {
                RunOnUiThread(delegate { _form.SetLocalClipboard(text); });
            }

            private void HandleClipboardFileOffered(string name, long size)
            {
                RunOnUiThread(delegate
                {
                    _btnClipFile.Text = "Baixar copiado (" + name + ")";
                    // The button is resized to the new text plus the same 18 px margin that
                    // AddButton uses.
                    _btnClipFile.Width = TextRenderer.MeasureText(_btnClipFile.Text, _btnClipFile.Font).Width + 18;
                    // The button stays disabled when the offer arrives after a disconnect.
                    _btnClipFile.Enabled = !_disconnected;
                    SetStatus("Arquivo copiado no PC remoto: " + name + " (" + Protocol.FormatBytes(size) + ").");
                });
            }

            private void HandleAudioFrame(byte[] pcm)
            {
                // Called on the network thread without going through the UI thread. AudioPlayer
                // locks around its own state.
                if (_audioOn && !_closed) _audio.Write(pcm);
            }

            private void HandlePingReply(long ms)
            {
                RunOnUiThread(delegate { _lblPing.Text = "Ping: " + ms + " ms"; });
            }

            private void HandleSelfUpdateResult(bool ok, string message)
            {
                RunOnUiThread(delegate
                {
                    SetStatus((ok ? "Atualização: " : "Falha na atualização: ") + message);
                    MessageBox.Show(_form, message, ok ? "FenmeLia — Atualização Enviada" : "FenmeLia — Falha na Atualização",
                        MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
            }

            private void HandleSystemInfo(string info)
            {
                RunOnUiThread(delegate
                {
                    SetStatus("Informações do sistema recebidas.");
                    MessageBox.Show(_form, info, "Informações do Sistema — " + _title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }

            private void HandleTransferProgress(string fileName, long transferred, long total, bool isUpload)
            {
                RunOnUiThread(delegate
                {
                    // Clamped to 100%. A total of zero shows 100%.
                    int percent = total > 0 ? (int)Math.Min(100L, (transferred * 100L) / total) : 100;
                    SetStatus((isUpload ? "Enviando " : "Baixando ") + fileName + ": " + Protocol.FormatBytes(transferred) + " / " +
                        Protocol.FormatBytes(total) + " (" + percent + "%)");
                });
            }

            private void HandleTransferCompleted(string fileName, string detail, bool isUpload, bool ok)
            {
                RunOnUiThread(delegate
                {
                    SetStatus(ok ? (isUpload ? "Enviado: " : "Baixado: ") + fileName + " -> " + detail : "Falha em " + fileName + ": " + detail);
                });
            }

            private void HandleDisconnected(string reason)
            {
                RunOnUiThread(delegate { MarkDisconnected(reason); });
            }

            /// <summary>
            /// Runs once and is reached both from Start and from HandleDisconnected, always on the
            /// UI thread. The tab stays open until the user closes it.
            /// </summary>
            private void MarkDisconnected(string reason)
            {
                if (_disconnected) return;
                _disconnected = true;
                _pingTimer.Stop();
                _audioOn = false;
                _audio.Close();
                Page.Text = "✖ " + _title + " (desconectado)";
                SetStatus("Desconectado: " + reason);
                _lblPing.Text = "Ping: —";
                // Only Disconnect (which closes the tab) stays usable.
                foreach (Control c in _toolbar.Controls)
                {
                    if (c != _btnDisconnect) c.Enabled = false;
                }
                // Relabeled only; it still calls CloseSession.
                _btnDisconnect.Text = "Fechar";
                _view.Cursor = Cursors.Default;
            }
        }

        // Plays 16 kHz / 16-bit / mono PCM through winmm waveOut; finished buffers are freed on later writes.
        private sealed class AudioPlayer
        {
            [StructLayout(LayoutKind.Sequential)]
            private struct WAVEFORMATEX { public ushort wFormatTag; public ushort nChannels; public int nSamplesPerSec; public int nAvgBytesPerSec; public ushort nBlockAlign; public ushort wBitsPerSample; public ushort cbSize; }

            [StructLayout(LayoutKind.Sequential)]
            private struct WAVEHDR { public IntPtr lpData; public int dwBufferLength; public int dwBytesRecorded; public IntPtr dwUser; public int dwFlags; public int dwLoops; public IntPtr lpNext; public IntPtr reserved; }

            [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr phwo, int uDeviceID, ref WAVEFORMATEX pwfx, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
            [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
            [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
            [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);
            [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hwo);
            [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hwo);

            private const int WHDR_DONE = 0x1;
            private static readonly int HeaderSize = Marshal.SizeOf(typeof(WAVEHDR));
            private static readonly int FlagsOffset = Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags").ToInt32();

            private readonly object _lock = new object();
            private readonly List<IntPtr> _pending = new List<IntPtr>();
            private IntPtr _handle = IntPtr.Zero;

            public bool Open()
            {
                lock (_lock)
                {
                    if (_handle != IntPtr.Zero) return true;
                    // Standard PCM format tag 1. Bytes per second are 16000 samples × 2-byte
                    // blocks = 32000.
                    WAVEFORMATEX fmt = new WAVEFORMATEX
                    {
                        wFormatTag = 1,
                        nChannels = 1,
                        nSamplesPerSec = 16000,
                        nAvgBytesPerSec = 32000,
                        nBlockAlign = 2,
                        wBitsPerSample = 16,
                        cbSize = 0
                    };
                    try
                    {
                        IntPtr h;
                        // Device -1 is the wave mapper. No callback is used; finished buffers are
                        // found by polling their flags.
                        if (waveOutOpen(out h, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) return false;
                        _handle = h;
                        return true;
                    }
                    catch { return false; }
                }
            }

            public void Write(byte[] pcm)
            {
                if (pcm == null || pcm.Length == 0) return;
                lock (_lock)
                {
                    if (_handle == IntPtr.Zero) return;
                    // Buffers the device has finished with are released before a new one is
                    // queued.
                    FreeBuffers(false);
                    // Header and samples go in unmanaged memory, because the device reads them
                    // after this call returns, until WHDR_DONE is set.
                    IntPtr data = Marshal.AllocHGlobal(pcm.Length);
                    Marshal.Copy(pcm, 0, data, pcm.Length);
                    WAVEHDR hdr = new WAVEHDR { lpData = data, dwBufferLength = pcm.Length };
                    IntPtr ph = Marshal.AllocHGlobal(HeaderSize);
                    Marshal.StructureToPtr(hdr, ph, false);
                    if (waveOutPrepareHeader(_handle, ph, HeaderSize) != 0)
                    {
                        Marshal.FreeHGlobal(ph);
                        Marshal.FreeHGlobal(data);
                        return;
                    }
                    if (waveOutWrite(_handle, ph, HeaderSize) != 0)
                    {
                        // A prepared header must be unprepared before its memory is freed.
                        waveOutUnprepareHeader(_handle, ph, HeaderSize);
                        Marshal.FreeHGlobal(ph);
                        Marshal.FreeHGlobal(data);
                        return;
                    }
                    _pending.Add(ph);
                }
            }

            public void Close()
            {
                lock (_lock)
                {
                    if (_handle == IntPtr.Zero) return;
                    try
                    {
                        waveOutReset(_handle);
                        // waveOutReset comes first so every buffer is done before it is freed. The
                        // device is closed only after that.
                        FreeBuffers(true);
                        waveOutClose(_handle);
                    }
                    catch { }
                    // Cleared even when a call above throws, so Write and Close stop using the
                    // handle.
                    _handle = IntPtr.Zero;
                }
            }

            // Called under _lock; all = true after waveOutReset, which marks every buffer done.
            private void FreeBuffers(bool all)
            {
                // Runs backwards so RemoveAt does not shift entries that are still to be visited.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    IntPtr ph = _pending[i];
                    if (!all && (Marshal.ReadInt32(ph, FlagsOffset) & WHDR_DONE) == 0) continue;
                    waveOutUnprepareHeader(_handle, ph, HeaderSize);
                    // Offset 0 is lpData, the first field of WAVEHDR: the sample buffer that Write
                    // allocated.
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(ph, 0));
                    Marshal.FreeHGlobal(ph);
                    _pending.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>The remote picture: scaled to fit, centred on black; takes every key while focused.</summary>
    public sealed class RemoteScreenView : Control
    {
        private Bitmap _image;

        public RemoteScreenView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            DoubleBuffered = true;
            TabStop = true;
            BackColor = Color.Black;
        }

        public Bitmap Image { get { return _image; } }

        /// <summary>
        /// Takes ownership of bmp and disposes the previous picture after the swap. Null clears the
        /// view.
        /// </summary>
        internal void SetImage(Bitmap bmp)
        {
            Bitmap old = _image;
            _image = bmp;
            if (old != null) old.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Paints a decoded patch at (x, y, w, h) into a picture of fullW × fullH, replacing the
        /// picture first when its size differs.
        /// </summary>
        internal void DrawDelta(int fullW, int fullH, int x, int y, int w, int h, Bitmap patch)
        {
            if (_image == null || _image.Width != fullW || _image.Height != fullH)
            {
                // New size: the old picture is stretched onto it until the next full frame.
                Bitmap resized = new Bitmap(fullW, fullH, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(resized))
                {
                    g.Clear(Color.Black);
                    if (_image != null) g.DrawImage(_image, new Rectangle(0, 0, fullW, fullH));
                }
                SetImage(resized);
            }
            // The patch is opaque, so the default SourceOver gives the same result; SourceCopy is
            // avoided because libgdiplus (Mono) clears the pixels outside the drawn rectangle with it.
            using (Graphics g = Graphics.FromImage(_image))
            {
                g.DrawImage(patch, new Rectangle(x, y, w, h));
            }
            Invalidate();
        }

        internal void ClearImage()
        {
            SetImage(null);
        }

        /// <summary>Where the picture is drawn inside the control (empty when there is none).</summary>
        internal Rectangle GetImageRectangle()
        {
            // Letterboxing example: client 1000×700 and picture 1920×1080 give scale ≈ 0.5208 and
            // a drawn size of 1000×562 (562.5 truncated), placed at (0, 69).
            if (_image == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return Rectangle.Empty;
            double scale = Math.Min(ClientSize.Width / (double)_image.Width, ClientSize.Height / (double)_image.Height);
            // Never below 1 px, so MapPoint always has a nonzero size.
            int w = Math.Max(1, (int)(_image.Width * scale));
            int h = Math.Max(1, (int)(_image.Height * scale));
            return new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);
            if (_image == null) return;
            e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(_image, GetImageRectangle());
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Every key counts as input, so arrows and Tab reach KeyDown instead of moving the
            // focus.
            return true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // No shortcuts of the window: every key goes to KeyDown/KeyUp and on to the remote PC.
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _image != null)
            {
                _image.Dispose();
                _image = null;
            }
            base.Dispose(disposing);
        }
    }
}
