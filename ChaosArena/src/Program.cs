/*
 * Main picks a launch path by its first argument: table export, update test, self-test, headless
 * server, quick join, quick host, or the default windowed path through login to the menu. Options
 * are gathered in one pass over all arguments before the command is chosen. An avatar image is
 * reduced to a 64×64 PNG byte array, which only the join and host paths pass to their client.
 * Quick host starts a GameServer and connects its own GameClient to it. Quick join connects a
 * GameClient to a given address, and the headless server writes a log file and idles in a message
 * loop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ChaosArena
{
    public static class Program
    {
        /// <summary>
        /// A null or empty value gives Chaos. Trimming and lowercasing first make " BR " and
        /// "Royale" match battle royale.
        /// </summary>
        private static GameMode ParseMode(string s)
        {
            if (string.IsNullOrEmpty(s)) return GameMode.Chaos;
            s = s.Trim().ToLowerInvariant();
            // "1" also selects battle royale, and anything unrecognised falls back to Chaos.
            if (s == "br" || s == "royale" || s == "battle" || s == "батл" || s == "1")
                return GameMode.BattleRoyale;
            return GameMode.Chaos;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Runs before the command branches so the host and join paths can read Session.Token.
            // The windowed path calls it again before checking Session.Has.
            Auth.LoadSession();
            if (args != null && args.Length > 0)
            {
                GameMode mode = GameMode.Chaos;
                int roundSeconds = 0;
                string avatarPath = null;
                // The zone values are in seconds, and 0 means not given: RunQuickHost only touches
                // the server's zone settings for values above 0.
                int zoneHold = 0, zoneShrink = 0, zoneRadius = 0;
                // Every option reads the argument after it as its value, so an option given last
                // is ignored. Options are matched anywhere in the list, not just after the
                // command.
                for (int i = 0; i < args.Length - 1; i++)
                {
                    string val = args[i + 1];
                    switch (args[i])
                    {
                        case "--autoshot": GameForm.AutoShotPath = val; break;
                        // TryParse writes straight into the static field and sets it to 0 on a bad
                        // value.
                        case "--autoshot-frames": int.TryParse(val, out GameForm.AutoShotFrames); break;
                        case "--mode": mode = ParseMode(val); break;
                        case "--round": int.TryParse(val, out roundSeconds); break;
                        case "--avatar": avatarPath = val; break;
                        case "--zone-hold": int.TryParse(val, out zoneHold); break;
                        case "--zone-shrink": int.TryParse(val, out zoneShrink); break;
                        case "--zone-radius": int.TryParse(val, out zoneRadius); break;
                    }
                }
                // The avatar is loaded for every command, but only RunQuickJoin and RunQuickHost
                // use it.
                byte[] avatar = LoadAvatar(avatarPath);

                // The export path is args[1]. A failure prints the message and sets exit code 1
                // instead of throwing.
                if (args[0] == "--export-tables" && args.Length >= 2)
                {
                    try
                    {
                        TablesExporter.Write(args[1]);
                        Console.WriteLine("таблицы выгружены: " + args[1] + " (" + Weapons.All.Length + " стволов, " + Events.All.Length + " событий)");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("ошибка выгрузки: " + ex.Message);
                        Environment.ExitCode = 1;
                    }
                    return;
                }

                // TestUpdate's return value becomes the exit code, and an exception maps to code
                // 9. If the log file cannot be written, the report is still printed.
                if (args[0] == "--test-update")
                {
                    string report;
                    int code;
                    try { code = UpdateChecker.TestUpdate(out report); }
                    catch (Exception ex) { report = "исключение: " + ex.Message; code = 9; }
                    try
                    {
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-test.log"), report, Encoding.UTF8);
                    }
                    catch { }
                    Console.WriteLine(report);
                    Environment.ExitCode = code;
                    return;
                }

                if (args[0] == "--selftest")
                {
                    // selftest.log is overwritten on each run, and Tests.Run's return value
                    // becomes the process exit code.
                    string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log");
                    TextWriter oldOut = Console.Out;
                    using (var log = new StreamWriter(logPath, false, Encoding.UTF8))
                    {
                        // Test output goes to selftest.log, and the finally restores the console
                        // even if the tests throw.
                        Console.SetOut(log);
                        try { Environment.ExitCode = Tests.Run(); }
                        finally { Console.SetOut(oldOut); }
                    }
                    return;
                }

                if (args[0] == "--server")
                {
                    RunHeadlessServer(args, mode);
                    return;
                }

                // A bare "--join" with no target skips this branch. Because args[0] is "--join" it
                // counts as interactive, so it goes through the update check and login to the
                // menu.
                if (args[0] == "--join" && args.Length >= 2)
                {
                    RunQuickJoin(args, avatar);
                    return;
                }

                if (args[0] == "--host")
                {
                    int port = 7777;
                    int bots = 4;
                    string name = Environment.UserName;
                    // port, bots and name stand before the first option
                    int given = 1;
                    while (given < args.Length && !args[given].StartsWith("--")) given++;
                    if (given > 1) int.TryParse(args[1], out port);
                    if (given > 2) int.TryParse(args[2], out bots);
                    if (given > 3 && !string.IsNullOrEmpty(args[3])) name = args[3];
                    RunQuickHost(port, bots, name, mode, roundSeconds, avatar, zoneHold, zoneShrink, zoneRadius);
                    return;
                }
            }

            // Before any window: SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The update check runs only for launches that open a window for play.
            bool interactive = args == null || args.Length == 0 || args[0] == "--host" || args[0] == "--join";
            // A true result ends Main before login or any window opens.
            if (interactive && UpdateChecker.RunIfUpdateAvailable(args)) return;

            Auth.LoadSession();
            // If no session exists, the login dialog must return OK. Closing or cancelling it ends
            // the program.
            if (!Session.Has)
            {
                using (var login = new LoginForm())
                {
                    if (login.ShowDialog() != DialogResult.OK) return;
                }
            }
            // --friends opens only the friends dialog after login and never reaches the menu.
            if (args != null && args.Length > 0 && args[0] == "--friends")
            {
                using (var friends = new FriendsForm("")) friends.ShowDialog();
                return;
            }
            // Any other argument list reaches the menu, including no arguments, an unknown command
            // and a "--join" without a target.
            Application.Run(new MenuForm());
        }

        // квадратная вырезка из центра картинки, ужатая до 64×64 PNG
        private static byte[] LoadAvatar(string path)
        {
            // A missing path or unreadable image gives null, meaning no avatar. The crop is the
            // centred square: a 200×100 image gives side 100 starting at x 50.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (Image src = Image.FromFile(path))
                {
                    // The result is always 64×64, so images smaller than that are scaled up.
                    int side = Math.Min(src.Width, src.Height);
                    var crop = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
                    using (var bmp = new Bitmap(64, 64))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, new Rectangle(0, 0, 64, 64), crop, GraphicsUnit.Pixel);
                        }
                        using (var ms = new MemoryStream())
                        {
                            bmp.Save(ms, ImageFormat.Png);
                            // ToArray copies the PNG bytes out while the stream is still open. Any
                            // exception above, such as a file that is not an image, lands in the
                            // catch and gives null.
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch { return null; }
        }

        private static void RunQuickHost(int port, int bots, string name, GameMode mode, int roundSeconds, byte[] avatar, int zoneHoldSec, int zoneShrinkSec, int zoneRadius)
        {
            // This path returns from Main before Main's own EnableVisualStyles call, so the visual
            // style setup is repeated here before the first form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (string.IsNullOrEmpty(name)) name = "Игрок";

            var server = new GameServer();
            string error;
            // If the port cannot be bound or the server fails to start, the error is shown and no
            // client is created.
            if (!server.Start(port, "ХАОС-АРЕНА (хост)", bots, mode, roundSeconds, out error))
            {
                MessageBox.Show(error, "ХАОС-АРЕНА: сервер не запустился", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Seconds become milliseconds here. A zero part is ignored by SetZoneTiming.
            if (zoneHoldSec > 0 || zoneShrinkSec > 0) server.SetZoneTiming(zoneHoldSec * 1000, zoneShrinkSec * 1000);
            if (zoneRadius > 0) server.SetZoneRadius(zoneRadius);

            var client = new GameClient();
            client.Token = Session.Token;
            // The host plays through its own server over loopback. If that fails, the server is
            // shut down.
            if (!client.Connect("127.0.0.1", port, name, avatar))
            {
                MessageBox.Show(client.Error, "ХАОС-АРЕНА: не удалось подключиться к самому себе", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                server.Dispose();
                return;
            }
            // The caption shows the server's LocalIP and port, which is the address other players
            // need for --join.
            string caption = "ты хост · " + server.LocalIP + ":" + port + " · " + World.ModeName(mode);
            var form = new GameForm(client, server, name, caption);
            // Run blocks until the game window closes. Then the client is disposed before the
            // server it was connected to.
            Application.Run(form);
            client.Dispose();
            server.Dispose();
        }

        private static void RunQuickJoin(string[] args, byte[] avatar)
        {
            string target = args[1];
            string host = target;
            int port = 7777;
            int colon = target.LastIndexOf(':');
            if (colon > 0)
            {
                host = target.Substring(0, colon);
                int parsed;
                if (int.TryParse(target.Substring(colon + 1), out parsed)) port = parsed;
            }
            // A third argument is the player name unless it starts with "--", in which case it is
            // an option.
            string name = args.Length > 2 && !args[2].StartsWith("--") ? args[2] : Environment.UserName;
            if (string.IsNullOrEmpty(name)) name = "Игрок";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var client = new GameClient();
            client.Token = Session.Token;
            // Only these three exact strings count as local. Any other spelling, such as a LAN
            // address, uses WebSocket.
            bool local = host == "127.0.0.1" || host == "localhost" || host == "::1";
            // Only non-loopback hosts go through WebSocket on port 443. Setting CHAOS_TPS to "1"
            // turns on ForceTps.
            client.UseWebSocket = !local;
            client.WsPort = 443;
            client.ForceTps = Environment.GetEnvironmentVariable("CHAOS_TPS") == "1";
            if (!client.Connect(host, port, name, avatar))
            {
                MessageBox.Show(client.Error, "ХАОС-АРЕНА: не подключиться", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            var form = new GameForm(client, null, name, host + ":" + port);
            Application.Run(form);
            client.Dispose();
        }

        private static void RunHeadlessServer(string[] args, GameMode mode)
        {
            int port = 7778;
            int bots = 3;
            // Unlike --host, positions 1 and 2 are parsed even when they hold options. "--server
            // --mode br" gives port 0, which is reset below to 7778, and 0 bots.
            if (args.Length > 1) int.TryParse(args[1], out port);
            if (args.Length > 2) int.TryParse(args[2], out bots);
            // A failed TryParse leaves 0, which is reset here to the headless default of 7778.
            if (port <= 0) port = 7778;

            // The log file name includes the port, so servers on different ports write to separate
            // files.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-" + port + ".log");
            var server = new GameServer();
            // Each message is appended with a time stamp. Write errors are caught and ignored, so
            // a failed log write does not propagate out of the handler.
            server.Log += msg =>
            {
                try
                {
                    File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            };
            string error;
            // A round length of 0 keeps the Sim's default.
            if (!server.Start(port, "ХАОС-АРЕНА (хост)", bots, mode, 0, out error))
            {
                // WriteAllText replaces any earlier log with just the start error.
                try { File.WriteAllText(logPath, "не запустился: " + error, Encoding.UTF8); } catch { }
                return;
            }
            try
            {
                File.AppendAllText(logPath, "хост на порту " + port + ", режим " + World.ModeName(mode) + ", ботов " + bots + ", IP " + server.LocalIP + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            // The tick and accept threads are background threads, so an empty message loop is what
            // keeps the headless process alive.
            Application.Run(new ApplicationContext());
        }
    }
}
