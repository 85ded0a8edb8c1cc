using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Cloud account on the relay: create, log in (merging the account's client list), sync now
    /// and log out. Relay calls run on a worker thread; each action's work is a private method.
    /// </summary>
    public sealed class CloudAccountDialog : Form
    {
        private const string NoRelayMessage = "Configure o endereço do servidor Relay em Configurações.";

        private delegate bool CloudAction(out string message);

        private readonly ClientStore _store;

        private TextBox _txtEmail;
        private TextBox _txtPassword;
        private Label _lblAccount;
        private Label _lblResult;
        private GradientButton _btnRegister;
        private GradientButton _btnLogin;
        private GradientButton _btnSync;
        private GradientButton _btnLogout;

        public event Action OnClientsUpdated;

        public CloudAccountDialog(ClientStore store)
        {
            _store = store;
            InitializeUi();
            UpdateAccountUi();
        }

        /// <summary>Summary of the last action, for the main window's log.</summary>
        public string LogMessage { get; private set; }

        private void InitializeUi()
        {
            UiTheme.ApplyDialogLook(this, "☁ Conta & Nuvem", new Size(520, 440));

            UiTheme.AddDialogHeader(this, "☁ Conta & Nuvem");

            Label lblIntro = new Label();
            lblIntro.Text = "Guarde sua lista de clientes na nuvem (criptografada) e veja os computadores da mesma conta.";
            lblIntro.ForeColor = UiTheme.TextSecondary;
            lblIntro.Location = new Point(24, 64);
            lblIntro.Size = new Size(472, 36);
            Controls.Add(lblIntro);

            _lblAccount = new Label();
            _lblAccount.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _lblAccount.BackColor = UiTheme.BgInput;
            _lblAccount.Location = new Point(24, 104);
            _lblAccount.Size = new Size(472, 44);
            _lblAccount.Padding = new Padding(8, 0, 0, 0);
            _lblAccount.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(_lblAccount);

            UiTheme.AddCaption(this, "E-MAIL", 24, 162);
            _txtEmail = AddInput(24, 182, 472);
            _txtEmail.Text = (_store.Config.CloudAccountUser ?? "").Trim();

            UiTheme.AddCaption(this, "SENHA (MÍNIMO 4 CARACTERES)", 24, 220);
            _txtPassword = AddInput(24, 240, 472);
            _txtPassword.UseSystemPasswordChar = true;

            _btnRegister = new GradientButton("Criar Nova Conta", UiTheme.PurpleStart, UiTheme.PurpleEnd, 232, 36);
            _btnRegister.Location = new Point(24, 284);
            _btnRegister.Click += delegate
            {
                string email = _txtEmail.Text;
                string password = _txtPassword.Text;
                RunCloudAction(delegate (out string message) { return RegisterAccount(email, password, out message); });
            };
            Controls.Add(_btnRegister);

            _btnLogin = new GradientButton("Entrar na Conta", UiTheme.BlueStart, UiTheme.BlueEnd, 232, 36);
            _btnLogin.Location = new Point(264, 284);
            _btnLogin.Click += delegate
            {
                string email = _txtEmail.Text;
                string password = _txtPassword.Text;
                RunCloudAction(delegate (out string message) { return LoginAccount(email, password, out message); });
            };
            Controls.Add(_btnLogin);

            _btnSync = new GradientButton("Sincronizar Agora", UiTheme.TealStart, UiTheme.TealEnd, 232, 36);
            _btnSync.Location = new Point(24, 328);
            _btnSync.Click += delegate { RunCloudAction(SyncNow); };
            Controls.Add(_btnSync);

            _btnLogout = new GradientButton("Sair da Conta", UiTheme.RoseStart, UiTheme.RoseEnd, 232, 36);
            _btnLogout.Location = new Point(264, 328);
            _btnLogout.Click += delegate
            {
                string message;
                Logout(out message);
                ShowResult(true, message);
                UpdateAccountUi();
                RaiseClientsUpdated();
            };
            Controls.Add(_btnLogout);

            _lblResult = new Label();
            _lblResult.ForeColor = UiTheme.TextSecondary;
            _lblResult.Location = new Point(24, 374);
            _lblResult.Size = new Size(472, 56);
            Controls.Add(_lblResult);

            AcceptButton = _btnLogin;
        }

        private TextBox AddInput(int x, int y, int width)
        {
            TextBox box = new TextBox();
            box.Location = new Point(x, y);
            box.Width = width;
            box.BackColor = UiTheme.BgInput;
            box.ForeColor = Color.White;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            Controls.Add(box);
            return box;
        }

        private bool IsLoggedIn()
        {
            return Protocol.IsValidEmail((_store.Config.CloudAccountUser ?? "").Trim()) && !string.IsNullOrEmpty(_store.Config.CloudAccountKey);
        }

        private void UpdateAccountUi()
        {
            bool loggedIn = IsLoggedIn();
            if (loggedIn)
            {
                string lastSync = string.IsNullOrEmpty(_store.Config.CloudLastSync) ? "nunca" : _store.Config.CloudLastSync;
                _lblAccount.Text = "● Conta conectada: " + _store.Config.CloudAccountUser + "\r\n   Última sincronização: " + lastSync;
                _lblAccount.ForeColor = UiTheme.TextGreen;
            }
            else
            {
                _lblAccount.Text = "● Nenhuma conta conectada.\r\n   A lista de clientes fica só neste computador.";
                _lblAccount.ForeColor = UiTheme.TextAmber;
            }
            _btnSync.Enabled = loggedIn;
            _btnLogout.Enabled = loggedIn;
        }

        private void SetBusy(bool busy)
        {
            _btnRegister.Enabled = !busy;
            _btnLogin.Enabled = !busy;
            _btnSync.Enabled = !busy && IsLoggedIn();
            _btnLogout.Enabled = !busy && IsLoggedIn();
            UseWaitCursor = busy;
        }

        private void ShowResult(bool ok, string message)
        {
            LogMessage = message;
            _lblResult.ForeColor = ok ? UiTheme.TextGreen : UiTheme.TextAmber;
            _lblResult.Text = message;
        }

        private void RaiseClientsUpdated()
        {
            Action handler = OnClientsUpdated;
            if (handler != null)
            {
                try { handler(); } catch { }
            }
        }

        /// <summary>Runs the action on a worker thread and posts its result back to the UI thread.</summary>
        private void RunCloudAction(CloudAction action)
        {
            if (string.IsNullOrEmpty((_store.Config.RelayServerAddress ?? "").Trim()))
            {
                ShowResult(false, NoRelayMessage);
                return;
            }
            SetBusy(true);
            _lblResult.ForeColor = UiTheme.TextSecondary;
            _lblResult.Text = "Comunicando com o servidor...";
            Thread t = new Thread(delegate ()
            {
                bool ok;
                string message;
                try
                {
                    ok = action(out message);
                }
                catch (Exception ex)
                {
                    ok = false;
                    message = "Erro: " + ex.Message;
                }
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        if (IsDisposed) return;
                        SetBusy(false);
                        ShowResult(ok, message);
                        UpdateAccountUi();
                        if (ok)
                        {
                            _txtPassword.Text = "";
                            RaiseClientsUpdated();
                        }
                    });
                }
                catch { }
            });
            t.IsBackground = true;
            t.Name = "FenmeLia-Cloud";
            t.Start();
        }

        /// <summary>Checks the relay address, e-mail and password; returns false with the reason.</summary>
        private bool ValidateCredentials(string email, string password, out string relay, out string cleanEmail, out string message)
        {
            relay = (_store.Config.RelayServerAddress ?? "").Trim();
            cleanEmail = (email ?? "").Trim().ToLowerInvariant();
            message = null;
            if (relay.Length == 0)
            {
                message = NoRelayMessage;
            }
            else if (!Protocol.IsValidEmail(cleanEmail))
            {
                message = "Informe um e-mail válido.";
            }
            else if ((password ?? "").Length < 4)
            {
                message = "A senha deve ter no mínimo 4 caracteres.";
            }
            return message == null;
        }

        private void StoreAccount(string email, string passHash)
        {
            _store.Config.CloudAccountUser = email;
            _store.Config.CloudAccountKey = passHash;
            _store.Config.CloudLastSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            _store.SaveConfig();
        }

        /// <summary>
        /// Merges the loaded list and pushes the result back when the local list is non-empty and
        /// differs from what was loaded. Returns how many entries the merge added.
        /// </summary>
        private int MergeAndPush(string relay, string email, string passHash, string remoteJson, out string pushError)
        {
            pushError = null;
            int imported = string.IsNullOrEmpty(remoteJson) ? 0 : _store.ImportMergeClientsJson(remoteJson, false);
            string mergedJson = _store.ExportClientsJson();
            if (_store.Clients.Count > 0 && !string.Equals(mergedJson, remoteJson ?? "", StringComparison.Ordinal))
            {
                RelayConnector.CloudSaveClients(relay, email, passHash, mergedJson, out pushError);
            }
            return imported;
        }

        private bool RegisterAccount(string email, string password, out string message)
        {
            string relay;
            string em;
            if (!ValidateCredentials(email, password, out relay, out em, out message))
            {
                return false;
            }
            string hash = Protocol.ComputeSha256Hex(password);
            string err;
            if (!RelayConnector.CloudRegister(relay, em, hash, _store.ExportClientsJson(), out err))
            {
                message = "Não foi possível criar a conta: " + err;
                return false;
            }
            StoreAccount(em, hash);
            message = "Conta criada e conectada: " + em + ". " + _store.Clients.Count + " cliente(s) enviado(s) para a nuvem.";
            return true;
        }

        private bool LoginAccount(string email, string password, out string message)
        {
            string relay;
            string em;
            if (!ValidateCredentials(email, password, out relay, out em, out message))
            {
                return false;
            }
            string hash = Protocol.ComputeSha256Hex(password);
            string json;
            string err;
            if (!RelayConnector.CloudLogin(relay, em, hash, out json, out err))
            {
                message = "Não foi possível entrar na conta: " + err;
                return false;
            }
            string pushError;
            int imported = MergeAndPush(relay, em, hash, json, out pushError);
            StoreAccount(em, hash);
            message = "Conectado à conta " + em + ". " + imported + " cliente(s) importado(s) da nuvem; " + _store.Clients.Count + " na lista.";
            if (pushError != null)
            {
                message += " Aviso: a lista não foi enviada (" + pushError + ").";
            }
            return true;
        }

        private bool SyncNow(out string message)
        {
            string relay = (_store.Config.RelayServerAddress ?? "").Trim();
            string em = (_store.Config.CloudAccountUser ?? "").Trim().ToLowerInvariant();
            string key = (_store.Config.CloudAccountKey ?? "").Trim();
            if (relay.Length == 0)
            {
                message = NoRelayMessage;
                return false;
            }
            if (!Protocol.IsValidEmail(em) || key.Length == 0)
            {
                message = "Nenhuma conta conectada. Entre na conta primeiro.";
                return false;
            }
            string json;
            string err;
            if (!RelayConnector.CloudLoadClients(relay, em, key, out json, out err))
            {
                message = "Falha na sincronização: " + err;
                return false;
            }
            string pushError;
            int imported = MergeAndPush(relay, em, key, json, out pushError);
            _store.Config.CloudLastSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            _store.SaveConfig();
            message = "Nuvem sincronizada: " + imported + " cliente(s) novo(s); " + _store.Clients.Count + " na lista.";
            if (pushError != null)
            {
                // The merge already happened, so the list changed even though the push failed.
                message += " Aviso: a lista não foi enviada (" + pushError + ").";
            }
            return true;
        }

        private bool Logout(out string message)
        {
            string previousUser = (_store.Config.CloudAccountUser ?? "").Trim();
            _store.Config.CloudAccountUser = "";
            _store.Config.CloudAccountKey = "";
            _store.Config.CloudLastSync = "";
            _store.SaveConfig();
            message = string.IsNullOrEmpty(previousUser) ? "Nenhuma conta estava conectada." : "Conta " + previousUser + " desconectada deste computador.";
            return true;
        }
    }
}
