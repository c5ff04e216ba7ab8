/*
 * Main menu window for the game. The constructor lays out fixed-position controls, plays sounds
 * through Sfx, and polls RoomsApi.List for the online room list every 3 s, keeping the list box
 * and _rooms in step. Every way into a game first needs Session.Has and ends in JoinTo. Room joins
 * go through JoinRoomOnPort, which leaves the room id and camera choice in _pendingRoomId and
 * _pendingTps for JoinTo to use once. JoinTo connects a GameClient and hands it to PlayGame, which
 * pauses polling, runs GameForm modally, then disposes the connection and shows the menu again.
 * Pal is the shared color palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace ChaosArena
{
    /// <summary>
    /// Shared color palette as static readonly fields, read by the menu controls here and available
    /// to other windows.
    /// </summary>
    public static class Pal
    {
        public static readonly Color Bg0 = Color.FromArgb(11, 14, 20);
        public static readonly Color Bg1 = Color.FromArgb(19, 24, 38);
        public static readonly Color Grid = Color.FromArgb(27, 35, 51);
        public static readonly Color Panel = Color.FromArgb(16, 20, 30);
        public static readonly Color Text = Color.FromArgb(230, 236, 246);
        public static readonly Color Dim = Color.FromArgb(140, 152, 172);
        public static readonly Color Accent = Color.FromArgb(91, 231, 255);
        public static readonly Color Danger = Color.FromArgb(255, 59, 59);
        public static readonly Color Good = Color.FromArgb(105, 240, 145);
        public static readonly Color Warn = Color.FromArgb(255, 224, 102);
        public static readonly Color Hammer = Color.FromArgb(255, 196, 60);
        public static readonly Color ZoneRing = Color.FromArgb(255, 92, 110);

        /// <summary>
        /// Sixteen name colors, chosen per player by ForPlayer.
        /// </summary>
        public static readonly Color[] NameColors = new[]
        {
            Color.FromArgb(91, 231, 255), Color.FromArgb(255, 122, 90),
            Color.FromArgb(180, 140, 255), Color.FromArgb(120, 240, 160),
            Color.FromArgb(255, 200, 90), Color.FromArgb(255, 130, 210),
            Color.FromArgb(140, 200, 255), Color.FromArgb(255, 170, 120),
            Color.FromArgb(160, 255, 220), Color.FromArgb(255, 240, 140),
            Color.FromArgb(200, 150, 255), Color.FromArgb(255, 120, 140),
            Color.FromArgb(120, 255, 240), Color.FromArgb(230, 230, 160),
            Color.FromArgb(170, 180, 255), Color.FromArgb(255, 180, 200),
        };

        /// <summary>
        /// Maps an id to a color by absolute value modulo the array length, so ids 1 and 17 share a
        /// color, and -3 gives the same color as 3.
        /// </summary>
        public static Color ForPlayer(int id) { return NameColors[Math.Abs(id) % NameColors.Length]; }
    }

    // ---------------------------------------------------------------------
    //  Меню / комнаты онлайн
    // ---------------------------------------------------------------------
    public class MenuForm : Form
    {
        /// <summary>
        /// Builds the whole menu with absolute pixel coordinates, then starts sound and the room
        /// polling. Every control must exist before the first RefreshRooms call at the end.
        /// </summary>
        public MenuForm()
        {
            // The absolute layout fits a 900×720 client area; a fixed border and no maximize box
            // keep that size from changing.
            ClientSize = new Size(900, 720);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ХАОС-АРЕНА — сетевая битва";
            BackColor = Pal.Bg0;
            ForeColor = Pal.Text;
            Font = new System.Drawing.Font("Segoe UI", 10);
            // With scaling off, the SetBounds values are used exactly as given, whatever the
            // system font or DPI.
            AutoScaleMode = AutoScaleMode.None;

            var title = new Label
            {
                Text = "ХАОС-АРЕНА", Font = new System.Drawing.Font("Segoe UI", 34, FontStyle.Bold),
                ForeColor = Pal.Accent, AutoSize = false
            };
            title.SetBounds(30, 16, 410, 60);
            Controls.Add(title);

            var sub = new Label
            {
                Text = "сетевая битва · рандомное оружие · рандомные события · молот бана на 5 минут",
                ForeColor = Pal.Dim, Font = new System.Drawing.Font("Segoe UI", 9.5f)
            };
            sub.SetBounds(32, 78, 840, 24);
            Controls.Add(sub);

            _sound = new CheckBox { Text = "звук", Checked = true, ForeColor = Pal.Text };
            _sound.SetBounds(640, 174, 84, 24);
            // Writes straight to the static Sfx.Enabled flag that Sfx.Play checks; PlayGame copies
            // the box's state again before each match.
            _sound.CheckedChanged += delegate { Sfx.Enabled = _sound.Checked; };
            Controls.Add(_sound);

            _hostBtn = MakeButton("СОЗДАТЬ КОМНАТУ", 640, 126, 224, 40);
            _hostBtn.Click += delegate { DoCreateRoom(); };
            Controls.Add(_hostBtn);

            // The local IP is read once, when the form is built, and is not refreshed.
            var ipl = new Label { Text = "Твой IP: " + NetInfo.LocalIPv4(),
                ForeColor = Pal.Accent };
            ipl.SetBounds(736, 176, 130, 18);
            ipl.Font = new System.Drawing.Font("Segoe UI", 8);
            Controls.Add(ipl);

            // Shows the login at construction time; DoLogout rewrites this label after a new
            // login.
            _account = new Label { Text = "Аккаунт: " + Session.Login, ForeColor = Pal.Accent,
                Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold) };
            _account.SetBounds(444, 34, 220, 22);
            Controls.Add(_account);
            var btnFriends = MakeButton("ДРУЗЬЯ", 676, 26, 82, 28);
            btnFriends.Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnFriends.Click += delegate
            {
                // The friends dialog is modal and owned by the menu, and the using block disposes
                // it once it closes.
                using (var f = new FriendsForm("")) f.ShowDialog(this);
            };
            Controls.Add(btnFriends);

            var btnLogout = MakeButton("ВЫЙТИ", 766, 26, 104, 28);
            btnLogout.Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnLogout.Click += delegate { DoLogout(); };
            Controls.Add(btnLogout);

            // профиль слева под заголовком
            AddLabel("Аватарка", 32, 104);
            _avatarPreview = new PictureBox();
            _avatarPreview.SetBounds(32, 128, 64, 64);
            _avatarPreview.BackColor = Color.FromArgb(28, 36, 50);
            _avatarPreview.SizeMode = PictureBoxSizeMode.Zoom;
            _avatarPreview.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_avatarPreview);

            var btnPick = MakeButton("ЗАГРУЗИТЬ", 108, 128, 130, 30);
            btnPick.Click += delegate { PickAvatar(); };
            Controls.Add(btnPick);

            _avatarHint = new Label { Text = "png / jpg / bmp — покажется у тебя в бою и в таблице",
                ForeColor = Pal.Dim, Font = new System.Drawing.Font("Segoe UI", 8) };
            _avatarHint.SetBounds(108, 164, 320, 30);
            Controls.Add(_avatarHint);

            AddLabel("Комнаты онлайн", 32, 214);
            _sessions = new ListBox();
            _sessions.SetBounds(32, 238, 600, 262);
            _sessions.BackColor = Pal.Panel;
            _sessions.ForeColor = Pal.Text;
            _sessions.BorderStyle = BorderStyle.FixedSingle;
            // Double-clicking a row does the same as the join button.
            _sessions.DoubleClick += delegate { DoJoinRoom(); };
            // Remembers the selected room by id and stamps the touch time that makes RefreshRooms
            // hold off for 4 s. The bounds check skips the placeholder row, which has no _rooms
            // entry because _rooms is empty then.
            _sessions.SelectedIndexChanged += delegate
            {
                int i = _sessions.SelectedIndex;
                if (i >= 0 && i < _rooms.Count)
                {
                    _selectedRoomId = _rooms[i].Id;
                    _listTouchedAt = Environment.TickCount;
                }
            };
            Controls.Add(_sessions);

            _refreshBtn = MakeButton("ОБНОВИТЬ", 650, 238, 214, 34);
            _refreshBtn.Click += delegate { RefreshRooms(); };
            Controls.Add(_refreshBtn);

            // The join button is created before the invite button but added to Controls after it.
            // Both end up on the form.
            _joinBtn = MakeButton("ВОЙТИ В КОМНАТУ", 650, 282, 214, 40);
            var btnInvite = MakeButton("ПОЗВАТЬ ДРУГА", 650, 330, 214, 32);
            btnInvite.Click += delegate { DoInvite(); };
            Controls.Add(btnInvite);
            _joinBtn.Click += delegate { DoJoinRoom(); };
            Controls.Add(_joinBtn);

            AddLabel("Или впиши IP/домен сервера (онлайн: arena.example)", 32, 516);
            // MakeText limits the address field to 64 characters.
            _ip = MakeText(32, 540, 300);
            _ip.Text = "arena.example:7777";
            Controls.Add(_ip);

            var btnJoinIp = MakeButton("ВОЙТИ ПО IP", 348, 538, 180, 32);
            btnJoinIp.Click += delegate { DoJoinIp(); };
            Controls.Add(btnJoinIp);

            _status = new Label { ForeColor = Pal.Dim,
                Text = "Готов. Хости или подключись к серверу в этой же сети." };
            _status.SetBounds(32, 588, 840, 40);
            Controls.Add(_status);

            var help = new Label
            {
                Text = "WASD — движение · мышь — прицел · ЛКМ — стрелять · Tab — таблица · клик по игроку = бан, если у тебя молот · F1 — звук · F12 — скриншот",
                ForeColor = Color.FromArgb(120, 132, 150), Font = new System.Drawing.Font("Segoe UI", 8.5f)
            };
            help.SetBounds(32, 634, 840, 44);
            Controls.Add(help);

            // Builds the synthesized sounds once; later Init calls return at once because of Sfx's
            // ready flag.
            Sfx.Init();
            // One refresh now, then one every 3 s. The timer ticks on the UI thread, so each
            // RoomsApi.List call holds the form until it returns; PlayGame stops it for the match.
            RefreshRooms();
            _timer = new System.Windows.Forms.Timer { Interval = 3000 };
            _timer.Tick += delegate { RefreshRooms(); };
            _timer.Start();
        }

        /// <summary>
        /// Creates an autosized dim label, adds it to Controls itself and returns it; callers here
        /// ignore the return value.
        /// </summary>
        System.Windows.Forms.Label AddLabel(string text, int x, int y)
        {
            var l = new Label { Text = text, ForeColor = Pal.Dim, AutoSize = true };
            l.Location = new Point(x, y);
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Styles a single-line text box but does not add it to Controls, so the caller has to.
        /// </summary>
        TextBox MakeText(int x, int y, int w)
        {
            var t = new TextBox();
            t.SetBounds(x, y, w, 26);
            t.BackColor = Pal.Panel;
            t.ForeColor = Pal.Text;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.MaxLength = 64;
            return t;
        }

        /// <summary>
        /// Shared button styling. Like MakeText, it leaves adding the button and wiring Click to
        /// the caller.
        /// </summary>
        Button MakeButton(string text, int x, int y, int w, int h)
        {
            var b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            b.BackColor = Color.FromArgb(30, 40, 58);
            b.ForeColor = Pal.Text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Pal.Accent;
            b.Font = new System.Drawing.Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// Takes the OS user name, cuts it to 16 characters, and falls back to a fixed name when it
        /// is null or empty.
        /// </summary>
        static string CleanUserName()
        {
            string n = Environment.UserName;
            if (string.IsNullOrEmpty(n)) return "Игрок";
            if (n.Length > 16) n = n.Substring(0, 16);
            return n;
        }

        /// <summary>
        /// Lets the player pick an image, crops it to its centered square, scales it to 64×64 and
        /// stores it as PNG in _avatarBytes, which JoinTo sends on Connect. Cancelling keeps the
        /// previous avatar. A load failure shows a message and leaves both the bytes and the
        /// preview unchanged.
        /// </summary>
        void PickAvatar()
        {
            var ofd = new OpenFileDialog
            {
                Title = "Выбери аватарку",
                Filter = "Картинки (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            };
            if (ofd.ShowDialog() != DialogResult.OK) { ofd.Dispose(); return; }
            try
            {
                // режем до квадрата по центру и сжимаем до 64×64
                using (var src = Image.FromFile(ofd.FileName))
                {
                    // Example: a 200×120 image gives side 120 and a crop rectangle of (40, 0, 120,
                    // 120), so 40 px are cut from each side.
                    int side = Math.Min(src.Width, src.Height);
                    var cropRect = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
                    var dst = new Bitmap(64, 64);
                    using (var g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, new Rectangle(0, 0, 64, 64), cropRect, GraphicsUnit.Pixel);
                    }
                    using (var ms = new MemoryStream())
                    {
                        dst.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        _avatarBytes = ms.ToArray();
                    }
                    // The preview keeps dst, so dst is not disposed here, only the bitmap it
                    // replaces. The source file is released when src is disposed.
                    var old = _avatarPreview.Image;
                    _avatarPreview.Image = dst;
                    if (old != null) old.Dispose();
                    // Integer division, so a PNG under 1024 bytes shows as 0 KB.
                    _avatarHint.Text = "аватарка загружена (" + (_avatarBytes.Length / 1024) + " КБ)";
                    _avatarHint.ForeColor = Pal.Good;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось загрузить аватарку: " + ex.Message, "ХАОС-АРЕНА");
            }
            finally { ofd.Dispose(); }
        }

        /// <summary>
        /// Rebuilds the room list from the API unless the player touched it recently, tries to
        /// reselect the remembered room id, and writes either the error or the room count to the
        /// status line.
        /// </summary>
        void RefreshRooms()
        {
            // не дёргаем список, пока игрок в него тыкает — иначе он слетает к тому месту
            // (the unsigned difference stays right when the tick count wraps)
            if ((uint)(Environment.TickCount - _listTouchedAt) < 4000 && _sessions.Items.Count > 0) return;

            string err;
            // Both the returned list and err are used directly below, with no null check.
            var rooms = RoomsApi.List(out err);
            _rooms = rooms;
            // Clearing the items drops the selection; the loop below restores it by matching
            // _selectedRoomId.
            _sessions.Items.Clear();
            if (rooms.Count == 0)
                _sessions.Items.Add("— пока нет комнат, создай свою —");
            for (int i = 0; i < rooms.Count; i++)
            {
                _sessions.Items.Add(rooms[i].Label);
                // Setting SelectedIndex raises SelectedIndexChanged, which also restamps
                // _listTouchedAt. While the selected room stays listed, the next 3 s tick falls
                // inside the 4 s window and is skipped.
                if (rooms[i].Id == _selectedRoomId) _sessions.SelectedIndex = _sessions.Items.Count - 1;
            }
            // A non-empty err replaces the count in the status text.
            _status.Text = err.Length > 0 ? "Онлайн: " + err : "Комнат: " + rooms.Count + "  ·  онлайн-режим";
        }

        /// <summary>
        /// Clears and saves the empty session, hides the menu and shows the login dialog modally.
        /// After a new login it updates the account label and shows the menu again; if the dialog
        /// is cancelled it closes this form.
        /// </summary>
        void DoLogout()
        {
            Session.Clear();
            Auth.SaveSession();
            Hide();
            using (var login = new LoginForm())
            {
                if (login.ShowDialog() == DialogResult.OK)
                {
                    _account.Text = "Аккаунт: " + Session.Login;
                    Show();
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Needs a session. Takes the room settings from the dialog, creates the room through the
        /// API, waits 2 s on the UI thread, then joins the new room's port with the dialog's camera
        /// choice.
        /// </summary>
        void DoCreateRoom()
        {
            // SetBusy(false, …) here only sets the status text and keeps the buttons enabled.
            if (!Session.Has) { SetBusy(false, "Сначала войди в аккаунт"); return; }
            using (var f = new RoomCreateForm())
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                RoomInfo room;
                string err;
                if (!RoomsApi.Create(f.RoomName, f.RoomMode, f.Private, f.Bots, f.Password, f.ThirdPerson,
                                     out room, out err))
                {
                    SetBusy(false, "Не вышло создать комнату: " + err);
                    return;
                }
                SetBusy(false, "Комната создана, подключаюсь…");
                // хост инстанса стартует не сразу — даём ему время
                Thread.Sleep(2000);
                JoinRoomOnPort(room.Port, room.Name, room.Id, f.ThirdPerson);
            }
        }

        /// <summary>
        /// Invites a friend by login into the room at the selected index, which must be the
        /// player's own room. Afterwards it asks for a list refresh.
        /// </summary>
        void DoInvite()
        {
            if (!Session.Has) { SetBusy(false, "Сначала войди в аккаунт"); return; }
            int sel = _sessions.SelectedIndex;
            // Unlike DoJoinRoom, this uses the raw index; the placeholder row and no selection
            // both fail this check.
            if (sel < 0 || sel >= _rooms.Count) { _status.Text = "Выбери свою комнату в списке."; return; }
            var room = _rooms[sel];
            if (!room.Mine) { _status.Text = "Приглашать можно только в свою комнату."; return; }

            string login;
            using (var f = new AskForm("Приглашение", "Логин друга, которого позвать:", "логин"))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Value.Length == 0) return;
                login = f.Value;
            }
            string err;
            if (RoomsApi.Invite(room.Id, login, out err))
                SetBusy(false, "Позвал: " + login);
            else
                SetBusy(false, "Не вышло: " + err);
            // This refresh is subject to the same 4 s touch window as the timer's.
            RefreshRooms();
        }

        /// <summary>
        /// Finds the room by the remembered id and falls back to the selected index. It asks for a
        /// password when needed, gets a port from RoomsApi.Join, and connects with third-person
        /// camera when the room's Camera is "tps".
        /// </summary>
        void DoJoinRoom()
        {
            if (!Session.Has) { SetBusy(false, "Сначала войди в аккаунт"); return; }
            // комнату берём по id, не по индексу — список мог перестроиться
            RoomInfo room = null;
            for (int i = 0; i < _rooms.Count; i++)
                if (_rooms[i].Id == _selectedRoomId) { room = _rooms[i]; break; }
            if (room == null)
            {
                int i = _sessions.SelectedIndex;
                if (i >= 0 && i < _rooms.Count) room = _rooms[i];
            }
            if (room == null)
            {
                SetBusy(false, "Комната не выбрана — кликни по ней в списке и нажми «ВОЙТИ В КОМНАТУ» ещё раз.");
                return;
            }
            // Stamping the touch time keeps the timer, which still ticks while modal dialogs are
            // open, from rebuilding the list during the join.
            _listTouchedAt = Environment.TickCount;

            string pass = "";
            // Example: a private room owned by someone else, without an invite, prompts for a
            // password. Your own room or an invited one sends an empty password.
            if (room.Private && !room.Mine && !room.Invited)
            {
                using (var f = new AskForm("Закрытая комната",
                    "Комната «" + room.Name + "» закрыта. Введи пароль:", "пароль"))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    pass = f.Value;
                }
            }
            int port;
            string msg;
            if (!RoomsApi.Join(room.Id, pass, out port, out msg))
            {
                SetBusy(false, "Не пускает: " + msg);
                return;
            }
            JoinRoomOnPort(port, room.Name, room.Id, room.Camera == "tps");
        }

        // адрес хоста комнат = тот, с которым говорим по API
        string RoomsHost()
        {
            try
            {
                var u = new Uri(Auth.ApiBase);
                string h = u.Host;
                if (h == "localhost" || h == "127.0.0.1") return "127.0.0.1";
                return h;
            }
            catch { return "127.0.0.1"; }
        }

        /// <summary>
        /// Overload with no room id and first-person camera.
        /// </summary>
        void JoinRoomOnPort(int port, string name)
        {
            JoinRoomOnPort(port, name, "", false);
        }

        /// <summary>
        /// Stores the room id and camera choice for JoinTo to read, then connects to the API host
        /// on the given port.
        /// </summary>
        void JoinRoomOnPort(int port, string name, string roomId, bool tps)
        {
            // A null id is stored as an empty string, so the log line and client.RoomId never see
            // null.
            _pendingRoomId = roomId ?? "";
            _pendingTps = tps;
            JoinTo(RoomsHost(), port);
        }

        /// <summary>
        /// Trimmed login as the in-game name, with a fixed fallback when it is null or blank.
        /// </summary>
        string PlayerName()
        {
            string n = Session.Login != null ? Session.Login.Trim() : "";
            return n.Length == 0 ? "Игрок" : n;
        }

        // лог подключений во временной папке
        static void LogConn(string line)
        {
            // Appends a time-stamped line to chaos-connect.log in the temp folder. Any I/O error
            // is swallowed so logging can never stop a join.
            try
            {
                string f = Path.Combine(Path.GetTempPath(), "chaos-connect.log");
                File.AppendAllText(f, DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Sets the status text, enables or disables the create, join and refresh buttons together,
        /// and switches the wait cursor. Passing false also re-enables the buttons after an earlier
        /// busy call.
        /// </summary>
        void SetBusy(bool busy, string text)
        {
            _status.Text = text;
            _hostBtn.Enabled = !busy;
            _joinBtn.Enabled = !busy;
            _refreshBtn.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>
        /// Looks up the selected row's text in _shown and connects to that entry's host and port.
        /// It returns silently when the text has no entry.
        /// </summary>
        void DoJoinSelected()
        {
            if (!Session.Has) { SetBusy(false, "Сначала войди в аккаунт"); return; }
            if (_sessions.SelectedIndex < 0)
            {
                _status.Text = "Сначала выбери сервер в списке (или впиши IP).";
                return;
            }
            // The cast assumes every list item is a string, which holds for the items RefreshRooms
            // adds.
            string picked = (string)_sessions.Items[_sessions.SelectedIndex];
            LanSession s;
            if (!_shown.TryGetValue(picked, out s)) return;
            JoinTo(s.Host, s.Port);
        }

        /// <summary>
        /// Connects to a typed host or host:port; the port defaults to 7777.
        /// </summary>
        void DoJoinIp()
        {
            if (!Session.Has) { SetBusy(false, "Сначала войди в аккаунт"); return; }
            string ip = _ip.Text == null ? "" : _ip.Text.Trim();
            if (ip.Length == 0)
            {
                _status.Text = "Впиши IP сервера, например 192.168.1.10 или 192.168.1.10:7777";
                return;
            }
            int port = 7777;
            string host = ip;
            // можно сразу «ip:port»
            int colon = ip.LastIndexOf(':');
            if (colon > 0)
            {
                host = ip.Substring(0, colon);
                // If the port text is not a number, TryParse sets port to 0.
                int.TryParse(ip.Substring(colon + 1), out port);
            }
            JoinTo(host, port);
        }

        /// <summary>
        /// Marks the form busy and logs the attempt. It builds a GameClient with the session token,
        /// the pending room id and the transport choice, then uses up the pending room values,
        /// connects with the player name and avatar, and starts PlayGame on success.
        /// </summary>
        void JoinTo(string host, int port)
        {
            SetBusy(true, "Подключаюсь к " + host + ":" + port + " ...");
            LogConn("join " + host + ":" + port + " room=" + _pendingRoomId);
            var client = new GameClient();
            client.Token = Session.Token;
            client.RoomId = _pendingRoomId;
            // The loopback addresses, including "::1", connect directly; every other host uses
            // WebSocket.
            bool local = (host == "127.0.0.1" || host == "localhost" || host == "::1");
            // локальные адреса — напрямую, остальные через WebSocket
            client.UseWebSocket = !local;
            // The WebSocket port is fixed at 443, while the room port is still passed to Connect.
            client.WsPort = 443;
            // камеру задаёт комната; CHAOS_TPS=1 включает вид от третьего лица принудительно
            client.ForceTps = _pendingTps
                              || Environment.GetEnvironmentVariable("CHAOS_TPS") == "1";
            // the room's choice holds for this one connection only
            _pendingRoomId = "";
            _pendingTps = false;
            // _avatarBytes is null if no avatar was picked.
            if (!client.Connect(host, port, PlayerName(), _avatarBytes))
            {
                SetBusy(false, "Не вышло: " + client.Error);
                return;
            }
            SetBusy(false, "Играем!");
            // There is no local server in this path, so PlayGame gets null and disposes none.
            PlayGame(client, null, host + ":" + port);
        }

        /// <summary>
        /// Hides the menu and pauses polling while the match runs, then disposes the game window,
        /// the client and any server, shows the menu and refreshes the list.
        /// </summary>
        void PlayGame(GameClient client, GameServer server, string where)
        {
            Sfx.Enabled = _sound.Checked;
            var game = new GameForm(client, server, PlayerName(), where);
            game.RoomId = client.RoomId;
            Hide();
            // The room list would call the site on the UI thread in the middle of the match.
            _timer.Stop();
            // ShowDialog blocks until the game window closes; everything after it is teardown.
            game.ShowDialog();
            game.Dispose();
            _timer.Start();
            client.Dispose();
            if (server != null) server.Dispose();
            Show();
            SetBusy(false, "Вышел из игры " + where + ". Готов к новой.");
            RefreshRooms();
        }

        ListBox _sessions;
        Label _account;
        Label _status;
        TextBox _ip;
        CheckBox _sound;
        Button _hostBtn;
        Button _joinBtn;
        Button _refreshBtn;
        PictureBox _avatarPreview;
        Label _avatarHint;
        /// <summary>
        /// LanScanner field.
        /// </summary>
        LanScanner _scanner;
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread.
        /// </summary>
        System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Null until PickAvatar succeeds; afterwards holds the 64×64 PNG bytes.
        /// </summary>
        byte[] _avatarBytes;
        bool _pendingTps;             // выбор камеры для комнаты, в которую входим
        /// <summary>
        /// Holds an Environment.TickCount value; RefreshRooms subtracts it and casts to uint to
        /// measure elapsed time.
        /// </summary>
        long _listTouchedAt;          // когда игрок последний раз трогал список — не дёргаем его обновлением
        /// <summary>
        /// Keyed by the exact list-row text that DoJoinSelected looks up.
        /// </summary>
        readonly Dictionary<string, LanSession> _shown = new Dictionary<string, LanSession>();
        /// <summary>
        /// When rooms exist, _rooms[i] belongs to list row i; RefreshRooms replaces the whole list
        /// each time it runs.
        /// </summary>
        List<RoomInfo> _rooms = new List<RoomInfo>();
        /// <summary>
        /// Set by JoinRoomOnPort and reset to empty by JoinTo, so a later join by IP carries no
        /// room id.
        /// </summary>
        string _pendingRoomId = "";
        string _selectedRoomId = "";   // комнаты по id, не по индексу: список перестраивается раз в 3с
    }
}
