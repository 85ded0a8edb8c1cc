using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenmeLia
{
    public sealed class HostChatForm : Form
    {
        private readonly HostServer _host;
        private RichTextBox _rtbHistory;
        private TextBox _txtMessage;
        private GradientButton _btnSend;
        private Label _lblSessionState;
        private bool _sessionActive;
        private string _techName = "";
        private bool _allowDispose;

        public HostChatForm(HostServer host)
        {
            _host = host;
            InitializeUi();
            SetSessionState(false, null);
        }

        private void InitializeUi()
        {
            Text = "FenmeLia — Chat da Sessão";
            Size = new Size(420, 480);
            MinimumSize = new Size(340, 360);
            BackColor = UiTheme.BgDeep;
            ForeColor = UiTheme.TextPrimary;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            TopMost = true;
            // Opens at the bottom-right corner, out of the technician's way.
            StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);

            GradientHeaderPanel header = new GradientHeaderPanel();
            header.Dock = DockStyle.Top;
            header.Height = 60;

            Label lblTitle = new Label();
            lblTitle.Text = "Chat da Sessão";
            lblTitle.Font = new Font("Segoe UI", 12.5f, FontStyle.Bold);
            lblTitle.ForeColor = UiTheme.TextCyan;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(14, 7);
            lblTitle.AutoSize = true;

            _lblSessionState = new Label();
            _lblSessionState.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _lblSessionState.BackColor = Color.Transparent;
            _lblSessionState.Location = new Point(15, 34);
            _lblSessionState.Size = new Size(380, 20);
            _lblSessionState.AutoEllipsis = true;

            header.Controls.Add(lblTitle);
            header.Controls.Add(_lblSessionState);
            header.Resize += delegate { _lblSessionState.Width = Math.Max(100, header.ClientSize.Width - 30); };

            Panel historyHolder = new Panel();
            historyHolder.Dock = DockStyle.Fill;
            historyHolder.BackColor = UiTheme.BgDeep;
            historyHolder.Padding = new Padding(12, 10, 12, 10);

            _rtbHistory = new RichTextBox();
            _rtbHistory.Dock = DockStyle.Fill;
            _rtbHistory.ReadOnly = true;
            _rtbHistory.BorderStyle = BorderStyle.None;
            _rtbHistory.BackColor = UiTheme.BgInput;
            _rtbHistory.ForeColor = UiTheme.TextPrimary;
            _rtbHistory.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            _rtbHistory.DetectUrls = false;
            _rtbHistory.ScrollBars = RichTextBoxScrollBars.Vertical;
            _rtbHistory.TabStop = false;
            historyHolder.Controls.Add(_rtbHistory);

            Panel inputBar = new Panel();
            inputBar.Dock = DockStyle.Bottom;
            inputBar.Height = 56;
            inputBar.BackColor = Color.FromArgb(27, 34, 48);

            _txtMessage = new TextBox();
            _txtMessage.BackColor = UiTheme.BgInput;
            _txtMessage.ForeColor = Color.White;
            _txtMessage.BorderStyle = BorderStyle.FixedSingle;
            _txtMessage.Font = new Font("Segoe UI", 10.5f, FontStyle.Regular);
            _txtMessage.Location = new Point(12, 13);
            _txtMessage.Width = 290;
            // Enter sends; SuppressKeyPress stops the single-line TextBox from beeping.
            _txtMessage.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    SendCurrentMessage();
                }
            };

            _btnSend = new GradientButton("Enviar", UiTheme.BlueStart, UiTheme.BlueEnd, 86, 30);
            _btnSend.Location = new Point(312, 13);
            _btnSend.Click += delegate { SendCurrentMessage(); };

            inputBar.Controls.Add(_txtMessage);
            inputBar.Controls.Add(_btnSend);
            inputBar.Resize += delegate
            {
                int width = inputBar.ClientSize.Width;
                _btnSend.Left = width - 12 - _btnSend.Width;
                _txtMessage.Width = Math.Max(80, _btnSend.Left - 8 - 12);
                _txtMessage.Top = (inputBar.ClientSize.Height - _txtMessage.Height) / 2;
                _btnSend.Top = (inputBar.ClientSize.Height - _btnSend.Height) / 2;
            };

            // Docking is laid out from the last-added control back: bar, header, then the history fills.
            Controls.Add(historyHolder);
            Controls.Add(header);
            Controls.Add(inputBar);
        }

        public void SetSessionState(bool active, string tech)
        {
            _sessionActive = active;
            if (!string.IsNullOrEmpty(tech))
            {
                _techName = tech;
            }

            _txtMessage.Enabled = active;
            _btnSend.Enabled = active;
            if (active)
            {
                string name = string.IsNullOrEmpty(_techName) ? "Técnico" : _techName;
                Text = "FenmeLia — Chat com " + name;
                _lblSessionState.Text = "● Sessão ativa com " + name;
                _lblSessionState.ForeColor = UiTheme.TextGreen;
            }
            else
            {
                Text = "FenmeLia — Chat da Sessão";
                _lblSessionState.Text = "○ Nenhuma sessão ativa";
                _lblSessionState.ForeColor = UiTheme.TextSecondary;
            }
        }

        public void NotifyTechnicianDisconnected(string tech, int remaining, string activeTech)
        {
            string who = string.IsNullOrEmpty(tech) ? "O técnico" : "Técnico " + tech;
            if (remaining <= 0)
            {
                AppendSystem(who + " desconectou. Sessão encerrada.");
                SetSessionState(false, null);
            }
            else
            {
                AppendSystem(who + " desconectou.");
                SetSessionState(true, activeTech);
            }
        }

        public void AppendSystem(string text)
        {
            AppendLine("", UiTheme.TextAmber, "• " + text, UiTheme.TextAmber);
        }

        public void AppendIncoming(string sender, string text)
        {
            string name = string.IsNullOrEmpty(sender) ? "Técnico" : sender;
            AppendLine(name + ": ", UiTheme.TextCyan, text, UiTheme.TextPrimary);
        }

        public void AllowDispose()
        {
            _allowDispose = true;
        }

        private void SendCurrentMessage()
        {
            if (!_sessionActive) return;
            string text = (_txtMessage.Text ?? "").Trim();
            if (text.Length == 0) return;
            try
            {
                _host.SendChatMessage(text);
            }
            catch (Exception ex)
            {
                AppendSystem("Falha ao enviar a mensagem: " + ex.Message);
                return;
            }
            AppendLine("Você: ", UiTheme.TextGreen, text, UiTheme.TextPrimary);
            _txtMessage.Clear();
            _txtMessage.Focus();
        }

        // One history line: muted time, coloured prefix, then the text.
        private void AppendLine(string prefix, Color prefixColor, string text, Color textColor)
        {
            // Colours only stick once the control has its handle.
            if (!_rtbHistory.IsHandleCreated)
            {
                IntPtr handle = _rtbHistory.Handle;
            }
            if (_rtbHistory.TextLength > 0)
            {
                AppendColored(Environment.NewLine, textColor);
            }
            AppendColored(DateTime.Now.ToString("HH:mm") + "  ", UiTheme.TextSecondary);
            if (prefix.Length > 0)
            {
                AppendColored(prefix, prefixColor);
            }
            AppendColored(text ?? "", textColor);
            _rtbHistory.SelectionStart = _rtbHistory.TextLength;
            _rtbHistory.ScrollToCaret();
        }

        private void AppendColored(string text, Color color)
        {
            _rtbHistory.SelectionStart = _rtbHistory.TextLength;
            _rtbHistory.SelectionLength = 0;
            _rtbHistory.SelectionColor = color;
            _rtbHistory.AppendText(text);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_txtMessage.Enabled) _txtMessage.Focus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window until MainForm allows it to go.
            if (!_allowDispose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
