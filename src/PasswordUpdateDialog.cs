using System.Drawing;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Modal prompt for a replacement password after the remote computer refused the saved one. The
    /// caller reads NewPassword once ShowDialog returns OK.
    /// </summary>
    public sealed class PasswordUpdateDialog : Form
    {
        private TextBox _txtPassword;

        public PasswordUpdateDialog(string name, string addressOrId)
        {
            // Null name or address become empty strings, so the message text never shows the word
            // for a null value.
            InitializeUi(name ?? "", addressOrId ?? "");
        }

        /// <summary>
        /// Read only after an OK result. The OK handler makes sure it is not empty then, but it is
        /// not trimmed.
        /// </summary>
        public string NewPassword
        {
            get { return _txtPassword.Text; }
        }

        private void InitializeUi(string name, string addressOrId)
        {
            UiTheme.ApplyDialogLook(this, "Senha Recusada", new Size(420, 236));

            Label lblTitle = new Label();
            lblTitle.Text = "Senha recusada";
            lblTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            lblTitle.ForeColor = UiTheme.TextAmber;
            lblTitle.Location = new Point(22, 14);
            lblTitle.AutoSize = true;

            Label lblMessage = new Label();
            lblMessage.Text = "A senha salva para \"" + name + "\" (" + addressOrId + ") foi recusada pelo computador remoto. "
                + "Digite a nova senha para atualizar o cadastro e conectar novamente.";
            lblMessage.ForeColor = UiTheme.TextPrimary;
            lblMessage.Location = new Point(22, 50);
            lblMessage.Size = new Size(376, 58);

            Label lblPass = new Label();
            lblPass.Text = "NOVA SENHA";
            lblPass.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblPass.ForeColor = UiTheme.TextSecondary;
            lblPass.Location = new Point(22, 114);
            lblPass.AutoSize = true;

            _txtPassword = new TextBox();
            _txtPassword.Location = new Point(22, 134);
            _txtPassword.Width = 376;
            _txtPassword.BackColor = UiTheme.BgInput;
            _txtPassword.ForeColor = Color.White;
            _txtPassword.BorderStyle = BorderStyle.FixedSingle;
            _txtPassword.UseSystemPasswordChar = true;
            _txtPassword.Font = new Font("Consolas", 12f, FontStyle.Bold);

            // OK spans 228 to 398, which lines its right edge up with the text box (22 + 376).
            // Cancel spans 118 to 218, leaving a 10 px gap.
            GradientButton btnOk = new GradientButton("Atualizar e Conectar", UiTheme.BlueStart, UiTheme.BlueEnd, 170, 34);
            btnOk.Location = new Point(228, 184);
            // DialogResult is set here in code rather than on the button, so the empty check runs
            // before the dialog can close.
            btnOk.Click += delegate
            {
                // An empty password is not accepted; the dialog stays open.
                if (_txtPassword.Text.Length == 0)
                {
                    _txtPassword.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
            };

            GradientButton btnCancel = new GradientButton("Cancelar", UiTheme.SlateStart, UiTheme.SlateEnd, 100, 34);
            btnCancel.Location = new Point(118, 184);
            // A DialogResult on the button closes the modal dialog by itself, with no click
            // handler.
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(lblTitle);
            Controls.Add(lblMessage);
            Controls.Add(lblPass);
            Controls.Add(_txtPassword);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Enter runs the OK handler, empty check included. Esc acts as Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }
    }
}
