using System.Drawing;
using System.Windows.Forms;

namespace FenmeLia
{
    // Dark, Tailwind-like palette shared by every window.
    public static class UiTheme
    {
        public static readonly Color BgDeep = Color.FromArgb(18, 22, 31);
        public static readonly Color BgInput = Color.FromArgb(15, 19, 26);

        public static readonly Color TextPrimary = Color.FromArgb(226, 232, 240);
        public static readonly Color TextSecondary = Color.FromArgb(148, 163, 184);
        public static readonly Color TextCyan = Color.FromArgb(34, 211, 238);
        public static readonly Color TextAmber = Color.FromArgb(251, 191, 36);
        public static readonly Color TextGreen = Color.FromArgb(52, 211, 153);

        public static readonly Color BlueStart = Color.FromArgb(59, 130, 246);
        public static readonly Color BlueEnd = Color.FromArgb(29, 78, 216);
        public static readonly Color PurpleStart = Color.FromArgb(139, 92, 246);
        public static readonly Color PurpleEnd = Color.FromArgb(109, 40, 217);
        public static readonly Color AmberStart = Color.FromArgb(217, 119, 6);
        public static readonly Color AmberEnd = Color.FromArgb(180, 83, 9);
        public static readonly Color TealStart = Color.FromArgb(20, 184, 166);
        public static readonly Color TealEnd = Color.FromArgb(15, 118, 110);
        public static readonly Color SlateStart = Color.FromArgb(71, 85, 105);
        public static readonly Color SlateEnd = Color.FromArgb(51, 65, 85);
        public static readonly Color RoseStart = Color.FromArgb(244, 63, 94);
        public static readonly Color RoseEnd = Color.FromArgb(190, 18, 60);

        /// <summary>The fixed, dark look every dialog shares.</summary>
        public static void ApplyDialogLook(Form dialog, string title, Size clientSize)
        {
            dialog.Text = title;
            dialog.ClientSize = clientSize;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.BackColor = BgDeep;
            dialog.ForeColor = TextPrimary;
            dialog.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        }

        /// <summary>A gradient band with the dialog's title across its top.</summary>
        public static void AddDialogHeader(Form dialog, string title)
        {
            GradientHeaderPanel header = new GradientHeaderPanel();
            header.Dock = DockStyle.Top;
            header.Height = 52;
            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.UseMnemonic = false;
            lblTitle.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            lblTitle.ForeColor = TextCyan;
            lblTitle.BackColor = Color.Transparent;
            lblTitle.Location = new Point(20, 12);
            lblTitle.AutoSize = true;
            header.Controls.Add(lblTitle);
            dialog.Controls.Add(header);
        }

        /// <summary>A small bold caption above an input.</summary>
        public static void AddCaption(Control parent, string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lbl.ForeColor = TextSecondary;
            lbl.Location = new Point(x, y);
            lbl.AutoSize = true;
            parent.Controls.Add(lbl);
        }
    }
}
