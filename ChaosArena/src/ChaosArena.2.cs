using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace ChaosArena {
// ================= комнаты (общая арена) =================
// Сайт — каталог: кто и в какой комнате. Бой всегда идёт на арене игрока,
// который комнату создал. Поэтому набор комнат никак не опрашивается — только
// сайт.
public static class RoomsApi {
    public static List<RoomInfo> List(out string error) {
        error = "";
        List<RoomInfo> list = new List<RoomInfo>();
        try {
            string json = Request("GET", "/api/rooms", null);
            if (json == null) { error = "сайт недоступен"; return list; }
            // каждую комнату парсим отдельно — ключи в объекте идут как попало
            foreach (Match obj in Regex.Matches(json, @"\{[^{}]*\}")) {
                // The pattern only matches objects with no braces inside them, so each room must
                // be a flat object. A room holding a nested object is not read as one room.
                string o = obj.Value;
                RoomInfo ri = new RoomInfo();
                ri.Id = Field(o, "id");
                ri.Name = Field(o, "name");
                ri.Mode = Field(o, "mode");
                int n;
                if (int.TryParse(Field(o, "port"), out n)) ri.Port = n;
                if (int.TryParse(Field(o, "players"), out n)) ri.Players = n;
                ri.Private    = Field(o, "private")  == "true";
                ri.HasPassword= Field(o, "password") == "true";
                ri.Invited    = Field(o, "invited")  == "true";
                ri.Owner      = Field(o, "owner");
                ri.Camera     = Field(o, "camera");
                // A room with no camera value falls back to "normal".
                if (ri.Camera.Length == 0) ri.Camera = "normal";
                ri.Mine       = Field(o, "mine")     == "true";
                // A room is dropped when its port is missing, not a number, or not positive.
                if (ri.Port > 0) list.Add(ri);
            }
        } catch (Exception e) { error = e.Message; }
        return list;
    }

    public static bool Create(string name, string mode, bool priv, int bots,
                              string password, bool thirdPerson,
                              out RoomInfo room, out string error) {
        room = null; error = "";
        string body = "{\"name\":\"" + Esc(name) + "\",\"mode\":\"" + Esc(mode) +
            "\",\"private\":" + (priv ? "true" : "false") + ",\"bots\":" + bots +
            ",\"password\":\"" + Esc(password) + "\",\"camera\":\"" + (thirdPerson ? "tps" : "normal") + "\"}";
        string json = Request("POST", "/api/rooms", body);
        if (json == null) { error = "сайт недоступен"; return false; }
        Match id = Regex.Match(json, "\"id\"\\s*:\\s*\"([^\"]+)\"");
        Match ip = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
        // Success needs both an id and a port. Otherwise the site's own error text is used when it
        // sent one.
        if (!id.Success || !ip.Success) {
            Match em = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
            error = em.Success ? em.Groups[1].Value : "не удалось создать комнату";
            return false;
        }
        room = new RoomInfo();
        room.Id = id.Groups[1].Value;
        room.Port = int.Parse(ip.Groups[1].Value);
        room.Name = name; room.Mode = mode; room.Private = priv;
        return true;
    }

    public static bool Join(string roomId, string password, out int port, out string error) {
        port = 0; error = "";
        string body = "{\"password\":\"" + Esc(password ?? "") + "\"}";
        string json = Request("POST", "/api/rooms/" + roomId + "/join", body);
        if (json == null) { error = "сайт недоступен"; return false; }
        Match m = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
        if (!m.Success) {
            Match em = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
            error = em.Success ? em.Groups[1].Value : "не пускает";
            return false;
        }
        port = int.Parse(m.Groups[1].Value);
        return true;
    }

    public static bool Invite(string roomId, string login, out string error) {
        error = "";
        string body = "{\"login\":\"" + Esc(login) + "\"}";
        string json = Request("POST", "/api/rooms/" + roomId + "/invite", body);
        if (json == null) { error = "сайт недоступен"; return false; }
        // Only "ok":true with no space or exactly one space after the colon counts as success. Any
        // other spacing is treated as a failure.
        if (json.IndexOf("\"ok\": true") >= 0 || json.IndexOf("\"ok\":true") >= 0) return true;
        Match m = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
        error = m.Success ? m.Groups[1].Value : "не удалось пригласить";
        return false;
    }

    // ---- друзья ----
    public class FriendInfo { public string Login = ""; public bool Online; }

    public static List<FriendInfo> Search(string q, out string error) {
        error = "";
        List<FriendInfo> list = new List<FriendInfo>();
        // A query shorter than two characters returns an empty list with no error and sends no
        // request.
        if (q == null || q.Length < 2) return list;
        try {
            string json = Request("GET", "/api/users/search?q=" + Uri.EscapeDataString(q), null);
            if (json == null) { error = "сайт недоступен"; return list; }
            // A login is read only when "online" directly follows it in the same object. Other key
            // orders are skipped.
            foreach (Match fm in Regex.Matches(json, "\"login\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"online\"\\s*:\\s*(true|false)")) {
                FriendInfo f = new FriendInfo();
                f.Login = fm.Groups[1].Value; f.Online = fm.Groups[2].Value == "true";
                list.Add(f);
            }
        } catch (Exception e) { error = e.Message; }
        return list;
    }

    public static List<FriendInfo> Friends(out string error) {
        error = "";
        List<FriendInfo> list = new List<FriendInfo>();
        try {
            string json = Request("GET", "/api/me", null);
            if (json == null) { error = "сайт недоступен"; return list; }
            foreach (Match fm in Regex.Matches(json,
                     "\"login\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"online\"\\s*:\\s*(true|false)")) {
                FriendInfo f = new FriendInfo();
                f.Login = fm.Groups[1].Value;
                f.Online = fm.Groups[2].Value == "true";
                // The current session's own login is left out of the list.
                if (f.Login != Session.Login) list.Add(f);
            }
        } catch (Exception e) { error = e.Message; }
        return list;
    }

    public static bool AddFriend(string login, out string error) {
        error = "";
        string json = Request("POST", "/api/friends/add", "{\"login\":\"" + Esc(login) + "\"}");
        if (json == null) { error = "сайт недоступен"; return false; }
        if (json.IndexOf("\"ok\": true") >= 0 || json.IndexOf("\"ok\":true") >= 0) return true;
        Match m = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
        error = m.Success ? m.Groups[1].Value : "не удалось";
        return false;
    }

    public static bool RemoveFriend(string login, out string error) {
        error = "";
        string json = Request("POST", "/api/friends/remove", "{\"login\":\"" + Esc(login) + "\"}");
        if (json == null) { error = "сайт недоступен"; return false; }
        // This check is looser than in Invite and AddFriend: any "ok" text counts as success, as
        // long as the word "error" appears nowhere in the reply.
        if (json.IndexOf("ok") >= 0 && json.IndexOf("error") < 0) return true;
        Match m = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
        error = m.Success ? m.Groups[1].Value : "не удалось";
        return false;
    }

    /// <summary>
    /// Returns the response body even for HTTP error statuses, so callers can pull the site's
    /// "error" text from it. Null means no response came back at all.
    /// </summary>
    static string Request(string method, string path, string body) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Auth.ApiBase.TrimEnd('/') + path);
            // Connecting and reading each get their own 5-second limit.
            req.Method = method; req.Timeout = 5000; req.ReadWriteTimeout = 5000;
            req.Headers["Authorization"] = "Bearer " + Session.Token;
            if (body != null) {
                req.ContentType = "application/json";
                byte[] b = Encoding.UTF8.GetBytes(body);
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        } catch (WebException wex) {
            HttpWebResponse er = wex.Response as HttpWebResponse;
            if (er != null) {
                try {
                    using (StreamReader sr = new StreamReader(er.GetResponseStream(), Encoding.UTF8))
                        return sr.ReadToEnd();
                } catch { } finally { er.Close(); }
            }
            return null;
        } catch { return null; }
    }

    static string Field(string json, string key) {
        // The value stops at the first comma, quote or closing brace, and the quotes are optional,
        // so one pattern reads strings, numbers and booleans. A string value that contains a comma
        // or an escaped quote comes back cut short.
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"?([^,\"}]*)\"?");
        if (!m.Success) return "";
        return m.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Backslashes must be doubled before quotes are escaped. In the other order, the backslash
    /// added in front of each quote would be doubled too.
    /// </summary>
    static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
}

