/*
 * Starts ChaosArenaServer.exe or ChaosArena.exe --server as processes, or runs GameServer and Sim
 * in process. It checks, through a GameClient snapshot or the server's printed output, that the
 * mode, lobby, forced-event, roulette and zone-timing settings take effect. Join connects a guest
 * and waits for the first snapshot, so callers can read c.Latest right away.
 */
using System;
using System.IO;
using Xunit;

namespace ChaosArena.Tests
{
    // ChaosArenaServer.exe, ChaosArena.exe --server and GameServer itself, joined by the game's own client.
    public class ServerTests
    {
        static readonly string Server = Run.Bin("ChaosArena", "ChaosArenaServer.exe");

        static GameClient Join(int port)
        {
            // Guests are allowed in this process, and the join below connects without a token.
            Auth.AllowGuests = true;
            var c = new GameClient();
            // a guest may take an account's login as nick, but plays marked as a guest
            Assert.True(c.Connect("127.0.0.1", port, "аня", null), c.Error);
            Assert.True(Run.WaitFor(() => c.Latest != null, 5000), "снимка нет");
            Assert.Equal("Гость аня", c.Latest.Find(c.MyId).Name);
            return c;
        }

        [Fact]
        public void ModeArgumentSetsThirdPersonAndBattleRoyale()
        {
            int port = Run.FreePort();
            // The arguments are port, bot count and mode. "tps" gives Chaos with third person, and
            // "br" gives battle royale.
            using (var p = Run.Start(Server, port + " 1 tps", "CHAOS_ALLOW_GUEST", "1"))
            {
                Assert.True(p.WaitOutput("Ctrl+C", 15000), p.Output);
                Assert.Contains("режим ХАОС-АРЕНА · третье лицо", p.Output);
                using (var c = Join(port))
                {
                    Assert.Equal(GameMode.Chaos, c.Mode);
                    // Chase in the snapshot carries the third-person flag.
                    Assert.True(c.Latest.Chase);
                }
            }
            port = Run.FreePort();
            using (var p = Run.Start(Server, port + " 1 br", "CHAOS_ALLOW_GUEST", "1"))
            {
                Assert.True(p.WaitOutput("Ctrl+C", 15000), p.Output);
                Assert.DoesNotContain("третье лицо", p.Output);
                using (var c = Join(port))
                {
                    Assert.Equal(GameMode.BattleRoyale, c.Mode);
                    Assert.True(c.Latest.HasZone && c.Latest.Zone != null);
                    Assert.False(c.Latest.Chase);
                }
            }
        }

        [Fact]
        public void LobbyWaitsForReady()
        {
            int port = Run.FreePort();
            // CHAOS_LOBBY holds the match until players press ready.
            using (var p = Run.Start(Server, port + " 0", "CHAOS_ALLOW_GUEST", "1", "CHAOS_LOBBY", "1"))
            {
                Assert.True(p.WaitOutput("лобби с кнопкой ГОТОВ", 15000), p.Output);
                using (var c = Join(port))
                {
                    Assert.True(c.Latest.Lobby);
                    // Until the player is ready, the joined player only spectates.
                    Assert.Equal(PlayerState.Spectator, c.Latest.Find(c.MyId).State);
                    c.SendReady();
                    // After SendReady, the lobby must end and the player must enter play within
                    // three seconds.
                    Assert.True(Run.WaitFor(() => !c.Latest.Lobby && c.Latest.Find(c.MyId).State == PlayerState.Playing, 3000));
                }
            }
        }

        [Fact]
        public void ForcedEventRunsFromTheStart()
        {
            var fog = Events.ByName("ТУМАН ВОЙНЫ");
            int port = Run.FreePort();
            // CHAOS_FORCE_EVENT names an event to run from the start, and the server confirms it
            // in its output.
            using (var p = Run.Start(Server, port + " 0", "CHAOS_ALLOW_GUEST", "1", "CHAOS_FORCE_EVENT", fog.Name))
            {
                Assert.True(p.WaitOutput("отладочно включено событие: " + fog.Name, 15000), p.Output);
                using (var c = Join(port))
                    Assert.True(c.Latest.Events.Exists(e => e.Id == fog.Id) && c.Latest.Fog);
            }
        }

        [Fact]
        public void RouletteRerollsOnlyOncePerPeriod()
        {
            var sim = new Sim(GameMode.Chaos, 5);
            sim.AddPlayer("Первый");
            sim.AddPlayer("Второй");
            var roulette = Events.ByEffect(EventEffect.Roulette);
            sim.ForceEvent(roulette.Id);
            // ForceEvent rolls the weapons at once, so this list is the set after that roll.
            var rolled = sim.Players.ConvertAll(p => p.WeaponId);
            sim.Now += 16;
            sim.Tick(0.016f);
            // One 16 ms tick later, the weapons must be unchanged.
            Assert.Equal(rolled, sim.Players.ConvertAll(p => p.WeaponId));
            // Stepping the clock 16 ms at a time past PeriodMs must bring the next roll.
            while (sim.Now < roulette.PeriodMs + 16) { sim.Now += 16; sim.Tick(0.016f); }
            Assert.NotEqual(rolled, sim.Players.ConvertAll(p => p.WeaponId));
        }

        [Fact]
        public void ZoneHoldSetAfterStartHoldsTheFirstZone()
        {
            int port = Run.FreePort();
            string err;
            using (var server = new GameServer())
            {
                Assert.True(server.Start(port, "Тест", 0, GameMode.BattleRoyale, 0, out err), err);
                // Even when set after Start, the timing applies to the first zone. With 60000 ms,
                // more than 50000 ms must remain at the first snapshot.
                server.SetZoneTiming(60000, 0);
                using (var c = Join(port))
                    Assert.True(c.Latest.Zone.Stage == 0 && c.Latest.Zone.MsLeft > 50000, "осталось " + c.Latest.Zone.MsLeft);
            }
        }

        [Fact]
        public void GameHeadlessServerLogsAndServesBattleRoyale()
        {
            int port = Run.FreePort();
            // The headless game writes server-<port>.log next to the test binaries.
            string log = Path.Combine(Run.Here, "server-" + port + ".log");
            File.Delete(log);
            using (var p = Run.Start(Path.Combine(Run.Here, "ChaosArena.exe"), "--server " + port + " 2 --mode br", "CHAOS_ALLOW_GUEST", "1"))
            {
                Assert.True(Run.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("хост на порту " + port), 15000), p.Output);
                Assert.Contains("режим БАТЛ-РОЯЛЬ, ботов 2", File.ReadAllText(log));
                using (var c = Join(port))
                {
                    Assert.Equal(GameMode.BattleRoyale, c.Mode);
                    // Three players: two bots plus the joined client.
                    Assert.Equal(3, c.Latest.Players.Count);
                }
            }
        }
    }
}
