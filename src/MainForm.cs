/*
 * Main window that both receives remote-support sessions on this machine and starts outgoing ones
 * to saved or typed targets. The constructor loads the client store, starts the host server from
 * its config, builds two side-by-side cards and a tray icon, and subscribes to host events, which
 * are moved onto the UI thread with BeginInvoke before any control is touched. Slow work runs on
 * background threads (relay online polling, cloud sync of the client list, each connect attempt,
 * and a listener on the show-panel wait handle), and these report back only through BeginInvoke. A
 * user close can be turned into hiding in the tray, and only a forced or non-user close runs the
 * shutdown that stops timers, the listener and the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenmeLia
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Holds config and the saved client list, and is read and written both from the UI thread
        /// and from the sync and poll worker threads.
        /// </summary>
        private readonly ClientStore _store;
        /// <summary>
        /// Host side of the app; it is built from the store's config in the constructor and
        /// disposed last in OnFormClosing.
        /// </summary>
        private readonly HostServer _host;
        /// <summary>
        /// In-memory activity log filled by AppendLog and handed as text to SettingsDialog; nothing
        /// on this form displays it directly.
        /// </summary>
        private readonly StringBuilder _activityLogBuffer = new StringBuilder();
        private readonly bool _startMinimized;
        private readonly bool _testGuiMode;
        /// <summary>
        /// Optional handle signalled from outside to bring the window back; when it is null, no
        /// wake listener thread is started.
        /// </summary>
        private readonly EventWaitHandle _showPanelEvent;
        /// <summary>
        /// Starts as the inverse of startMinimized; SetVisibleCore keeps the window hidden while it
        /// is false, and RestoreFromTray sets it to true for good.
        /// </summary>
        private bool _allowInitialShow;
        /// <summary>
        /// Set just before Close when the app must really exit (tray "exit" item, elevated
        /// relaunch), so that OnFormClosing skips the hide-to-tray branch.
        /// </summary>
        private bool _forceExit;
        /// <summary>
        /// Never reset, so the tray balloon appears at most once per run.
        /// </summary>
        private bool _shownTrayBalloon;
        /// <summary>
        /// Volatile because the wake listener thread polls it between waits; it is set in
        /// OnFormClosing to end that loop.
        /// </summary>
        private volatile bool _stopWakeListener;
        /// <summary>
        /// One icon instance is shared by the form and the tray icon, and it is disposed only after
        /// the tray icon in OnFormClosing.
        /// </summary>
        private Icon _appIcon;
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Kept as a field so UpdateHostStatusLabel can enable it only while a session is active;
        /// it stays null in test GUI mode because no tray is built.
        /// </summary>
        private ToolStripMenuItem _trayChatItem;

        /// <summary>
        /// Frees the unmanaged icon handle that Bitmap.GetHicon creates, which the managed Icon
        /// wrapper does not release on its own.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Default window: shown normally, not in test mode, with no wake listener and no start-up
        /// connect target.
        /// </summary>
        public MainForm()
            : this(false, false, null, null)
        {
        }

        /// <summary>
        /// Same as the full constructor, but with no target to connect to at start-up.
        /// </summary>
        public MainForm(bool startMinimized, bool testGuiMode, EventWaitHandle showPanelEvent)
            : this(startMinimized, testGuiMode, showPanelEvent, null)
        {
        }

        // --- Badge e Botões Modais ---
        private Label _lblServerStateBadge;
        /// <summary>
        /// The header buttons are fields so their text and gradient can be changed later (client
        /// count, logged-in account e-mail).
        /// </summary>
        private GradientButton _btnClientsModal;
        private GradientButton _btnCloudAccount;
        private GradientButton _btnSettings;

        // --- Abas Cards Host ---
        private Label _lblMyId;
        private TextBox _txtMyPassword;
        private GradientButton _btnToggleMyPass;
        private Label _lblHostStatus;
        private GradientButton _btnHostChat;
        private GradientButton _btnDisconnectVisitors;

        // --- Aba Client Cards Direto ---
        private TextBox _txtQuickTarget;
        private TextBox _txtQuickPass;
        private GradientButton _btnToggleQuickPass;
        private GradientButton _btnQuickScreen;

        /// <summary>
        /// Created on demand by OpenHostChatForm and reused while not disposed; closing the main
        /// form releases it through AllowDispose and Close.
        /// </summary>
        private HostChatForm _hostChatForm;
        /// <summary>
        /// Non-modal directory window, kept and reused so repeated opens bring the same instance
        /// forward and later syncs, polls and saves can refresh it.
        /// </summary>
        private ClientsDirectoryDialog _clientsDialog;
        private System.Windows.Forms.Timer _onlinePollTimer;
        private System.Windows.Forms.Timer _cloudSyncTimer;
        /// <summary>
        /// Nine-digit IDs last reported online by the relay; the whole set is swapped under
        /// _onlineLock by the poll thread and read by ComputeStatusText.
        /// </summary>
        private HashSet<string> _onlineRelayIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards the swap of both online collections together, so a reader never pairs a new ID
        /// set with an old version map.
        /// </summary>
        private readonly object _onlineLock = new object();
        /// <summary>
        /// Maps online IDs to the version string the relay reported; ComputeStatusText shows it as
        /// "Online • v…" when present.
        /// </summary>
        private Dictionary<string, string> _onlineRelayVersions = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Volatile busy flags: they are set on the calling thread before a worker starts and
        /// cleared in the worker's finally, so a tick that arrives during a slow call is dropped
        /// instead of starting a second worker.
        /// </summary>
        private volatile bool _pollingOnline;
        private volatile bool _syncingCloud;
        /// <summary>
        /// Only touched on the UI thread; it blocks a second connect while one attempt is in flight
        /// and is cleared in the BeginInvoke callback.
        /// </summary>
        private bool _connecting;

        public MainForm(bool startMinimized, bool testGuiMode, EventWaitHandle showPanelEvent, string initialConnectTarget)
        {
            _startMinimized = startMinimized;
            _testGuiMode = testGuiMode;
            _showPanelEvent = showPanelEvent;
            // A window that is not started minimized may show right away; a minimized start waits
            // for RestoreFromTray.
            _allowInitialShow = !startMinimized;

            // The store comes first because the host server and most UI below read their initial
            // values from its config.
            _store = new ClientStore();
            // The host takes the access password, shared folder and preferred TCP port from the
            // stored config; the unattended password is set on the next line.
            _host = new HostServer(_store.Config.AccessPassword, _store.Config.SharedFolder, _store.Config.PreferredTcpPort);
            _host.UnattendedPassword = _store.Config.UnattendedPassword;
            _appIcon = CreateAppIcon();

            // The UI must exist before BindHostEvents and RefreshHostIdentityUi, because those
            // update labels and buttons created here.
            InitializeUi();
            InitializeTrayIcon();
            BindHostEvents();
            RefreshHostIdentityUi();
            UpdateCloudAccountButton();
            UpdateClientsButtonCount();
            this.SyncAutoStartUi(StartupManager.IsRegistered());
            // Passes the account e-mail only when GetLoggedAccountEmail confirms a valid e-mail
            // and a key; otherwise an empty string is sent.
            _host.UpdateRelayAccountMeta(GetLoggedAccountEmail(), _store.Config.TechnicianName, _store.Config.CloudAccountKey);
            _host.SetRelayServer(_store.Config.RelayServerAddress);

            AppendLog("Servidor iniciado. ID: " + _host.FormattedDeviceId + " | IP: " + _host.LocalIp + ":" + _host.TcpPort);

            // Refreshes the relay online state of saved clients every 5000 ms; the Windows Forms
            // timer ticks on the UI thread, and the poll itself runs on a worker.
            _onlinePollTimer = new System.Windows.Forms.Timer();
            _onlinePollTimer.Interval = 5000;
            _onlinePollTimer.Tick += delegate { PollRelayOnlineStatusAsync(); };
            _onlinePollTimer.Start();
            // First poll runs now rather than 5 s later, so the directory has statuses as soon as
            // possible.
            PollRelayOnlineStatusAsync();

            // Auto-sincroniza com a nuvem no início (backup automático da agenda)
            if (!_testGuiMode && !string.IsNullOrEmpty(_store.Config.CloudAccountKey))
            {
                // pullFirst true: remote changes are merged into the local list before anything is
                // pushed back.
                AutoSyncCloudAsync(true);
            }
            if (!_testGuiMode)
            {
                // The periodic pull (120000 ms, i.e. 2 min) is skipped in test GUI mode; each tick
                // checks the key again, so logging out stops syncing without stopping the timer.
                _cloudSyncTimer = new System.Windows.Forms.Timer();
                _cloudSyncTimer.Interval = 120000; // a cada 2 min: puxar alteracoes da agenda
                _cloudSyncTimer.Tick += delegate
                {
                    if (!string.IsNullOrEmpty(_store.Config.CloudAccountKey))
                    {
                        AutoSyncCloudAsync(true);
                    }
                };
                _cloudSyncTimer.Start();
            }

            if (_showPanelEvent != null)
            {
                // The listener thread needs the form handle for BeginInvoke, which SetVisibleCore
                // creates even when the window starts hidden.
                StartWakeListener();
            }

            // Atalho direto de cliente ao abrir o FenmeLia
            if (!string.IsNullOrEmpty(initialConnectTarget))
            {
                // One-shot 350 ms timer so the connect attempt starts after the constructor has
                // returned and the message loop is running; it stops and disposes itself on its
                // first tick.
                System.Windows.Forms.Timer launchTimer = new System.Windows.Forms.Timer();
                launchTimer.Interval = 350;
                launchTimer.Tick += delegate
                {
                    launchTimer.Stop();
                    launchTimer.Dispose();
                    // The form may have been closed during the 350 ms delay, in which case the
                    // shortcut target is dropped.
                    if (!IsDisposed)
                    {
                        ConnectByShortcutTarget(initialConnectTarget);
                    }
                };
                launchTimer.Start();
            }
        }

        /// <summary>
        /// Keeps a minimized start invisible while still making sure a window handle exists.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            // While a minimized start has not been released by RestoreFromTray, every request to
            // show becomes a request to hide.
            if (_startMinimized && !_allowInitialShow)
            {
                value = false;
                if (!IsHandleCreated)
                {
                    // BeginInvoke needs a handle, and worker threads and host events call it even
                    // when the form has never been shown, so the handle is created here.
                    CreateHandle();
                }
            }

            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Draws a 32×32 icon at run time: a diagonal gradient disc with a cyan outline and a white
        /// bold "F" centered in it.
        /// </summary>
        public static Icon CreateAppIcon()
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // A 2-pixel inset leaves room for the 2-pixel pen so the outline is not
                    // clipped at the bitmap edge.
                    Rectangle bounds = new Rectangle(2, 2, 28, 28);
                    using (LinearGradientBrush brush = new LinearGradientBrush(bounds, UiTheme.BlueStart, UiTheme.PurpleEnd, LinearGradientMode.ForwardDiagonal))
                    using (Pen pen = new Pen(UiTheme.TextCyan, 2f))
                    using (Font font = new Font("Segoe UI", 17f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush textBrush = new SolidBrush(Color.White))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        g.FillEllipse(brush, bounds);
                        g.DrawEllipse(pen, bounds);
                        // The text box is shifted down 1 pixel against the disc bounds (y 3 versus
                        // 2).
                        g.DrawString("F", font, textBrush, new RectangleF(2f, 3f, 28f, 28f), format);
                    }
                }

                // GetHicon creates an unmanaged icon handle that must be released with
                // DestroyIcon.
                IntPtr hIcon = bitmap.GetHicon();
                try
                {
                    // Clone gives an Icon that does not depend on hIcon, so the handle can be
                    // destroyed in the finally block while the returned icon stays usable.
                    return (Icon)Icon.FromHandle(hIcon).Clone();
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
        }

        /// <summary>
        /// Builds the tray icon and its menu; the menu reaches the same handlers as the window's
        /// buttons.
        /// </summary>
        private void InitializeTrayIcon()
        {
            // Test GUI mode runs with no tray, so _trayIcon and _trayChatItem stay null, and the
            // code that uses them checks for null.
            if (_testGuiMode) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem("Abrir Painel FenmeLia");
            openItem.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            openItem.Click += delegate
            {
                RestoreFromTray();
            };

            ToolStripMenuItem directoryItem = new ToolStripMenuItem("Clientes Cadastrados");
            directoryItem.Click += delegate { OnOpenClientsDirectoryClick(this, EventArgs.Empty); };

            // Starts disabled; UpdateHostStatusLabel turns it on only while the host has at least
            // one active session.
            _trayChatItem = new ToolStripMenuItem("Mini-Chat da Sessão") { Enabled = false };
            _trayChatItem.Click += delegate
            {
                // The session count is checked again on click, because the menu item can still be
                // enabled briefly after a session ends.
                if (_host.ActiveSessionCount > 0)
                {
                    OpenHostChatForm(_host.ActiveTechnicianName, null, false);
                }
            };

            // The ID is fixed into the caption when the menu is built; a later change to the
            // device ID would not update it.
            ToolStripMenuItem copyIdItem = new ToolStripMenuItem("Copiar Meu ID (" + _host.FormattedDeviceId + ")");
            copyIdItem.Click += delegate
            {
                // Clipboard access can throw when another process holds it, and a failed copy is
                // simply ignored.
                try { Clipboard.SetText(_host.FormattedDeviceId); } catch { }
            };

            // Checked once when the menu is built; an elevated process shows the item disabled,
            // and a non-elevated one offers the UAC relaunch.
            bool isAdmin = StartupManager.IsRunningAsAdmin();
            ToolStripMenuItem elevateItem = new ToolStripMenuItem(isAdmin ? "Modo Administrador (Ativo)" : "Elevar para Administrador (UAC)");
            elevateItem.Enabled = !isAdmin;
            elevateItem.Click += delegate { TryElevateToAdmin(); };

            ToolStripMenuItem exitItem = new ToolStripMenuItem("Sair Completamente");
            exitItem.Click += delegate
            {
                // Forces a real exit; without this flag OnFormClosing could turn the close into
                // hiding in the tray.
                _forceExit = true;
                Close();
            };

            menu.Items.Add(openItem);
            menu.Items.Add(directoryItem);
            menu.Items.Add(_trayChatItem);
            menu.Items.Add(copyIdItem);
            menu.Items.Add(elevateItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = _appIcon;
            _trayIcon.Text = "FenmeLia — ID: " + _host.FormattedDeviceId;
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.Visible = true;
            _trayIcon.DoubleClick += delegate
            {
                RestoreFromTray();
            };
        }

        /// <summary>
        /// Background loop that wakes every 350 ms or when _showPanelEvent is signalled, and either
        /// connects to a target handed over through Program.PendingConnectFile or brings the window
        /// back.
        /// </summary>
        private void StartWakeListener()
        {
            Thread wakeThread = new Thread(delegate ()
            {
                while (!_stopWakeListener)
                {
                    try
                    {
                        // The 350 ms timeout makes the loop check _stopWakeListener and the
                        // pending-connect file regularly, even when nobody signals.
                        bool signaled = _showPanelEvent.WaitOne(350);
                        if (_stopWakeListener || IsDisposed)
                        {
                            break;
                        }

                        // The file is checked on every pass, signalled or not, so a target written
                        // without a signal is still picked up within about 350 ms.
                        string connectTarget = null;
                        try
                        {
                            if (File.Exists(Program.PendingConnectFile))
                            {
                                connectTarget = (File.ReadAllText(Program.PendingConnectFile, Encoding.UTF8) ?? "").Trim();
                                // The file is deleted right after reading, so each target is
                                // handled once.
                                File.Delete(Program.PendingConnectFile);
                            }
                        }
                        catch { }

                        // A pending target wins over a plain wake signal; ConnectByShortcutTarget
                        // itself restores the window when it has to ask for a password.
                        if (!string.IsNullOrEmpty(connectTarget))
                        {
                            // All UI work is queued to the UI thread; if the form has been
                            // disposed, BeginInvoke throws and the outer catch handles it.
                            BeginInvoke((MethodInvoker)(delegate
                            {
                                if (!IsDisposed)
                                {
                                    ConnectByShortcutTarget(connectTarget);
                                }
                            }));
                        }
                        else if (signaled)
                        {
                            BeginInvoke((MethodInvoker)RestoreFromTray);
                        }
                    }
                    catch
                    {
                        // Any other error keeps the loop running unless shutdown has begun.
                        if (_stopWakeListener)
                        {
                            break;
                        }
                    }
                }
            });
            // Background thread, so it never keeps the process alive after the UI thread exits.
            wakeThread.IsBackground = true;
            wakeThread.Name = "FenmeLia-WakeListener";
            wakeThread.Start();
        }

        /// <summary>
        /// Handles a target passed at start-up or through the wake listener: a saved client with a
        /// stored password connects at once in screen mode, and anything else opens the window with
        /// the target filled in and asks for the password.
        /// </summary>
        private void ConnectByShortcutTarget(string target)
        {
            string clean = (target ?? "").Trim();
            if (string.IsNullOrEmpty(clean))
            {
                return;
            }

            // The lookup uses the trimmed target; a saved entry with an empty password is treated
            // the same as no entry.
            SavedClient existing = _store.FindByTarget(clean);
            if (existing != null && !string.IsNullOrEmpty(existing.Password))
            {
                _txtQuickTarget.Text = existing.AddressOrId;
                _txtQuickPass.Text = existing.Password;
                // The saved AddressOrId is used rather than the raw target, and the saved name
                // becomes the display name.
                StartConnection(existing.AddressOrId, existing.Password, "SCREEN", existing.Name);
            }
            else
            {
                RestoreFromTray();
                _txtQuickTarget.Text = clean;
                _txtQuickPass.Focus();
                MessageBox.Show(this, "Cliente \"" + clean + "\" não possui senha salva na agenda local.\nDigite a senha para conectar.",
                    "FenmeLia — Atalho de Acesso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Public so Program and the wake listener can bring the window back; setting
        /// _allowInitialShow first stops SetVisibleCore from hiding it again.
        /// </summary>
        public void RestoreFromTray()
        {
            _allowInitialShow = true;
            ShowInTaskbar = true;
            if (!Visible)
            {
                Show();
            }

            // Show does not undo a minimized state, so the normal state is restored explicitly
            // before activating.
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            Activate();
            BringToFront();
        }

        /// <summary>
        /// Hides the window and its taskbar button while the host keeps running; showBalloon is a
        /// request that the one-time _shownTrayBalloon guard can still block.
        /// </summary>
        public void HideToTray(bool showBalloon)
        {
            ShowInTaskbar = false;
            Hide();
            // With no tray icon (test GUI mode) there is nowhere to show a balloon, so nothing is
            // shown.
            if (showBalloon && !_shownTrayBalloon && _trayIcon != null)
            {
                _shownTrayBalloon = true;
                _trayIcon.ShowBalloonTip(2500, "FenmeLia continua em segundo plano", "ID " + _host.FormattedDeviceId + " ativo na bandeja do sistema.", ToolTipIcon.Info);
            }
        }

        private void SyncAutoStartUi(bool isEnabled)
        {
        }

        /// <summary>
        /// Writes the auto-start setting through StartupManager first, and only on success saves it
        /// to config and logs it; on failure it re-reads the registry state and warns, leaving
        /// config unchanged.
        /// </summary>
        private void ApplyAutoStartPreference(bool enable)
        {
            bool success = StartupManager.SetAutoStart(enable, Application.ExecutablePath);
            if (!success)
            {
                this.SyncAutoStartUi(StartupManager.IsRegistered());
                MessageBox.Show(this, "Não foi possível alterar a inicialização no Registro do Windows.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _store.Config.AutoStartWithWindows = enable;
            _store.SaveConfig();
            this.SyncAutoStartUi(enable);
            AppendLog(enable ? "Inicialização automática com o Windows ativada." : "Inicialização automática com o Windows desativada.");
        }

        /// <summary>
        /// Sets up the window, a 68-pixel gradient header with brand labels and three right-aligned
        /// buttons, and a two-column table that holds the host and connect cards.
        /// </summary>
        private void InitializeUi()
        {
            Text = "FenmeLia v" + Protocol.AppVersion + " — Acesso Remoto 60 FPS";
            Icon = _appIcon;
            Size = new Size(940, 540);
            MinimumSize = new Size(860, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.BgDeep;
            ForeColor = UiTheme.TextPrimary;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // --- BARRA SUPERIOR TOP (Header) ---
            GradientHeaderPanel headerPanel = new GradientHeaderPanel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 68;
            headerPanel.Padding = new Padding(20, 12, 20, 12);

            Label lblBrand = new Label();
            lblBrand.Text = "FenmeLia";
            lblBrand.Font = new Font("Segoe UI", 19f, FontStyle.Bold);
            lblBrand.ForeColor = UiTheme.TextCyan;
            lblBrand.BackColor = Color.Transparent;
            lblBrand.Location = new Point(20, 13);
            lblBrand.AutoSize = true;

            Label lblSub = new Label();
            lblSub.Text = "v" + Protocol.AppVersion + " • 60 FPS";
            lblSub.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblSub.ForeColor = Color.FromArgb(167, 139, 250);
            lblSub.BackColor = Color.Transparent;
            lblSub.Location = new Point(126, 24);
            lblSub.AutoSize = true;
            // lblSub follows the brand label's right edge, staying 10 pixels to its right whenever
            // the bold title's size changes.
            lblBrand.SizeChanged += delegate { lblSub.Left = lblBrand.Right + 10; };

            FlowLayoutPanel topRightButtons = new FlowLayoutPanel();
            topRightButtons.Dock = DockStyle.Right;
            topRightButtons.Width = 600;
            // RightToLeft flow puts the first added button (_btnSettings) at the far right, so the
            // visual order is Clients, Cloud, Settings from left to right.
            topRightButtons.FlowDirection = FlowDirection.RightToLeft;
            topRightButtons.WrapContents = false;
            topRightButtons.BackColor = Color.Transparent;
            topRightButtons.Padding = new Padding(0, 4, 0, 0);

            _btnSettings = new GradientButton("⚙ Configurações", UiTheme.AmberStart, UiTheme.AmberEnd, 148, 36);
            _btnSettings.Margin = new Padding(10, 0, 0, 0);
            _btnSettings.Click += new EventHandler(OnSettingsClick);

            _btnCloudAccount = new GradientButton("☁ Conta & Nuvem", UiTheme.TealStart, UiTheme.TealEnd, 190, 36);
            _btnCloudAccount.Margin = new Padding(10, 0, 0, 0);
            _btnCloudAccount.Click += new EventHandler(OnCloudAccountClick);

            _btnClientsModal = new GradientButton("★ Clientes Cadastrados", UiTheme.PurpleStart, UiTheme.PurpleEnd, 232, 36);
            _btnClientsModal.Margin = new Padding(0, 0, 0, 0);
            _btnClientsModal.Click += new EventHandler(OnOpenClientsDirectoryClick);

            topRightButtons.Controls.Add(_btnSettings);
            topRightButtons.Controls.Add(_btnCloudAccount);
            topRightButtons.Controls.Add(_btnClientsModal);

            headerPanel.Controls.Add(lblBrand);
            headerPanel.Controls.Add(lblSub);
            headerPanel.Controls.Add(topRightButtons);
            // Set once here as well, in case SizeChanged does not fire after the AutoSize label is
            // first measured.
            lblSub.Left = lblBrand.Right + 10;

            // --- LAYOUT DIVIDIDO EM 2 COLUNAS: HOST vs CONNECT ---
            TableLayoutPanel mainTable = new TableLayoutPanel();
            mainTable.Dock = DockStyle.Fill;
            mainTable.ColumnCount = 2;
            mainTable.RowCount = 1;
            mainTable.Padding = new Padding(20, 20, 20, 20);
            mainTable.BackColor = UiTheme.BgDeep;
            // Two equal 50% columns: host card on the left, quick-connect card on the right.
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Panel hostCard = BuildHostIdentityCard();
            Panel clientCard = BuildQuickConnectCard();

            mainTable.Controls.Add(hostCard, 0, 0);
            mainTable.Controls.Add(clientCard, 1, 0);

            // The Fill table is added before the Top header; docking is laid out in reverse
            // z-order, so the header takes its 68 pixels first and the table fills the rest.
            Controls.Add(mainTable);
            Controls.Add(headerPanel);
        }

        // =========================================================================
        // ABA 1: CARD DE IDENTIDADE DO HOST / SERVIDOR
        // =========================================================================
        private Panel BuildHostIdentityCard()
        {
            // Left card: shows this machine's ID and access password, the relay state badge, the
            // session status, and session buttons that appear only during an active session.
            GradientCardPanel card = new GradientCardPanel(UiTheme.BlueEnd, UiTheme.BlueStart);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 10, 0);
            card.Padding = new Padding(22);

            Label lblTitle = new Label();
            lblTitle.Text = "Este Computador";
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(22, 18);
            lblTitle.AutoSize = true;

            Label lblSubtitle = new Label();
            lblSubtitle.Text = "Compartilhe seu ID e senha para receber suporte remoto";
            lblSubtitle.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblSubtitle.ForeColor = UiTheme.TextSecondary;
            lblSubtitle.BackColor = Color.Transparent;
            lblSubtitle.Location = new Point(22, 48);
            lblSubtitle.Size = new Size(370, 22);
            lblSubtitle.AutoEllipsis = true;

            // Starts amber with a "connecting" text; OnRelayStatusChanged later switches it to
            // green or to the relay's error text.
            _lblServerStateBadge = new Label();
            _lblServerStateBadge.Text = "● Servidor Online (Conectando à nuvem...)";
            _lblServerStateBadge.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _lblServerStateBadge.ForeColor = UiTheme.TextAmber;
            _lblServerStateBadge.BackColor = Color.FromArgb(16, 24, 42);
            _lblServerStateBadge.Location = new Point(22, 78);
            _lblServerStateBadge.Size = new Size(370, 32);
            _lblServerStateBadge.TextAlign = ContentAlignment.MiddleLeft;
            _lblServerStateBadge.Padding = new Padding(10, 0, 0, 0);

            // Campo 1: ID do Host
            Label lblIdLabel = new Label();
            lblIdLabel.Text = "SEU ID DE ACESSO";
            lblIdLabel.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblIdLabel.ForeColor = UiTheme.TextSecondary;
            lblIdLabel.BackColor = Color.Transparent;
            lblIdLabel.Location = new Point(22, 124);
            lblIdLabel.AutoSize = true;

            _lblMyId = new Label();
            _lblMyId.Text = _host.FormattedDeviceId;
            _lblMyId.BackColor = Color.FromArgb(16, 23, 40);
            _lblMyId.ForeColor = UiTheme.TextCyan;
            _lblMyId.Font = new Font("Consolas", 20f, FontStyle.Bold);
            _lblMyId.Location = new Point(22, 146);
            _lblMyId.Size = new Size(256, 44);
            _lblMyId.TextAlign = ContentAlignment.MiddleCenter;

            GradientButton btnCopyId = new GradientButton("Copiar ID", UiTheme.BlueStart, UiTheme.BlueEnd, 104, 44);
            btnCopyId.Location = new Point(288, 146);
            btnCopyId.Click += delegate
            {
                try { Clipboard.SetText(_host.FormattedDeviceId); AppendLog("ID copiado: " + _host.FormattedDeviceId); } catch { }
            };

            // Campo 2: Senha do Host
            Label lblPassLabel = new Label();
            lblPassLabel.Text = "SENHA DE ACESSO";
            lblPassLabel.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblPassLabel.ForeColor = UiTheme.TextSecondary;
            lblPassLabel.BackColor = Color.Transparent;
            lblPassLabel.Location = new Point(22, 206);
            lblPassLabel.AutoSize = true;

            _txtMyPassword = new TextBox();
            // Read-only view of the stored access password; RefreshHostIdentityUi reloads it after
            // settings change.
            _txtMyPassword.Text = _store.Config.AccessPassword;
            _txtMyPassword.ReadOnly = true;
            _txtMyPassword.Location = new Point(22, 228);
            _txtMyPassword.Width = 190;
            _txtMyPassword.BackColor = UiTheme.BgInput;
            _txtMyPassword.ForeColor = Color.White;
            _txtMyPassword.BorderStyle = BorderStyle.FixedSingle;
            _txtMyPassword.Font = new Font("Consolas", 13.5f, FontStyle.Bold);

            _btnToggleMyPass = new GradientButton("Ocultar", UiTheme.SlateStart, UiTheme.SlateEnd, 82, 32);
            _btnToggleMyPass.Location = new Point(220, 228);
            _btnToggleMyPass.Click += delegate
            {
                // Toggles masking; the button caption names the action the next click will do
                // ("Ver" while masked, "Ocultar" while visible).
                _txtMyPassword.UseSystemPasswordChar = !_txtMyPassword.UseSystemPasswordChar;
                _btnToggleMyPass.Text = _txtMyPassword.UseSystemPasswordChar ? "Ver" : "Ocultar";
            };

            GradientButton btnCopyPass = new GradientButton("Copiar", UiTheme.TealStart, UiTheme.TealEnd, 82, 32);
            btnCopyPass.Location = new Point(310, 228);
            btnCopyPass.Click += delegate
            {
                try { Clipboard.SetText(_store.Config.AccessPassword ?? ""); AppendLog("Senha copiada para a área de transferência."); } catch { }
            };

            // Status da Conexão Host
            _lblHostStatus = new Label();
            _lblHostStatus.Text = "● Pronto para receber acesso";
            _lblHostStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _lblHostStatus.ForeColor = UiTheme.TextGreen;
            _lblHostStatus.BackColor = Color.Transparent;
            _lblHostStatus.Location = new Point(22, 276);
            _lblHostStatus.Size = new Size(370, 38);
            _lblHostStatus.AutoEllipsis = true;

            // Chat da sessão: aparece só quando há técnico conectado
            _btnHostChat = new GradientButton("Mini Chat da Sessão", UiTheme.TealStart, UiTheme.TealEnd, 180, 34);
            _btnHostChat.Location = new Point(22, 322);
            _btnHostChat.Enabled = false;
            // Both session buttons start hidden and disabled; UpdateHostStatusLabel shows them
            // only while ActiveSessionCount is above zero.
            _btnHostChat.Visible = false;
            _btnHostChat.Click += delegate
            {
                if (_host.ActiveSessionCount > 0)
                {
                    OpenHostChatForm(_host.ActiveTechnicianName, null, false);
                }
            };

            _btnDisconnectVisitors = new GradientButton("✖ Encerrar Acesso", UiTheme.RoseStart, UiTheme.RoseEnd, 180, 34);
            _btnDisconnectVisitors.Location = new Point(212, 322);
            _btnDisconnectVisitors.Enabled = false;
            _btnDisconnectVisitors.Visible = false;
            _btnDisconnectVisitors.Click += delegate { _host.DisconnectAllClients(); };

            // Lays the controls out again for the card's width, with 22-pixel margins on each side
            // (hence the 44) and a 280-pixel floor. Example: a client width of 470 gives
            // innerWidth 426, an ID label of 426−104−10 = 312 with Copy at 22+312+10 = 344, a
            // password box of 426−164−16 = 246, and session buttons of (426−10)/2 = 208 each, the
            // second starting at 240.
            card.Resize += delegate
            {
                int innerWidth = Math.Max(280, card.ClientSize.Width - 44);
                lblSubtitle.Width = innerWidth;
                _lblServerStateBadge.Width = innerWidth;

                int inputWidthId = innerWidth - 104 - 10;
                _lblMyId.Width = Math.Max(160, inputWidthId);
                btnCopyId.Left = 22 + _lblMyId.Width + 10;

                int sideBtnWidth = 82;
                // Room is kept for two 82-pixel buttons and two 8-pixel gaps, but the box never
                // gets narrower than 120 pixels.
                int passBoxWidth = Math.Max(120, innerWidth - sideBtnWidth * 2 - 16);
                _txtMyPassword.Width = passBoxWidth;
                _btnToggleMyPass.Left = 22 + passBoxWidth + 8;
                btnCopyPass.Left = _btnToggleMyPass.Right + 8;

                _lblHostStatus.Width = innerWidth;

                int halfWidth = (innerWidth - 10) / 2;
                _btnHostChat.Width = halfWidth;
                _btnDisconnectVisitors.Left = 22 + halfWidth + 10;
                // The second button takes what remains after halfWidth and the gap, so odd widths
                // still add up exactly to innerWidth.
                _btnDisconnectVisitors.Width = innerWidth - halfWidth - 10;
            };

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblSubtitle);
            card.Controls.Add(_lblServerStateBadge);

            card.Controls.Add(lblIdLabel);
            card.Controls.Add(_lblMyId);
            card.Controls.Add(btnCopyId);

            card.Controls.Add(lblPassLabel);
            card.Controls.Add(_txtMyPassword);
            card.Controls.Add(_btnToggleMyPass);
            card.Controls.Add(btnCopyPass);

            card.Controls.Add(_lblHostStatus);
            card.Controls.Add(_btnHostChat);
            card.Controls.Add(_btnDisconnectVisitors);

            return card;
        }

        // =========================================================================
        // ABA 2: CARD DE CONEXÃO DIRETA / COMANDANTE
        // =========================================================================
        private Panel BuildQuickConnectCard()
        {
            // Right card: a target field, a masked password field that connects on Enter, a
            // full-width connect button, and buttons to open the directory or save the typed
            // target as a client.
            GradientCardPanel card = new GradientCardPanel(UiTheme.PurpleStart, UiTheme.PurpleEnd);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(10, 0, 0, 0);
            card.Padding = new Padding(22);

            Label lblTitle = new Label();
            lblTitle.Text = "Conectar a um Cliente";
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(22, 18);
            lblTitle.AutoSize = true;

            Label lblSubtitle = new Label();
            lblSubtitle.Text = "Digite o ID remoto ou abra sua agenda de clientes";
            lblSubtitle.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            lblSubtitle.ForeColor = UiTheme.TextSecondary;
            lblSubtitle.BackColor = Color.Transparent;
            lblSubtitle.Location = new Point(22, 48);
            lblSubtitle.Size = new Size(370, 22);
            lblSubtitle.AutoEllipsis = true;

            // ID do cliente campo
            Label lblIdLabel = new Label();
            lblIdLabel.Text = "ID DO CLIENTE (9 DÍGITOS) OU IP";
            lblIdLabel.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblIdLabel.ForeColor = UiTheme.TextSecondary;
            lblIdLabel.BackColor = Color.Transparent;
            lblIdLabel.Location = new Point(22, 86);
            lblIdLabel.AutoSize = true;

            _txtQuickTarget = new TextBox();
            _txtQuickTarget.Location = new Point(22, 108);
            _txtQuickTarget.Width = 370;
            _txtQuickTarget.BackColor = UiTheme.BgInput;
            _txtQuickTarget.ForeColor = Color.White;
            _txtQuickTarget.BorderStyle = BorderStyle.FixedSingle;
            _txtQuickTarget.Font = new Font("Consolas", 13.5f, FontStyle.Bold);

            // Senha campo
            Label lblPassLabel = new Label();
            lblPassLabel.Text = "SENHA DO CLIENTE";
            lblPassLabel.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblPassLabel.ForeColor = UiTheme.TextSecondary;
            lblPassLabel.BackColor = Color.Transparent;
            lblPassLabel.Location = new Point(22, 152);
            lblPassLabel.AutoSize = true;

            _txtQuickPass = new TextBox();
            _txtQuickPass.Location = new Point(22, 174);
            _txtQuickPass.Width = 286;
            _txtQuickPass.BackColor = UiTheme.BgInput;
            _txtQuickPass.ForeColor = Color.White;
            _txtQuickPass.BorderStyle = BorderStyle.FixedSingle;
            _txtQuickPass.UseSystemPasswordChar = true;
            _txtQuickPass.Font = new Font("Consolas", 13.5f, FontStyle.Bold);
            // Enter starts a screen connection; SuppressKeyPress stops the key from also reaching
            // the text box and triggering the system beep.
            _txtQuickPass.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    // The typed target also serves as the display name, because no saved name is
                    // known here.
                    StartConnection(_txtQuickTarget.Text, _txtQuickPass.Text, "SCREEN", _txtQuickTarget.Text);
                }
            };

            _btnToggleQuickPass = new GradientButton("Ver", UiTheme.SlateStart, UiTheme.SlateEnd, 76, 32);
            _btnToggleQuickPass.Location = new Point(316, 174);
            _btnToggleQuickPass.Click += delegate
            {
                _txtQuickPass.UseSystemPasswordChar = !_txtQuickPass.UseSystemPasswordChar;
                _btnToggleQuickPass.Text = _txtQuickPass.UseSystemPasswordChar ? "Ver" : "Ocultar";
            };

            _btnQuickScreen = new GradientButton("▶ Acessar Tela Remota", UiTheme.BlueStart, UiTheme.BlueEnd, 370, 44);
            _btnQuickScreen.Location = new Point(22, 228);
            _btnQuickScreen.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _btnQuickScreen.Click += delegate { StartConnection(_txtQuickTarget.Text, _txtQuickPass.Text, "SCREEN", _txtQuickTarget.Text); };

            GradientButton btnOpenDirectory = new GradientButton("★ Clientes Cadastrados", UiTheme.PurpleStart, UiTheme.PurpleEnd, 250, 40);
            btnOpenDirectory.Location = new Point(22, 286);
            btnOpenDirectory.Click += new EventHandler(OnOpenClientsDirectoryClick);

            GradientButton btnQuickSave = new GradientButton("+ Salvar ID", UiTheme.SlateStart, UiTheme.SlateEnd, 110, 40);
            btnQuickSave.Location = new Point(282, 286);
            btnQuickSave.Click += new EventHandler(OnQuickSaveClientClick);

            // Same layout rule as the host card. Example with innerWidth 426: the password box is
            // 426−76−8 = 342 with the toggle at 22+342+8 = 372, and the directory button is
            // 426−112−10 = 304 with Save at 336, 112 wide.
            card.Resize += delegate
            {
                int innerWidth = Math.Max(280, card.ClientSize.Width - 44);
                lblSubtitle.Width = innerWidth;
                _txtQuickTarget.Width = innerWidth;

                int sideBtnWidth = 76;
                int passInputWidth = Math.Max(140, innerWidth - sideBtnWidth - 8);
                _txtQuickPass.Width = passInputWidth;
                _btnToggleQuickPass.Left = 22 + _txtQuickPass.Width + 8;
                _btnQuickScreen.Width = innerWidth;

                int rightBtnWidth = 112;
                btnOpenDirectory.Width = Math.Max(150, innerWidth - rightBtnWidth - 10);
                btnQuickSave.Left = 22 + btnOpenDirectory.Width + 10;
                btnQuickSave.Width = rightBtnWidth;
            };

            card.Controls.Add(lblTitle);
            card.Controls.Add(lblSubtitle);
            card.Controls.Add(lblIdLabel);
            card.Controls.Add(_txtQuickTarget);
            card.Controls.Add(lblPassLabel);
            card.Controls.Add(_txtQuickPass);
            card.Controls.Add(_btnToggleQuickPass);
            card.Controls.Add(_btnQuickScreen);
            card.Controls.Add(btnOpenDirectory);
            card.Controls.Add(btnQuickSave);

            return card;
        }

        /// <summary>
        /// Writes the saved-client count into the header button text, counting a null client list
        /// as 0.
        /// </summary>
        private void UpdateClientsButtonCount()
        {
            if (_btnClientsModal != null && !_btnClientsModal.IsDisposed)
            {
                int count = _store.Clients != null ? _store.Clients.Count : 0;
                _btnClientsModal.Text = "★ Clientes Cadastrados (" + count + ")";
            }
        }

        /// <summary>
        /// Opens the single directory window, or reuses it; a relay poll is started first so its
        /// statuses are refreshed soon after it opens.
        /// </summary>
        private void OnOpenClientsDirectoryClick(object sender, EventArgs e)
        {
            PollRelayOnlineStatusAsync();
            if (_clientsDialog != null && !_clientsDialog.IsDisposed)
            {
                // An existing dialog is refreshed and brought back from hidden or minimized rather
                // than rebuilt.
                _clientsDialog.RefreshDirectory();
                if (!_clientsDialog.Visible)
                {
                    _clientsDialog.Show();
                }
                if (_clientsDialog.WindowState == FormWindowState.Minimized)
                {
                    _clientsDialog.WindowState = FormWindowState.Normal;
                }
                _clientsDialog.Activate();
            }
            else
            {
                // The dialog gets ComputeStatusText to label each client, a callback that fills
                // the quick fields and connects in the chosen mode, and a callback for list
                // changes.
                _clientsDialog = new ClientsDirectoryDialog(_store, _host.DeviceId, ComputeStatusText, delegate (SavedClient client, string mode)
                {
                    if (client != null)
                    {
                        _txtQuickTarget.Text = client.AddressOrId;
                        _txtQuickPass.Text = client.Password;
                        StartConnection(client.AddressOrId, client.Password, mode, client.Name);
                    }
                }, delegate
                {
                    UpdateClientsButtonCount();
                    AutoSyncCloudAsync(false);
                    PollRelayOnlineStatusAsync();
                });
                _clientsDialog.Show();
            }
        }

        /// <summary>
        /// Subscribes to host server events. Each handler checks IsDisposed, queues its work with
        /// BeginInvoke, checks again when it runs because the form may have closed in between, and
        /// swallows the exception BeginInvoke throws once the handle is gone.
        /// </summary>
        private void BindHostEvents()
        {
            _host.OnSessionCountChanged += delegate (int count)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        UpdateHostStatusLabel(count, _host.ActiveTechnicianName);
                    });
                }
                catch { }
            };

            _host.OnTechnicianConnected += delegate (string techName, string mode)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        // The session count is read from the host when the callback runs rather
                        // than captured, so it reflects the latest state.
                        UpdateHostStatusLabel(_host.ActiveSessionCount, techName);
                        // Mini-chat da sessão abre só em sessão de tela
                        if (string.Equals(mode, "SCREEN", StringComparison.OrdinalIgnoreCase) && !_testGuiMode)
                        {
                            OpenHostChatForm(techName, null, true);
                        }
                        else if (_hostChatForm != null && !_hostChatForm.IsDisposed)
                        {
                            _hostChatForm.SetSessionState(_host.ActiveSessionCount > 0, techName);
                        }
                    });
                }
                catch { }
            };

            _host.OnTechnicianDisconnected += delegate (string techName, string mode)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        UpdateHostStatusLabel(_host.ActiveSessionCount, _host.ActiveTechnicianName);
                        if (_hostChatForm != null && !_hostChatForm.IsDisposed)
                        {
                            _hostChatForm.NotifyTechnicianDisconnected(techName, _host.ActiveSessionCount, _host.ActiveTechnicianName);
                        }
                    });
                }
                catch { }
            };

            _host.OnClientActivity += delegate (string msg)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (!IsDisposed)
                        {
                            AppendLog(msg);
                        }
                    });
                }
                catch { }
            };

            _host.OnRelayStatusChanged += delegate (bool ok, string text)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        // When ok is false, the host's own status text is shown after the bullet,
                        // in amber.
                        _lblServerStateBadge.Text = ok ? "● Servidor Online — Conectado à Nuvem" : "● " + text;
                        _lblServerStateBadge.ForeColor = ok ? UiTheme.TextGreen : UiTheme.TextAmber;
                    });
                }
                catch { }
            };

            _host.OnChatMessageReceived += delegate (string senderName, string text)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        // Any incoming chat message opens or restores the chat window and appends
                        // the message.
                        OpenHostChatForm(senderName, text, false);
                    });
                }
                catch { }
            };

            _host.OnElevationRequested += delegate (string techName)
            {
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed)
                        {
                            return;
                        }
                        // A technician's request goes through the same path as the menu item; on
                        // success this process closes and is replaced by an elevated one.
                        TryElevateToAdmin();
                    });
                }
                catch { }
            };
        }

        /// <summary>
        /// Asks StartupManager to relaunch elevated; if the launch succeeds this instance
        /// force-closes, and if it is cancelled or refused the app only logs it.
        /// </summary>
        public void TryElevateToAdmin()
        {
            if (StartupManager.IsRunningAsAdmin())
            {
                AppendLog("FenmeLia já está em execução como Administrador.");
                return;
            }

            // A hidden window passes "--minimized" so the elevated instance also starts in the
            // tray instead of popping up.
            bool launched = StartupManager.TryStartElevated(Visible ? string.Empty : "--minimized");
            if (launched)
            {
                _forceExit = true;
                Close();
            }
            else
            {
                AppendLog("Elevação para Administrador (UAC) cancelada ou recusada.");
            }
        }

        /// <summary>
        /// Switches the host status area between "in session" (amber text, chat and disconnect
        /// buttons shown, tray chat item enabled) and "ready" (green text, buttons hidden).
        /// Example: count 2 with an empty name gives "● Em atendimento ativo por: Técnico (2
        /// sessão)".
        /// </summary>
        private void UpdateHostStatusLabel(int count, string techName)
        {
            if (count > 0)
            {
                string technician = string.IsNullOrEmpty(techName) ? "Técnico" : techName;
                _lblHostStatus.Text = "● Em atendimento ativo por: " + technician + " (" + count + " sessão)";
                _lblHostStatus.ForeColor = UiTheme.TextAmber;
                _btnDisconnectVisitors.Enabled = true;
                _btnDisconnectVisitors.Visible = true;
                _btnHostChat.Enabled = true;
                _btnHostChat.Visible = true;
                if (_trayChatItem != null) _trayChatItem.Enabled = true;
            }
            else
            {
                // In the ready state, a configured unattended password adds a suffix to the status
                // text.
                string unattendedSuffix = string.IsNullOrEmpty(_store.Config.UnattendedPassword) ? "" : "  •  Senha Fixa Ativa";
                _lblHostStatus.Text = "● Pronto para receber acesso" + unattendedSuffix;
                _lblHostStatus.ForeColor = UiTheme.TextGreen;
                _btnDisconnectVisitors.Enabled = false;
                _btnDisconnectVisitors.Visible = false;
                _btnHostChat.Enabled = false;
                _btnHostChat.Visible = false;
                if (_trayChatItem != null) _trayChatItem.Enabled = false;
            }
        }

        /// <summary>
        /// Makes sure the single chat window exists and is visible, marks the session active with
        /// the sender's name (or the host's current technician), then optionally adds a start line
        /// and an incoming message.
        /// </summary>
        private void OpenHostChatForm(string senderName, string incomingText, bool isSessionStart)
        {
            if (_hostChatForm == null || _hostChatForm.IsDisposed)
            {
                _hostChatForm = new HostChatForm(_host);
                _hostChatForm.Show();
            }
            else if (!_hostChatForm.Visible)
            {
                _hostChatForm.Show();
            }

            // When no sender name is given, the name comes from the host's current technician.
            string techName = string.IsNullOrEmpty(senderName) ? _host.ActiveTechnicianName : senderName;
            _hostChatForm.SetSessionState(true, techName);

            if (isSessionStart)
            {
                _hostChatForm.AppendSystem("Técnico " + (string.IsNullOrEmpty(senderName) ? "Técnico" : senderName) + " iniciou a sessão.");
            }

            if (!string.IsNullOrEmpty(incomingText))
            {
                _hostChatForm.AppendIncoming(senderName, incomingText);
            }

            // BringToFront does not restore a minimized window, so the normal state is set first.
            if (_hostChatForm.WindowState == FormWindowState.Minimized)
            {
                _hostChatForm.WindowState = FormWindowState.Normal;
            }
            _hostChatForm.BringToFront();
        }

        /// <summary>
        /// Reloads the displayed access password from config and recomputes the status area from
        /// the host's live session state.
        /// </summary>
        private void RefreshHostIdentityUi()
        {
            if (_txtMyPassword != null)
            {
                _txtMyPassword.Text = _store.Config.AccessPassword ?? "";
            }
            UpdateHostStatusLabel(_host.ActiveSessionCount, _host.ActiveTechnicianName);
        }

        /// <summary>
        /// Runs the settings dialog modally, handing it the current log text; on OK it applies the
        /// changes, in an order that matters.
        /// </summary>
        private void OnSettingsClick(object sender, EventArgs e)
        {
            using (SettingsDialog settingsDialog = new SettingsDialog(_store, _host, _activityLogBuffer.ToString()))
            {
                DialogResult res = settingsDialog.ShowDialog(this);

                if (res == DialogResult.OK)
                {
                    // The registry is changed only when the requested state differs from the real
                    // one, which avoids a needless write and a duplicate log line.
                    if (settingsDialog.AutoStartEnabled != StartupManager.IsRegistered())
                    {
                        ApplyAutoStartPreference(settingsDialog.AutoStartEnabled);
                    }

                    // The store's config is read back into the host here, which lets the host pick
                    // up changes the dialog wrote to config.
                    _host.Password = _store.Config.AccessPassword;
                    _host.UnattendedPassword = _store.Config.UnattendedPassword;
                    _host.SharedFolder = _store.Config.SharedFolder;
                    _host.UpdateRelayAccountMeta(GetLoggedAccountEmail(), _store.Config.TechnicianName, _store.Config.CloudAccountKey);
                    RefreshHostIdentityUi();
                    AppendLog("Configurações atualizadas.");

                    if (settingsDialog.HideToTrayRequested)
                    {
                        HideToTray(true);
                    }
                    // Elevation runs last because on success it closes this form; any later step
                    // would act on a closing window.
                    if (settingsDialog.ElevateRequested)
                    {
                        TryElevateToAdmin();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the trimmed, lower-cased account e-mail only when it is a valid e-mail and a
        /// cloud key is present, and "" otherwise.
        /// </summary>
        private string GetLoggedAccountEmail()
        {
            string email = (_store.Config.CloudAccountUser ?? "").Trim().ToLowerInvariant();
            if (Protocol.IsValidEmail(email) && !string.IsNullOrEmpty(_store.Config.CloudAccountKey))
            {
                return email;
            }
            return "";
        }

        private void UpdateCloudAccountButton()
        {
            // The button shows the e-mail as typed (trimmed only), while relay metadata and sync
            // use the lower-cased form.
            string email = (_store.Config.CloudAccountUser ?? "").Trim();
            if (Protocol.IsValidEmail(email) && !string.IsNullOrEmpty(_store.Config.CloudAccountKey))
            {
                _btnCloudAccount.Text = "☁ " + email;
                _btnCloudAccount.SetGradient(UiTheme.BlueStart, UiTheme.BlueEnd);
            }
            else
            {
                _btnCloudAccount.Text = "☁ Conta & Nuvem";
                _btnCloudAccount.SetGradient(UiTheme.TealStart, UiTheme.TealEnd);
            }
        }

        /// <summary>
        /// Runs the cloud account dialog; the same refresh (relay metadata, header button, client
        /// count, directory) runs both on its OnClientsUpdated event and once more after it closes,
        /// so logins and imports show even if the event never fired.
        /// </summary>
        private void OnCloudAccountClick(object sender, EventArgs e)
        {
            using (CloudAccountDialog dlg = new CloudAccountDialog(_store))
            {
                dlg.OnClientsUpdated += delegate
                {
                    if (IsDisposed) return;
                    _host.UpdateRelayAccountMeta(GetLoggedAccountEmail(), _store.Config.TechnicianName, _store.Config.CloudAccountKey);
                    UpdateCloudAccountButton();
                    UpdateClientsButtonCount();
                    if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                    {
                        _clientsDialog.RefreshDirectory();
                    }
                    PollRelayOnlineStatusAsync();
                };
                dlg.ShowDialog(this);
                // Repeats the refresh after the modal dialog returns, covering logout or account
                // changes that did not raise OnClientsUpdated.
                _host.UpdateRelayAccountMeta(GetLoggedAccountEmail(), _store.Config.TechnicianName, _store.Config.CloudAccountKey);
                UpdateCloudAccountButton();
                UpdateClientsButtonCount();
                if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                {
                    _clientsDialog.RefreshDirectory();
                }
                if (!string.IsNullOrEmpty(dlg.LogMessage))
                {
                    AppendLog(dlg.LogMessage);
                }
            }
        }

        /// <summary>
        /// Syncs the client list with the cloud on a worker thread. With pullFirst, the remote list
        /// is loaded and merged locally, and the merged result is pushed back only if it differs;
        /// without it, the local list is pushed as it is.
        /// </summary>
        private void AutoSyncCloudAsync(bool pullFirst)
        {
            string email = (_store.Config.CloudAccountUser ?? "").Trim().ToLowerInvariant();
            string key = (_store.Config.CloudAccountKey ?? "").Trim();
            string relay = (_store.Config.RelayServerAddress ?? "").Trim();
            // Nothing runs without a valid e-mail, a key and a relay address, while another sync
            // is active, or after the form is disposed.
            if (!Protocol.IsValidEmail(email) || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(relay) || _syncingCloud || IsDisposed)
            {
                return;
            }
            _syncingCloud = true;
            Thread t = new Thread(delegate ()
            {
                try
                {
                    if (pullFirst)
                    {
                        string remoteJson;
                        string rerr;
                        if (RelayConnector.CloudLoadClients(relay, email, key, out remoteJson, out rerr))
                        {
                            int importedCount = 0;
                            if (!string.IsNullOrEmpty(remoteJson))
                            {
                                // The false argument is passed through to the store's merge, whose
                                // rules are defined there.
                                importedCount = _store.ImportMergeClientsJson(remoteJson, false);
                            }
                            string mergedJson = _store.ExportClientsJson();
                            // Push back only when there is something local and the merged JSON is
                            // not identical to what came down, so an unchanged list costs no
                            // upload.
                            if (_store.Clients.Count > 0 && !string.Equals(mergedJson, remoteJson ?? "", StringComparison.Ordinal))
                            {
                                string serr;
                                RelayConnector.CloudSaveClients(relay, email, key, mergedJson, out serr);
                            }
                            // The last-sync time is saved even if the push-back above fails,
                            // because the pull itself succeeded.
                            _store.Config.CloudLastSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                            _store.SaveConfig();
                            if (!IsDisposed)
                            {
                                BeginInvoke((MethodInvoker)delegate
                                {
                                    if (IsDisposed)
                                    {
                                        return;
                                    }
                                    UpdateClientsButtonCount();
                                    if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                                    {
                                        _clientsDialog.RefreshDirectory();
                                    }
                                    PollRelayOnlineStatusAsync();
                                    // The log line is written only when the merge imported
                                    // something, so quiet 2-minute ticks leave the log alone.
                                    if (importedCount > 0)
                                    {
                                        AppendLog("Nuvem sincronizada automaticamente (" + _store.Clients.Count + " cliente(s)).");
                                    }
                                });
                            }
                        }
                    }
                    else
                    {
                        string payload = _store.ExportClientsJson();
                        string perr;
                        if (RelayConnector.CloudSaveClients(relay, email, key, payload, out perr))
                        {
                            _store.Config.CloudLastSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                            _store.SaveConfig();
                            if (!IsDisposed)
                            {
                                BeginInvoke((MethodInvoker)delegate
                                {
                                    if (!IsDisposed)
                                    {
                                        AppendLog("Lista sincronizada na nuvem (" + _store.Clients.Count + " cliente(s)).");
                                    }
                                });
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // Cleared in finally so a failed or thrown sync does not block all later ones.
                    _syncingCloud = false;
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Asks the relay which saved nine-digit IDs are online and stores the result for
        /// ComputeStatusText. The query runs on a worker, and the open directory is then told to
        /// refresh its statuses on the UI thread.
        /// </summary>
        private void PollRelayOnlineStatusAsync()
        {
            string relay = (_store.Config.RelayServerAddress ?? "").Trim();
            if (string.IsNullOrEmpty(relay) || _pollingOnline || IsDisposed)
            {
                return;
            }

            // Only IDs that are nine digits once separators are stripped are sent; IP targets are
            // never queried, and with none left the poll is skipped before any thread starts.
            List<SavedClient> snapshot = _store.GetSnapshot("");
            List<string> ids = new List<string>();
            for (int i = 0; i < snapshot.Count; i++)
            {
                string cleanId = Protocol.StripSeparators(snapshot[i].AddressOrId);
                if (Protocol.IsNineDigitId(cleanId))
                {
                    ids.Add(cleanId);
                }
            }
            if (ids.Count == 0)
            {
                return;
            }
            _pollingOnline = true;
            Thread t = new Thread(delegate ()
            {
                try
                {
                    Dictionary<string, string> versions;
                    // The query gets 2000 as its timeout argument.
                    HashSet<string> online = RelayConnector.QueryOnlineIds(relay, ids, 2000, out versions);
                    lock (_onlineLock)
                    {
                        // Both collections are replaced under one lock, so ComputeStatusText sees
                        // a matching set and version map.
                        _onlineRelayIds = online;
                        _onlineRelayVersions = versions ?? new Dictionary<string, string>(StringComparer.Ordinal);
                    }
                    if (!IsDisposed)
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            if (!IsDisposed && _clientsDialog != null && !_clientsDialog.IsDisposed)
                            {
                                _clientsDialog.UpdateOnlineStatusesInPlace();
                            }
                        });
                    }
                }
                catch { }
                finally
                {
                    _pollingOnline = false;
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Status label for one saved client, decided in order: not a nine-digit ID gives "IP
        /// Direto"; no relay configured gives "LAN"; missing from the last poll gives "Offline";
        /// otherwise "Online", with " • v" and the version added when one is known, e.g. "Online •
        /// v2.1".
        /// </summary>
        private string ComputeStatusText(SavedClient c)
        {
            string clean = Protocol.StripSeparators(c.AddressOrId);
            if (!Protocol.IsNineDigitId(clean))
            {
                return "IP Direto";
            }
            if (string.IsNullOrEmpty((_store.Config.RelayServerAddress ?? "").Trim()))
            {
                return "LAN";
            }
            lock (_onlineLock)
            {
                if (!_onlineRelayIds.Contains(clean))
                {
                    return "Offline";
                }
                string ver;
                if (_onlineRelayVersions != null && _onlineRelayVersions.TryGetValue(clean, out ver) && !string.IsNullOrEmpty(ver))
                {
                    return "Online • v" + ver;
                }
                return "Online";
            }
        }

        /// <summary>
        /// Appends a timestamped line to the in-memory buffer; a line break is added only between
        /// entries, so the text has no leading or trailing blank line.
        /// </summary>
        private void AppendLog(string message)
        {
            string entry = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message;
            if (_activityLogBuffer.Length > 0)
            {
                _activityLogBuffer.AppendLine();
            }
            _activityLogBuffer.Append(entry);
        }

        /// <summary>
        /// Opens ClientEditDialog pre-filled with the typed target and password and the group
        /// "Clientes"; on OK the client is saved, the count and directory are refreshed, and the
        /// list is pushed to the cloud.
        /// </summary>
        private void OnQuickSaveClientClick(object sender, EventArgs e)
        {
            string target = (_txtQuickTarget.Text ?? "").Trim();
            string pass = _txtQuickPass.Text ?? "";
            SavedClient newClient = new SavedClient
            {
                Name = "",
                AddressOrId = target,
                Password = pass,
                Group = "Clientes"
            };

            using (ClientEditDialog editDialog = new ClientEditDialog(newClient, true))
            {
                if (editDialog.ShowDialog(this) == DialogResult.OK)
                {
                    _store.AddOrUpdateClient(editDialog.ResultClient);
                    UpdateClientsButtonCount();
                    if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                    {
                        _clientsDialog.RefreshDirectory();
                    }
                    AppendLog("Cliente salvo na lista: " + editDialog.ResultClient.Name);
                    AutoSyncCloudAsync(false);
                }
            }
        }

        /// <summary>
        /// Validates input, then connects on a worker thread with a 5000 timeout argument to
        /// Connect, and finishes on the UI thread: on success it opens a file-transfer window for
        /// mode "FILES" and a remote-screen session tab for any other mode, passing the connected
        /// client to that window.
        /// </summary>
        private void StartConnection(string target, string password, string mode, string displayName)
        {
            // Ignores clicks while an attempt is running; _connecting is cleared in the callback,
            // before any retry below.
            if (_connecting)
            {
                return;
            }

            string cleanTarget = (target ?? "").Trim();
            if (string.IsNullOrEmpty(cleanTarget))
            {
                MessageBox.Show(this, "Informe o ID (9 dígitos) ou IP do computador remoto.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                MessageBox.Show(this, "Informe a senha de acesso do cliente.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The technician name falls back from config to the Windows user name, then to
            // "Técnico".
            string techName = !string.IsNullOrEmpty(_store.Config.TechnicianName)
                ? _store.Config.TechnicianName
                : (Environment.UserName ?? "Técnico");

            _connecting = true;
            SetConnectButtonsEnabled(false);
            Cursor = Cursors.WaitCursor;
            AppendLog("Conectando a " + cleanTarget + " (" + mode + ") como " + techName + "...");

            Thread connectThread = new Thread(delegate ()
            {
                string err;
                // Relay address, this machine's ID and the technician name are given to the client
                // before Connect so they can be used during the attempt.
                RemoteClient client = new RemoteClient();
                client.RelayServerAddress = _store.Config.RelayServerAddress;
                client.LocalDeviceId = _host.DeviceId;
                client.TechnicianName = techName;
                bool ok = client.Connect(cleanTarget, password, mode, 5000, out err);

                // When the form closed during the attempt, there is no UI to hand the client to,
                // so it is disposed here.
                if (IsDisposed)
                {
                    client.Dispose();
                    return;
                }

                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // The busy state is reset before branching, so every path (failure, retry
                        // or success) leaves the button usable again.
                        _connecting = false;
                        SetConnectButtonsEnabled(true);
                        Cursor = Cursors.Default;

                        if (!ok)
                        {
                            client.Dispose();
                            AppendLog("Falha ao conectar: " + err);

                            // A wrong-password error on a saved client offers a password update
                            // instead of the generic error box. Example: an error text containing
                            // "Senha incorreta" for a saved target opens PasswordUpdateDialog, and
                            // on OK the new password is saved, synced and tried at once.
                            if (err != null && err.IndexOf("Senha incorreta", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                SavedClient existing = _store.FindByTarget(cleanTarget);
                                if (existing != null)
                                {
                                    using (PasswordUpdateDialog passwordDialog = new PasswordUpdateDialog(existing.Name, existing.AddressOrId))
                                    {
                                        if (passwordDialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(passwordDialog.NewPassword))
                                        {
                                            existing.Password = passwordDialog.NewPassword;
                                            _store.AddOrUpdateClient(existing);
                                            _txtQuickPass.Text = passwordDialog.NewPassword;
                                            if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                                            {
                                                _clientsDialog.RefreshDirectory();
                                            }
                                            AppendLog("Senha do cliente \"" + existing.Name + "\" atualizada. Reconectando...");
                                            AutoSyncCloudAsync(false);
                                            // Tenta reconectar dentro de um novo ciclo com a senha atualizada
                                            StartConnection(cleanTarget, passwordDialog.NewPassword, mode, displayName);
                                        }
                                    }
                                    // For a saved client this path returns even when the dialog is
                                    // cancelled, so the generic error box is not shown on top of
                                    // it.
                                    return;
                                }
                            }

                            MessageBox.Show(this, err, "FenmeLia — Erro de Conexão", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // Only a successful connect updates the store's connect record for this
                        // target.
                        _store.MarkConnected(cleanTarget);
                        if (_clientsDialog != null && !_clientsDialog.IsDisposed)
                        {
                            _clientsDialog.RefreshDirectory();
                        }

                        // A caller-supplied display name wins; the machine name reported by the
                        // remote side is used only when none was given.
                        string remoteName = string.IsNullOrEmpty(displayName) ? client.RemoteMachineName : displayName;
                        string viaLabel = client.ConnectedViaRelay ? " [via Nuvem]" : "";
                        AppendLog("Conectado a " + remoteName + " (" + client.ResolvedIp + ":" + client.ResolvedPort + ")" + viaLabel);

                        if (mode == "FILES")
                        {
                            FileTransferForm fileForm = new FileTransferForm(client, true, _host.SharedFolder, remoteName);
                            fileForm.Show(this);
                        }
                        else
                        {
                            RemoteSessionForm.OpenSessionTab(this, client, _host.SharedFolder, remoteName, techName, _store.Config);
                        }
                    });
                }
                catch
                {
                    // BeginInvoke fails once the form handle is gone, and the client is then
                    // disposed here because no window will take it.
                    client.Dispose();
                }
            });

            connectThread.IsBackground = true;
            connectThread.Start();
        }

        /// <summary>
        /// Only the screen button is toggled; the Enter key on the password box still calls
        /// StartConnection, which its own _connecting guard blocks.
        /// </summary>
        private void SetConnectButtonsEnabled(bool enabled)
        {
            _btnQuickScreen.Enabled = enabled;
        }

        /// <summary>
        /// A user close with minimize-to-tray enabled only hides the window; every other close
        /// (forced exit, Windows shutdown, test mode, no tray) releases the resources in order and
        /// then lets the base class close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_forceExit && !_testGuiMode && e.CloseReason == CloseReason.UserClosing && _store.Config.MinimizeToTrayOnClose && _trayIcon != null)
            {
                // Cancelling the close keeps the process and host running in the tray.
                e.Cancel = true;
                HideToTray(true);
                return;
            }

            // The listener thread sees this flag within one 350 ms wait and leaves its loop.
            _stopWakeListener = true;
            if (_onlinePollTimer != null) _onlinePollTimer.Stop();
            if (_cloudSyncTimer != null) _cloudSyncTimer.Stop();
            if (_trayIcon != null)
            {
                // The tray icon is hidden before disposing so it leaves the notification area, and
                // it is disposed before _appIcon, the icon it displays.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }
            if (_appIcon != null)
            {
                _appIcon.Dispose();
                _appIcon = null;
            }
            if (_clientsDialog != null && !_clientsDialog.IsDisposed)
            {
                try { _clientsDialog.Close(); } catch { }
            }
            if (_hostChatForm != null && !_hostChatForm.IsDisposed)
            {
                try
                {
                    // AllowDispose is called before Close so the chat form actually closes here.
                    _hostChatForm.AllowDispose();
                    _hostChatForm.Close();
                }
                catch { }
            }
            // The host is disposed last, after every UI part that reacts to its events has been
            // shut down.
            _host.Dispose();
            base.OnFormClosing(e);
        }
    }
}
