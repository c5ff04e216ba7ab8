/*
 * Drives the game window in two ways. One starts ChaosArena.exe as a process that hosts or joins a
 * match and saves a screenshot. The other runs in process, feeding key events to a GameForm
 * subclass bound to a live GameClient. The process runs allow guests where needed and point
 * CHAOS_SESSION_DIR at a fresh folder.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ChaosArena.Tests
{
    // The match window: its auto-screenshot run as a process, and its own key handling in process.
    public class GameFormTests
    {
        [Fact]
        public void HostWithAutoShotSavesTheMatchWindow()
        {
            string png = Path.Combine(Run.TempDir(), "shot.png");
            string output;
            int code = Run.Exe(out output, Path.Combine(Run.Here, "ChaosArena.exe"),
                "--host " + Run.FreePort() + " 2 Тест --autoshot \"" + png + "\" --autoshot-frames 60",
                "CHAOS_ALLOW_GUEST", "1", "CHAOS_SESSION_DIR", Run.TempDir());
            // The process output becomes the failure message.
            Assert.True(code == 0, output);
            using (var bmp = new Bitmap(png))
            {
                Assert.Equal(new Size(1280, 720), bmp.Size);
                Color first = bmp.GetPixel(0, 0);
                bool varied = false;
                // Sampling every 7th pixel in both directions against the top-left pixel tells a
                // drawn scene from a frame of one colour.
                for (int y = 0; y < bmp.Height && !varied; y += 7)
                    for (int x = 0; x < bmp.Width && !varied; x += 7) varied = bmp.GetPixel(x, y) != first;
                Assert.True(varied, "картинка одного цвета");
            }
            // an option right after --host: the default port and bots stay
            File.Delete(png);
            code = Run.Exe(out output, Path.Combine(Run.Here, "ChaosArena.exe"),
                "--host --mode br --autoshot \"" + png + "\" --autoshot-frames 30",
                "CHAOS_ALLOW_GUEST", "1", "CHAOS_SESSION_DIR", Run.TempDir());
            Assert.True(code == 0 && File.Exists(png), output);
        }

        [Fact]
        public void JoinByAddressPlaysUnderOwnName()
        {
            int port = Run.FreePort();
            string png = Path.Combine(Run.TempDir(), "join.png"), output;
            using (var server = Run.Start(Run.Bin("ChaosArena", "ChaosArenaServer.exe"), port + " 1", "CHAOS_ALLOW_GUEST", "1"))
            {
                // The server prints Ctrl+C once it is listening, and the test uses that as its
                // readiness signal.
                Assert.True(server.WaitOutput("Ctrl+C", 15000), server.Output);
                int code = Run.Exe(out output, Path.Combine(Run.Here, "ChaosArena.exe"),
                    "--join 127.0.0.1:" + port + " --autoshot \"" + png + "\" --autoshot-frames 30", "CHAOS_SESSION_DIR", Run.TempDir());
                Assert.True(code == 0 && File.Exists(png), output);
                // with no name given, the user's own stands; not the option after the address
                Assert.True(server.WaitOutput("+ Гость ", 5000), server.Output);
                Assert.DoesNotContain("--autoshot", server.Output);
            }
        }

        /// <summary>
        /// Exposes the protected OnKeyDown and OnKeyUp, so the test can press keys without real
        /// keyboard focus.
        /// </summary>
        class KeyedGameForm : GameForm
        {
            public KeyedGameForm(GameClient c) : base(c, null, "Тест", "тест") { }
            public void Key(Keys k, bool down)
            {
                if (down) OnKeyDown(new KeyEventArgs(k)); else OnKeyUp(new KeyEventArgs(k));
            }
        }

        [Fact]
        public void HoldingDMovesOwnPlayerRight()
        {
            // Auth.AllowGuests is static, so the setting stays for every later test in this
            // process.
            Auth.AllowGuests = true;
            int port = Run.FreePort();
            string err;
            using (var server = new GameServer())
            using (var client = new GameClient())
            {
                Assert.True(server.Start(port, "Тест", 0, GameMode.Chaos, 0, out err), err);
                Assert.True(client.Connect("127.0.0.1", port, "Тест", null), client.Error);
                Assert.True(Run.WaitFor(() => client.Latest != null, 3000));
                // a spot with room to the right, so no wall stops the walk
                var me = server.Sim.FindPlayer(client.MyId);
                var arena = server.Sim.Main;
                bool found = false;
                // Scans a 20-unit grid for a point where FreeSpot holds at every 10 units over 300
                // units to the right. If no such point exists, the player keeps its spawn
                // position.
                for (float y = 100; y < arena.H - 100 && !found; y += 20)
                    for (float x = 100; x < 900 && !found; x += 20)
                    {
                        found = true;
                        for (float dx = 0; dx <= 300 && found; dx += 10) found = arena.FreeSpot(x + dx, y, 24);
                        // The player is moved directly in the server's simulation, and the client
                        // then sees the new position.
                        if (found) { me.X = x; me.Y = y; }
                    }
                float x0 = me.X;
                using (var form = new KeyedGameForm(client))
                {
                    form.Show();
                    // Pumping messages lets the form show and receive snapshots before the key
                    // goes down.
                    Run.Pump(200);
                    form.Key(Keys.D, true);
                    Run.Pump(700);
                    form.Key(Keys.D, false);
                    Run.Pump(100);
                }
                // Holding D for about 700 ms must carry the player more than 60 units to the
                // right.
                Assert.True(me.X - x0 > 60, "dx=" + (me.X - x0));
            }
        }
    }
}
