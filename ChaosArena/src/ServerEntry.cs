/*
 * Runs the game server from the console: it reads positional arguments for port, bot count, mode,
 * round length and zone timing, starts a GameServer, then applies zone timing, the third-person
 * camera and room settings from environment variables. Every log line gets a time stamp and goes
 * both to a per-port file beside the executable and to the console. The main thread then sleeps in
 * one-second steps until Ctrl+C or Enter sets the stop flag, and disposes the server.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ChaosArena {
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
        // int.TryParse writes 0 on failure, so a bad port becomes 0 and is reset to 7777 below,
        // and a bad bot count means no bots.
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

        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-" + port + ".log");
        Action<string> log = msg => {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + msg;
            // File errors are swallowed so logging never stops the server; the console still gets
            // the line.
            try { File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8); } catch { }
            Console.WriteLine(line);
        };

        GameServer gs = new GameServer();
        gs.Log += log;
        string err;
        if (!gs.Start(port, "ХАОС-АРЕНА (сервер)", bots, mode, round, out err)) {
            log("не запустился: " + err);
            // Exit code 1 signals a failed start; a normal stop returns 0.
            return 1;
        }
        // Arguments are in seconds and converted to milliseconds; zone timing changes only if at
        // least one value is positive.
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
        if (cLobby == "1") { gs.Sim.LobbyMode = true; log("комната: лобби с кнопкой ГОТОВ"); }
        if (cAuto  == "1") { gs.Sim.AutoStart = true; log("комната: публичная, раунды идут сами"); }
        if (!string.IsNullOrEmpty(cName)) gs.Sim.RoomName = cName;
        log("Ctrl+C / Enter — остановить сервер");

        bool stop = false;
        // Cancelling the event keeps the process alive, so the loop can exit and dispose the
        // server instead of being killed.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop = true; };
        // The Enter watcher is skipped when input is redirected; as a background thread it does
        // not hold the process open after Main returns.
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
            // Reports the player count every 30 one-second ticks.
            if (sec % 30 == 0) {
                try { log("игроков: " + gs.PlayerCount + ", тик " + sec); } catch { }
            }
        }
        gs.Dispose();
        log("сервер остановлен");
        return 0;
    }
}
}
