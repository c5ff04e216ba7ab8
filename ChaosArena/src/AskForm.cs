/*
 * Shows a modal one-line text prompt: the caller builds it with a title and prompt, shows it as a
 * dialog, and reads Value afterwards. Value is written only by the OK click handler, trimmed, so a
 * cancelled dialog leaves it as the empty string.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ChaosArena
{
    public class AskForm : Form
    {
        private TextBox _box;
        public string Value = "";
        public AskForm(string title, string prompt, string placeholder)
        {
            ClientSize = new Size(420, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = title;
            BackColor = Pal.Bg0; ForeColor = Pal.Text;
            Font = new Font("Segoe UI", 10f);

            var lbl = new Label(); lbl.Text = prompt; lbl.ForeColor = Pal.Dim; lbl.SetBounds(20, 18, 380, 40);
            Controls.Add(lbl);
            _box = new TextBox(); _box.SetBounds(20, 66, 380, 30);
            _box.BackColor = Pal.Panel; _box.ForeColor = Pal.Text; _box.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_box);

            var ok = new Button(); ok.Text = "ОК"; ok.SetBounds(20, 120, 180, 38);
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderColor = Pal.Accent;
            ok.BackColor = Color.FromArgb(22, 34, 48); ok.ForeColor = Pal.Text;
            ok.DialogResult = DialogResult.OK;
            // Runs before the dialog closes with OK, so Value is ready when the dialog returns;
            // the null guard keeps Trim from failing.
            ok.Click += delegate { Value = (_box.Text ?? "").Trim(); };
            Controls.Add(ok);

            var cancel = new Button(); cancel.Text = "ОТМЕНА"; cancel.SetBounds(212, 120, 188, 38);
            cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 86);
            cancel.BackColor = Color.FromArgb(18, 24, 34); cancel.ForeColor = Pal.Dim;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // Enter triggers the OK click and its Value capture, while Escape closes with Cancel
            // and leaves Value untouched.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
