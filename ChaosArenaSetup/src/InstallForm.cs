/*
 * Builds the fixed-size installer window that shows the target folder, a "run after install"
 * checkbox, an install button and a status label. Clicking the button disables it, repaints the
 * window, then calls SetupProgram.Install on the UI thread, so the window stops responding while
 * files are copied. On success it may start the game and closes itself about 1.2 seconds later
 * through a one-shot timer. On failure it logs the full exception, shows the message and
 * re-enables the button for another try.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChaosArenaSetup
{
    public class InstallForm : Form
    {
        /// <summary>
        /// Kept as a field because the click handler rewrites its text after success or failure,
        /// while the other labels are locals.
        /// </summary>
        private Label _status;
        public InstallForm()
        {
            Text = "Установка ХАОС-АРЕНЫ";
            ClientSize = new Size(520, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 14, 20);
            ForeColor = Color.FromArgb(230, 236, 246);
            Font = new Font("Segoe UI", 9.5f);

            Label title = new Label();
            title.Text = "ХАОС-АРЕНА";
            title.Font = new Font("Segoe UI", 26f, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(91, 231, 255);
            title.SetBounds(24, 18, 460, 46);
            Controls.Add(title);

            Label sub = new Label();
            sub.Text = "сетевая 2D-битва · установка версии 3.0.0";
            sub.ForeColor = Color.FromArgb(140, 152, 172);
            sub.SetBounds(26, 66, 460, 20);
            Controls.Add(sub);

            Label folder = new Label();
            // InstallDir is read once, when the form is built, but Install reads the property
            // again, so the label shows the folder that was current at startup.
            folder.Text = "Папка установки: " + SetupProgram.InstallDir;
            folder.ForeColor = Color.FromArgb(200, 210, 225);
            folder.SetBounds(26, 106, 470, 40);
            Controls.Add(folder);

            CheckBox runAfter = new CheckBox();
            runAfter.Text = "Запустить игру после установки";
            // Checked by default, so a user who leaves the form untouched gets the game started
            // after installation.
            runAfter.Checked = true;
            runAfter.ForeColor = Color.FromArgb(230, 236, 246);
            runAfter.SetBounds(26, 156, 400, 24);
            Controls.Add(runAfter);

            Button install = new Button();
            install.Text = "УСТАНОВИТЬ";
            install.SetBounds(26, 200, 460, 52);
            install.BackColor = Color.FromArgb(30, 64, 84);
            install.ForeColor = Color.White;
            install.FlatStyle = FlatStyle.Flat;
            install.FlatAppearance.BorderColor = Color.FromArgb(91, 231, 255);
            install.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            install.Cursor = Cursors.Hand;
            Controls.Add(install);

            _status = new Label();
            _status.Text = "Готово к установке. Администратор не нужен — ставим в профиль пользователя.";
            _status.ForeColor = Color.FromArgb(140, 152, 172);
            _status.SetBounds(26, 264, 470, 40);
            Controls.Add(_status);

            install.Click += delegate
            {
                // Disabling the button first stops a second click from starting another Install
                // while this one is still running.
                install.Enabled = false;
                _status.Text = "Устанавливаю…";
                // Lets the disabled button and the new status text paint before the synchronous
                // Install blocks the message loop.
                Application.DoEvents();
                try
                {
                    SetupProgram.Install(this);
                    _status.Text = "Установлено. Ярлык на рабочем столе.";
                    // LaunchGame returns quietly if the exe is missing or cannot start, so the
                    // status still reads as installed.
                    if (runAfter.Checked) SetupProgram.LaunchGame();
                    // Закрываем установщик через короткую паузу — игра запускается отдельным процессом.
                    Timer close = new Timer();
                    // With only System.Windows.Forms imported, this is the forms timer, so Tick
                    // runs on the UI thread where Close may be called; stopping it in the first
                    // Tick makes it fire once.
                    close.Interval = 1200;
                    close.Tick += delegate { close.Stop(); Close(); };
                    close.Start();
                }
                catch (Exception ex)
                {
                    // The log gets the whole exception with its stack, while the label shows only
                    // Message.
                    SetupProgram.Log("install from UI FAILED: " + ex);
                    _status.Text = "Ошибка: " + ex.Message;
                    // Re-enabling allows a retry; Install overwrites the files it wrote earlier.
                    install.Enabled = true;
                }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }
    }
}
