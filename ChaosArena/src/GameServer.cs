/*
 * Hosts one authoritative match. A TCP listener accepts clients, and each client becomes a
 * ClientConn that calls back into Join, OnInput, OnChat, OnReady, OnSetMode, OnBanRequest and
 * OnConnClosed. A tick thread advances the shared Sim in fixed 16 ms steps and fans out snapshot
 * and effect frames to the broadcast list. Two locks split the state. _simLock guards Sim, the bot
 * counter, the ban table and the effect buffer, while _connLock guards only the broadcast list.
 * Every method here takes them one after the other and never nests them. Start must succeed before
 * anything runs, and Dispose stops it all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ChaosArena
{
    // Авторитетный сервер: одна симуляция на всех, снимок рассылается всем
    // клиентам каждые два 16-мс шага. Задержка клиента не тормозит
    // симуляцию других — каждый рендерит свой экран.
    public class GameServer : IDisposable
    {
        /// <summary>
        /// Handed to LanBeacon together with the game Port. It is kept separate from Port, which
        /// carries chat and play.
        /// </summary>
        public const int LanPort = 47777;

        /// <summary>
        /// Replaced wholesale by Start. The constructor builds one so that PlayerCount and the
        /// setters work before Start.
        /// </summary>
        public Sim Sim;
        public GameMode Mode;
        /// <summary>
        /// Volatile, so the tick and accept loops see Dispose clear it without taking a lock.
        /// </summary>
        public volatile bool Running;

        public event Action<string> Log;
        /// <summary>
        /// Copies the delegate first, so a handler removed on another thread cannot turn it null
        /// between the check and the call.
        /// </summary>
        private void Say(string text) { var a = Log; if (a != null) a(text); }

        public int Port = 7777;               // TCP чата/игры
        public string SessionName = "ХАОС-АРЕНА";
        public string LastError = "";

        private readonly object _simLock = new object();
        private readonly object _connLock = new object();
        private readonly List<ClientConn> _conns = new List<ClientConn>();
        private TcpListener _listener;
        private Thread _tickThread;
        private Thread _acceptThread;
        private LanBeacon _beacon;
        private Stopwatch _clock;

        // бан на 5 минут привязан к паре (IP, имя)
        private readonly Dictionary<string, DateTime> _bans = new Dictionary<string, DateTime>();

        public GameServer()
        {
            Sim = new Sim(GameMode.Chaos, (uint)Environment.TickCount);
        }

        /// <summary>
        /// Locked because the beacon calls this from its own thread while the tick thread mutates
        /// Sim.
        /// </summary>
        public int PlayerCount { get { lock (_simLock) return Sim.Players.Count; } }
        public string LocalIP { get { return NetInfo.LocalIPv4(); } }

        /// <summary>
        /// If the port cannot be bound, it returns false with error set, and no Sim, thread or
        /// beacon is created. A roundSeconds of 5 or less keeps the Sim's default round. For
        /// example, 90 gives RoundMs 90000, with the end set 90000 ms after Now.
        /// </summary>
        public bool Start(int port, string sessionName, int bots, GameMode mode, int roundSeconds, out string error)
        {
            error = "";
            Port = port; Mode = mode;
            SessionName = string.IsNullOrEmpty(sessionName) ? "ХАОС-АРЕНА" : sessionName;
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
            }
            catch (Exception ex)
            {
                LastError = "Порт " + port + " недоступен: " + ex.Message;
                error = LastError;
                return false;
            }

            // Multiplication binds tighter than XOR, so the port product is mixed into the tick
            // count. Servers on different ports started in the same tick therefore get different
            // seeds.
            Sim = new Sim(mode, (uint)(Environment.TickCount ^ port * 7919));
            if (roundSeconds > 5)           // своя длина раунда
            {
                Sim.RoundMs = roundSeconds * 1000;
                Sim.RoundEndsAt = Sim.Now + Sim.RoundMs;
            }

            // Bots are added before any thread starts, so the first tick already sees them. Their
            // roster broadcasts reach nobody, since _conns is still empty.
            for (int i = 0; i < bots; i++) AddBot();

            Running = true;
            _clock = Stopwatch.StartNew();
            // Background threads, so a process exit is not held up by these loops.
            _tickThread = new Thread(TickLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal };
            _tickThread.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            _acceptThread.Start();

            // The lambda reads the live count each time, not the count at start.
            _beacon = new LanBeacon(port, LanPort, SessionName, () => PlayerCount);
            _beacon.Start();

            Say("Сервер запущен на порту " + port + ", режим: " + World.ModeName(mode) + ", ботов: " + bots);
            return true;
        }

        private int _botCount;
        public void AddBot()
        {
            SimPlayer bot;
            lock (_simLock)
            {
                bot = Sim.AddPlayer(BotBrain.NextName());
                bot.IsBot = true;
                // Skill cycles through five levels: 0.35, 0.47, 0.59, 0.71, 0.83. The sixth bot
                // returns to 0.35.
                bot.BotSkill = 0.35f + (_botCount % 5) * 0.12f;
                _botCount++;
            }
            // Sent after the sim lock is released, because BroadcastRoster takes it again.
            BroadcastRoster();
        }

        public void SetZoneTiming(int holdMs, int shrinkMs)
        {
            lock (_simLock)
            {
                // A non-positive value leaves that timing unchanged; a new hold restarts the current one.
                if (holdMs > 0) { Sim.ZoneHoldMs = holdMs; Sim.ZoneHoldUntil = Sim.Now + holdMs; }
                if (shrinkMs > 0) Sim.ZoneShrinkMs = shrinkMs;
            }
        }
        /// <summary>
        /// These setters take the sim lock so they can be called from a non-tick thread.
        /// </summary>
        public void SetZoneRadius(float r) { lock (_simLock) Sim.ZoneR = r; }
        public void ForceEvent(byte id) { lock (_simLock) Sim.ForceEvent(id); }

        public void ForceHammerTo(ushort playerId)
        {
            lock (_simLock) Sim.GrantHammerTo(playerId);
        }

        /// <summary>
        /// Keeps at most 16 non-control characters and then trims, so the result can be shorter
        /// than 16. For example, "\tBob  " becomes "Bob". A name that is empty or becomes empty
        /// falls back to the default.
        /// </summary>
        private static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Игрок";
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length && sb.Length < 16; i++)
            { char c = name[i]; if (!char.IsControl(c)) sb.Append(c); }
            string s = sb.ToString().Trim();
            return s.Length == 0 ? "Игрок" : s;
        }

        private bool IsBanned(string ip, string name, out string reason)
        {
            reason = "";
            // Lowercased, so the same IP and name in any letter case hit one entry. The caller
            // must hold _simLock, because OnBanRequest writes the table under it.
            string key = (ip + "|" + name).ToLowerInvariant();
            DateTime until;
            if (_bans.TryGetValue(key, out until))
            {
                if (DateTime.UtcNow < until)
                {
                    // Truncates, so 4.9 seconds left reads as 4.
                    int sec = (int)(until - DateTime.UtcNow).TotalSeconds;
                    reason = "Ты забанен на 5 минут. Осталось " + sec + " сек.";
                    return true;
                }
                else _bans.Remove(key);
            }
            return false;
        }

        // сеть отдаёт соединение — дальше оно живёт своей жизнью до отключения
        public bool Join(ClientConn conn, string rawName, byte[] avatar)
        {
            // The ban lookup uses the cleaned name, not the raw one the client sent.
            string name = CleanName(rawName);
            string reason;
            bool banned;
            // ban requests write the table under the sim lock
            lock (_simLock) banned = IsBanned(conn.IP, name, out reason);
            if (banned)
            {
                conn.SendReject(reason);
                return false;
            }

            SimPlayer sp;
            byte[] welcome;
            lock (_simLock)
            {
                // The capacity check and AddPlayer sit in one lock section, so two concurrent
                // joins cannot both pass a check made for one free slot.
                if (Sim.Players.Count >= World.MaxPlayers)
                {
                    conn.SendReject("Сервер полон (" + World.MaxPlayers + " игроков)");
                    return false;
                }
                sp = Sim.AddPlayer(name);
                sp.Avatar = avatar;
                sp.Conn = conn;
                sp.IsBot = false;
                // Later callbacks find this player through conn.PlayerId.
                conn.PlayerId = sp.Id;
                conn.Name = sp.Name;
                conn.Joined = true;
                // Built inside the lock, so the id, mode and scene sizes come from one consistent
                // Sim state.
                welcome = Wire.Frame(20, w =>
                {
                    w.Write(sp.Id);
                    w.Write(Proto.Version);
                    w.Write((byte)Mode);
                    w.Write(Sim.Main.W); w.Write(Sim.Main.H);
                    w.Write(Sim.Resp.W); w.Write(Sim.Resp.H);
                });
            }
            // The welcome is queued before the connection joins the broadcast list, so no snapshot
            // can reach the client ahead of it.
            conn.Enqueue(welcome);
            lock (_connLock) _conns.Add(conn);
            Say("+ " + name + " (" + conn.IP + ")");
            BroadcastRoster();
            return true;
        }

        private void BroadcastRoster()
        {
            // Names and avatars are copied under the sim lock, and the frame is serialised after
            // release.
            var entries = new List<Proto.RosterEntry>();
            lock (_simLock)
            {
                for (int i = 0; i < Sim.Players.Count; i++)
                {
                    var p = Sim.Players[i];
                    entries.Add(new Proto.RosterEntry { Id = p.Id, Name = p.Name, Avatar = p.Avatar });
                }
            }
            var frame = Wire.Frame(24, w => Proto.WriteRoster(w, entries));
            ClientConn[] conns;
            // The list is copied under _connLock and enqueued outside it, so no enqueue runs while
            // the lock is held.
            lock (_connLock) conns = _conns.ToArray();
            for (int i = 0; i < conns.Length; i++) conns[i].Enqueue(frame);
        }

        public void OnConnClosed(ClientConn conn, string why)
        {
            // Removed from the broadcast list first, so no further frames are queued to it. Only a
            // joined connection owns a player, so a rejected or half-open one just leaves.
            lock (_connLock) _conns.Remove(conn);
            if (conn.Joined)
            {
                lock (_simLock)
                {
                    var p = Sim.FindPlayer(conn.PlayerId);
                    // The null check covers a player that Sim no longer holds.
                    if (p != null) Sim.RemovePlayer(p.Id);
                }
                Say("- " + conn.Name + " (" + why + ")");
                BroadcastRoster();
            }
        }

        public void OnInput(ClientConn conn, byte flags, sbyte mx, sbyte my, float aim)
        {
            lock (_simLock) Sim.SetInput(conn.PlayerId, flags, mx, my, aim);
        }

        public void OnChat(ClientConn conn, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Caps chat at 160 characters. The sender name falls back to the default if the player
            // is gone.
            if (text.Length > 160) text = text.Substring(0, 160);
            string who = "Игрок";
            lock (_simLock) { var p = Sim.FindPlayer(conn.PlayerId); if (p != null) who = p.Name; }
            var frame = Wire.Frame(25, w => { Proto.WriteString(w, who); Proto.WriteString(w, text); });
            Broadcast(frame);
        }

        private void Broadcast(byte[] frame)
        {
            ClientConn[] conns;
            lock (_connLock) conns = _conns.ToArray();
            for (int i = 0; i < conns.Length; i++) conns[i].Enqueue(frame);
        }

        public void OnReady(ClientConn conn)
        {
            lock (_simLock)
            {
                // A PlayerId of ushort.MaxValue is treated as "no player", so an unjoined
                // connection cannot mark anyone ready.
                if (conn.PlayerId != ushort.MaxValue) Sim.SetReady(conn.PlayerId);
            }
        }

        public void OnSetMode(ClientConn conn, byte sel)
        {
            // Only selectors 0 to 3 reach Sim.
            if (sel > 3) return;
            lock (_simLock) Sim.RequestMode(sel);
            Say("смена режима: " + sel);
        }

        /// <summary>
        /// Sim.RequestBan decides whether the ban is allowed. The server records a timed entry only
        /// for a target with a ClientConn, so a bot target gets no entry. The target is looked up
        /// before RequestBan runs.
        /// </summary>
        public void OnBanRequest(ClientConn conn, ushort targetId)
        {
            lock (_simLock)
            {
                SimPlayer target = Sim.FindPlayer(targetId);
                string why;
                if (!Sim.RequestBan(conn.PlayerId, targetId, out why))
                {
                    Say("Бан отклонён: " + why);
                    return;
                }
                if (target != null && target.Conn is ClientConn)
                {
                    var tc = (ClientConn)target.Conn;
                    // Same key form as IsBanned, so the next Join from that IP under that name is
                    // refused.
                    string key = (tc.IP + "|" + target.Name).ToLowerInvariant();
                    // BanMs is the 5 minutes quoted to the banned player.
                    _bans[key] = DateTime.UtcNow.AddMilliseconds(Sim.BanMs);
                }
                var p = Sim.FindPlayer(conn.PlayerId);
                string by = p != null ? p.Name : conn.Name;
                if (target != null) Say("БАН: " + by + " забанил " + target.Name + " на 5 минут");
            }
        }

        /// <summary>
        /// Listener.Stop in Dispose makes the blocking accept throw, which ends the loop.
        /// </summary>
        private void AcceptLoop()
        {
            while (Running)
            {
                TcpClient tc;
                try { tc = _listener.AcceptTcpClient(); }
                catch { break; }
                int n;
                lock (_connLock) n = _conns.Count;
                // The count covers only connections that reached Join, because only Join adds to
                // _conns. Sockets still handshaking are not counted toward the 20.
                if (n >= 20) { try { tc.Close(); } catch { } continue; }
                var conn = new ClientConn(this, tc);
                conn.Start();
            }
        }

        private void TickLoop()
        {
            // накопитель прошедшего времени: шаги по 16 мс, не больше 10 за
            // итерацию, снимок рассылается каждые два шага
            double acc = 0;
            long last = _clock.ElapsedMilliseconds;
            int tickCounter = 0;
            while (Running)
            {
                // After a 1000 ms stall, delta is clamped to 250. Ten steps consume 160, and the
                // remaining 90 ms carries over to the next pass.
                long now = _clock.ElapsedMilliseconds;
                long delta = now - last; last = now;
                if (delta < 0) delta = 0;
                if (delta > 250) delta = 250;       // не догоняет всё время паузы
                acc += delta;
                int steps = 0;
                while (acc >= 16 && steps < 10 && Running)
                {
                    Step();
                    acc -= 16;
                    steps++;
                    tickCounter++;
                    // tickCounter survives across passes, so a broadcast follows every second
                    // step, about every 32 ms of simulated time.
                    if (tickCounter >= 2) { tickCounter = 0; Broadcast(); }
                }
                // Sleeps 1 ms so the loop yields rather than spinning while acc is under 16.
                Thread.Sleep(1);
            }
        }

        private void Step()
        {
            List<Fx> fx;
            lock (_simLock)
            {
                // The server advances Now itself. Bots then choose their inputs before Sim.Tick
                // applies that step.
                Sim.Now += 16;
                for (int i = 0; i < Sim.Players.Count; i++)
                {
                    var p = Sim.Players[i];
                    if (p.IsBot) BotBrain.Update(Sim, p, 0.016f);
                }
                Sim.Tick(0.016f);
                fx = Sim.DrainFx();
                for (int i = 0; i < fx.Count; i++) _fxAccum.Add(fx[i]);
                // Keeps the newest 300 effects by dropping the oldest when broadcasts fall behind.
                if (_fxAccum.Count > CappedFx) _fxAccum.RemoveRange(0, _fxAccum.Count - CappedFx);
            }
        }

        private const int CappedFx = 300;
        private readonly List<Fx> _fxAccum = new List<Fx>();

        private void Broadcast()
        {
            byte[] frame;
            List<Fx> fx;
            lock (_simLock)
            {
                var snap = Sim.BuildSnapshot();
                frame = Wire.Frame(22, w => Proto.WriteSnapshot(w, snap));
                // Copy and clear happen in one lock section, so no effect added by Step is lost or
                // sent twice.
                fx = _fxAccum.Count > 0 ? new List<Fx>(_fxAccum) : null;
                _fxAccum.Clear();
            }
            byte[] fxFrame = null;
            // The effect frame exists only when effects were buffered. Each client gets it queued
            // ahead of the snapshot.
            if (fx != null) fxFrame = Wire.Frame(23, w => Proto.WriteFx(w, fx));
            ClientConn[] conns;
            lock (_connLock) conns = _conns.ToArray();
            for (int i = 0; i < conns.Length; i++)
            {
                if (fxFrame != null) conns[i].Enqueue(fxFrame);
                conns[i].Enqueue(frame);
            }
        }

        /// <summary>
        /// Clears Running first, then stops the listener to unblock accept, closes the beacon and
        /// every connection, and waits up to 500 ms for each thread.
        /// </summary>
        public void Dispose()
        {
            Running = false;
            try { if (_listener != null) _listener.Stop(); } catch { }
            if (_beacon != null) _beacon.Dispose();
            ClientConn[] conns;
            lock (_connLock) conns = _conns.ToArray();
            for (int i = 0; i < conns.Length; i++) conns[i].Close("сервер закрыт");
            if (_tickThread != null) _tickThread.Join(500);
            if (_acceptThread != null) _acceptThread.Join(500);
        }
    }
}
