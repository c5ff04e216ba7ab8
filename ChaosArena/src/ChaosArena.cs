using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Media;
using System.Text.RegularExpressions;

namespace ChaosArena
{
    /// <summary>
    /// Modal prompt with one text box. Value stays empty unless OK is pressed, so Cancel, Esc or
    /// closing the window all give an empty string.
    /// </summary>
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
            // Enter also runs this handler through AcceptButton, so Value is set by either path
            // and always trimmed.
            ok.Click += delegate { Value = (_box.Text ?? "").Trim(); };
            Controls.Add(ok);

            var cancel = new Button(); cancel.Text = "ОТМЕНА"; cancel.SetBounds(212, 120, 188, 38);
            cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 86);
            cancel.BackColor = Color.FromArgb(18, 24, 34); cancel.ForeColor = Pal.Dim;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = ok; CancelButton = cancel;
        }
    }

    /// <summary>
    /// Process-wide sign-in state. An empty Token means signed out, whatever Login holds.
    /// </summary>
    public static class Session
    {
        public static string Token = "";
        public static string Login = "";
        public static bool Has { get { return !string.IsNullOrEmpty(Token); } }
        public static void Clear()
        {
            Token = ""; Login = "";
        }
    }

    public static class Auth
    {
        public static string ApiBase;
        public static string ServerApiBase;
        public static bool AllowGuests;
        /// <summary>
        /// Each endpoint can be overridden by an environment variable. Guests are allowed only when
        /// CHAOS_ALLOW_GUEST is exactly "1".
        /// </summary>
        static Auth()
        {
            ApiBase = Environment.GetEnvironmentVariable("CHAOS_API_URL") ?? "https://arena-site.example";
            ServerApiBase = Environment.GetEnvironmentVariable("CHAOS_SERVER_API") ?? "http://127.0.0.1:3002";
            AllowGuests = Environment.GetEnvironmentVariable("CHAOS_ALLOW_GUEST") == "1";
            try
            {
                // These settings apply to every HttpWebRequest in the process. With
                // Expect100Continue off, a POST sends its body at once instead of waiting for a
                // 100 reply. If setting them fails, the error is ignored and the defaults stay.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }
        public static string SessionPath
        {
            get
            {
                // CHAOS_SESSION_DIR, when set and non-empty, replaces the per-user application
                // data folder.
                var baseDir = Environment.GetEnvironmentVariable("CHAOS_SESSION_DIR");
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChaosArena");
                return Path.Combine(baseDir, "session.txt");
            }
        }
        /// <summary>
        /// The file holds "token|login". A missing file or fewer than two fields leaves the current
        /// session as it is. A read error signs the user out.
        /// </summary>
        public static void LoadSession()
        {
            try
            {
                var p = SessionPath;
                if (!File.Exists(p)) return;
                // Only the first two '|'-separated fields are read, and the rest is ignored.
                var line = File.ReadAllText(p, Encoding.UTF8).Split('|');
                if (line.Length < 2) return;
                Session.Token = line[0].Trim();
                Session.Login = line[1].Trim();
            }
            catch { Session.Clear(); }
        }
        /// <summary>
        /// Writes UTF-8 without a BOM. When signed out, it deletes the file so the next start does
        /// not restore a session. Any I/O error is ignored.
        /// </summary>
        public static void SaveSession()
        {
            try
            {
                var p = SessionPath;
                var dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (Session.Has)
                    File.WriteAllText(p, Session.Token + "|" + Session.Login, new UTF8Encoding(false));
                else if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }

        // Проверка токена с кэшем. Кэш короткий, чтобы блокировка аккаунта на сайте
        // применялась быстро.
        private const int CacheMs = 45000;
        /// <summary>
        /// Guards both dictionaries, which are always updated together for the same token.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        private static readonly Dictionary<string, long> _cacheAt = new Dictionary<string, long>();
        /// <summary>
        /// Accepts a login of 1 to 32 characters with no quotes in it. Longer values do not match,
        /// so the token counts as rejected.
        /// </summary>
        private static readonly Regex LoginRx = new Regex("\"login\"\\s*:\\s*\"([^\"]{1,32})\"", RegexOptions.Compiled);

        // Возвращает логин владельца токена или null, если токен отклонён
        // или сервер недоступен.
        public static string Verify(string token)
        {
            // Null or empty tokens never reach the network and are never cached.
            if (string.IsNullOrEmpty(token)) return null;
            long at;
            lock (_lock)
            {
                // A null result is cached too, so a rejected or unreachable check is not retried
                // for 45 s. The unsigned difference stays right when the tick count wraps.
                if (_cacheAt.TryGetValue(token, out at) && (uint)(Environment.TickCount - at) < Auth.CacheMs)
                    return _cache[token];
            }
            // Two callers with the same uncached token can both query the server. The later answer
            // overwrites the earlier one.
            string login = RequestLogin(token);   // сеть — НЕ под блокировкой
            lock (_lock) { _cache[token] = login; _cacheAt[token] = Environment.TickCount; }
            return login;
        }

        /// <summary>
        /// Returns the token, or null with error set. register only chooses the endpoint, and both
        /// take the same JSON body.
        /// </summary>
        public static string Login(string login, string password, bool register, out string error)
        {
            error = "";
            try
            {
                string path = register ? "/api/auth/register" : "/api/auth/login";
                var req = (HttpWebRequest)WebRequest.Create(ApiBase.TrimEnd('/') + path);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 4000;
                req.ReadWriteTimeout = 4000;
                // Values are spliced into the JSON by hand, so Esc must run on both.
                string json = "{\"login\":\"" + Esc(login) + "\",\"password\":\"" + Esc(password) + "\"}";
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = rd.ReadToEnd();
                    // Only a token made of lowercase hex digits counts. Anything else is treated
                    // as a failure, and the server's "error" text is shown if present.
                    var tm = new Regex("\"token\"\\s*:\\s*\"([0-9a-f]+)\"").Match(body);
                    if (!tm.Success)
                    {
                        var em = new Regex("\"error\"\\s*:\\s*\"([^\"]+)\"").Match(body);
                        error = em.Success ? em.Groups[1].Value : "не удалось получить токен";
                        return null;
                    }
                    return tm.Groups[1].Value;
                }
            }
            catch (WebException wex)
            {
                // An HTTP error status arrives here with its response still attached, so the
                // server's error text can be read from the body.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    try
                    {
                        using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        {
                            var body = rd.ReadToEnd();
                            var em = new Regex("\"error\"\\s*:\\s*\"([^\"]+)\"").Match(body);
                            error = em.Success ? em.Groups[1].Value : "ошибка входа";
                        }
                    }
                    catch { error = "ошибка входа"; }
                    resp.Close();
                }
                else error = "сайт недоступен";
                return null;
            }
            catch { error = "сайт недоступен"; return null; }
        }

        /// <summary>
        /// Escapes backslash first, then quotes. In the other order, the backslashes added for
        /// quotes would be doubled.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the login on success and null on 401/403. On any other failure it returns null,
        /// or "" when CHAOS_API_DOWN is "1".
        /// </summary>
        private static string RequestLogin(string token)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ServerApiBase.TrimEnd('/') + "/api/me");
                req.Method = "GET";
                req.Timeout = 3000;            // без зомби-потоков
                req.ReadWriteTimeout = 3000;
                req.Headers["Authorization"] = "Bearer " + token;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var body = rd.ReadToEnd();
                    var m = LoginRx.Match(body);
                    if (!m.Success) return null;
                    // A login that is only whitespace counts as no login.
                    string name = m.Groups[1].Value.Trim();
                    return name.Length > 0 ? name : null;
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    // The status is read before Close, because the response is unusable after it.
                    int code = (int)resp.StatusCode;
                    resp.Close();
                    if (code == 401 || code == 403) return null;   // видим отказ
                }
                // сеть недоступна: тестовый стенд разрешает «гостя» (пустой ник),
                // в проде — неизвестно: вернём null и решит сервер по своему кэшу
                return Environment.GetEnvironmentVariable("CHAOS_API_DOWN") == "1" ? "" : null;
            }
            catch { return Environment.GetEnvironmentVariable("CHAOS_API_DOWN") == "1" ? "" : null; }
        }
    }

    // ---------- SINGLEPLAYER BOTS (offline AI for BR / Custom vs AI) ----------
    public static class BotBrain
    {
        /// <summary>
        /// Sixteen names. They repeat in the same order every 16 calls.
        /// </summary>
        static readonly string[] BotNames = {
            "Кеша","Валя","Толик","Зина","Гоша","Люся","Стас","Нюша",
            "Федя","Марго","Петрович","Клава","Юрец","Дина","Сеня","Тоха" };
        static int _cursor = 17;
        /// <summary>
        /// The cursor starts at 17, so the first call uses index 18 % 16 = 2.
        /// </summary>
        public static string NextName()
        {
            _cursor++;
            return "БОТ " + BotNames[_cursor % BotNames.Length];
        }

        static readonly Rng Rng = new Rng((uint)(Environment.TickCount + 77));

        /// <summary>
        /// Runs each tick for one bot and sends its decision through sim.SetInput, as a player's
        /// input would be.
        /// </summary>
        public static void Update(Sim sim, SimPlayer bot, float dt)
        {
            if (!bot.Alive) return;
            var arena = bot.ArenaOf(sim);
            // Periodic re-plan (every 220–520 ms pick target, maybe
            // change strafe — shoot only when a clear shot is lined up).
            if (sim.Now >= bot.BotNextThink)
            {
                // Re-plans at random intervals so bots do not all retarget on the same tick.
                bot.BotNextThink = sim.Now + (long)Rng.Range(220f, 520f);
                var pick = PickTarget(sim, bot);
                // Id 0 stands for "no target".
                bot.BotTargetId = pick != null ? pick.Id : (ushort)0;
                // A 22% chance per re-plan to roll a new strafe side. Half of those rolls keep the
                // current side.
                if (Rng.Chance(0.22f)) bot.BotStrafeDir = Rng.Chance(0.5f) ? 1f : -1f;
            }
            // The stored target is checked again every tick, because it can die or change scene
            // between re-plans.
            var target = sim.FindPlayer(bot.BotTargetId);
            // Invalidno ako je mrtav ili u drugom container-u od bota
            if (target != null && (!target.Alive || target.Scene != bot.Scene)) target = null;

            float moveX = 0, moveY = 0, aim = bot.Aim;
            bool fire = false;

            if (target != null)
            {
                var dx = target.X - bot.X;
                var dy = target.Y - bot.Y;
                // The added 0.01 keeps the division below finite when bot and target overlap.
                var dist = (float)Math.Sqrt(dx * dx + dy * dy) + 0.01f;
                // Aim with skill-dependent inaccuracy
                float spread = (0.055f + (1f - bot.BotSkill) * 0.22f) * Math.Min(1.6f, dist / 420f + 0.4f);
                // Jitter lies within ±spread/2. At skill 0 and distance 1000, spread = 0.275 × 1.6
                // = 0.44, so jitter is up to ±0.22 rad. At skill 1 and distance 420, spread is
                // 0.077.
                float jitter = (Rng.NextFloat() - 0.5f) * spread;
                aim = (float)Math.Atan2(dy, dx) + jitter;
                // Движение: сблизиться или в стрейф
                var nx = dx / dist; var ny = dy / dist;
                // Closes in beyond 430, backs off under 190, and strafes in between, which keeps
                // the bot at mid range.
                if (dist > 430f) { moveX += nx; moveY += ny; }
                else if (dist < 190f) { moveX -= nx; moveY -= ny; }
                else { moveX += -ny * bot.BotStrafeDir * 0.9f; moveY += nx * bot.BotStrafeDir * 0.9f; }
                // Боты видят стены: если прямо по курсу стена — обходим боком
                if (arena.LineBlocked(bot.X, bot.Y, bot.X + nx * 70f, bot.Y + ny * 70f))
                { moveX += -ny * 1.2f; moveY += nx * 1.2f; }
                // Fires only with a clear line and an aim error under 0.22 rad plus up to 0.08
                // more for low skill.
                bool los = !arena.LineBlocked(bot.X, bot.Y, target.X, target.Y);
                float off = Math.Abs(MathX.NormAngle(aim - (float)Math.Atan2(dy, dx)));
                if (los && off < 0.22f + (1f - bot.BotSkill) * 0.08f) fire = true;
            }
            else
            {
                // Нет цели: бродим/лутаем — новый вектор
                moveX = (float)Math.Cos(bot.BotWander); moveY = (float)Math.Sin(bot.BotWander);
                // A 1.5% chance per update to turn by up to 1.4 rad, so the wander heading drifts
                // slowly.
                if (Rng.Chance(0.015f)) bot.BotWander += Rng.Range(-1.4f, 1.4f);
            }

            // Movement force toward the safe zone (main scene only)
            if (sim.HasZone && bot.Scene == 0)
            {
                // While shrinking, bots head for the final centre rather than the moving one.
                float zcx = sim.ZoneShrinking ? sim.ZoneTargetCX : sim.ZoneCX;
                float zcy = sim.ZoneShrinking ? sim.ZoneTargetCY : sim.ZoneCY;
                float zdx = zcx - bot.X, zdy = zcy - bot.Y;
                float zd = (float)Math.Sqrt(zdx * zdx + zdy * zdy) + 0.01f;
                // Uses the smaller of the current and target radius, so bots move in before the
                // zone reaches them.
                float zr = sim.ZoneShrinking ? Math.Min(sim.ZoneR, sim.ZoneTargetR) : sim.ZoneR;
                if (zd > zr * 0.8f)
                {
                    // The pull starts at 80% of the radius. Outside the zone it is 2.8, which
                    // outweighs the unit-length combat terms. Example: with zr = 1000, a bot 900
                    // from the centre gets 1.2 and one 1100 away gets 2.8.
                    float push = zd > zr ? 2.8f : 1.2f;
                    moveX += zdx / zd * push; moveY += zdy / zd * push;
                }
            }
            // Не биться о края
            if (bot.X < 120) moveX += 0.8f; if (bot.X > arena.W - 120) moveX -= 0.8f;
            if (bot.Y < 120) moveY += 0.8f; if (bot.Y > arena.H - 120) moveY -= 0.8f;

            // All the forces are summed first and then normalised, so stick input is always unit
            // length or zero.
            var len = (float)Math.Sqrt(moveX * moveX + moveY * moveY);
            if (len > 0.001f) { moveX /= len; moveY /= len; }
            else { moveX = 0; moveY = 0; }

            // Scales to the sbyte stick range. A diagonal gives 0.707 × 127 ≈ 89 per axis.
            var mx = (sbyte)MathX.Clamp((int)(moveX * 127), -127, 127);
            var my = (sbyte)MathX.Clamp((int)(moveY * 127), -127, 127);
            sim.SetInput(bot.Id, fire ? (byte)1 : (byte)0, mx, my, aim);
        }

        // Target selection: nearest wins, targets behind walls and other bots are penalised.
        static SimPlayer PickTarget(Sim sim, SimPlayer bot)
        {
            var arena = bot.ArenaOf(sim);
            // Returns null when no other live player shares the bot's scene.
            SimPlayer best = null; float bestScore = float.MaxValue;
            for (int i = 0; i < sim.Players.Count; i++)
            {
                var p = sim.Players[i];
                if (p == bot || !p.Alive || p.Scene != bot.Scene) continue;
                float d = MathX.Dist(bot.X, bot.Y, p.X, p.Y);
                bool los = !arena.LineBlocked(bot.X, bot.Y, p.X, p.Y);
                // Example: a human 500 away behind a wall scores 760, and a visible bot 700 away
                // scores 740, so the bot is chosen.
                float score = d + (los ? 0f : 260f); // visibility bias
                if (p.IsBot) score += 40f;           // prefer humans over bots
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }
    }
}
