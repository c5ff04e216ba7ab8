/*
 * Modal sign-in dialog that gates entry to the game. Signing in or registering trims the login,
 * checks minimum lengths and calls Auth.Login with a register flag. On a non-empty token it stores
 * the token and login in Session, persists them with Auth.SaveSession and closes with
 * DialogResult.OK. Failures keep the form open and show the error text in the status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ChaosArena {
/// <summary>Вход в аккаунт — без него в игру не пускают (как на сайте).</summary>
public class LoginForm : Form {
    private TextBox _login;
    private TextBox _pass;
    private Label _status;
    private Button _enter;
    private Button _register;

    public LoginForm() {
        ClientSize = new Size(560, 470);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "ХАОС-АРЕНА — вход";
        BackColor = Pal.Bg0; ForeColor = Pal.Text;
        Font = new Font("Segoe UI", 10f);
        // Scaling is off, so the fixed pixel bounds below stay exactly as laid out.
        AutoScaleMode = AutoScaleMode.None;

        var title = new Label { Text = "ХАОС-АРЕНА", Font = new Font("Segoe UI", 30f, FontStyle.Bold),
            ForeColor = Pal.Accent };
        title.SetBounds(36, 24, 480, 56); Controls.Add(title);
        var sub = new Label { Text = "вход в аккаунт — без него в игру не пускают", ForeColor = Pal.Dim,
            Font = new Font("Segoe UI", 9.5f) };
        sub.SetBounds(38, 82, 480, 22); Controls.Add(sub);

        var l1 = new Label { Text = "Логин", ForeColor = Pal.Dim }; l1.SetBounds(38, 128, 200, 18); Controls.Add(l1);
        _login = new TextBox { BackColor = Pal.Panel, ForeColor = Pal.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 12f) };
        _login.SetBounds(38, 150, 484, 30); Controls.Add(_login);

        var l2 = new Label { Text = "Пароль", ForeColor = Pal.Dim }; l2.SetBounds(38, 196, 200, 18); Controls.Add(l2);
        // UseSystemPasswordChar is set as well, and in WinForms it takes precedence over
        // PasswordChar, so the system mask character is shown.
        _pass = new TextBox { BackColor = Pal.Panel, ForeColor = Pal.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 12f), PasswordChar = '•', UseSystemPasswordChar = true };
        _pass.SetBounds(38, 218, 484, 30); Controls.Add(_pass);

        _enter = MakeButton("ВОЙТИ", 38, 276, 232, 46);
        _enter.Click += (s, e) => DoAuth(false);
        Controls.Add(_enter);
        _register = MakeButton("РЕГИСТРАЦИЯ", 290, 276, 232, 46);
        _register.Click += (s, e) => DoAuth(true);
        Controls.Add(_register);

        _status = new Label { ForeColor = Pal.Dim, Font = new Font("Segoe UI", 9f) };
        _status.SetBounds(38, 336, 484, 44); Controls.Add(_status);
        _status.Text = "Логин 3–16 символов (буквы, цифры, _), пароль от 4 символов.";

        var note = new Label { Text = "Аккаунт общий с сайтом arena-site.example — зарегистрируйся здесь или там, разницы нет.",
            ForeColor = Color.FromArgb(120, 132, 150), Font = new Font("Segoe UI", 8.5f) };
        note.SetBounds(38, 390, 484, 40); Controls.Add(note);

        // Pressing Enter in the form acts as a click on the sign-in button, never on registration.
        AcceptButton = _enter;
    }

    /// <summary>
    /// Builds a flat button with the shared accent border, bold font and hand cursor. The caller
    /// adds it to Controls and wires its Click.
    /// </summary>
    private Button MakeButton(string text, int x, int y, int w, int h) {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(22, 34, 48),
            ForeColor = Pal.Text, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Pal.Accent; b.FlatAppearance.BorderSize = 1;
        b.SetBounds(x, y, w, h);
        return b;
    }

    /// <summary>
    /// The register flag selects between creating an account and signing in. Both go through the
    /// same Auth.Login call.
    /// </summary>
    private void DoAuth(bool register) {
        string login = (_login.Text ?? "").Trim();
        // The password is not trimmed, so leading and trailing spaces are part of it.
        string pass = _pass.Text ?? "";
        // Only minimum lengths are checked here. A login "ab" or password "123" stops before any
        // call and shows the warning in Pal.Warn.
        if (login.Length < 3 || pass.Length < 4) { _status.ForeColor = Pal.Warn; _status.Text = "Логин от 3 символов, пароль от 4."; return; }
        _status.ForeColor = Pal.Dim; _status.Text = register ? "Регистрирую…" : "Проверяю…";
        // Both buttons are disabled for the duration of the Auth.Login call. They are re-enabled
        // before its result is checked, so either outcome leaves them usable again.
        _enter.Enabled = false; _register.Enabled = false;

        string err;
        string token = Auth.Login(login, pass, register, out err);

        _enter.Enabled = true; _register.Enabled = true;
        // A null or empty token counts as failure, whatever err holds.
        if (string.IsNullOrEmpty(token)) { _status.ForeColor = Pal.Danger; _status.Text = "Не вышло: " + err; return; }

        Session.Token = token;
        Session.Login = login;
        Auth.SaveSession();
        // A caller using ShowDialog receives OK only on this path. Closing the window any other
        // way yields Cancel.
        DialogResult = DialogResult.OK;
        Close();
    }
}
}