// ================= СЕРВЕР / СИМУЛЯТОР (авторитет) =================
public static class ServerEntry {
    public static int Main(string[] args) {
        int port = 7777;
        int bots = 0;
        GameMode mode = GameMode.Chaos;
        bool third = false;
        // через сколько секунд раунда стартуют события и сужается зона; 0 = как обычно
        int round = 0;
        int zoneStart = 0, zoneInterval = 0;
        // A failed parse sets port to 0, which the check below turns back into 7777. For example,
        // "abc" gives 0, then 7777.
        if (args.Length > 0) int.TryParse(args[0], out port);
        if (args.Length > 1) int.TryParse(args[1], out bots);
        if (args.Length > 2) {
            string m = args[2].Trim().ToLowerInvariant();
            // "tps-br" matches both this check and the last one, and either way it ends up as
            // BattleRoyale. A later match overrides an earlier one; the tps variants also turn on
            // the third-person camera.
            if (m == "br" || m == "royale" || m == "battle" || m == "1" || m == "tps-br") mode = GameMode.BattleRoyale;
            if (m == "tps" || m == "third" || m == "2") { mode = GameMode.Chaos; third = true; }
            if (m == "tps-br" || m == "3") { mode = GameMode.BattleRoyale; third = true; }
        }
        if (args.Length > 3) int.TryParse(args[3], out round);
        if (args.Length > 4) int.TryParse(args[4], out zoneStart);
        if (args.Length > 5) int.TryParse(args[5], out zoneInterval);
        if (port <= 0) port = 7777;

        // One log file per port, so several servers started from the same folder keep separate
        // logs.
        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-" + port + ".log");
        Action<string> log = msg => {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            // If writing the file fails, the line still goes to the console.
            try { File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8); } catch { }
            Console.WriteLine(line);
        };

