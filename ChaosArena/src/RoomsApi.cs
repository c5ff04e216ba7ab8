/*
 * Talks to the site's HTTP API to list, create, join and invite to rooms, and to search, list, add
 * and remove friends. Each JSON reply is turned into simple objects with regular expressions
 * rather than a JSON parser. Every public method goes through Request, which sends the bearer
 * token from Session and returns the response body (error bodies included), or null when no body
 * could be read. Callers turn null into the same site-unavailable message, then look for their
 * success fields, and otherwise copy a quoted "error" value into the out parameter. Outgoing
 * bodies are built by string concatenation, with Esc quoting user text, and RoomInfo holds one
 * room and formats its list label.
 */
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
    /// <summary>
    /// The reply is split into innermost brace-delimited objects, since the pattern forbids nested
    /// braces, and each key is read on its own so field order does not matter. A room whose port is
    /// missing, unparsable or not positive is dropped, because Port stays 0. Missing booleans read
    /// as false and a missing camera falls back to normal. Exceptions are reported through error,
    /// and the rooms collected before the failure are still returned.
    /// </summary>
    public static List<RoomInfo> List(out string error) {
        error = "";
        List<RoomInfo> list = new List<RoomInfo>();
        try {
            string json = Request("GET", "/api/rooms", null);
            if (json == null) { error = "сайт недоступен"; return list; }
            // каждую комнату парсим отдельно — ключи в объекте идут как попало
            foreach (Match obj in Regex.Matches(json, @"\{[^{}]*\}")) {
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
                if (ri.Camera.Length == 0) ri.Camera = "normal";
                ri.Mine       = Field(o, "mine")     == "true";
                if (ri.Port > 0) list.Add(ri);
            }
        } catch (Exception e) { error = e.Message; }
        return list;
    }

    /// <summary>
    /// The room settings are sent as JSON, with thirdPerson mapped to camera tps or normal. Success
    /// needs both a quoted id and a numeric port in the reply. The returned RoomInfo is filled from
    /// those plus the caller's own name, mode and privacy, so Owner, Players and Camera keep their
    /// defaults.
    /// </summary>
    public static bool Create(string name, string mode, bool priv, int bots,
                              string password, bool thirdPerson,
                              out RoomInfo room, out string error) {
        room = null; error = "";
        string body = "{\"name\":\"" + Esc(name) + "\",\"mode\":\"" + Esc(mode) +
            "\",\"private\":" + (priv ? "true" : "false") + ",\"bots\":" + bots +
            ",\"password\":\"" + Esc(password) + "\",\"camera\":\"" + (thirdPerson ? "tps" : "normal") + "\"}";
        string json = Request("POST", "/api/rooms", body);
        if (json == null) { error = "сайт недоступен"; return false; }
        // For a reply {"id": "a1", "port": 7001} these give Id a1 and Port 7001.
        Match id = Regex.Match(json, "\"id\"\\s*:\\s*\"([^\"]+)\"");
        Match ip = Regex.Match(json, "\"port\"\\s*:\\s*(\\d+)");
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

    /// <summary>
    /// A null password is sent as an empty string. Success is judged only by a numeric port in the
    /// reply; otherwise the server's error text, or a generic refusal, is returned.
    /// </summary>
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
        // Accepts ok true with no space or exactly one space after the colon; any other spacing
        // falls through to the error branch.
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
        // A null query, or one under two characters, returns an empty list without contacting the
        // site and without setting an error.
        if (q == null || q.Length < 2) return list;
        try {
            string json = Request("GET", "/api/users/search?q=" + Uri.EscapeDataString(q), null);
            if (json == null) { error = "сайт недоступен"; return list; }
            // Only entries where online directly follows login, separated by a comma, match;
            // entries with another key order are skipped.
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
                // Every login/online pair in the /api/me reply is scanned, so the current user's
                // own entry in that form is filtered out by comparing with Session.Login.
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
        // Success here is any occurrence of ok in the body together with no occurrence of error
        // anywhere in it.
        if (json.IndexOf("ok") >= 0 && json.IndexOf("error") < 0) return true;
        Match m = Regex.Match(json, "\"error\"\\s*:\\s*\"([^\"]+)\"");
        error = m.Success ? m.Groups[1].Value : "не удалось";
        return false;
    }

    /// <summary>
    /// The URL is Auth.ApiBase without its trailing slash, followed by path, with five-second
    /// connect and read/write timeouts. When body is given, it is sent as UTF-8 JSON with an
    /// explicit Content-Length.
    /// </summary>
    static string Request(string method, string path, string body) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Auth.ApiBase.TrimEnd('/') + path);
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
            // A WebException that carries an HTTP response is an error status: its body is
            // returned so callers can read the error field, and the response is closed in finally.
            // Timeouts and connection failures carry no response and yield null.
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
        // Captures the value after the key, with optional quotes, up to the next comma, quote or
        // closing brace, then trims it. For {"port": 7001,"name":"A"}, key port gives 7001 and
        // name gives A; a missing key gives an empty string.
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"?([^,\"}]*)\"?");
        if (!m.Success) return "";
        return m.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Backslashes are escaped before double quotes, so the backslashes added for quotes are not
    /// doubled again; null becomes an empty string.
    /// </summary>
    static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
}

/// <summary>Информация о комнате из лобби-сервера.</summary>
public class RoomInfo {
    public string Id = "";
    public string Name = "";
    public string Mode = "chaos";
    public string Owner = "";
    public string Camera = "normal";
    public int Port;
    public int Players;
    public bool Private;
    public bool Mine, HasPassword, Invited;

    /// <summary>
    /// Joins name, a mode tag, open or closed status and the player count. The tag is БР for br and
    /// хаос otherwise, with ·3л added when the camera is tps. For Name Arena, Mode br, Camera tps,
    /// public, 3 players it gives Arena  ·  БР·3л  ·  открытая  ·  3 в игре.
    /// </summary>
    public string Label {
        get {
            string m;
            if (Camera == "tps") m = Mode == "br" ? "БР·3л" : "хаос·3л";
            else m = Mode == "br" ? "БР" : "хаос";
            return Name + "  ·  " + m + "  ·  " + (Private ? "закрытая" : "открытая") + "  ·  " + Players + " в игре";
        }
    }
}

}
