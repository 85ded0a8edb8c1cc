using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenmeLia
{
    /// <summary>
    /// Modal editor that writes into the SavedClient it was given; ResultClient is that same
    /// object.
    /// </summary>
    public sealed class ClientEditDialog : Form
    {
        private readonly SavedClient _client;
        private TextBox _txtName;
        private TextBox _txtTarget;
        private TextBox _txtPassword;
        private TextBox _txtGroup;

        public ClientEditDialog(SavedClient client, bool isNew)
        {
            // Fields are copied into _client only in OnSaveClick, so Cancel leaves it untouched.
            _client = client ?? new SavedClient();
            InitializeUi(isNew);
        }

        public SavedClient ResultClient
        {
            get { return _client; }
        }

        private void InitializeUi(bool isNew)
        {
            UiTheme.ApplyDialogLook(this, isNew ? "Novo Cliente" : "Editar Cliente", new Size(400, 348));

            Label lblTitle = new Label();
            lblTitle.Text = isNew ? "Novo Cliente" : "Editar Cliente";
            lblTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            lblTitle.ForeColor = UiTheme.TextCyan;
            lblTitle.Location = new Point(22, 14);
            lblTitle.AutoSize = true;
            Controls.Add(lblTitle);

            // The rows put the text boxes at y 78, 134, 190 and 246, above the buttons at 296.
            _txtName = AddField("NOME", 0, _client.Name);
            _txtTarget = AddField("ID (9 DÍGITOS) OU IP", 1, _client.AddressOrId);
            _txtTarget.Font = new Font("Consolas", 11.5f, FontStyle.Bold);
            _txtPassword = AddField("SENHA", 2, _client.Password);
            _txtPassword.UseSystemPasswordChar = true;
            _txtGroup = AddField("GRUPO", 3, _client.Group);

            GradientButton btnSave = new GradientButton("Salvar", UiTheme.BlueStart, UiTheme.BlueEnd, 110, 34);
            btnSave.Location = new Point(268, 296);
            btnSave.Click += new EventHandler(OnSaveClick);

            GradientButton btnCancel = new GradientButton("Cancelar", UiTheme.SlateStart, UiTheme.SlateEnd, 100, 34);
            btnCancel.Location = new Point(158, 296);
            // Cancel closes the dialog without running OnSaveClick.
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(btnSave);
            Controls.Add(btnCancel);
            // Enter runs the same validation as clicking Salvar.
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        // A caption and its text box, one 56 px row each.
        private TextBox AddField(string caption, int row, string value)
        {
            int top = 58 + row * 56;
            Label label = new Label();
            label.Text = caption;
            label.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            label.ForeColor = UiTheme.TextSecondary;
            label.Location = new Point(22, top);
            label.AutoSize = true;

            TextBox box = new TextBox();
            box.Text = value ?? "";
            box.Location = new Point(22, top + 20);
            box.Width = 356;
            box.BackColor = UiTheme.BgInput;
            box.ForeColor = Color.White;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);

            Controls.Add(label);
            Controls.Add(box);
            return box;
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            string name = (_txtName.Text ?? "").Trim();
            string target = (_txtTarget.Text ?? "").Trim();
            // Name and target are required after trimming. Focus goes to the first empty one and
            // the dialog stays open.
            if (name.Length == 0 || target.Length == 0)
            {
                MessageBox.Show(this, "Preencha o nome e o ID ou IP do cliente.", "FenmeLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (name.Length == 0) _txtName.Focus(); else _txtTarget.Focus();
                return;
            }

            _client.Name = name;
            _client.AddressOrId = target;
            // The password is kept as typed, surrounding spaces included.
            _client.Password = _txtPassword.Text ?? "";
            _client.Group = (_txtGroup.Text ?? "").Trim();
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        }
    }
}