        GameServer gs = new GameServer();
        gs.Log += log;
        string err;
        if (!gs.Start(port, "ХАОС-АРЕНА (сервер)", bots, mode, round, out err)) {
            log("не запустился: " + err);
            return 1;
        }
        // The arguments are in seconds and the server takes milliseconds, so 60 becomes 60000.
        // When both values are 0, the default timing is left alone.
        if (zoneStart > 0 || zoneInterval > 0) gs.SetZoneTiming(zoneStart * 1000, zoneInterval * 1000);
        if (third) gs.Sim.SetThirdPerson(true);
        log("режим " + World.ModeName(mode) + (third ? " · третье лицо" : "")
            + ", IP " + gs.LocalIP + ":" + port
            + (round > 0 ? ", раунд " + round + "с" : "")
            + (zoneStart > 0 ? ", зона " + zoneStart + "/" + zoneInterval + "с" : ""));
        string forced = Environment.GetEnvironmentVariable("CHAOS_FORCE_EVENT");
        if (!string.IsNullOrEmpty(forced)) {
            EventDef fe = Events.ByName(forced);
            gs.ForceEvent(fe.Id);
            log("отладочно включено событие: " + fe.Name);
        }
        // комнатные режимы: лобби и автозапуск приходят через окружение — так один
        // и тот же exe годится и для локального менеджера, и для серверного
        string cLobby = Environment.GetEnvironmentVariable("CHAOS_LOBBY");
        string cAuto  = Environment.GetEnvironmentVariable("CHAOS_AUTO");
        string cName  = Environment.GetEnvironmentVariable("CHAOS_ROOM_NAME");
        // Only the exact value "1" switches a mode on.
        if (cLobby == "1") { gs.Sim.LobbyMode = true; log("комната: лобби с кнопкой ГОТОВ"); }
        if (cAuto  == "1") { gs.Sim.AutoStart = true; log("комната: публичная, раунды идут сами"); }
        if (!string.IsNullOrEmpty(cName)) gs.Sim.RoomName = cName;
        log("Ctrl+C / Enter — остановить сервер");

