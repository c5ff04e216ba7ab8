/*
 * Collects settings for a new room in a fixed dialog and copies them into public fields only when
 * СОЗДАТЬ is clicked. The caller reads RoomName, RoomMode, Private, Bots, Password and ThirdPerson
 * after the dialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ChaosArena
{
    /// <summary>Окно создания комнаты: выбор режима, приватности, ботов и пароля.</summary>
    public class RoomCreateForm : Form
    {
        /// <summary>
        /// Defaults match the controls' starting state, so reading them after a cancel gives the
        /// same values as creating with untouched inputs.
        /// </summary>
        public string RoomName = "Комната", RoomMode = "chaos", Password = "";
        public bool Private = true;
        public int Bots;
        public bool ThirdPerson;
        TextBox _name;
        CheckBox _private;
        NumericUpDown _bots;
        ComboBox _mode;

        public RoomCreateForm()
        {
            ClientSize = new Size(440, 440);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Новая комната";
            BackColor = Pal.Bg0;
            ForeColor = Pal.Text;
            Font = new Font("Segoe UI", 10f);
            var head = new Label(); head.Text = "Создать комнату"; head.Font = new Font("Segoe UI", 16f, FontStyle.Bold); head.ForeColor = Pal.Accent; head.SetBounds(24, 18, 380, 34); Controls.Add(head);

            var l0 = new Label(); l0.Text = "Название"; l0.ForeColor = Pal.Dim; l0.SetBounds(24, 66, 200, 18); Controls.Add(l0);
            _name = new TextBox(); _name.Text = "Комната"; _name.SetBounds(24, 86, 392, 28); _name.BackColor = Pal.Panel; _name.ForeColor = Pal.Text; _name.BorderStyle = BorderStyle.FixedSingle; Controls.Add(_name);

            var l1 = new Label(); l1.Text = "Режим"; l1.ForeColor = Pal.Dim; l1.SetBounds(24, 126, 200, 18); Controls.Add(l1);
            _mode = new ComboBox(); _mode.DropDownStyle = ComboBoxStyle.DropDownList; _mode.SetBounds(24, 146, 392, 26);
            _mode.BackColor = Pal.Panel; _mode.ForeColor = Pal.Text;
            // Item order matters: index 1 maps to the "br" mode code in the OK handler and any
            // other index to "chaos".
            _mode.Items.Add("ХАОС-АРЕНА"); _mode.Items.Add("БАТЛ-РОЯЛЬ"); _mode.SelectedIndex = 0;
            Controls.Add(_mode);

            _private = new CheckBox(); _private.Text = "Закрытая (видна только мне и друзьям)"; _private.Checked = true;
            _private.ForeColor = Pal.Text; _private.SetBounds(24, 186, 392, 24); Controls.Add(_private);

            var l2 = new Label(); l2.Text = "Ботов"; l2.ForeColor = Pal.Dim; l2.SetBounds(24, 218, 100, 18); Controls.Add(l2);
            // Limits the bot count to 0 through 10; the decimal Value is cast to int on OK.
            _bots = new NumericUpDown(); _bots.Minimum = 0; _bots.Maximum = 10; _bots.Value = 0;
            _bots.SetBounds(24, 238, 80, 26); _bots.BackColor = Pal.Panel; _bots.ForeColor = Pal.Text; _bots.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_bots);

            var l3 = new Label(); l3.Text = "Пароль (необязательно)"; l3.ForeColor = Pal.Dim; l3.SetBounds(24, 274, 250, 18); Controls.Add(l3);
            // Kept as a local that the OK lambda captures, so its text is read only at click time.
            var pass = new TextBox(); pass.SetBounds(24, 294, 392, 26); pass.BackColor = Pal.Panel; pass.ForeColor = Pal.Text; pass.BorderStyle = BorderStyle.FixedSingle; pass.UseSystemPasswordChar = true; Controls.Add(pass);

            var ok = new Button(); ok.Text = "СОЗДАТЬ"; ok.SetBounds(24, 400, 200, 38);
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderColor = Pal.Accent; ok.BackColor = Color.FromArgb(22, 34, 48); ok.ForeColor = Pal.Text;
            ok.DialogResult = DialogResult.OK; Controls.Add(ok);
            ok.Click += (s, e) =>
            {
                // A blank or whitespace-only name falls back to the default "Комната".
                RoomName = (_name.Text ?? "Комната").Trim(); if (RoomName.Length == 0) RoomName = "Комната";
                RoomMode = _mode.SelectedIndex == 1 ? "br" : "chaos";
                // Password is trimmed, so spaces alone mean no password; ThirdPerson is set to
                // false on every create.
                Private = _private.Checked; Bots = (int)_bots.Value; Password = (pass.Text ?? "").Trim(); ThirdPerson = false;
            };

            var cancel = new Button(); cancel.Text = "ОТМЕНА"; cancel.SetBounds(236, 400, 180, 38);
            cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 86); cancel.BackColor = Color.FromArgb(18, 24, 34); cancel.ForeColor = Pal.Dim;
            cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel);
            // Enter runs the create handler and Escape closes without changing the fields.
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
