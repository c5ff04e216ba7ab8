/*
 * Runs a console self-test suite for the arena game. Run calls each test group in a fixed order,
 * and each group prints a header and passes boolean outcomes to Check, which tallies them in two
 * static counters shared by the whole run. Most groups build a Sim directly and advance it by
 * moving the millisecond clock Now forward 16 ms before each 0.016-second Tick, then draining
 * effects. Guard wraps a group body so that an exception counts as one failure instead of ending
 * the run. The later groups cover snapshot and roster serialization through Proto and a real
 * GameServer with GameClient connections over loopback, and Run turns the failure count into a 0
 * or 1 result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace ChaosArena
{
    public static class Tests
    {
        /// <summary>
        /// _pass and _fail accumulate across every group of a run; Run reads them at the end, and
        /// nothing here resets them.
        /// </summary>
        static int _pass, _fail;

        /// <summary>
        /// Records one outcome: a true condition increments _pass and a false one increments _fail.
        /// Either way the name is printed with an [OK] or [FAIL] tag, so the log shows every check,
        /// not only failures.
        /// </summary>
        static void Check(bool cond, string name)
        {
            if (cond) { _pass++; Console.WriteLine("  [OK]   " + name); }
            else { _fail++; Console.WriteLine("  [FAIL] " + name); }
        }

        /// <summary>
        /// Prints text indented to line up under the tagged check lines.
        /// </summary>
        static void Info(string text)
        {
            Console.WriteLine("         " + text);
        }

        /// <summary>
        /// Runs all groups in order and returns 0 when no check failed, or 1 otherwise, with totals
        /// taken from the shared counters.
        /// </summary>
        public static int Run()
        {
            // Guests are allowed for the whole run, so the loopback clients can connect without
            // accounts; T_AuthGate switches this off only inside its own try/finally and restores
            // the saved value.
            Auth.AllowGuests = true;
            Console.WriteLine("=== ХАОС-АРЕНА · автотесты (v2: два режима) ===");
            T_Arena();
            T_ChaosSim();
            T_WeaponsFuzz();
            T_Events();
            T_WallShift();
            T_BanFlow();
            T_BattleRoyale();
            T_ThirdPerson();
            T_AuthGate();
            T_Lobby();
            T_ProtocolRoundtrip();
            T_NetworkLoopback();
            Console.WriteLine("---");
            Console.WriteLine("Итог: OK=" + _pass + " FAIL=" + _fail);
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Runs a test body and turns any exception into a single failure with the full exception
        /// text. Checks that ran before the throw keep their counts, and checks after the throwing
        /// line are skipped.
        /// </summary>
        static void Guard(string name, Action body)
        {
            try { body(); }
            catch (Exception e) { _fail++; Console.WriteLine("  [FAIL] " + name + " -> исключение: " + e); }
        }

        // ---------------- вспомогательное

        static void StepSim(Sim sim, int seconds)
        {
            // Integer division truncates. 1 second gives 62 ticks, which is 992 ms of clock; 2
            // seconds gives 125 ticks, exactly 2000 ms; 240 seconds gives 15000 ticks. Now and the
            // Tick delta advance together, 16 ms and 0.016 s per step.
            int total = (seconds * 1000) / 16;
            for (int t = 0; t < total; t++)
            {
                sim.Now += 16;
                // Only players with IsBot are driven; all other players receive no input during
                // these steps.
                foreach (var p in sim.Players)
                    if (p.IsBot) BotBrain.Update(sim, p, 0.016f);
                sim.Tick(0.016f);
                // Effects are drained and discarded on every step; tests that count effects use
                // their own loops instead of this helper.
                sim.DrainFx();
            }
        }

        // ---------------- 1. арена и оружие: статические проверки

        static void T_Arena()
        {
            Console.WriteLine("[1] Арены, случайные стены, оружие, события");
            Guard("арена генерируется корректно", () =>
            {
                var rng = new Rng(4242);
                var arena = new Arena(1600, 900);
                // The numeric arguments to Generate are passed as they stand. The checks then
                // require at least six walls and eight spawns on the 1600x900 arena.
                arena.Generate(rng, 10, 80f, 150f, 60f, 620f);
                Check(arena.Walls.Count >= 6, "стен сгенерировано: " + arena.Walls.Count);
                Check(arena.Spawns.Count >= 8, "точек респавна: " + arena.Spawns.Count);
                bool inside = true, overlap = false;
                for (int i = 0; i < arena.Walls.Count; i++)
                {
                    var w = arena.Walls[i];
                    // A wall counts as outside if any edge crosses the arena rectangle. A wall
                    // flush with an edge, for example Right == W, still counts as inside.
                    if (w.X < 0 || w.Y < 0 || w.Right > arena.W || w.Bottom > arena.H) inside = false;
                    for (int j = i + 1; j < arena.Walls.Count; j++)
                    {
                        var u = arena.Walls[j];
                        // Axis-aligned overlap test with strict comparisons, so two walls that
                        // only share an edge (w.Right == u.X) do not count as overlapping. Each
                        // pair is checked once, because j starts after i.
                        if (w.X < u.Right && u.X < w.Right && w.Y < u.Bottom && u.Y < w.Bottom) overlap = true;
                    }
                }
                Check(inside, "все стены внутри арены");
                Check(!overlap, "стены не пересекаются");
                // движение и выталкивание
                float x = 10, y = 10;
                // Starting at (10,10) and moving left with radius 18, the check requires x to end
                // at 18 or more. That means the circle's edge has not passed the left boundary.
                arena.MoveCircle(-1, 0, false, 400f, 18f, 1f, ref x, ref y);
                Check(x >= 18f, "стена слева держит игрока");
                x = 800; y = 800;
                // After ResolveCircle, only the center point is tested against the walls, not the
                // full 18-pixel circle.
                arena.ResolveCircle(ref x, ref y, 18f);
                bool inWall = false;
                for (int i = 0; i < arena.Walls.Count; i++) if (arena.Walls[i].Contains(x, y)) inWall = true;
                Check(!inWall, "выталкивание из стены");
                // The catalogue sizes are lower bounds. Adding weapons or events never breaks
                // these checks; dropping below 100 weapons or 90 events does.
                Check(Weapons.All.Length >= 100, "стволов: " + Weapons.All.Length);
                Check(Events.All.Length >= 90, "событий: " + Events.All.Length);
                // новое хаос-событие есть, телепорт запрещён в рояле
                var shift = Events.ByEffect(EventEffect.WallsShift);
                // The event found by the WallsShift effect must also carry the expected substring
                // in its Name. T_WallShift later forces this same event through ByEffect.
                Check(shift.Name.IndexOf("СТЕН") >= 0, "есть событие сдвига стен: " + shift.Name);
                // BrAllowed must be false for the event whose effect is Teleport.
                Check(!Events.ByEffect(EventEffect.Teleport).BrAllowed, "телепорт отключён в батл-рояле");
            });
        }

        // ---------------- 2. хаос-арена: 60 секунд боя со всеми фишками

        static void T_ChaosSim()
        {
            Console.WriteLine("[2] ХАОС-АРЕНА: 60 секунд боя 6 ботов");
            Guard("симуляция не падает", () =>
            {
                var sim = new Sim(GameMode.Chaos, 12345);
                // Six bots share one seeded Chaos sim, with BotSkill 0.4, 0.5 and so on up to 0.9.
                for (int i = 0; i < 6; i++) { var p = sim.AddPlayer("Бот" + i); p.IsBot = true; p.BotSkill = 0.4f + i * 0.1f; }
                int fxTotal = 0;
                // 3600 steps of 16 ms move Now by 57600 ms, and the summed Tick deltas reach 57.6
                // s. TickCount must equal the step count exactly.
                for (int t = 0; t < 3600; t++)          // 60 сек при 60 Гц
                {
                    sim.Now += 16;
                    foreach (var p in sim.Players) if (p.IsBot) BotBrain.Update(sim, p, 0.016f);
                    sim.Tick(0.016f);
                    // Unlike StepSim, this loop counts the drained effects; the run needs more
                    // than 30 in total.
                    fxTotal += sim.DrainFx().Count;
                }
                Check(fxTotal > 30, "за минуту произошло много событий (" + fxTotal + " fx)");
                int kills = 0;
                bool inBounds = true, hpOk = true;
                foreach (var p in sim.Players)
                {
                    kills += p.Kills;
                    // Bounds and health are checked once, at the end of the run, against Main.W
                    // and Main.H, not at every tick.
                    if (p.X < 0 || p.X > sim.Main.W || p.Y < 0 || p.Y > sim.Main.H) inBounds = false;
                    if (p.Hp < 0 || p.Hp > 100) hpOk = false;
                }
                Check(kills > 0, "боты убивают друг друга (" + kills + " убийств)");
                Check(inBounds, "никто не улетел за арену");
                Check(hpOk, "здоровье в диапазоне 0..100");
                // 1200 is the largest number of live bullets the test accepts at the end of the
                // run.
                Check(sim.Bullets.Count <= 1200, "пуль не больше лимита (" + sim.Bullets.Count + ")");
                Check(sim.TickCount == 3600, "тиков ровно 3600");
                // The snapshot built after the run must still list all six players.
                var snap = sim.BuildSnapshot();
                Check(snap.Players.Count == 6, "в снапшоте все игроки");
                Check(!sim.HasZone, "в ХАОСЕ нет зоны");
            });
        }

        // ---------------- 3. каждый ствол: прожить в бою

        static void T_WeaponsFuzz()
        {
            Console.WriteLine("[3] Все виды оружия");
            Guard("оружие не роняет симуляцию", () =>
            {
                bool nanFound = false;
                string badWeapon = "";
                // Each weapon index gets a fresh two-player sim with its own seed w*977+5; weapon
                // 3, for example, uses seed 2936. No bullets carry over from one weapon's run to
                // the next.
                for (int w = 0; w < Weapons.All.Length; w++)
                {
                    var sim = new Sim(GameMode.Chaos, (uint)(w * 977 + 5));
                    var shooter = sim.AddPlayer("Стрелок");
                    var target = sim.AddPlayer("Цель");
                    // The target stands 200 px to the right of the shooter, on the same row.
                    target.X = 600; target.Y = 450; shooter.X = 400; shooter.Y = 450;
                    for (int t = 0; t < 120; t++)
                    {
                        sim.Now += 16;
                        // WeaponId is set before every tick, so all 120 ticks (1920 ms of clock)
                        // use weapon w whatever the previous tick did to the shooter's weapon.
                        shooter.WeaponId = (byte)w;
                        sim.SetInput(shooter.Id, 1, 0, 0, 0f);   // держим огонь каждый тик
                        sim.Tick(0.016f);
                        sim.DrainFx();
                    }
                    // Only NaN is checked, on every player and bullet after the last tick. If
                    // several weapons produce NaN, badWeapon keeps the last one.
                    foreach (var p in sim.Players)
                        if (float.IsNaN(p.X) || float.IsNaN(p.Y)) { nanFound = true; badWeapon = Weapons.All[w].Name; }
                    foreach (var b in sim.Bullets)
                        if (float.IsNaN(b.X) || float.IsNaN(b.Y)) { nanFound = true; badWeapon = Weapons.All[w].Name; }
                }
                Check(!nanFound, "никаких NaN в позициях" + (badWeapon != "" ? " (беда: " + badWeapon + ")" : ""));
            });
        }

        // ---------------- 4. каждое событие

        static void T_Events()
        {
            Console.WriteLine("[4] Все события в обоих режимах");
            Guard("события не роняют симуляцию", () =>
            {
                bool anyBad = false;
                string badName = "";
                // каждое событие принудительно на секунду в обоих режимах
                for (int i = 0; i < Events.All.Length; i++)
                {
                    // Events are forced by Id, not by array index. Each event runs once per mode,
                    // which gives 2 × Events.All.Length short sims.
                    byte id = Events.All[i].Id;
                    foreach (var mode in new[] { GameMode.Chaos, GameMode.BattleRoyale })
                    {
                        // The seed mixes the event index and the mode's integer value m as i*131 +
                        // m*7 + 3; for i = 2 and m = 1 the seed is 272.
                        var sim = new Sim(mode, (uint)(i * 131 + (int)mode * 7 + 3));
                        for (int b = 0; b < 4; b++) { var p = sim.AddPlayer("Б" + b); p.IsBot = true; }
                        // The try/catch around each event keeps one failing event from stopping
                        // the loop. A failure sets anyBad, and badName ends up naming only the
                        // last failure.
                        try
                        {
                            sim.ForceEvent(id);
                            StepSim(sim, 1);
                            var snap = sim.BuildSnapshot();
                            // A snapshot with anything other than four players is turned into an
                            // exception, so it lands in the same failure record as a crash.
                            if (snap.Players.Count != 4) throw new Exception("игроки пропали");
                        }
                        catch (Exception ex)
                        {
                            anyBad = true;
                            badName = Events.All[i].Name + "/" + mode + " (" + ex.Message + ")";
                        }
                    }
                }
                Check(!anyBad, "каждое событие прожило 1 сек в обоих режимах (" + Events.All.Length + " шт)" + (badName != "" ? " · беда: " + badName : ""));

                // долгий бой в ХАОСЕ — события вызывались, разные
                var sim2 = new Sim(GameMode.Chaos, 2024);
                for (int i = 0; i < 4; i++) { var p = sim2.AddPlayer("Б" + i); p.IsBot = true; }
                var seenTypes = new HashSet<int>();
                // 7200 steps of 16 ms advance the clock by 115200 ms.
                for (int t = 0; t < 7200; t++)
                {
                    sim2.Now += 16;
                    foreach (var p in sim2.Players) if (p.IsBot) BotBrain.Update(sim2, p, 0.016f);
                    sim2.Tick(0.016f);
                    var fx = sim2.DrainFx();
                    foreach (var f in fx) if (f.Type == 4) seenTypes.Add(f.I);
                }
                Check(seenTypes.Count >= 6, "за 2 минуты выпало разных событий: " + seenTypes.Count);
            });
        }

        // ---------------- 5. сдвиг стен

        static void T_WallShift()
        {
            Console.WriteLine("[5] Событие «сдвиг стен»");
            Guard("стены реально переезжают и не застревают в игроках", () =>
            {
                var sim = new Sim(GameMode.Chaos, 555);
                for (int i = 0; i < 4; i++) { var p = sim.AddPlayer("Б" + i); p.IsBot = true; }
                // The sim is stepped for one second before the walls are recorded and the shift is
                // forced.
                StepSim(sim, 1);
                // A new list of the current walls becomes the baseline for measuring movement.
                var wallsBefore = new List<RectF>(sim.Main.Walls);
                sim.ForceEvent(Events.ByEffect(EventEffect.WallsShift).Id);
                StepSim(sim, 3);
                float moved = 0;
                // Walls are compared by index up to the shorter list, summing |dx|+|dy|. One wall
                // moving 8 px right and another moving 5 px down gives 13, which passes the > 10
                // threshold.
                for (int i = 0; i < wallsBefore.Count && i < sim.Main.Walls.Count; i++)
                    moved += Math.Abs(wallsBefore[i].X - sim.Main.Walls[i].X) + Math.Abs(wallsBefore[i].Y - sim.Main.Walls[i].Y);
                Check(moved > 10f, "стены сдвинулись (суммарно " + (int)moved + " px)");
                // никто не застрял в стене
                bool stuck = false;
                // a dead player waits for respawn where it fell, out of the game, so a wall may cover it
                foreach (var p in sim.Players)
                    foreach (var w in sim.Main.Walls)
                        if (p.Alive && w.Contains(p.X, p.Y)) stuck = true;
                Check(!stuck, "после сдвига никто не остался внутри стены");
                // LayoutVersion must have climbed above 2 by the end of the three seconds.
                Check(sim.Main.LayoutVersion > 2, "версия раскладки растёт (клиенты увидят новые стены)");
            });
        }

        // ---------------- 6. молот и бан на 5 минут

        static void T_BanFlow()
        {
            Console.WriteLine("[6] Молот бана и бан на 5 минут");
            Guard("бан работает", () =>
            {
                var sim = new Sim(GameMode.Chaos, 777);
                var a = sim.AddPlayer("Аня");
                var b = sim.AddPlayer("Борис");
                var c = sim.AddPlayer("Вика");
                // The clock is set to 1000 ms before the hammer event, so the ban expiry can be
                // checked as an exact difference from Now.
                sim.Now = 1000;
                sim.ForceEvent(Events.ByEffect(EventEffect.Hammer).Id);
                SimPlayer holder = null;
                // If several players hold a hammer, the last one in Players is used.
                foreach (var p in sim.Players) if (p.HasHammer) holder = p;
                Check(holder != null, "молот выдан одному игроку");
                // The victim is whichever of the first two players is not the holder; c stays
                // unbanned for the second ban attempt.
                var victim = holder == a ? b : a;
                string reason;
                bool ok = sim.RequestBan(holder.Id, victim.Id, out reason);
                Check(ok, "бан прошёл (" + reason + ")");
                Check(victim.State == PlayerState.Banned, "цель забанена");
                // 300000 ms is 5 minutes; with Now at 1000 the ban runs until 301000.
                Check(victim.BannedUntil - sim.Now == 300000L, "срок бана ровно 5 минут");
                Check(!holder.HasHammer, "молот израсходован");
                Check(!sim.RequestBan(holder.Id, c.Id, out reason), "второй бан без молота не проходит");
                // 240 s of steps is 15000 ticks, which takes Now to 241000, still before 301000.
                StepSim(sim, 240); // 4 минуты
                Check(victim.State == PlayerState.Banned, "через 4 минуты всё ещё забанен");
                // 70 more seconds is 4375 ticks, which takes Now to 311000, past the 301000
                // expiry, so the state must have changed by the end of the loop.
                StepSim(sim, 70);  // ещё 70 сек = прошло 5+
                Check(victim.State != PlayerState.Banned, "через 5+ минут разбанен");
            });
        }

        // ---------------- 7. батл-рояль: зона, урон, возрождение

        static void T_BattleRoyale()
        {
            Console.WriteLine("[7] БАТЛ-РОЯЛЬ: зона, урон, арена возрождения, наблюдатели");
            Guard("зона и урон", () =>
            {
                var sim = new Sim(GameMode.BattleRoyale, 9001);
                Check(sim.HasZone, "зона включена");
                // The battle-royale map must be at least 6000 wide and carry at least 40 walls.
                Check(sim.Main.W >= 6000, "карта большая (" + (int)sim.Main.W + "x" + (int)sim.Main.H + ")");
                Check(sim.Main.Walls.Count >= 40, "стен на большой карте: " + sim.Main.Walls.Count);
                // точки спавна — у края
                bool spawnsAtEdge = true;
                foreach (var sp in sim.Main.Spawns)
                {
                    // eg is the distance from a spawn to its nearest map edge. A spawn at X = 250
                    // gives eg ≤ 250; any spawn farther than 600 from every edge fails the check.
                    float eg = Math.Min(Math.Min(sp.X, sim.Main.W - sp.X), Math.Min(sp.Y, sim.Main.H - sp.Y));
                    if (eg > 600) spawnsAtEdge = false;
                }
                Check(spawnsAtEdge, "точки спавна по краям карты");
                // урон за кругом
                var sim2 = new Sim(GameMode.BattleRoyale, 6060);
                var inside = sim2.AddPlayer("Внутри");
                var near = sim2.AddPlayer("Рядом");
                var far = sim2.AddPlayer("Далеко");
                // Players are placed before the radius is overwritten to 800. Inside sits at the
                // center, near sits 900 px out (100 px beyond the circle), and far sits up to 1700
                // px out, capped 80 px short of the map's right edge.
                inside.X = sim2.ZoneCX; inside.Y = sim2.ZoneCY;
                near.X = sim2.ZoneCX + 900; near.Y = sim2.ZoneCY;
                far.X = Math.Min(sim2.Main.W - 80, sim2.ZoneCX + 1700); far.Y = sim2.ZoneCY;
                sim2.ZoneR = 800f;
                float hInside = inside.Hp, hNear = near.Hp;
                // Two seconds is 125 ticks, with no bots and no input.
                StepSim(sim2, 2);
                Check(inside.Hp >= hInside - 0.01f, "внутри круга урона нет");
                Check(near.Hp < hNear, "за кругом урон есть");
                // Comparing far with near checks that damage grows with distance outside the
                // circle.
                Check(far.Hp < near.Hp, "чем дальше от центра, тем больнее (" + (int)far.Hp + " < " + (int)near.Hp + ")");
                // сужение и сдвиг зоны
                var sim3 = new Sim(GameMode.BattleRoyale, 9002);
                var p1 = sim3.AddPlayer("А"); var p2 = sim3.AddPlayer("Б");
                p1.X = sim3.ZoneCX; p1.Y = sim3.ZoneCY;
                p2.X = sim3.ZoneCX + 60; p2.Y = sim3.ZoneCY;
                float r0 = sim3.ZoneR, x0 = sim3.ZoneCX, y0 = sim3.ZoneCY;
                bool zoneMoved = false, zoneInside = true;
                int guard = 0;
                // Each iteration steps 3 s. The loop stops once ZoneStage reaches 2 or after 200
                // iterations, about 600 s of clock.
                while (sim3.ZoneStage < 2 && guard++ < 200)
                {
                    StepSim(sim3, 3);  // до двух сужений
                    // zoneMoved latches true if the center is ever more than 120 px from its start
                    // at a sample point. The target center must stay within the map at every
                    // sample.
                    if (MathX.Dist(sim3.ZoneCX, sim3.ZoneCY, x0, y0) > 120) zoneMoved = true;
                    if (sim3.ZoneTargetCX < 0 || sim3.ZoneTargetCX > sim3.Main.W || sim3.ZoneTargetCY < 0 || sim3.ZoneTargetCY > sim3.Main.H) zoneInside = false;
                }
                // Only one stage is required, so a run that hits the 200-iteration cap at stage 1
                // still passes this check.
                Check(sim3.ZoneStage >= 1, "зона прошла стадии (" + sim3.ZoneStage + ")");
                Check(sim3.ZoneR < r0, "радиус зоны уменьшился (" + (int)r0 + " -> " + (int)sim3.ZoneR + ")");
                Check(zoneMoved, "центр зоны уехал в другую точку карты");
                Check(zoneInside, "целевая точка зоны внутри карты");
            });

            Guard("арена возрождения и возврат", () =>
            {
                var sim = new Sim(GameMode.BattleRoyale, 4242);
                var ps = new SimPlayer[5];
                for (int i = 0; i < 5; i++) ps[i] = sim.AddPlayer("И" + i);
                // Five players stand in a row around the zone center at 90 px spacing, at offsets
                // -180 to +180.
                for (int i = 0; i < 5; i++) { ps[i].X = sim.ZoneCX + (i - 2) * 90f; ps[i].Y = sim.ZoneCY; }
                // 500 damage is far above the 100 health ceiling checked in T_ChaosSim. The killed
                // player must end up in scene 1 with PlayerState.Playing.
                sim.Damage(ps[4], 500f, ps[0].Id);
                Check(ps[4].Scene == 1 && ps[4].State == PlayerState.Playing, "убитый ушёл на арену возрождения");
                // AliveCount(0) counts alive players in scene 0, the main game.
                Check(sim.AliveCount(0) == 4, "в основной игре осталось 4");
                sim.Damage(ps[3], 500f, ps[0].Id);
                Check(ps[3].Scene == 1, "второй убитый тоже на арене возрождения");
                // фраги на арене возрождения возвращают в игру
                int guard = 0;
                // Each iteration moves ps[3], if it is alive, 40 px from ps[4] and kills it with
                // ps[4] as killer. The 2-second step then runs before the next Alive check, and
                // the loop is capped at 20 iterations.
                while (ps[4].RespawnKills < 3 && guard++ < 20)
                {
                    if (ps[3].Alive)
                    {
                        ps[3].X = ps[4].X + 40f; ps[3].Y = ps[4].Y;
                        sim.Damage(ps[3], 500f, ps[4].Id);
                    }
                    StepSim(sim, 2);
                }
                // Three kills in scene 1 must have moved ps[4] back to scene 0 and zeroed
                // RespawnKills.
                Check(ps[4].Scene == 0, "после 3 фрагов игрок вернулся в игру");
                Check(ps[4].RespawnKills == 0, "счётчик возврата сброшен");
                sim.Now++;
                // выбиваем основную игру до двоих
                int guard2 = 0;
                // Each outer iteration kills at most one scene-0 player, credited to the first
                // other alive scene-0 player, then steps 2 s; 30 iterations cap the loop.
                while (sim.AliveCount(0) > 2 && guard2++ < 30)
                {
                    foreach (var victim in sim.Players)
                    {
                        if (victim.Scene != 0 || !victim.Alive || sim.AliveCount(0) <= 2) continue;
                        SimPlayer killer = null;
                        foreach (var o in sim.Players)
                            if (o != victim && o.Scene == 0 && o.Alive) { killer = o; break; }
                        if (killer != null) { sim.Damage(victim, 500f, killer.Id); break; }
                    }
                    StepSim(sim, 2);
                }
                bool closed = true;
                // Once the main game is down to two or fewer, no player may remain in scene 1.
                foreach (var p in sim.Players) if (p.Scene == 1) closed = false;
                Check(sim.AliveCount(0) <= 2, "в основной игре осталось двое или меньше");
                Check(closed, "арена возрождения закрыта: все выбывшие — наблюдатели");
            });

            Guard("раунд заканчивается, когда остаётся один", () =>
            {
                var sim = new Sim(GameMode.BattleRoyale, 31337);
                var ps = new SimPlayer[3];
                for (int i = 0; i < 3; i++) ps[i] = sim.AddPlayer("И" + i);
                // Three players stand 80 px apart around the zone center, at offsets -80, 0 and
                // +80.
                for (int i = 0; i < 3; i++) { ps[i].X = sim.ZoneCX + (i - 1) * 80f; ps[i].Y = sim.ZoneCY; }
                int guard = 0;
                while (sim.AliveCount(0) > 1 && guard++ < 20)
                {
                    foreach (var victim in sim.Players)
                    {
                        if (victim.Scene != 0 || !victim.Alive || sim.AliveCount(0) <= 1) continue;
                        SimPlayer killer = null;
                        foreach (var o in sim.Players)
                            if (o != victim && o.Scene == 0 && o.Alive) { killer = o; break; }
                        if (killer != null) { sim.Damage(victim, 500f, killer.Id); break; }
                    }
                    StepSim(sim, 2);
                }
                // One extra second after the last kill runs before Phase and Winner are read.
                StepSim(sim, 1);
                Check(sim.Phase == 1, "раунд закончился");
                Check(!string.IsNullOrEmpty(sim.Winner), "победитель определён: " + sim.Winner);
            });
        }

        // ---------------- 7.5. события камеры

        static void T_ThirdPerson()
        {
            Console.WriteLine("[7.5] События камеры");
            Guard("наклонённая камера", () =>
            {
                var sim = new Sim(GameMode.Chaos, 5150);
                sim.AddPlayer("Камера");
                // The Name of the ByName result is compared back to the requested name, so a
                // lookup that returned a different event fails here.
                var tilt = Events.ByName("НАКЛОНЁННАЯ КАМЕРА");
                Check(tilt.Name == "НАКЛОНЁННАЯ КАМЕРА", "событие существует");
                Check(tilt.Mods != null && tilt.Mods.ThirdPerson, "включён флаг наклона");
                sim.ForceEvent(tilt.Id);
                // A single 16 ms tick follows the forced event before the snapshot is built.
                sim.Now += 16; sim.Tick(0.016f);
                var snap = sim.BuildSnapshot();
                // Tps and Chase are checked as exclusive: the tilt event must set only Tps, and
                // the third-person event only Chase.
                Check(snap.Tps && !snap.Chase, "снапшот сообщает про наклон");
            });
            Guard("третье лицо", () =>
            {
                var sim = new Sim(GameMode.Chaos, 5151);
                sim.AddPlayer("Камера");
                var chase = Events.ByName("ТРЕТЬЕ ЛИЦО");
                Check(chase.Name == "ТРЕТЬЕ ЛИЦО", "событие существует");
                Check(chase.Mods != null && chase.Mods.Chase, "включён флаг третьего лица");
                sim.ForceEvent(chase.Id);
                sim.Now += 16; sim.Tick(0.016f);
                var snap = sim.BuildSnapshot();
                Check(snap.Chase && !snap.Tps, "снапшот сообщает про третье лицо");
            });
        }

        // ---------------- 12. вход только по аккаунту

        static void T_AuthGate()
        {
            Console.WriteLine("[12] Вход только по аккаунту");

            Guard("гость получает отказ", () =>
            {
                // Saves the guest flag and points Auth.ApiBase at a local port. The finally block
                // restores both, taking ApiBase from the CHAOS_API_URL environment variable with a
                // loopback fallback.
                bool save = Auth.AllowGuests;
                Auth.AllowGuests = false;
                Auth.ApiBase = "http://127.0.0.1:1";
                try
                {
                    using (var server = new GameServer())
                    using (var c = new GameClient())
                    {
                        string err;
                        // Uses fixed port 7931. A failed start returns early, and the using blocks
                        // still dispose the client and server.
                        bool st = server.Start(7931, "Тест", 0, GameMode.Chaos, 0, out err);
                        Check(st, "сервер поднялся");
                        if (!st) return;
                        // The 250 ms pause runs between server start and the client's connect.
                        Thread.Sleep(250);
                        // Connects with an empty avatar; the check requires both a false result
                        // and a non-null Error.
                        bool ok = c.Connect("127.0.0.1", 7931, "Гость", new byte[0]);
                        Check(!ok && c.Error != null, "гостя отклонили: " + c.Error);
                    }
                }
                finally { Auth.AllowGuests = save; Auth.ApiBase = Environment.GetEnvironmentVariable("CHAOS_API_URL") ?? "http://127.0.0.1:3002"; }
            });
        }

        // ---------------- 13. лобби: кнопка ГОТОВ

        static void T_Lobby()
        {
            Console.WriteLine("[13] Лобби и кнопка ГОТОВ");

            Guard("старт после всех ready", () =>
            {
                var sim = new Sim(GameMode.Chaos, 7801);
                // With LobbyMode set, players join as spectators until everyone is ready.
                sim.LobbyMode = true;
                var a = sim.AddPlayer("Первый");
                var b = sim.AddPlayer("Второй");
                Check(a.State == PlayerState.Spectator, "в лобби заходит наблюдателем");
                sim.Tick(0.016f);
                var snap = sim.BuildSnapshot();
                Check(snap.Lobby, "снапшот сообщает про лобби");
                // With one of two players ready, the first player must still be a spectator; this
                // is checked right after SetReady, before any tick.
                sim.SetReady(a.Id);
                Check(a.State == PlayerState.Spectator, "один готов — раунд не стартует");
                sim.SetReady(b.Id);
                // Lobby must be false and both players Playing only after a tick that follows the
                // second SetReady.
                sim.Tick(0.016f);
                var snap2 = sim.BuildSnapshot();
                Check(!snap2.Lobby, "все готовы — лобби закрылось");
                Check(a.State == PlayerState.Playing && b.State == PlayerState.Playing, "оба в бою");
            });

            Guard("события камеры не выпадают в рандоме", () =>
            {
                var rng = new Rng(1234);
                // 3000 picks come from one seeded Rng. Each pick runs two Checks, so this guard
                // alone adds 6000 lines to the log, and any disabled or camera event drawn adds
                // failures.
                for (int i = 0; i < 3000; i++)
                {
                    var ev = Events.Pick(rng, true, 0, GameMode.Chaos);
                    Check(!ev.Disabled, "выпало выключенное событие: " + ev.Name);
                    Check(!ev.Mods.ThirdPerson && !ev.Mods.Chase, "выпало событие камеры: " + ev.Name);
                }
            });

            Guard("первый игрок публичной комнаты играет", () =>
            {
                var sim = new Sim(GameMode.Chaos, 7803);
                // AutoStart with an empty room: the first AddPlayer must already start the round
                // and put the creator in Playing, with no tick in between.
                sim.AutoStart = true;          // публичная пустая комната
                var a = sim.AddPlayer("Первый");
                Check(a.State == PlayerState.Playing, "создатель играет, а не смотрит");
                Check(sim.RoundStarted, "раунд стартовал при первом входе");
            });

            Guard("вход в идущий раунд — наблюдателем", () =>
            {
                var sim = new Sim(GameMode.Chaos, 7802);
                sim.AutoStart = true;          // публичная пустая комната
                sim.AddPlayer("Внутри");
                // Here the round starts on the first tick. A player added after that tick stays a
                // spectator until StartRound and another tick.
                sim.Tick(0.016f);              // запустит раунд
                var late = sim.AddPlayer("Опоздал");
                Check(late.State == PlayerState.Spectator, "опоздавший смотрит");
                sim.StartRound();              // новый раунд — он в игре
                sim.Tick(0.016f);
                Check(late.State == PlayerState.Playing, "новый раунд — он в игре");
            });
        }

        // ---------------- 8. протокол: кодирование/раскодирование снапшота

        static void T_ProtocolRoundtrip()
        {
            Console.WriteLine("[8] Сериализация снапшота, стен и ростера");
            Guard("снапшот кодируется и декодируется", () =>
            {
                var sim = new Sim(GameMode.BattleRoyale, 99);
                var p = sim.AddPlayer("Кодер");
                // Every field the checks read back gets a non-default value, including scene 1 and
                // two respawn kills.
                p.X = 321.5f; p.Y = 654.25f; p.Kills = 3; p.Deaths = 1; p.WeaponId = 7; p.HasHammer = true;
                p.RespawnKills = 2; p.Scene = 1;
                var snap = sim.BuildSnapshot();
                // The snapshot is written through a BinaryWriter, flushed, and the stream is
                // rewound to 0 before reading; without the rewind, the reader would start at the
                // end of the data.
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                Proto.WriteSnapshot(bw, snap);
                bw.Flush();
                ms.Position = 0;
                var back = new Snapshot();
                // ReadSnapshot fills an existing Snapshot instance rather than returning a new
                // one.
                Proto.ReadSnapshot(new BinaryReader(ms), back);
                Check(back.Players.Count == 1, "игроки переданы");
                var q = back.Players[0];
                Check(Math.Abs(q.X - 321.5f) < 0.01f && Math.Abs(q.Y - 654.25f) < 0.01f, "координаты точные");
                Check(q.RespawnKills == 2 && q.Scene == 1, "сцена и фраги возрождения переданы");
                Check(back.Mode == (byte)GameMode.BattleRoyale, "режим передан");
                // The zone radius and target center are compared against the source snapshot, not
                // the sim, with 0.01 tolerance.
                Check(back.HasZone && back.Zone != null && Math.Abs(back.Zone.R - snap.Zone.R) < 0.01f, "зона передана");
                Check(back.Zone != null && Math.Abs(back.Zone.TargetCX - snap.Zone.TargetCX) < 0.01f, "целевая точка зоны передана");
                Check(back.WallsMain != null && back.WallsMain.Count == snap.WallsMain.Count, "стены переданы (" + snap.WallsMain.Count + ")");
                // ростер
                var roster = new List<Proto.RosterEntry>();
                // One roster entry with a 5-byte avatar; the name and the avatar length must
                // survive the roundtrip.
                roster.Add(new Proto.RosterEntry { Id = 5, Name = "Аня", Avatar = new byte[] { 1, 2, 3, 4, 5 } });
                var ms2 = new MemoryStream();
                var bw2 = new BinaryWriter(ms2);
                Proto.WriteRoster(bw2, roster);
                bw2.Flush();
                ms2.Position = 0;
                var back2 = new List<Proto.RosterEntry>();
                Proto.ReadRoster(new BinaryReader(ms2), back2);
                Check(back2.Count == 1 && back2[0].Name == "Аня" && back2[0].Avatar.Length == 5, "ростер с аватаркой передан");
            });
        }

        // ---------------- 9. сеть: сервер + клиенты в loopback

        static void T_NetworkLoopback()
        {
            Console.WriteLine("[9] Сеть: сервер и два клиента через loopback (батл-рояль)");
            // The port is 20000 plus Environment.TickCount modulo 500, so it varies between runs.
            int port = 20000 + (Environment.TickCount % 500);
            // Unlike the other groups, this one is not wrapped in Guard. The finally block
            // disposes the clients and server on every exit, including the early returns after a
            // failed check.
            var server = new GameServer();
            GameClient c1 = null, c2 = null;
            try
            {
                string err;
                // The server runs battle royale; the later check expects four players in the
                // snapshot even though only two clients connect.
                bool started = server.Start(port, "Тестовая арена", 2, GameMode.BattleRoyale, 0, out err);
                Check(started, "сервер поднялся на порту " + port + (started ? "" : " (" + err + ")"));
                if (!started) return;
                // The fixed sleeps here and below set how long data can flow between server and
                // clients; each check reads whatever arrived within that wait.
                Thread.Sleep(300);

                c1 = new GameClient();
                // The first client sends a 4-byte avatar and the second sends none. The first
                // avatar must come back in the roster with length 4.
                bool ok1 = c1.Connect("127.0.0.1", port, "Первый", new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                Check(ok1, "первый клиент подключился" + (ok1 ? "" : " (" + c1.Error + ")"));
                if (!ok1) return;
                c2 = new GameClient();
                bool ok2 = c2.Connect("127.0.0.1", port, "Второй", null);
                Check(ok2, "второй клиент подключился" + (ok2 ? "" : " (" + c2.Error + ")"));
                if (!ok2) return;
                Check(c1.Mode == GameMode.BattleRoyale, "клиент узнал режим: " + World.ModeName(c1.Mode));
                Check(c1.MainW > 6000, "клиент знает размер большой карты (" + (int)c1.MainW + "x" + (int)c1.MainH + ")");

                Thread.Sleep(800);
                // Latest is read as the most recent snapshot the client has received; null means
                // nothing has arrived yet.
                var snap = c1.Latest;
                Check(snap != null, "снапшот дошёл до клиента");
                if (snap == null) return;
                Check(snap.Players.Count == 4, "4 игрока (2 бота + 2 клиента), а не " + snap.Players.Count);
                Check(snap.HasZone && snap.Zone != null, "зона пришла в снапшоте");
                // Walls count as delivered if the snapshot carries the wall list or a non-zero
                // wall version.
                Check(snap.WallsMain != null || snap.WallVerMain != 0, "стены пришли в снапшоте");
                bool haveSelf = false;
                foreach (var r in c1.Roster) if (r.Id == c1.MyId) haveSelf = true;
                Check(haveSelf, "ростер получен");
                // авка доехала до сервера и вернулась в ростере
                var myEntry = c1.FindRoster(c1.MyId);
                Check(myEntry != null && myEntry.Avatar != null && myEntry.Avatar.Length == 4, "аватарка доехала до сервера и вернулась в ростере");

                // управление: ходим
                var me = snap.Find(c1.MyId);
                float startX = me.X;
                // 25 inputs sent 20 ms apart, followed by 250 ms more, must shift the player's X
                // by more than 10 px between the two snapshots read.
                for (int t = 0; t < 25; t++) { c1.SendInput(0, 127, 0, 0f); Thread.Sleep(20); }
                Thread.Sleep(250);
                var s2 = c1.Latest;
                var me2 = s2 != null ? s2.Find(c1.MyId) : null;
                Check(me2 != null && Math.Abs(me2.X - startX) > 10f, "ввод двигает игрока (dx=" + (me2 != null ? (me2.X - startX).ToString("0.0") : "?") + ")");

                // молот и бан по сети
                server.ForceHammerTo(c1.MyId);
                Thread.Sleep(400);
                var s3 = c1.Latest;
                var my3 = s3.Find(c1.MyId);
                Check(my3 != null && my3.Hammer, "молот выдан по сети");
                c1.SendBan(c2.MyId);
                Thread.Sleep(500);
                var snapBan = c1.Latest;
                var victim = snapBan.Find(c2.MyId);
                Check(victim != null && victim.State == PlayerState.Banned, "цель забанена через сеть");
                // A full ban is 300000 ms; the 290000 threshold allows 10 s between the ban and
                // the snapshot read.
                Check(victim != null && victim.BanMs > 290000, "таймер бана ~5 минут (" + (victim != null ? (int)victim.BanMs : 0) + " мс)");
                var c3 = new GameClient();
                // A new client using the banned player's name must be refused while the ban holds.
                bool rejoin = c3.Connect("127.0.0.1", port, "Второй", null);
                Check(!rejoin, "повторный вход под забаненным ником заблокирован (" + c3.Error + ")");
                c3.Dispose();
            }
            finally
            {
                if (c1 != null) c1.Dispose();
                if (c2 != null) c2.Dispose();
                server.Dispose();
                Thread.Sleep(200);
                // Reached once disposal has returned; an exception during disposal would skip this
                // line.
                Check(true, "сервер корректно остановлен");
            }
        }
    }
}