        bool stop = false;
        // Cancelling the default Ctrl+C action keeps the process alive, so the loop can exit and
        // Dispose can run.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
        // With redirected input, ReadLine can return at once and stop the server. The thread is a
        // background one, so it never holds the process open.
        if (!Console.IsInputRedirected) {
            new Thread(delegate() {
                try { Console.ReadLine(); } catch { }
                stop = true;
            }) { IsBackground = true }.Start();
        }
        int sec = 0;
        while (!stop) {
            Thread.Sleep(1000);
            sec++;
            if (sec % 30 == 0) {
                // The "тик" value counted here is elapsed seconds, and it is logged every 30 of
                // them.
                try { log("игроков: " + gs.PlayerCount + ", тик " + sec); } catch { }
            }
        }
        gs.Dispose();
        log("сервер остановлен");
        return 0;
    }
}

public class SimPlayer {
    public ushort Id;
    public string Name = "";
    public byte[] Avatar;
    public float X, Y, Hp = 100f, Aim;
    public byte State;
    public byte Scene;             // 0 — мир, 1 — каземат
    public long NextWeaponAt;
    public int Kills, Deaths;   // за текущий раунд
    public byte WeaponId;          // выбранное оружие; 0 — пистолет
    public long NextFireAt;        // перезарядка выбранного оружия
    public byte RespawnKills;      // сколько мелких убийств за эту жизнь
    public long RespawnAt;
    public long LastDamageAt;      // последний раз, когда реально задели — для регена
    public long BannedUntil;       // до какого момента сидит в мире; 0 — не сидит
    public long HammerUntil;       // пока своя — кувалда висит на руке, бьёт и толкает
    public long SlowUntil;         // до какого момента снижена скорость
    public bool HasHammer;
    public float ImpX, ImpY;       // удар по игроку
    public float InMx, InMy;       // последнее намерение в этом тике
    public bool InFire;
    public int Slot;
    public string BannedBy = "";

    /// <summary>
    /// Stays null for bots.
    /// </summary>
    public object Conn;            // ClientConn (null у бота)

    public bool IsBot;
    public bool Ready;             // в лобби: нажат ГОТОВ
    public float BotSkill = 0.5f;  // 0 — пень, 1 — точный
    public long BotNextThink;
    public ushort BotTargetId;
    public float BotStrafeDir = 1f;
    public float BotWander;

    /// <summary>
    /// State 0 means alive and 2 means banned. Any other value counts as neither.
    /// </summary>
    public bool Alive { get { return State == 0; } }
    public bool Banned { get { return State == 2; } }
    /// <summary>
    /// Scene 1 maps to the Resp arena. Every other value maps to Main.
    /// </summary>
    public Arena ArenaOf(Sim sim) { return Scene == 1 ? sim.Resp : sim.Main; }
}

public class Bullet {
    public float X, Y, VX, VY, R, Dmg, Life, Age, Speed;
    public ushort Owner;
    public byte Scene;
    public byte Weapon;
    public ushort Flags;
    public float ExplR, ExplDmg, Knock;
    public int Bounces;
    public readonly List<ushort> HitIds = new List<ushort>();
}

public class Pickup {
    public byte Scene;
    public byte Kind;
    public float X, Y;
    public long ExpireAt;
}

}
