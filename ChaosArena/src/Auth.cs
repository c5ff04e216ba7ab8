/*
 * Keeps the signed-in account in process-wide static state and talks to two HTTP bases, one for
 * login and registration and one for checking tokens. LoadSession fills Session from a per-user
 * file, and SaveSession writes the file or deletes it depending on Session.Has. Login posts
 * credentials as JSON and pulls the token or an error text out of the reply with regexes. Verify
 * resolves a token to its owner's login through RequestLogin and caches each answer per token,
 * null included, for CacheMs. The bases and the guest flag are read from environment variables
 * once, in the static constructor.
 */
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
    public static class Session
    {
        /// <summary>
        /// An empty string, not null, marks "no session"; Has treats both alike.
        /// </summary>
        public static string Token = "";
        public static string Login = "";
        /// <summary>
        /// Only the token is tested, so a session with a token and an empty login still counts.
        /// </summary>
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
        /// Runs once before Auth is first used, so later changes to these variables do not affect
        /// the bases or AllowGuests.
        /// </summary>
        static Auth()
        {
            ApiBase = Environment.GetEnvironmentVariable("CHAOS_API_URL") ?? "https://arena-site.example";
            ServerApiBase = Environment.GetEnvironmentVariable("CHAOS_SERVER_API") ?? "http://127.0.0.1:3002";
            // Only the exact value "1" enables guests; unset or any other value leaves it false.
            AllowGuests = Environment.GetEnvironmentVariable("CHAOS_ALLOW_GUEST") == "1";
            // Exceptions are swallowed here; if one escaped, the static constructor would fail and
            // every later use of Auth would throw.
            try
            {
                // Assigning replaces the whole protocol set with TLS 1.2 alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Makes the POST in Login send its body at once instead of sending Expect:
                // 100-continue and waiting for an interim reply.
                ServicePointManager.Expect100Continue = false;
            }
            catch { }
        }
        /// <summary>
        /// Recomputed on every read, so CHAOS_SESSION_DIR is consulted each time; an empty value
        /// counts as unset.
        /// </summary>
        public static string SessionPath
        {
            get
            {
                var baseDir = Environment.GetEnvironmentVariable("CHAOS_SESSION_DIR");
                if (string.IsNullOrEmpty(baseDir))
                    baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChaosArena");
                return Path.Combine(baseDir, "session.txt");
            }
        }
        /// <summary>
        /// The file holds "token|login". For example "ab12|neo" gives Token "ab12" and Login "neo".
        /// With fewer than two fields Session is left as it was, extra fields are ignored, and any
        /// exception clears Session.
        /// </summary>
        public static void LoadSession()
        {
            try
            {
                var p = SessionPath;
                if (!File.Exists(p)) return;
                // Trim below removes the newline or spaces an edited file may carry around each
                // field.
                var line = File.ReadAllText(p, Encoding.UTF8).Split('|');
                if (line.Length < 2) return;
                Session.Token = line[0].Trim();
                Session.Login = line[1].Trim();
            }
            catch { Session.Clear(); }
        }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark when a token exists, and deletes the file
        /// otherwise. Any error is swallowed, so the caller gets no sign that saving failed.
        /// </summary>
        public static void SaveSession()
        {
            try
            {
                var p = SessionPath;
                var dir = Path.GetDirectoryName(p);
                // Creates the folder on first save; CreateDirectory does nothing when it already
                // exists.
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
        /// Guards both dictionaries, which are always written together under it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Token to login, or to null when the check failed; the null entry is what keeps a failed
        /// check from being retried at once.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
        /// <summary>
        /// Token to the Environment.TickCount value taken when its answer arrived.
        /// </summary>
        private static readonly Dictionary<string, long> _cacheAt = new Dictionary<string, long>();
        /// <summary>
        /// Captures 1 to 32 characters without a double quote; a longer login does not match, so
        /// RequestLogin returns null for it.
        /// </summary>
        private static readonly Regex LoginRx = new Regex("\"login\"\\s*:\\s*\"([^\"]{1,32})\"", RegexOptions.Compiled);

        // Возвращает логин владельца токена или null, если токен отклонён
        // или сервер недоступен.
        public static string Verify(string token)
        {
            // Empty tokens never reach the network or the cache.
            if (string.IsNullOrEmpty(token)) return null;
            long at;
            lock (_lock)
            {
                // A null result is cached too, so a rejected or unreachable check is not retried
                // for 45 s. The unsigned difference stays right when the tick count wraps.
                if (_cacheAt.TryGetValue(token, out at) && (uint)(Environment.TickCount - at) < CacheMs)
                    return _cache[token];
            }
            // Two threads that miss the cache for the same token both send a request; whichever
            // stores last wins.
            string login = RequestLogin(token);   // сеть — НЕ под блокировкой
            // The timestamp is taken after the reply, so the 45 s window starts when the answer
            // came back, not when it was asked for.
            lock (_lock) { _cache[token] = login; _cacheAt[token] = Environment.TickCount; }
            return login;
        }

        /// <summary>
        /// Returns the token and leaves error empty on success; otherwise returns null with error
        /// set. register picks the register path instead of the login path, and both the connect
        /// and the read wait at most 4 s.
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
                // The JSON is built by hand; Esc escapes only backslashes and double quotes.
                string json = "{\"login\":\"" + Esc(login) + "\",\"password\":\"" + Esc(password) + "\"}";
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = rd.ReadToEnd();
                    // Only a run of lowercase hex digits counts as a token; any other form falls
                    // through to the error lookup.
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
                    // Closed after the read, whether or not the error text was found.
                    resp.Close();
                }
                else error = "сайт недоступен";
                return null;
            }
            catch { error = "сайт недоступен"; return null; }
        }

        /// <summary>
        /// Example: a"b\c becomes a\"b\\c.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the login; null on a refusal, an unmatched reply or a failed request; or "" when
        /// CHAOS_API_DOWN is "1" and the request fails other than with 401 or 403.
        /// </summary>
        private static string RequestLogin(string token)
        {
            try
            {
                // Uses ServerApiBase, not the ApiBase that Login posts to.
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
                    // A login made only of spaces trims to empty and becomes null, so "" only
                    // comes from the CHAOS_API_DOWN branch.
                    string name = m.Groups[1].Value.Trim();
                    return name.Length > 0 ? name : null;
                }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    int code = (int)resp.StatusCode;
                    resp.Close();
                    // An explicit refusal gives null whatever CHAOS_API_DOWN says.
                    if (code == 401 || code == 403) return null;   // видим отказ
                }
                // сеть недоступна: тестовый стенд разрешает «гостя» (пустой ник),
                // в проде — неизвестно: вернём null и решит сервер по своему кэшу
                return Environment.GetEnvironmentVariable("CHAOS_API_DOWN") == "1" ? "" : null;
            }
            catch { return Environment.GetEnvironmentVariable("CHAOS_API_DOWN") == "1" ? "" : null; }
        }
    }
}
