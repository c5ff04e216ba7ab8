/*
 * Shows one player's view of the match in a fixed 1280×720 window and turns keyboard and mouse
 * into input messages. A 16 ms UI timer drains effect events, derives movement and aim, sends them
 * through GameClient and invalidates; OnPaint then renders the client's latest snapshot. Client
 * events raised on the receive thread are marshalled onto the UI thread through Post, so the note
 * lists and avatars are only touched there. Short-lived visuals (kill feed, notices, chat,
 * explosion rings, floating text) are timestamped Note entries that the drawing code expires each
 * frame. Setting AutoShotPath makes the window save one rendered frame and close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ChaosArena
{
    // ---------------------------------------------------------------------
    //  Окно боя: ввод ~60 Гц, отрисовка последнего снимка, эффекты, таблица, лобби
    // ---------------------------------------------------------------------
    public class GameForm : Form
    {
        /// <summary>
        /// When set, OnPaint saves a PNG here once AutoShotFrames snapshot frames have been painted
        /// (at least one) and then closes the window.
        /// </summary>
        public static string AutoShotPath;
        public static int AutoShotFrames;
        public string RoomId = "";

        /// <summary>
        /// All hard-coded layout positions below assume this client size; AutoScaleMode.None in the
        /// constructor keeps it unscaled.
        /// </summary>
        const int ViewW = 1280, ViewH = 720;

        readonly GameClient _client;
        readonly GameServer _server;
        readonly string _hostIP;
        readonly Timer _timer;
        readonly Font _small = new Font("Segoe UI", 9f), _font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                      _big = new Font("Segoe UI", 18f, FontStyle.Bold), _huge = new Font("Segoe UI", 26f, FontStyle.Bold);

        /// <summary>
        /// Held-key flags read by Tick; they are cleared when the window loses focus and, except
        /// _table, when chat opens.
        /// </summary>
        bool _up, _down, _left, _right, _fire, _table;
        Point _mouse;
        /// <summary>
        /// -1 means no previous mouse X yet, so the first move after start cannot rotate the aim.
        /// </summary>
        int _lastMouseX = -1;
        /// <summary>
        /// Aim angle in radians: accumulated from sideways mouse motion in chase view, otherwise
        /// recomputed every tick from the cursor position.
        /// </summary>
        float _aim;
        bool _chatOpen;
        string _chatText = "";
        /// <summary>
        /// -1 means there is no reference HP (dead or not yet seen), which keeps the hit sound from
        /// playing on the first frame alive.
        /// </summary>
        int _lastHp = -1;
        int _frames;
        bool _shotDone, _closing;

        /// <summary>
        /// Decoded avatar images by player id; the form owns and disposes them on each rebuild.
        /// </summary>
        readonly Dictionary<ushort, Image> _avatars = new Dictionary<ushort, Image>();
        readonly List<Note> _feed = new List<Note>();      // лента убийств
        readonly List<Note> _notes = new List<Note>();     // сообщения по центру
        readonly List<Note> _chat = new List<Note>();
        readonly List<Note> _rings = new List<Note>();     // взрывы и метеоры
        readonly List<Note> _floats = new List<Note>();    // всплывающий текст
        Note _banner;

        /// <summary>
        /// Timed entry shared by all effect lists; At is Environment.TickCount in milliseconds,
        /// while X, Y and R are used only by rings and floating text.
        /// </summary>
        class Note
        {
            public string Text = "";
            public Color Color;
            public float X, Y, R;
            public long At;
        }

        // кнопки лобби рисуются сами: без фокуса у дочерних контролов клавиши всегда у окна
        readonly Rectangle _readyBtn = new Rectangle(440, 500, 400, 48);
        /// <summary>
        /// Only drawn and clickable when RoomId is not empty.
        /// </summary>
        readonly Rectangle _friendsBtn = new Rectangle(440, 560, 400, 34);
        /// <summary>
        /// The index of each button is the mode byte sent by SendSetMode and passed to
        /// Sim.ModeSelInfo for its caption.
        /// </summary>
        readonly Rectangle[] _modeBtns =
        {
            new Rectangle(340, 440, 146, 40), new Rectangle(494, 440, 146, 40),
            new Rectangle(648, 440, 146, 40), new Rectangle(802, 440, 146, 40),
        };

        public GameForm(GameClient client, GameServer server, string name, string caption)
        {
            _client = client;
            _server = server;
            if (server != null) _hostIP = server.LocalIP;
            ClientSize = new Size(ViewW, ViewH);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ХАОС-АРЕНА — " + name + " · " + caption;
            BackColor = Pal.Bg0;
            ForeColor = Pal.Text;
            Font = new Font("Segoe UI", 10f);
            AutoScaleMode = AutoScaleMode.None;
            // Full double-buffered user painting avoids flicker when the whole window is
            // invalidated about sixty times a second.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;

            // события приходят из потока приёма — в окно только через BeginInvoke
            _client.OnChatLine += OnChat;
            _client.OnRosterChanged += OnRoster;
            _client.OnDisconnected += OnLost;
            Load += delegate { RebuildAvatars(); };

            // A WinForms timer ticks on the UI thread, so Tick can use the form's fields without
            // locks; 16 ms gives roughly 60 Hz.
            _timer = new Timer { Interval = 16 };
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
        }

        void Post(Action a)
        {
            // Drops the action while closing or before the handle exists, when BeginInvoke could
            // not deliver it, and swallows errors from a handle destroyed in between.
            try { if (!_closing && IsHandleCreated) BeginInvoke(a); } catch { }
        }

        void OnChat(string who, string text)
        {
            // Chat lines are timestamped here and expire after 8 s in DrawHud.
            Post(delegate { _chat.Add(new Note { Text = who + ": " + text, At = Environment.TickCount }); });
        }

        void OnRoster() { Post(RebuildAvatars); }

        void OnLost(string reason)
        {
            Post(delegate
            {
                // Several disconnect notices may be queued; the flag lets only the first show the
                // dialog, and none after the user has closed the window.
                if (_closing) return;
                _closing = true;
                _timer.Stop();
                MessageBox.Show(this, reason, "ХАОС-АРЕНА: соединение закрыто", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set first so that any Post already on its way becomes a no-op, then the handlers are
            // removed so client threads no longer call into this form.
            _closing = true;
            _timer.Stop();
            _client.OnChatLine -= OnChat;
            _client.OnRosterChanged -= OnRoster;
            _client.OnDisconnected -= OnLost;
            base.OnFormClosed(e);
        }

        void RebuildAvatars()
        {
            Proto.RosterEntry[] entries;
            // Copies the roster before use; if that fails the existing avatars stay as they are.
            try { entries = _client.Roster.ToArray(); } catch { return; }
            // Old bitmaps are disposed before the dictionary is refilled, so each rebuild releases
            // the previous images.
            foreach (var img in _avatars.Values) img.Dispose();
            _avatars.Clear();
            foreach (var r in entries)
            {
                if (r.Avatar == null || r.Avatar.Length == 0) continue;
                try
                {
                    // Image.FromStream needs its stream for the image's lifetime, so the image is
                    // copied into a new Bitmap and the stream can be disposed; entries that fail
                    // to decode are skipped and drawn as plain circles.
                    using (var ms = new MemoryStream(r.Avatar))
                    using (var img = Image.FromStream(ms))
                        _avatars[r.Id] = new Bitmap(img);
                }
                catch { }
            }
        }

        // ---------------- ввод

        bool ChaseView(Snapshot s, PlayerSnap me) { return me != null && me.Alive && (s.Chase || _client.ForceTps); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Tab иначе уходит на переключение фокуса
            if (keyData == Keys.Tab && !_chatOpen) { _table = true; return true; }
            // Tab is caught here and turns the table on; releasing it clears the flag through
            // HoldKey in OnKeyUp; while chat is open Tab passes through.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Every key is marked handled so the form alone interprets it.
            e.Handled = true;
            if (_chatOpen)
            {
                // Enter sends the trimmed text and closes the line, Escape discards it, Backspace
                // removes the last character.
                if (e.KeyCode == Keys.Enter) { _client.SendChat(_chatText.Trim()); _chatOpen = false; }
                else if (e.KeyCode == Keys.Escape) _chatOpen = false;
                else if (e.KeyCode == Keys.Back && _chatText.Length > 0) _chatText = _chatText.Substring(0, _chatText.Length - 1);
                return;
            }
            // Held keys are handled first and end the method; only the other keys reach the
            // switch.
            if (HoldKey(e.KeyCode, true)) return;
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    _chatOpen = true; _chatText = "";
                    // Movement and fire are cleared so the player stops while typing; key-ups
                    // still reach HoldKey, so flags stay correct.
                    _up = _down = _left = _right = _fire = false;
                    break;
                case Keys.F1:
                    Sfx.Enabled = !Sfx.Enabled;
                    Notice(Sfx.Enabled ? "звук включён" : "звук выключен", Pal.Dim);
                    break;
                case Keys.F12: SaveScreenshot(); break;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            HoldKey(e.KeyCode, false);
        }

        // клавиши, которые действуют, пока их держат
        bool HoldKey(Keys k, bool down)
        {
            switch (k)
            {
                case Keys.W: _up = down; break;
                case Keys.S: _down = down; break;
                case Keys.A: _left = down; break;
                case Keys.D: _right = down; break;
                case Keys.Tab: _table = down; break;
                default: return false;
            }
            return true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Only printable characters are added, up to 160 of them.
            if (_chatOpen && !char.IsControl(e.KeyChar) && _chatText.Length < 160) _chatText += e.KeyChar;
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Key-up events are missed while another window has focus, so every held flag is
            // cleared to avoid stuck movement.
            _up = _down = _left = _right = _fire = _table = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // In chase view each pixel of sideways motion turns the aim by 0.008 rad, so a
            // 100-pixel move turns it by 0.8 rad, about 46°.
            var s = _client.Latest;
            // в виде из-за спины прицел крутит движение мыши вбок
            if (s != null && ChaseView(s, s.Find(_client.MyId)) && _lastMouseX >= 0) _aim = MathX.NormAngle(_aim + (e.X - _lastMouseX) * 0.008f);
            _lastMouseX = e.X;
            _mouse = e.Location;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var s = _client.Latest;
            if (s == null) return;
            // Lobby buttons take the click first; a click on none of them falls through to normal
            // firing.
            if (s.Lobby && LobbyClick(e.Location)) return;
            var me = s.Find(_client.MyId);
            // With the ban hammer, the click is converted to world coordinates and the first other
            // living player in the same scene within the player radius plus 10 receives a ban
            // request instead of a shot.
            if (me != null && me.Hammer)
            {
                PointF w = ToWorld(s, me, e.Location);
                foreach (var p in s.Players)
                {
                    if (p.Id == me.Id || !p.Alive || p.Scene != me.Scene) continue;
                    if (MathX.Dist(w.X, w.Y, p.X, p.Y) <= World.BasePlayerR * s.SizeMul + 10f) { _client.SendBan(p.Id); return; }
                }
            }
            _fire = true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) _fire = false;
        }

        /// <summary>
        /// Tested in order ready, mode, friends; the friends dialog is modal and returns only when
        /// closed.
        /// </summary>
        bool LobbyClick(Point pt)
        {
            if (_readyBtn.Contains(pt)) { _client.SendReady(); return true; }
            for (int i = 0; i < _modeBtns.Length; i++)
                if (_modeBtns[i].Contains(pt)) { _client.SendSetMode((byte)i); return true; }
            if (RoomId.Length > 0 && _friendsBtn.Contains(pt))
            {
                using (var f = new FriendsForm(RoomId)) f.ShowDialog(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drains effects, sends one input message per tick while the local player is in the
        /// snapshot, then requests a repaint.
        /// </summary>
        void Tick()
        {
            var fx = _client.TakeFx();
            if (fx != null) foreach (var f in fx) OnFx(f);
            var s = _client.Latest;
            var me = s != null ? s.Find(_client.MyId) : null;
            if (me != null)
            {
                // Each axis is -1, 0 or 1; y grows downward, so W gives my = -1.
                float mx = (_right ? 1 : 0) - (_left ? 1 : 0), my = (_down ? 1 : 0) - (_up ? 1 : 0);
                if (ChaseView(s, me))
                {
                    // W — по прицелу, A/D — вбок от него
                    float fx0 = (float)Math.Cos(_aim), fy0 = (float)Math.Sin(_aim);
                    // Rotates the key vector into the aim frame: with aim 0, W gives (1, 0) along
                    // the aim and D gives (0, 1), perpendicular to it.
                    float wx = fx0 * -my - fy0 * mx, wy = fy0 * -my + fx0 * mx;
                    mx = wx; my = wy;
                }
                else
                {
                    // Outside chase view the aim points from the player toward the cursor in world
                    // space.
                    PointF w = ToWorld(s, me, _mouse);
                    _aim = (float)Math.Atan2(w.Y - me.Y, w.X - me.X);
                }
                bool firing = _fire && !_chatOpen;
                // Axes are scaled to ±127; in top view a diagonal is not normalised, so W+D sends
                // (127, -127), while the chase-view vector is already of unit length.
                _client.SendInput(firing ? (byte)1 : (byte)0, (sbyte)MathX.Clamp((int)(mx * 127), -127, 127),
                    (sbyte)MathX.Clamp((int)(my * 127), -127, 127), _aim);
                if (firing && me.Alive) Sfx.Play("shoot", 110);
                // The hit sound plays only when HP dropped since the previous tick while still
                // alive.
                if (_lastHp >= 0 && me.Hp < _lastHp && me.Alive) Sfx.Play("hit", 120);
                _lastHp = me.Alive ? me.Hp : -1;
            }
            Invalidate();
        }

        // ---------------- эффекты

        void Notice(string text, Color c) { _notes.Add(new Note { Text = text, Color = c, At = Environment.TickCount }); }

        /// <summary>
        /// Turns server effect events into visuals and sounds; unknown type codes are ignored.
        /// </summary>
        void OnFx(Fx f)
        {
            long now = Environment.TickCount;
            switch (f.Type)
            {
                case 1:
                    string w = Weapons.Get(f.Weapon).Name;
                    // An empty killer name marks a death without a killer; otherwise the line
                    // shows killer, weapon name and victim.
                    _feed.Add(new Note { Text = f.A.Length > 0 ? f.A + "  [" + w + "]  " + f.B : f.B + " погиб сам", Color = Pal.Text, At = now });
                    break;
                case 2:
                case 11:
                    // Both types draw an expanding ring at the event position, told apart only by
                    // colour.
                    _rings.Add(new Note { X = f.X, Y = f.Y, R = f.R, Color = f.Type == 11 ? Pal.Hammer : Color.FromArgb(255, 122, 60), At = now });
                    Sfx.Play("boom", 80);
                    break;
                case 4:
                    var ev = ChaosArena.Events.Get((byte)f.I);
                    // A new event banner replaces any previous one and is shown for 3.5 s.
                    _banner = new Note { Text = "СОБЫТИЕ: " + ev.Name + " — " + ev.Desc, Color = ev.Color, At = now };
                    Sfx.Play("event", 200);
                    break;
                case 5: Notice("событие закончилось: " + ChaosArena.Events.Get((byte)f.I).Name, Pal.Dim); break;
                case 6: Notice("МОЛОТ БАНА у игрока " + f.A, Pal.Hammer); Sfx.Play("ban", 200); break;
                case 7: Notice(f.A + " забанил " + f.B + " на 5 минут", Pal.Danger); Sfx.Play("ban", 200); break;
                case 8: Notice("раунд выиграл " + f.A, Pal.Good); Sfx.Play("round", 300); break;
                case 9: Notice("новый раунд!", Pal.Accent); Sfx.Play("round", 300); break;
                case 10: Notice(f.A, Pal.Warn); break;
                case 12: Notice(f.A + " разбанен", Pal.Good); break;
                case 13:
                    _floats.Add(new Note { Text = f.A, X = f.X, Y = f.Y, Color = Pal.Good, At = now });
                    Sfx.Play("pickup", 100);
                    break;
                case 14: Notice("зона начинает сужаться!", Pal.ZoneRing); Sfx.Play("zone", 500); break;
                case 15: Notice(f.A + " вернулся в игру", Pal.Good); break;
                case 16: Notice(f.A + " теперь наблюдает", Pal.Dim); break;
            }
        }

        /// <summary>
        /// Drops entries older than ms, then removes the oldest from the front until at most max
        /// remain; for example 8 live entries with max 6 lose the first two, which relies on
        /// entries being appended in time order.
        /// </summary>
        static void Expire(List<Note> list, int ms, int max)
        {
            long now = Environment.TickCount;
            list.RemoveAll(n => now - n.At > ms);
            if (list.Count > max) list.RemoveRange(0, list.Count - max);
        }

        // ---------------- камера

        static SizeF ArenaSize(Snapshot s, byte scene)
        {
            // Scene 1 always uses the respawn arena size; scene 0 depends on the mode.
            if (scene == 1) return new SizeF(World.RespW, World.RespH);
            return s.Mode == (byte)GameMode.BattleRoyale ? new SizeF(World.BrW, World.BrH) : new SizeF(World.ChaosW, World.ChaosH);
        }

        /// <summary>
        /// Builds the world-to-screen matrix. By default the whole arena is centred and fitted: for
        /// a 2000×1000 arena k = min(0.64, 0.72) = 0.64.
        /// </summary>
        Matrix View(Snapshot s, PlayerSnap me)
        {
            byte scene = me != null ? me.Scene : (byte)0;
            SizeF a = ArenaSize(s, scene);
            float cx = a.Width / 2, cy = a.Height / 2, sx = ViewW / 2f, sy = ViewH / 2f;
            float k = Math.Min(ViewW / a.Width, ViewH / a.Height), rot = 0;
            // Chase view follows the player at scale 1, placed 64% down the window and rotated so
            // the aim points up: aim 0 gives -90°.
            if (ChaseView(s, me))
            {
                cx = me.X; cy = me.Y; sy = ViewH * 0.64f; k = 1f;
                rot = -90f - _aim * 180f / MathX.Pi;
            }
            else if (me != null && me.Alive && scene == 0 && s.Mode == (byte)GameMode.BattleRoyale)
            {
                // On the main battle royale scene a living player is followed at scale 1 without
                // rotation.
                cx = me.X; cy = me.Y; k = 1f;
            }
            var m = new Matrix();
            m.Translate(sx, sy);
            m.Rotate(rot);
            m.Scale(k, k);
            // These calls prepend, so a point is first moved by -centre, then scaled, rotated and
            // finally shifted to the screen anchor.
            m.Translate(-cx, -cy);
            if (s.Tps && me != null && me.Alive)
            {
                // наклон: мир сплющен по вертикали вокруг своего игрока
                PointF own = OnScreen(m, me.X, me.Y);
                // Appended operations act after the view: the picture is squashed to 60% height
                // around the player's screen point, which itself stays in place.
                m.Translate(-own.X, -own.Y, MatrixOrder.Append);
                m.Scale(1f, 0.6f, MatrixOrder.Append);
                m.Translate(own.X, own.Y, MatrixOrder.Append);
            }
            return m;
        }

        /// <summary>
        /// Inverts a fresh view matrix to map a window point back to world coordinates; the matrix
        /// is disposed afterwards.
        /// </summary>
        PointF ToWorld(Snapshot s, PlayerSnap me, Point screen)
        {
            var pts = new[] { new PointF(screen.X, screen.Y) };
            using (var m = View(s, me))
            {
                m.Invert();
                m.TransformPoints(pts);
            }
            return pts[0];
        }

        // ---------------- отрисовка

        protected override void OnPaint(PaintEventArgs e)
        {
            var s = _client.Latest;
            Render(e.Graphics, s);
            if (s == null) return;
            _frames++;
            // Counts only frames painted with a snapshot, so the waiting screen never ends up in
            // the automatic screenshot.
            if (AutoShotPath != null && !_shotDone && _frames >= Math.Max(1, AutoShotFrames))
            {
                _shotDone = true;
                // Saving and closing are deferred so they do not run inside the paint handler.
                BeginInvoke((Action)delegate
                {
                    try { SaveTo(AutoShotPath); } catch (Exception ex) { Console.Error.WriteLine("автоскриншот не сохранён: " + ex.Message); }
                    Close();
                });
            }
        }

        /// <summary>
        /// Renders the current snapshot again into an off-screen bitmap of the view size instead of
        /// copying the window.
        /// </summary>
        void SaveTo(string path)
        {
            using (var bmp = new Bitmap(ViewW, ViewH))
            {
                using (var g = Graphics.FromImage(bmp)) Render(g, _client.Latest);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        void SaveScreenshot()
        {
            try
            {
                // скриншоты лежат в папке игры (об этом предупреждает деинсталлятор)
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "screenshots");
                Directory.CreateDirectory(dir);
                // The name carries the time to the second, so two shots within one second get the
                // same path.
                string path = Path.Combine(dir, "chaos-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                SaveTo(path);
                Notice("скриншот: " + path, Pal.Accent);
            }
            catch (Exception ex) { Notice("скриншот не сохранён: " + ex.Message, Pal.Danger); }
        }

        /// <summary>
        /// Order matters: world under the camera transform, then screen-space labels, fog over
        /// them, then HUD, lobby and table on top.
        /// </summary>
        void Render(Graphics g, Snapshot s)
        {
            g.Clear(Pal.Bg0);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (s == null)
            {
                Center(g, "жду снимок мира от сервера…", _big, Pal.Dim, ViewH / 2 - 20);
                return;
            }
            var me = s.Find(_client.MyId);
            byte scene = me != null ? me.Scene : (byte)0;
            using (var view = View(s, me))
            {
                g.Transform = view;
                DrawWorld(g, s, scene);
                g.ResetTransform();
                DrawLabels(g, s, scene, view);
                if (s.Fog && me != null && me.Alive) DrawFog(g, OnScreen(view, me.X, me.Y));
            }
            DrawHud(g, s, me);
            if (s.Lobby) DrawLobby(g, s);
            if (_table) DrawTable(g, s);
        }

        void DrawWorld(Graphics g, Snapshot s, byte scene)
        {
            SizeF a = ArenaSize(s, scene);
            // Floor, grid every 100 units and border are drawn in world units, so the camera
            // transform scales and rotates them.
            using (var floor = new SolidBrush(Pal.Bg1)) g.FillRectangle(floor, 0, 0, a.Width, a.Height);
            using (var grid = new Pen(Pal.Grid, 1f))
            {
                for (float x = 100; x < a.Width; x += 100) g.DrawLine(grid, x, 0, x, a.Height);
                for (float y = 100; y < a.Height; y += 100) g.DrawLine(grid, 0, y, a.Width, y);
            }
            using (var edge = new Pen(Pal.Accent, 3f)) g.DrawRectangle(edge, 0, 0, a.Width, a.Height);
            var walls = scene == 1 ? s.WallsResp : s.WallsMain;
            if (walls != null)
                using (var wb = new SolidBrush(Color.FromArgb(44, 56, 80)))
                using (var wp = new Pen(Color.FromArgb(90, 110, 150), 2f))
                    foreach (var w in walls) { g.FillRectangle(wb, w.X, w.Y, w.W, w.H); g.DrawRectangle(wp, w.X, w.Y, w.W, w.H); }

            // The zone appears only on the main scene: a solid ring for the current circle and a
            // dashed one for the target.
            if (s.HasZone && s.Zone != null && scene == 0)
            {
                var z = s.Zone;
                using (var ring = new Pen(Pal.ZoneRing, 6f)) g.DrawEllipse(ring, z.CX - z.R, z.CY - z.R, z.R * 2, z.R * 2);
                using (var target = new Pen(Color.FromArgb(200, Pal.Text), 3f) { DashStyle = DashStyle.Dash })
                    g.DrawEllipse(target, z.TargetCX - z.TargetR, z.TargetCY - z.TargetR, z.TargetR * 2, z.TargetR * 2);
            }

            foreach (var pk in s.Pickups)
            {
                if (pk.Scene != scene) continue;
                if (pk.Kind == 0)
                    using (var pb = new SolidBrush(Color.FromArgb(232, 196, 107))) g.FillEllipse(pb, pk.X - 13, pk.Y - 13, 26, 26);
                else
                    using (var wb = new SolidBrush(Pal.Accent)) g.FillRectangle(wb, pk.X - 11, pk.Y - 11, 22, 22);
            }

            foreach (var b in s.Bullets)
            {
                if (b.Scene != scene) continue;
                using (var bb = new SolidBrush(Weapons.Get(b.Weapon).Color)) g.FillEllipse(bb, b.X - b.R, b.Y - b.R, b.R * 2, b.R * 2);
            }

            // All players share one radius scaled by the snapshot's SizeMul, which is also used
            // for hammer hit-testing.
            float r = World.BasePlayerR * s.SizeMul;
            foreach (var p in s.Players)
            {
                if (p.Scene != scene || !p.Alive) continue;
                var rect = new RectangleF(p.X - r, p.Y - r, r * 2, r * 2);
                using (var body = new SolidBrush(Pal.ForPlayer(p.Id))) g.FillEllipse(body, rect);
                Image av;
                if (_avatars.TryGetValue(p.Id, out av))
                {
                    // The graphics state is saved so the circular avatar clip is removed before
                    // the next drawing.
                    var state = g.Save();
                    using (var clip = new GraphicsPath()) { clip.AddEllipse(rect); g.SetClip(clip, CombineMode.Intersect); }
                    g.DrawImage(av, rect);
                    g.Restore(state);
                }
                if (p.Slowed) using (var ice = new SolidBrush(Color.FromArgb(120, 150, 220, 255))) g.FillEllipse(ice, rect);
                using (var barrel = new Pen(Pal.Text, 4f))
                    g.DrawLine(barrel, p.X, p.Y, p.X + (float)Math.Cos(p.Aim) * (r + 12), p.Y + (float)Math.Sin(p.Aim) * (r + 12));
                if (p.Hammer) using (var hp = new Pen(Pal.Hammer, 4f)) g.DrawEllipse(hp, p.X - r - 7, p.Y - r - 7, r * 2 + 14, r * 2 + 14);
                if (p.Id == _client.MyId) using (var mine = new Pen(Color.White, 3f)) g.DrawEllipse(mine, rect);
            }

            long now = Environment.TickCount;
            // A ring grows from 40% to 100% of its radius over 450 ms while fading: at 225 ms it
            // is 0.7 R with alpha 127.
            Expire(_rings, 450, 60);
            foreach (var ring in _rings)
            {
                float t = (now - ring.At) / 450f;
                float rr = ring.R * (0.4f + 0.6f * t);
                using (var rp = new Pen(Color.FromArgb((int)(255 * (1 - Math.Min(1f, t))), ring.Color), 5f))
                    g.DrawEllipse(rp, ring.X - rr, ring.Y - rr, rr * 2, rr * 2);
            }
        }

        static PointF OnScreen(Matrix view, float x, float y)
        {
            var pts = new[] { new PointF(x, y) };
            view.TransformPoints(pts);
            return pts[0];
        }

        // имена и полоски здоровья — в экранных координатах, чтобы поворот камеры их не крутил
        void DrawLabels(Graphics g, Snapshot s, byte scene, Matrix view)
        {
            foreach (var p in s.Players)
            {
                if (p.Scene != scene || !p.Alive) continue;
                PointF at = OnScreen(view, p.X, p.Y);
                string label = p.Id == _client.MyId ? p.Name + " (ты)" : p.Name;
                SizeF sz = g.MeasureString(label, _small);
                using (var nb = new SolidBrush(Pal.ForPlayer(p.Id))) g.DrawString(label, _small, nb, at.X - sz.Width / 2, at.Y - 46);
                using (var back = new SolidBrush(Color.FromArgb(160, 0, 0, 0))) g.FillRectangle(back, at.X - 20, at.Y - 30, 40, 5);
                // The bar is 40 px at 100 HP, so 50 HP fills 20 px; at 35 HP or less it turns to
                // the danger colour.
                using (var hpb = new SolidBrush(p.Hp > 35 ? Pal.Good : Pal.Danger)) g.FillRectangle(hpb, at.X - 20, at.Y - 30, 40 * p.Hp / 100f, 5);
            }
            long now = Environment.TickCount;
            Expire(_floats, 1200, 30);
            foreach (var f in _floats)
            {
                PointF at = OnScreen(view, f.X, f.Y);
                // Floating text rises 0.04 px per millisecond, about 48 px over its 1.2 s life.
                using (var fb = new SolidBrush(f.Color)) g.DrawString(f.Text, _font, fb, at.X - 30, at.Y - 30 - (now - f.At) * 0.04f);
            }
        }

        void DrawFog(Graphics g, PointF at)
        {
            // With alternate fill, the ellipse inside the full-window rectangle is left unfilled,
            // giving a 380-pixel clear circle around the player.
            using (var path = new GraphicsPath { FillMode = FillMode.Alternate })
            using (var dark = new SolidBrush(Color.FromArgb(236, 6, 8, 12)))
            {
                path.AddRectangle(new Rectangle(0, 0, ViewW, ViewH));
                path.AddEllipse(at.X - 190, at.Y - 190, 380, 380);
                g.FillPath(dark, path);
            }
        }

        static string Clock(int ms)
        {
            // Negative times show as 0:00; 75500 ms gives 75 s and "1:15".
            int sec = Math.Max(0, ms) / 1000;
            return (sec / 60) + ":" + (sec % 60).ToString("00");
        }

        void Write(Graphics g, string text, Font f, Color c, float x, float y)
        {
            // A dark copy offset by one pixel serves as a drop shadow.
            using (var sh = new SolidBrush(Color.FromArgb(200, 0, 0, 0))) g.DrawString(text, f, sh, x + 1, y + 1);
            using (var b = new SolidBrush(c)) g.DrawString(text, f, b, x, y);
        }

        void Center(Graphics g, string text, Font f, Color c, float y)
        {
            Write(g, text, f, c, (ViewW - g.MeasureString(text, f).Width) / 2, y);
        }

        void DrawHud(Graphics g, Snapshot s, PlayerSnap me)
        {
            // The panel is taller when the zone adds two extra lines.
            using (var panel = new SolidBrush(Color.FromArgb(190, Pal.Panel))) g.FillRectangle(panel, 10, 10, 330, s.HasZone ? 122 : 86);
            float y = 16;
            if (me != null)
            {
                var w = Weapons.Get(me.Weapon);
                Write(g, "HP " + me.Hp + "  ·  " + w.Name + " [" + w.Tag + "]", _font, me.Hp > 35 ? Pal.Text : Pal.Danger, 18, y);
                Write(g, "убийств " + me.Kills + "  ·  смертей " + me.Deaths, _small, Pal.Dim, 18, y += 22);
            }
            Write(g, World.ModeName((GameMode)s.Mode) + "  ·  " + (s.Lobby ? "лобби" : s.Phase == 0 ? "до конца раунда " + Clock(s.TimeLeft) : "перерыв"), _small, Pal.Accent, 18, y += 20);
            if (s.HasZone && s.Zone != null)
            {
                Write(g, "в игре " + s.AliveMain + "  ·  на арене возрождения " + s.AliveRespawn, _small, Pal.Text, 18, y += 20);
                Write(g, "зона: стадия " + s.Zone.Stage + "  ·  " + (s.Zone.MsLeft / 1000) + " с", _small, Pal.ZoneRing, 18, y += 20);
            }

            // активные события справа
            float ey = 16;
            foreach (var es in s.Events)
            {
                var d = ChaosArena.Events.Get(es.Id);
                // Adding 1 rounds the remaining time up: 2500 ms shows 3 s and anything below 1000
                // ms shows 1 s.
                Write(g, d.Name + "  " + (es.MsLeft / 1000 + 1) + " с", _font, d.Color, ViewW - 340, ey);
                Write(g, d.Desc, _small, Pal.Dim, ViewW - 340, ey + 20);
                ey += 44;
            }

            // Running vertical cursor shared by the status messages and the notices below them.
            float cy = 150;
            if (me != null)
            {
                if (s.Invert) { Center(g, "управление перевёрнуто", _font, Pal.Warn, cy); cy += 26; }
                if (me.Hammer) { Center(g, "У ТЕБЯ МОЛОТ БАНА — кликни по игроку", _big, Pal.Hammer, cy); cy += 36; }
                if (me.Alive && me.Scene == 1)
                { Center(g, "арена возрождения: фрагов " + me.RespawnKills + " из " + Sim.RespawnKillsToReturn + " до возвращения", _font, Pal.Warn, cy); cy += 26; }
                if (me.State == 1) Center(g, "возрождение…", _huge, Pal.Dim, ViewH / 2 - 20);
                if (me.State == PlayerState.Banned)
                {
                    Center(g, "ТЫ ЗАБАНЕН: ещё " + Clock((int)me.BanMs), _huge, Pal.Danger, ViewH / 2 - 40);
                    Center(g, "забанил " + me.BanBy, _font, Pal.Text, ViewH / 2 + 6);
                }
                if (me.State == PlayerState.Spectator && !s.Lobby) Center(g, "ты наблюдаешь — вступишь в следующем раунде", _big, Pal.Dim, ViewH - 120);
            }
            if (s.Phase == 1)
                Center(g, "раунд выиграл " + s.Winner + " · новый через " + (s.TimeLeft / 1000 + 1) + " с", _huge, Pal.Good, ViewH / 2 - 100);

            long now = Environment.TickCount;
            // The banner lasts 3.5 s; at most five notices are kept, each for 4.5 s.
            if (_banner != null && now - _banner.At < 3500) Center(g, _banner.Text, _big, _banner.Color, 100);
            Expire(_notes, 4500, 5);
            foreach (var n in _notes) { Center(g, n.Text, _font, n.Color, cy); cy += 24; }

            Expire(_feed, 6000, 6);
            // The kill feed starts just under the active event list, so its position moves with
            // the number of events.
            float fy = ey + 6;
            foreach (var n in _feed)
            {
                float fw = g.MeasureString(n.Text, _small).Width;
                Write(g, n.Text, _small, n.Color, ViewW - 16 - fw, fy);
                fy += 20;
            }

            Expire(_chat, 8000, 6);
            // Chat is anchored above the input line and grows upward as lines are added.
            float chy = ViewH - 60 - _chat.Count * 20;
            foreach (var n in _chat) { Write(g, n.Text, _small, Pal.Text, 16, chy); chy += 20; }
            if (_chatOpen)
            {
                using (var cb = new SolidBrush(Color.FromArgb(220, Pal.Panel))) g.FillRectangle(cb, 10, ViewH - 38, 640, 28);
                Write(g, "чат: " + _chatText + "_", _font, Pal.Text, 16, ViewH - 34);
            }
            // Host details appear only when this process also runs the server.
            if (_server != null)
            {
                string host = "ты хост · " + _hostIP + ":" + _server.Port + " · игроков " + _server.PlayerCount;
                Write(g, host, _small, Pal.Dim, ViewW - 16 - g.MeasureString(host, _small).Width, ViewH - 26);
            }
        }

        void DrawButton(Graphics g, Rectangle r, string text, Color border)
        {
            using (var b = new SolidBrush(Color.FromArgb(30, 40, 58))) g.FillRectangle(b, r);
            using (var p = new Pen(border, 2f)) g.DrawRectangle(p, r);
            SizeF sz = g.MeasureString(text, _font);
            Write(g, text, _font, Pal.Text, r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2);
        }

        void DrawLobby(Graphics g, Snapshot s)
        {
            using (var panel = new SolidBrush(Color.FromArgb(235, Pal.Panel))) g.FillRectangle(panel, 320, 90, 640, 520);
            Center(g, "ЛОББИ — " + World.ModeName((GameMode)s.Mode), _big, Pal.Accent, 104);
            float y = 150;
            foreach (var p in s.Players)
            {
                // The 4 bit of Flags is shown as ready here and in the table.
                bool ready = (p.Flags & 4) != 0;
                Write(g, (ready ? "✔ " : "… ") + p.Name, _font, Pal.ForPlayer(p.Id), 360, y);
                Write(g, ready ? "готов" : "ждём", _small, ready ? Pal.Good : Pal.Dim, 820, y + 2);
                y += 24;
                // The list stops once y passes 400 so names do not overlap the mode label at 418.
                if (y > 400) break;
            }
            Write(g, "режим следующего раунда:", _small, Pal.Dim, 340, 418);
            for (byte i = 0; i < _modeBtns.Length; i++)
            {
                GameMode m; bool tps;
                Sim.ModeSelInfo(i, out m, out tps);
                DrawButton(g, _modeBtns[i], World.ModeName(m) + (tps ? " · 3л" : ""), Pal.Dim);
            }
            DrawButton(g, _readyBtn, "ГОТОВ", Pal.Good);
            if (RoomId.Length > 0) DrawButton(g, _friendsBtn, "ДРУЗЬЯ", Pal.Accent);
        }

        void DrawTable(Graphics g, Snapshot s)
        {
            var rows = new List<PlayerSnap>(s.Players);
            // Sorted by kills, highest first; List.Sort is not stable, so players with equal kills
            // may change order between frames.
            rows.Sort((a, b) => b.Kills.CompareTo(a.Kills));
            // A 60-pixel header plus 30 pixels for each player row.
            int h = 60 + rows.Count * 30;
            using (var panel = new SolidBrush(Color.FromArgb(235, Pal.Panel))) g.FillRectangle(panel, 290, 80, 700, h);
            Write(g, "игрок", _small, Pal.Dim, 350, 90);
            Write(g, "убийств", _small, Pal.Dim, 640, 90);
            Write(g, "смертей", _small, Pal.Dim, 720, 90);
            Write(g, "состояние", _small, Pal.Dim, 810, 90);
            float y = 120;
            foreach (var p in rows)
            {
                Image av;
                if (_avatars.TryGetValue(p.Id, out av)) g.DrawImage(av, 310, y, 24, 24);
                else using (var b = new SolidBrush(Pal.ForPlayer(p.Id))) g.FillEllipse(b, 310, y, 24, 24);
                Write(g, p.Name, _font, Pal.ForPlayer(p.Id), 350, y + 2);
                Write(g, p.Kills.ToString(), _font, Pal.Text, 650, y + 2);
                Write(g, p.Deaths.ToString(), _font, Pal.Text, 730, y + 2);
                string st;
                // Dead, banned and spectating states come first; any other player is labelled by
                // scene.
                if (p.State == 1) st = "мёртв";
                else if (p.State == PlayerState.Banned) st = "бан " + Clock((int)p.BanMs);
                else if (p.State == PlayerState.Spectator) st = s.Lobby && (p.Flags & 4) != 0 ? "готов" : "смотрит";
                else st = p.Scene == 1 ? "арена возрождения" : "в бою";
                Write(g, st, _small, Pal.Dim, 810, y + 4);
                y += 30;
            }
        }
    }
}
