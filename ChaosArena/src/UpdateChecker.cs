/*
 * Checks a remote JSON manifest for a newer build of the game, asks the user whether to install
 * it, downloads the new executable behind a progress window, verifies its SHA-256 when the
 * manifest supplies one, and hands off to a command script that replaces the running exe after
 * this process exits. RunIfUpdateAvailable drives the interactive path in order: fetch from the
 * endpoint list, version compare, skip-file check, dialog, download through ProgressForm, hash
 * check, then StartUpdater. A true result means the caller must exit so the script can overwrite
 * the file. TestUpdate repeats the fetch, download and hash steps without prompting or replacing,
 * and returns a numeric code plus a text report.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;

namespace ChaosArena
{
// =====================================================================
//  Самообновление (автопатч) — источник манифеста/exe: сайт.
//  Скачанный exe сверяется с sha256 из манифеста перед заменой.
// =====================================================================
public static class UpdateChecker
{
    // Зеркала манифеста: основной + запасной; можно подменить своим через переменную среды CHAOS_UPDATE_URL.
    private static string[] Endpoints
    {
        // The array is rebuilt on every read, and the loops below read it on each iteration. When
        // the override is set, only that one address is ever tried.
        get {
            string ov = Environment.GetEnvironmentVariable("CHAOS_UPDATE_URL");
            if (!string.IsNullOrEmpty(ov)) return new string[] { ov };
            return new string[] { "https://arena-updates.example/api/version", "https://arena-mirror.example/api/version" };
        }
    }
    public static string CurrentVersion
    {
        get { Version v = typeof(UpdateChecker).Assembly.GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; } // без v.Revision
    }
    private static string SkipPath
    {
        get {
            // The folder is created on each read. A failure is swallowed, and the later read or
            // write of the skip file fails inside its own try instead.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChaosArena");
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "update.skip");
        }
    }
    /// <summary>
    /// Matching is exact and case-sensitive, and a null array counts as the flag being absent.
    /// </summary>
    public static bool HasArg(string[] args, string flag)
    {
        if (args == null) return false;
        for (int k = 0; k < args.Length; k++) if (args[k] == flag) return true;
        return false;
    }

    // true — если был запущен патчер (вызывающий должен выйти)
    public static bool RunIfUpdateAvailable(string[] args)
    {
        if (HasArg(args, "--no-update")) return false;

        string json = null;
        try {
            // Sets TLS 1.2 for the whole process before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Endpoints are tried in order until one returns a body. An exception from one
            // endpoint just moves on to the next.
            for (int attempt = 0; attempt < Endpoints.Length && json == null; attempt++)
            {
                try { json = HttpGet(Endpoints[attempt], 4000); } catch { }
            }
        } catch { }
        if (string.IsNullOrEmpty(json)) return false;

        string remote = JsonString(json, "version");
        if (string.IsNullOrEmpty(remote)) return false;
        // For example, remote "1.3" against current "1.2.5" compares 3 > 2, gives 1 and proceeds.
        // An equal or older version returns without asking.
        if (CompareVersions(remote, CurrentVersion) <= 0) return false;

        string skipped = "";
        try { if (File.Exists(SkipPath)) skipped = File.ReadAllText(SkipPath).Trim(); } catch { }
        // The skip file holds the single version written when the user chose Cancel. It suppresses
        // only that exact string, so any later version prompts again.
        if (skipped == remote) return false;

        string notes = JsonString(json, "notes");
        string exeUrl = JsonString(json, "exe");
        string inst   = JsonString(json, "installer");
        string sha    = JsonString(json, "sha256");

        string msg = "Вышла новая версия ХАОС-АРЕНЫ: " + remote + " (у тебя " + CurrentVersion + ").\n\n";
        if (!string.IsNullOrEmpty(notes)) msg += notes + "\n\n";
        msg += "Обновить сейчас?  Да — скачать и перезапустить,  Нет — играть как есть,  Отмена — не напоминать про эту версию.";

        DialogResult dr = MessageBox.Show(msg, "ХАОС-АРЕНА: обновление", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
        // Cancel records the remote version so it is not offered again. No, or closing the dialog,
        // just returns and will ask again next launch.
        if (dr == DialogResult.Cancel) { try { File.WriteAllText(SkipPath, remote); } catch { } return false; }
        if (dr != DialogResult.Yes) return false;

        try
        {
            // A relative "exe" path is resolved against the built-in host. If "exe" is empty, the
            // "installer" value is used exactly as given.
            string url = !string.IsNullOrEmpty(exeUrl) ? AbsoluteUrl(exeUrl) : inst;
            if (string.IsNullOrEmpty(url)) return false;
            // With no hash to check, only an https URL is accepted.
            if (string.IsNullOrEmpty(sha) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Обновление нельзя скачать: для загрузки без шифрования нужна контрольная сумма.", "ХАОС-АРЕНА", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string temp = Path.Combine(TempDir(), "ChaosArena-new.exe");
            // Removes a leftover from an earlier attempt so the download starts from a fresh file.
            if (File.Exists(temp)) File.Delete(temp);

            // The download runs on the form's worker thread, and ShowDialog blocks until that
            // thread posts Close. Error is null only when the download returned without throwing.
            using (ProgressForm pf = new ProgressForm("Скачиваю обновление " + remote + "…", delegate() { DownloadFile(url, temp); }))
            {
                pf.ShowDialog();
                if (pf.Error != null)
                {
                    MessageBox.Show("Не удалось скачать обновление: " + pf.Error.Message, "ХАОС-АРЕНА", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // When the manifest has no sha256, the downloaded file is used without a check.
            if (!string.IsNullOrEmpty(sha))
            {
                string got = Sha256File(temp);
                if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Файл обновления повреждён (не совпала контрольная сумма). Попробуй позже.", "ХАОС-АРЕНА", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    try { File.Delete(temp); } catch { }
                    return false;
                }
            }

            // The script starts before this method returns true. It keeps waiting while a process
            // with this exe's file name is listed, which is why the caller has to exit.
            StartUpdater(temp, Application.ExecutablePath);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка обновления: " + ex.Message, "ХАОС-АРЕНА", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
    // Сквозной прогон: манифест → скачать exe → сверить sha256. Код: 0 — всё совпало, 2 — не достучался до сайта, 3 — хеш НЕ совпал, 4 — ошибка скачивания
    public static int TestUpdate(out string report)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("текущая версия: " + CurrentVersion);
        string json = null;
        for (int a = 0; a < Endpoints.Length && json == null; a++)
        {
            try { json = HttpGet(Endpoints[a], 5000); sb.AppendLine("источник: " + Endpoints[a]); }
            catch (Exception ex) { sb.AppendLine("источник " + Endpoints[a] + " не ответил: " + ex.Message); }
        }
        // Code 2: no endpoint answered, and the report lists each endpoint's failure.
        if (json == null) { report = sb.ToString(); return 2; }

        string remote = JsonString(json, "version");
        sb.AppendLine("на сайте: " + remote);
        // When nothing newer exists, the result is 0 and nothing is downloaded.
        if (CompareVersions(remote, CurrentVersion) <= 0) { report = sb.ToString(); return 0; }

        string exeUrl = JsonString(json, "exe");
        string sha    = JsonString(json, "sha256");
        // Unlike the interactive path, this one never falls back to the installer field.
        string url    = AbsoluteUrl(exeUrl);
        sb.AppendLine("качаю: " + url);

        string tmp = Path.Combine(TempDir(), "chaos-update-test.exe");
        try
        {
            if (File.Exists(tmp)) File.Delete(tmp);
            DownloadFile(url, tmp);
            long n = new FileInfo(tmp).Length;
            string got = Sha256File(tmp);
            sb.AppendLine("скачано: " + n + " байт");
            sb.AppendLine("sha256: " + got);
            sb.AppendLine("ожидалось: " + sha);
            // An empty expected hash passes this test, so code 0 can then mean only that the
            // download succeeded.
            if (!string.IsNullOrEmpty(sha) && !string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
            { report = sb.ToString() + "РЕЗУЛЬТАТ: хеш не совпал"; return 3; }
            report = sb.ToString() + "РЕЗУЛЬТАТ: обновление скачивается и совпадает";
            return 0;
        }
        catch (Exception ex) { report = sb.ToString() + "РЕЗУЛЬТАТ: ошибка скачивания: " + ex.Message; return 4; }
    }

    // Временная папка: CHAOS_TEMP_DIR, если задана и создаётся, иначе %TEMP%
    private static string TempDir()
    {
        string ov = Environment.GetEnvironmentVariable("CHAOS_TEMP_DIR");
        // If the override folder cannot be created, the system temp path is used instead.
        if (!string.IsNullOrEmpty(ov)) { try { Directory.CreateDirectory(ov); return ov; } catch { } }
        return Path.GetTempPath();
    }
    private static string AbsoluteUrl(string url)
    {
        // The prefix check is case-sensitive. A relative path gets a slash only when it lacks one,
        // so "files/a.exe" becomes the host followed by "/files/a.exe".
        if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
        return "https://arena-updates.example" + (url.StartsWith("/") ? "" : "/") + url;
    }
    private static void StartUpdater(string newExe, string currentExe)
    {
        string bat = Path.Combine(TempDir(), "chaos-update.cmd");
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // The script first waits two seconds, then polls the task list once a second. find sets
        // errorlevel 0 while a matching image name is still listed.
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine(":wait");
        sb.AppendLine("tasklist /fi \"imagename eq " + Path.GetFileName(currentExe) + "\" | find /i \"" + Path.GetFileName(currentExe) + "\" >nul");
        sb.AppendLine("if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )");
        sb.AppendLine("copy /y \"" + newExe + "\" \"" + currentExe + "\" >nul");
        // A failed copy, for example while the exe is still locked, goes back to the wait loop and
        // retries.
        sb.AppendLine("if errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )");
        sb.AppendLine("start \"\" \"" + currentExe + "\"");
        sb.AppendLine("del \"" + newExe + "\" >nul 2>nul");
        // The "(goto)" idiom leaves the running script's context, so the final del can remove the
        // script file itself.
        sb.AppendLine("(goto) 2>nul & del \"%~f0\"");
        // cmd reads a script in the OEM code page, not the ANSI one
        File.WriteAllText(bat, sb.ToString(), Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
        // UseShellExecute must be false for CreateNoWindow to take effect, which keeps the console
        // window hidden.
        psi.CreateNoWindow = true; psi.UseShellExecute = false;
        Process.Start(psi);
    }
    private static string HttpGet(string url, int timeoutMs)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // Timeout bounds obtaining the response, and ReadWriteTimeout bounds each stream read.
        req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
        req.UserAgent = "ChaosArena/" + CurrentVersion;
        // Bypasses any cached copy so a freshly published manifest is seen at once.
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) return sr.ReadToEnd();
    }
    private static void DownloadFile(string url, string path)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000; req.ReadWriteTimeout = 30000;
        req.UserAgent = "ChaosArena/" + CurrentVersion;
        using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream())
        using (FileStream fs = File.Create(path)) s.CopyTo(fs, 81920);
    }
    private static string JsonString(string json, string key)
    {
        // Finds the first "key": "string" pair anywhere in the text and keeps any escape sequences
        // in the capture. Non-string values are not matched, and a key nested deeper in the
        // document can match first.
        Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!m.Success) return "";
        return m.Groups[1].Value.Replace("\\n", "\n").Replace("\\\"", "\"");
    }
    private static int CompareVersions(string a, string b)
    {
        int[] A = ParseVersion(a), B = ParseVersion(b);
        // Only the first four components count, and missing ones are 0, so "2.0" equals "2.0.0".
        // For example, "1.10" against "1.9" compares 10 > 9 and returns 1.
        for (int i = 0; i < 4; i++)
        {
            int x = i < A.Length ? A[i] : 0, y = i < B.Length ? B[i] : 0;
            if (x != y) return x > y ? 1 : -1;
        }
        return 0;
    }
    private static int[] ParseVersion(string v)
    {
        string[] parts = v.Split('.');
        int[] res = new int[parts.Length];
        // A part that is not an integer becomes 0, so "1.2-beta" parses as [1, 0].
        for (int i = 0; i < parts.Length; i++) { int n; res[i] = int.TryParse(parts[i].Trim(), out n) ? n : 0; }
        return res;
    }
    private static string Sha256File(string path)
    {
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            // Produces 64 lowercase hex characters. Callers compare it with the manifest value
            // case-insensitively.
            for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }
    /// <summary>
    /// A modal window that runs one action on a background thread and closes itself when the action
    /// ends, exposing any exception through Error.
    /// </summary>
    private class ProgressForm : Form
    {
        private readonly Action _work;
        /// <summary>
        /// Written by the worker thread before it posts Close, and read after ShowDialog returns.
        /// Until the work ends it holds a cancellation: a window closed by the user before then
        /// counts as failed.
        /// </summary>
        private Exception _error = new OperationCanceledException("загрузка прервана");
        public ProgressForm(string text, Action work)
        {
            _work = work;
            Text = "ХАОС-АРЕНА";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 106);
            BackColor = Color.FromArgb(16, 20, 30);
            ForeColor = Color.FromArgb(230, 236, 246);
            Font = new Font("Segoe UI", 9);
            Label l = new Label(); l.Text = text; l.SetBounds(16, 14, 388, 24); Controls.Add(l);
            // Marquee style is used because the download reports no byte progress.
            ProgressBar pb = new ProgressBar(); pb.Style = ProgressBarStyle.Marquee; pb.MarqueeAnimationSpeed = 30; pb.SetBounds(16, 46, 388, 18); Controls.Add(pb);
            Label l2 = new Label(); l2.Text = "это займёт пару секунд"; l2.ForeColor = Color.FromArgb(140, 152, 172); l2.SetBounds(16, 70, 388, 20); Controls.Add(l2);
            // The work starts only after the form is shown, so the Close posted by BeginInvoke has
            // a window handle to target.
            Shown += delegate
            {
                new Thread(delegate()
                {
                    try { _work(); _error = null; }
                    catch (Exception ex) { _error = ex; }
                    // Close is marshalled to the UI thread. The catch covers a form the user
                    // already closed, whose handle is gone.
                    try { BeginInvoke((Action)delegate() { Close(); }); } catch { }
                }) { IsBackground = true }.Start();
            };
        }
        public Exception Error { get { return _error; } }
    }
}
}
