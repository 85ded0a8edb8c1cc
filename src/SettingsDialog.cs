using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Edits the AppConfig fields. Salvar writes them to the store; the caller copies them into
    /// the running host and applies auto-start, tray and elevation.
    /// </summary>
    public sealed class SettingsDialog : Form
    {
        private readonly ClientStore _store;
        private readonly HostServer _host;

        private TextBox _txtAccessPassword;
        private TextBox _txtUnattendedPassword;
        private TextBox _txtTechnician;
        private TextBox _txtRelay;
        private TextBox _txtSharedFolder;
        private CheckBox _chkAutoStart;
        private CheckBox _chkMinimizeToTray;
        private TextBox _txtLog;

        public SettingsDialog(ClientStore store, HostServer host, string activityLog)
        {
            _store = store;
            _host = host;
            // A null log is shown as an empty box.
            InitializeUi(activityLog ?? "");
        }

        public bool AutoStartEnabled
        {
            get { return _chkAutoStart.Checked; }
        }

        public bool HideToTrayRequested { get; private set; }

        public bool ElevateRequested { get; private set; }

        private void InitializeUi(string activityLog)
        {
            AppConfig cfg = _store.Config;
            UiTheme.ApplyDialogLook(this, "⚙ Configurações", new Size(880, 522));

            UiTheme.AddDialogHeader(this, "⚙ Configurações");

            // Left column: the settings.
            const int leftColumnX = 24;
            int y = 68;
            UiTheme.AddCaption(this, "SENHA DE ACESSO", leftColumnX, y);
            _txtAccessPassword = AddInput(cfg.AccessPassword, leftColumnX, y + 20, 290);
            _txtAccessPassword.Font = new Font("Consolas", 11f, FontStyle.Bold);
            GradientButton btnGenerate = new GradientButton("Gerar Nova", UiTheme.TealStart, UiTheme.TealEnd, 110, 26);
            btnGenerate.Location = new Point(leftColumnX + 300, y + 20);
            btnGenerate.Click += delegate { _txtAccessPassword.Text = AppConfig.GenerateRandomPassword(6); };
            Controls.Add(btnGenerate);

            y += 60;
            UiTheme.AddCaption(this, "SENHA FIXA (ACESSO NÃO SUPERVISIONADO)", leftColumnX, y);
            _txtUnattendedPassword = AddInput(cfg.UnattendedPassword, leftColumnX, y + 20, 410);
            _txtUnattendedPassword.Font = new Font("Consolas", 11f, FontStyle.Bold);

            y += 60;
            UiTheme.AddCaption(this, "NOME DO TÉCNICO", leftColumnX, y);
            _txtTechnician = AddInput(cfg.TechnicianName, leftColumnX, y + 20, 410);

            y += 60;
            UiTheme.AddCaption(this, "SERVIDOR RELAY (ENDEREÇO)", leftColumnX, y);
            _txtRelay = AddInput(cfg.RelayServerAddress, leftColumnX, y + 20, 410);
            Label lblRelayHint = new Label();
            lblRelayHint.Text = "Ex.: relay.exemplo.com:49550 ou wss://host — vazio = só rede local";
            lblRelayHint.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            lblRelayHint.ForeColor = UiTheme.TextSecondary;
            lblRelayHint.Location = new Point(leftColumnX, y + 47);
            lblRelayHint.Size = new Size(420, 16);
            Controls.Add(lblRelayHint);

            y += 76;
            UiTheme.AddCaption(this, "PASTA COMPARTILHADA", leftColumnX, y);
            _txtSharedFolder = AddInput(cfg.SharedFolder, leftColumnX, y + 20, 290);
            GradientButton btnBrowse = new GradientButton("Procurar...", UiTheme.SlateStart, UiTheme.SlateEnd, 110, 26);
            btnBrowse.Location = new Point(leftColumnX + 300, y + 20);
            btnBrowse.Click += new EventHandler(OnBrowseFolderClick);
            Controls.Add(btnBrowse);

            y += 62;
            // This box reflects the current registration through StartupManager, not a config
            // field. SaveSettings never writes it; the caller reads AutoStartEnabled and applies
            // it.
            _chkAutoStart = AddCheckBox("Iniciar com o Windows", StartupManager.IsRegistered(), leftColumnX, y);
            _chkMinimizeToTray = AddCheckBox("Minimizar para a bandeja ao fechar", cfg.MinimizeToTrayOnClose, leftColumnX, y + 26);

            // Right column: this PC and the activity log.
            const int rightColumnX = 468;
            UiTheme.AddCaption(this, "ESTE COMPUTADOR", rightColumnX, 68);
            Label lblIdentity = new Label();
            lblIdentity.Text = "ID " + _host.FormattedDeviceId + "\r\nIP " + _host.LocalIp + "  •  Porta " + _host.TcpPort;
            lblIdentity.Font = new Font("Consolas", 10f, FontStyle.Bold);
            lblIdentity.ForeColor = UiTheme.TextCyan;
            lblIdentity.BackColor = UiTheme.BgInput;
            lblIdentity.Location = new Point(rightColumnX, 88);
            lblIdentity.Size = new Size(388, 44);
            lblIdentity.TextAlign = ContentAlignment.MiddleLeft;
            lblIdentity.Padding = new Padding(6, 0, 0, 0);
            Controls.Add(lblIdentity);

            UiTheme.AddCaption(this, "REGISTRO DE ATIVIDADES", rightColumnX, 144);
            _txtLog = new TextBox();
            _txtLog.Multiline = true;
            _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.WordWrap = true;
            _txtLog.BackColor = UiTheme.BgInput;
            _txtLog.ForeColor = UiTheme.TextPrimary;
            _txtLog.BorderStyle = BorderStyle.FixedSingle;
            _txtLog.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            _txtLog.Location = new Point(rightColumnX, 164);
            _txtLog.Size = new Size(388, 276);
            _txtLog.Text = activityLog;
            // Moving the caret to the end and scrolling shows the newest log lines when the dialog
            // opens.
            _txtLog.SelectionStart = _txtLog.TextLength;
            _txtLog.ScrollToCaret();
            Controls.Add(_txtLog);

            // Bottom bar.
            GradientButton btnHide = new GradientButton("Ocultar na Bandeja", UiTheme.SlateStart, UiTheme.SlateEnd, 160, 36);
            btnHide.Location = new Point(leftColumnX, 464);
            // The flag is set only when the save succeeds. On a validation error the dialog stays
            // open and the flag stays false. The caller sees the flag after ShowDialog returns,
            // because the modal loop ends only after this handler finishes.
            btnHide.Click += delegate
            {
                if (SaveAndClose())
                {
                    HideToTrayRequested = true;
                }
            };
            Controls.Add(btnHide);

            bool isAdmin = StartupManager.IsRunningAsAdmin();
            // When already running as administrator, the button shows that state and is disabled,
            // so elevation is only offered to a non-admin process.
            GradientButton btnElevate = new GradientButton(isAdmin ? "Administrador (Ativo)" : "Elevar para Administrador", UiTheme.AmberStart, UiTheme.AmberEnd, 210, 36);
            btnElevate.Location = new Point(leftColumnX + 170, 464);
            btnElevate.Enabled = !isAdmin;
            btnElevate.Click += delegate
            {
                if (SaveAndClose())
                {
                    ElevateRequested = true;
                }
            };
            Controls.Add(btnElevate);

            GradientButton btnCancel = new GradientButton("Cancelar", UiTheme.SlateStart, UiTheme.SlateEnd, 110, 36);
            // 856 is the 880 dialog width minus the 24 px margin used on the left. Cancel starts
            // at 746 and Save at 606, right-aligned on the bottom bar.
            btnCancel.Location = new Point(856 - 110, 464);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            GradientButton btnSave = new GradientButton("Salvar", UiTheme.BlueStart, UiTheme.BlueEnd, 130, 36);
            btnSave.Location = new Point(btnCancel.Left - 140, 464);
            btnSave.Click += delegate { SaveAndClose(); };
            Controls.Add(btnSave);

            // Enter runs the same validated save as the Salvar button. Esc closes with Cancel and
            // writes nothing to the store.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private TextBox AddInput(string text, int x, int y, int width)
        {
            TextBox box = new TextBox();
            box.Text = text ?? "";
            box.Location = new Point(x, y);
            box.Width = width;
            box.BackColor = UiTheme.BgInput;
            box.ForeColor = Color.White;
            box.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(box);
            return box;
        }

        private CheckBox AddCheckBox(string text, bool isChecked, int x, int y)
        {
            CheckBox chk = new CheckBox();
            chk.Text = text;
            chk.Checked = isChecked;
            chk.ForeColor = UiTheme.TextPrimary;
            chk.Location = new Point(x, y);
            chk.AutoSize = true;
            Controls.Add(chk);
            return chk;
        }

        private void OnBrowseFolderClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Escolha a pasta compartilhada com os técnicos";
                dlg.ShowNewFolderButton = true;
                string current = _txtSharedFolder.Text.Trim();
                // Only an existing directory is preselected. Otherwise the browser opens at its
                // own default.
                if (current.Length > 0 && System.IO.Directory.Exists(current))
                {
                    dlg.SelectedPath = current;
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtSharedFolder.Text = dlg.SelectedPath;
                }
            }
        }

        private bool SaveAndClose()
        {
            string error = SaveSettings();
            if (error != null)
            {
                MessageBox.Show(this, error, "FenmeLia — Configurações", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The access password is the only field that can fail validation, so focus returns
                // there.
                _txtAccessPassword.Focus();
                return false;
            }
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>Copies the fields into the config and saves it; returns an error text or null.</summary>
        private string SaveSettings()
        {
            // The check runs before any config field is assigned. A rejected save leaves the
            // stored config unchanged.
            string access = _txtAccessPassword.Text.Trim();
            if (access.Length == 0)
            {
                return "A senha de acesso não pode ficar vazia.";
            }

            AppConfig cfg = _store.Config;
            // The previous relay is captured before it is overwritten, because it is needed for
            // the change check below. A null value counts as empty.
            string oldRelay = (cfg.RelayServerAddress ?? "").Trim();
            string newRelay = _txtRelay.Text.Trim();
            string folder = _txtSharedFolder.Text.Trim();

            cfg.AccessPassword = access;
            cfg.UnattendedPassword = _txtUnattendedPassword.Text.Trim();
            cfg.TechnicianName = _txtTechnician.Text.Trim();
            cfg.RelayServerAddress = newRelay;
            // A blank folder is replaced with the default, so the saved config never holds an
            // empty shared folder.
            cfg.SharedFolder = folder.Length > 0 ? folder : AppConfig.GetDefaultSharedFolder();
            cfg.MinimizeToTrayOnClose = _chkMinimizeToTray.Checked;
            _store.SaveConfig();

            // The relay is reapplied only when the trimmed text really changes, compared
            // case-sensitively. For example, going from "" to "" makes no call, while "Host:1" to
            // "host:1" does. Other fields take effect only when the caller copies them.
            if (!string.Equals(oldRelay, newRelay, StringComparison.Ordinal))
            {
                _host.SetRelayServer(newRelay);
            }
            return null;
        }
    }
}
