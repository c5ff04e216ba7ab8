/*
 * Runs an arena shooter simulation whose clock, Now, is set from outside; Tick advances it in a
 * fixed order of steps. Sim owns the players, bullets, pickups and timed chaos events. At the
 * start of every tick the active events are folded into global multipliers and flags, and
 * movement, firing and damage read those values. Battle royale mode adds a shrinking zone, a
 * second respawn arena (scene 1) and a rule that returns a player to the main arena after enough
 * kills there. Rounds alternate between Phase 0 (play) and Phase 1 (intermission) through EndRound
 * and StartRound, and an optional lobby freezes Tick until every human is ready. Effects collect
 * in FxOut until DrainFx empties it, and BuildSnapshot copies the state for clients.
 */
using System;
using System.Collections.Generic;

namespace ChaosArena
{
    /// <summary>
    /// Every At/Until/EndMs field holds milliseconds on the same clock as Now. Tick's dt is in
    /// seconds and scales only motion, impulse damping, regeneration and bullet age.
    /// </summary>
    public class Sim
    {
        public GameMode Mode;
        public Arena Main;
        /// <summary>
        /// Players and bullets with Scene 1 live in Resp and those with Scene 0 live in Main;
        /// UpdateBullets chooses the arena the same way.
        /// </summary>
        public Arena Resp;
        public Rng Rng;
        public readonly List<SimPlayer> Players = new List<SimPlayer>();
        public readonly List<Bullet> Bullets = new List<Bullet>();
        public readonly List<Pickup> Pickups = new List<Pickup>();
        /// <summary>
        /// Each entry is queued by AddFx with a numeric type code chosen at the call site. Only
        /// DrainFx removes entries.
        /// </summary>
        public readonly List<Fx> FxOut = new List<Fx>();

        /// <summary>
        /// Tick never advances Now. The host must raise it before each Tick, or no timer in this
        /// class will ever fire.
        /// </summary>
        public long Now;
        public uint TickCount;
        /// <summary>
        /// Ids start at 1. When the ushort wraps to 0, AddPlayer skips back to 1, so 0 is never
        /// handed out.
        /// </summary>
        private ushort _nextId = 1;
        /// <summary>
        /// 0 means a round is running. 1 means intermission, which lasts until IntermissionEndsAt.
        /// </summary>
        public byte Phase;
        public long RoundEndsAt;
        public long IntermissionEndsAt;
        public int RoundMs;
        public int KillLimit;
        /// <summary>
        /// Stays empty while a round runs; EndRound fills it with the winner or the fallback name.
        /// </summary>
        public string Winner = "";

        // активные события
        public readonly List<ActiveEvent> ActiveEvents = new List<ActiveEvent>();
        /// <summary>
        /// The constructor sets it to 7000, assuming Now starts at 0. StartRound sets it to Now +
        /// 6000, and each pick reschedules it 8.5–13.5 s ahead.
        /// </summary>
        public long NextEventAt;
        public long NextMeteorAt;
        public long NextPizzaAt;
        public long NextTeleportAt;
        public long NextRouletteAt;
        /// <summary>
        /// These are defaults only; UpdateModifiers overwrites each period from the matching active
        /// event's PeriodMs, with a floor.
        /// </summary>
        public int MeteorPeriod = 400;
        public int PizzaPeriod = 800;
        public int TeleportPeriod = 2200;
        public int RoulettePeriod = 1500;
        /// <summary>
        /// Passed to Events.Pick on every pick. StartRound resets it to 255.
        /// </summary>
        public byte LastEventId = 255;
        public long NextPickupAt;
        /// <summary>
        /// Takes the largest value among the active events instead of a product, so two lifesteal
        /// events do not stack.
        /// </summary>
        public float LifestealFrac;

        // модификаторы (агрегация активных событий)
        public float SpeedMul = 1f, DmgMul = 1f, SizeMul = 1f, CdMul = 1f, SpreadMul = 1f, KnockMul = 1f;
        /// <summary>
        /// UpdateModifiers clears and rebuilds these flags at the start of every tick. An event
        /// therefore stops affecting them on the tick after it is removed.
        /// </summary>
        public bool InvertAxes, FogOn, RouletteOn, TeleportOn, MeteorsOn, PizzaOn, NoRegen, WeaponLock, ThirdPerson;
        public bool Chase;

        // зона сужения битвы
        public bool HasZone;
        /// <summary>
        /// The current circle. The Target fields hold where the running shrink ends, and the Start
        /// fields snapshot the circle when that shrink began so it can be interpolated.
        /// </summary>
        public float ZoneCX, ZoneCY, ZoneR;
        public float ZoneTargetCX, ZoneTargetCY, ZoneTargetR;
        public float ZoneStartCX, ZoneStartCY, ZoneStartR;
        /// <summary>
        /// Index into ZoneRadii of the radius most recently reached. It stops at the last index,
        /// whose radius is 0.
        /// </summary>
        public byte ZoneStage;
        public bool ZoneShrinking;
        public long ZoneHoldUntil;
        public long ZoneShrinkStart;
        public long ZoneShrinkEnd;
        /// <summary>
        /// With the defaults, each stage holds for 22 s and then shrinks for 12 s. The six shrinks
        /// from 3600 to 0 therefore finish 6 × 34 s = 204 s after InitZone.
        /// </summary>
        public int ZoneHoldMs = 22000;
        public int ZoneShrinkMs = 12000;
        /// <summary>
        /// The final radius of 0 closes the circle completely, after which every player in scene 0
        /// takes zone damage.
        /// </summary>
        public static readonly float[] ZoneRadii = { 3600f, 2600f, 1900f, 1300f, 800f, 400f, 0f };

        // лобби: раунда ещё нет, игроки готовятся
        public bool ForceThirdPerson;
        /// <summary>
        /// While this is true and RoundStarted is false, Tick returns at once and AddPlayer makes
        /// newcomers spectators; TryStartLobby ends the wait.
        /// </summary>
        public bool LobbyMode;
        /// <summary>
        /// With AutoStart on, the first player to join calls StartRound, and later joiners during a
        /// running round become spectators.
        /// </summary>
        public bool AutoStart;
        public bool RoundStarted;
        public long LobbyStartAt;

        // сдвиг стен во время раунда
        public bool WallsShifting;
        /// <summary>
        /// The interpolation window for a wall shift, set by StartWallShift to 1500 ms.
        /// </summary>
        private long _shiftStart, _shiftEnd;
        /// <summary>
        /// Walls are paired by index: wall i moves from _shiftFrom[i] to _shiftTo[i].
        /// </summary>
        private List<RectF> _shiftFrom = new List<RectF>();
        private List<RectF> _shiftTo = new List<RectF>();
        public uint WallVerSentMain;
        public uint WallVerSentResp;
        public string RoomName = "";
        public int MinPlayers = 1;

        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms, which is five minutes.
        /// </summary>
        public const int BanMs = 5 * 60 * 1000;
        /// <summary>
        /// A hammer expires 20000 ms after it is granted.
        /// </summary>
        public const int HammerWindow = 20000;
        public const int IntermissionMs = 9000;
        /// <summary>
        /// The number of kills inside the respawn arena that triggers TryReturn; the count resets
        /// when a player enters that arena.
        /// </summary>
        public const byte RespawnKillsToReturn = 3;

        // отложенная смена режима: применяется в StartRound
        public byte PendingSel = 255;

        /// <summary>
        /// Fire checks this cap once per pellet, so a multi-pellet shot can be cut short when the
        /// cap is reached.
        /// </summary>
        private int _maxBullets = 1200;

        /// <summary>
        /// Order matters here. Rng must exist before BuildWorld consumes it, BuildWorld sets
        /// RoundMs before RoundEndsAt reads it, and InitZone needs Main.
        /// </summary>
        public Sim(GameMode mode, uint seed)
        {
            Mode = mode;
            Rng = new Rng(seed);
            BuildWorld();
            // Treats construction time as Now = 0; StartRound later sets a proper deadline
            // relative to Now.
            RoundEndsAt = RoundMs;
            NextEventAt = 7000;
            NextPickupAt = 9000;
            InitZone();
        }

        /// <summary>
        /// Replaces both arenas and sets the round length and kill limit for the mode. Battle
        /// royale: RoundMs 420000 = 7 min, edge spawns built. Chaos: RoundMs 150000 = 2.5 min,
        /// KillLimit 20. ApplyModeSel also calls this when the mode changes.
        /// </summary>
        private void BuildWorld()
        {
            if (Mode == GameMode.BattleRoyale)
            {
                Main = new Arena(World.BrW, World.BrH);
                Resp = new Arena(World.RespW, World.RespH);
                Main.Generate(Rng, 64, 60f, 200f, 90f, 1100f);
                Main.BuildEdgeSpawns(Rng, 150f);
                Resp.Generate(Rng, 6, 50f, 120f, 70f, 420f);
                RoundMs = 420000;
                KillLimit = 999;
            }
            else
            {
                Main = new Arena(World.ChaosW, World.ChaosH);
                Resp = new Arena(World.RespW, World.RespH);
                Main.Generate(Rng, 10, 80f, 150f, 60f, 620f);
                Resp.Generate(Rng, 5, 60f, 120f, 60f, 380f);
                RoundMs = 150000;
                KillLimit = 20;
            }
        }

        /// <summary>
        /// The player argument is not read; every player shares BasePlayerR scaled by the size
        /// multiplier from events.
        /// </summary>
        public float RadiusOf(SimPlayer p)
        {
            return World.BasePlayerR * SizeMul;
        }

        // ----------------------------------------------------------------
        // вход/выход
        // ----------------------------------------------------------------
        public SimPlayer AddPlayer(string name)
        {
            // The player goes to the end of Players, so anything that scans the list in order,
            // such as pickup claims or LeaderName ties, favours earlier joiners.
            var p = new SimPlayer();
            p.Id = _nextId++;
            if (_nextId == 0) _nextId = 1;
            // An empty or null name becomes a default built from the id.
            p.Name = string.IsNullOrEmpty(name) ? "Игрок-" + p.Id : name;
            p.Slot = PickFreeSlot();
            p.Scene = 0;
            // True only when AutoStart is on, no round has started and there is no lobby. In that
            // case the round starts before this player is added, so StartRound's reset loop does
            // not include them.
            bool firstInLobby = AutoStart && !RoundStarted && !LobbyMode;
            if (firstInLobby) StartRound();
            // In lobby mode everyone waits as a spectator until StartRound revives them. With
            // AutoStart, anyone joining a running round (Phase 0) spectates, while joiners during
            // intermission or without AutoStart play at once.
            bool asSpectator = LobbyMode || (Phase == 0 && AutoStart && !firstInLobby);
            p.State = asSpectator ? PlayerState.Spectator : PlayerState.Playing;
            p.Hp = 100f;
            p.WeaponId = (byte)Rng.Next(Weapons.All.Length);
            // The first automatic weapon swap comes 6–10 s after joining.
            p.NextWeaponAt = Now + (long)Rng.Range(6000f, 10000f);
            float sx, sy;
            // Spawns at the point for this player's slot in Main, even for spectators.
            Main.PickSpawn(Rng, p.Slot, out sx, out sy);
            p.X = sx;
            p.Y = sy;
            Players.Add(p);
            return p;
        }

        /// <summary>
        /// Returns the lowest slot in 0..MaxPlayers-1 that no player holds. For example, with slots
        /// 0, 1 and 3 taken it returns 2. When every slot is taken it returns a random slot, which
        /// is then shared.
        /// </summary>
        private int PickFreeSlot()
        {
            bool[] used = new bool[World.MaxPlayers];
            for (int i = 0; i < Players.Count; i++)
            {
                int s = Players[i].Slot;
                if (s >= 0 && s < used.Length) used[s] = true;
            }
            for (int i = 0; i < used.Length; i++) if (!used[i]) return i;
            return Rng.Next(used.Length);
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt does not skip the next element. Bullets owned by the
        /// removed id stay in flight.
        /// </summary>
        public void RemovePlayer(ushort id)
        {
            for (int i = Players.Count - 1; i >= 0; i--)
                if (Players[i].Id == id) Players.RemoveAt(i);
        }

        public SimPlayer FindPlayer(ushort id)
        {
            for (int i = 0; i < Players.Count; i++) if (Players[i].Id == id) return Players[i];
            return null;
        }

        /// <summary>
        /// Counts only the Playing state, so dead players waiting for RespawnAt, spectators and
        /// banned players are excluded. Battle royale rules use this with scene 0 to decide the
        /// 2-player thresholds.
        /// </summary>
        public int AliveCount(byte scene)
        {
            int c = 0;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.State == PlayerState.Playing && p.Scene == scene) c++;
            }
            return c;
        }

        /// <summary>
        /// Bit 0 of flags is the fire button. The stick bytes are divided by 127, so -128 maps to
        /// about -1.008 and 127 to 1. aim is an angle that Fire passes to cos and sin.
        /// </summary>
        public void SetInput(ushort id, byte flags, sbyte mx, sbyte my, float aim)
        {
            var p = FindPlayer(id);
            if (p == null) return;
            p.InFire = (flags & 1) != 0;
            p.InMx = mx / 127f;
            p.InMy = my / 127f;
            p.Aim = aim;
        }

        /// <summary>
        /// Unknown ids are ignored. A ready mark can immediately start the round when it completes
        /// the lobby.
        /// </summary>
        public void SetReady(ushort id)
        {
            var p = FindPlayer(id);
            if (p == null) return;
            p.Ready = true;
            TryStartLobby();
        }

        /// <summary>
        /// Bots are ignored. The round starts only when there are at least MinPlayers humans and
        /// every one of them is ready; for example, with 2 humans and 1 ready it waits. All ready
        /// flags are cleared first, so the next lobby needs fresh confirmations.
        /// </summary>
        private void TryStartLobby()
        {
            if (RoundStarted) return;
            int humans = 0, ready = 0;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.IsBot) continue;
                humans++;
                if (p.Ready) ready++;
            }
            if (humans < MinPlayers || ready < humans) return;
            for (int i = 0; i < Players.Count; i++) Players[i].Ready = false;
            StartRound();
        }

        /// <summary>
        /// Counts humans only. InLobby is true only while the lobby is still waiting for its first
        /// round.
        /// </summary>
        public LobbyInfo LobbyState()
        {
            var info = new LobbyInfo();
            info.InLobby = LobbyMode && !RoundStarted;
            info.Ready = 0;
            info.Total = 0;
            info.Spectators = 0;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.IsBot) continue;
                info.Total++;
                if (p.Ready) info.Ready++;
                if (p.State == PlayerState.Spectator) info.Spectators++;
            }
            info.StartsAt = LobbyStartAt;
            return info;
        }

        public sealed class LobbyInfo
        {
            public int Ready, Total, Spectators;
            public bool InLobby;
            public long StartsAt;
        }

        // ----------------------------------------------------------------
        // тик симуляции
        // ----------------------------------------------------------------
        public void Tick(float dt)
        {
            // A lobby that has not started yet freezes the whole simulation, including TickCount.
            if (LobbyMode && !RoundStarted) return;
            TickCount++;
            // Modifiers are rebuilt before UpdateEvents runs. An event that expires this tick
            // therefore still applies to this tick, and one that starts this tick affects the
            // multipliers only from the next tick.
            UpdateModifiers();
            UpdateEvents();
            UpdateWallShift();
            UpdateZone();
            UpdatePlayers(dt);
            UpdateBullets(dt);
            UpdatePickups(dt);
            UpdateSpawning(dt);
            UpdateReturnWindow();
            // Runs last, so kills and deaths from every earlier step this tick count toward ending
            // the round.
            UpdateRound();
        }

        private void AddFx(byte type, string a, string b, float x, float y, float r, int i, byte weapon)
        {
            var f = new Fx();
            f.Type = type; f.A = a; f.B = b; f.X = x; f.Y = y; f.R = r; f.I = i; f.Weapon = weapon;
            FxOut.Add(f);
        }

        /// <summary>
        /// Every value is reset and then recomputed from ActiveEvents. Multipliers multiply
        /// together, so speed events of 1.5 and 2 give 3.0. Boolean flags are ORed, and lifesteal
        /// takes the maximum. When two active events share an effect, the later one in the list
        /// sets that period.
        /// </summary>
        private void UpdateModifiers()
        {
            SpeedMul = 1f; DmgMul = 1f; SizeMul = 1f; CdMul = 1f; SpreadMul = 1f; KnockMul = 1f;
            LifestealFrac = 0f;
            InvertAxes = false; FogOn = false; RouletteOn = false; TeleportOn = false; MeteorsOn = false; PizzaOn = false;
            NoRegen = false; WeaponLock = false; ThirdPerson = false; Chase = false;
            for (int i = 0; i < ActiveEvents.Count; i++)
            {
                var def = ActiveEvents[i].Def;
                var m = def.Mods;
                if (m != null)
                {
                    SpeedMul *= m.SpeedMul; DmgMul *= m.DmgMul; SizeMul *= m.SizeMul; CdMul *= m.CdMul;
                    SpreadMul *= m.SpreadMul; KnockMul *= m.KnockMul;
                    if (m.Invert) InvertAxes = true;
                    if (m.Fog) FogOn = true;
                    if (m.NoRegen) NoRegen = true;
                    if (m.WeaponLock) WeaponLock = true;
                    if (m.ThirdPerson) ThirdPerson = true;
                    if (m.Chase) Chase = true;
                    if (m.LifestealFrac > LifestealFrac) LifestealFrac = m.LifestealFrac;
                }
                switch (def.Effect)
                {
                    case EventEffect.Meteor: MeteorsOn = true; MeteorPeriod = Math.Max(150, def.PeriodMs); break;
                    case EventEffect.Pizza: PizzaOn = true; PizzaPeriod = Math.Max(150, def.PeriodMs); break;
                    case EventEffect.Roulette: RouletteOn = true; RoulettePeriod = Math.Max(300, def.PeriodMs); break;
                    case EventEffect.Teleport: TeleportOn = true; TeleportPeriod = Math.Max(400, def.PeriodMs); break;
                }
            }
        }

        /// <summary>
        /// Expired events are removed first, each with fx 5 carrying its id, iterating backwards
        /// for safe removal.
        /// </summary>
        private void UpdateEvents()
        {
            for (int i = ActiveEvents.Count - 1; i >= 0; i--)
            {
                if (Now >= ActiveEvents[i].EndMs)
                {
                    AddFx(5, "", "", 0, 0, 0, ActiveEvents[i].Def.Id, 0);
                    ActiveEvents.RemoveAt(i);
                }
            }
            // New events are picked only during play. Intermission lets current events run out
            // without adding more.
            if (Phase == 0 && Now >= NextEventAt)
            {
                bool hammerMode = false;
                // Any hammer holder makes the second argument to Events.Pick false, as does having
                // one or fewer alive players in Main.
                for (int i = 0; i < Players.Count; i++) if (Players[i].HasHammer) hammerMode = true;
                var def = Events.Pick(Rng, !hammerMode && AliveCount(0) > 1, LastEventId, Mode);
                StartEvent(def);
                NextEventAt = Now + (long)Rng.Range(8500f, 13500f);
            }
            // These periodic effects follow the flags UpdateModifiers set this tick. The first
            // instance of each is fired by StartEvent, and after that each one repeats a full
            // period later.
            if (TeleportOn && Now >= NextTeleportAt)
            {
                TeleportAll();
                NextTeleportAt = Now + TeleportPeriod;
            }
            if (RouletteOn && Now >= NextRouletteAt)
            {
                RerollAll();
                NextRouletteAt = Now + RoulettePeriod;
            }
            if (MeteorsOn && Now >= NextMeteorAt)
            {
                DropMeteor();
                NextMeteorAt = Now + MeteorPeriod;
            }
            if (PizzaOn && Now >= NextPizzaAt)
            {
                DropPizza();
                NextPizzaAt = Now + PizzaPeriod;
            }
        }

        /// <summary>
        /// Always records the id and adds an ActiveEvent ending DurMs from now, announced as fx 4.
        /// Effects with an immediate action run it here; every other effect acts only through its
        /// modifiers in UpdateModifiers.
        /// </summary>
        private void StartEvent(EventDef def)
        {
            LastEventId = def.Id;
            var ae = new ActiveEvent();
            ae.Def = def;
            ae.EndMs = Now + def.DurMs;
            ActiveEvents.Add(ae);
            AddFx(4, "", "", 0, 0, 0, def.Id, 0);
            switch (def.Effect)
            {
                case EventEffect.Pizza:
                    NextPizzaAt = Now + Math.Max(150, def.PeriodMs);
                    // A pizza event drops four pizzas at once, then one per period while it lasts.
                    for (int a = 0; a < 4; a++) DropPizza();
                    break;
                case EventEffect.Teleport:
                    NextTeleportAt = Now + Math.Max(300, def.PeriodMs);
                    TeleportAll();
                    break;
                case EventEffect.Roulette:
                    // The first reroll happens now, the next one a period later.
                    NextRouletteAt = Now + Math.Max(300, def.PeriodMs);
                    RerollAll();
                    break;
                case EventEffect.Meteor:
                    NextMeteorAt = Now + Math.Max(150, def.PeriodMs);
                    DropMeteor();
                    break;
                case EventEffect.Hammer:
                    GrantHammer();
                    break;
                case EventEffect.Duel:
                    StartDuel();
                    break;
                case EventEffect.WallsShift:
                    StartWallShift();
                    break;
            }
        }

        /// <summary>
        /// Only Chaos mode shifts walls. The current walls are copied into a new list so that the
        /// later writes to Main.Walls[i] cannot change the start positions.
        /// </summary>
        private void StartWallShift()
        {
            if (Mode != GameMode.Chaos) return;
            _shiftFrom = new List<RectF>(Main.Walls);
            _shiftTo = Main.MakeShiftTargets(Rng, 70f, 160f, 60f);
            _shiftStart = Now;
            _shiftEnd = Now + 1500;
            WallsShifting = true;
        }

        /// <summary>
        /// Uses a smoothstep curve, k = t²(3 − 2t). At t = 0.25, k = 0.0625 × 2.5 = 0.15625; at t =
        /// 0.5, k = 0.5. Only the first n walls move when the two lists differ in length.
        /// LayoutVersion rises on every tick of the shift and once more on the final tick, so
        /// clients see a changed version for every intermediate layout.
        /// </summary>
        private void UpdateWallShift()
        {
            if (!WallsShifting) return;
            // Never zero, since StartWallShift always sets the end 1500 ms after the start.
            float dur = _shiftEnd - _shiftStart;
            float t = (Now - _shiftStart) / dur;
            if (t > 1f) t = 1f;
            float k = t * t * (3f - 2f * t);
            int n = Math.Min(Main.Walls.Count, _shiftTo.Count);
            for (int i = 0; i < n; i++)
            {
                var from = _shiftFrom[i];
                var to = _shiftTo[i];
                var r = new RectF(
                    from.X + (to.X - from.X) * k,
                    from.Y + (to.Y - from.Y) * k,
                    from.W + (to.W - from.W) * k,
                    from.H + (to.H - from.H) * k);
                Main.Walls[i] = r;
            }
            Main.LayoutVersion++;
            if (t >= 1f)
            {
                WallsShifting = false;
                Main.LayoutVersion++;
            }
        }

        private void GrantHammer()
        {
            SimPlayer pick = null;
            // A single pass picks among all alive, unbanned players without a hammer. The k-th
            // eligible player replaces the current pick when Rng.Next(k) is 0, so if that call is
            // uniform over 0..k-1, each of three players ends up chosen with chance 1/3.
            int count = 0;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.HasHammer || p.Banned) continue;
                count++;
                if (Rng.Next(count) == 0) pick = p; // равновероятный выбор без списка
            }
            // With no eligible player the event still stays active, but nobody gets a hammer.
            if (pick == null) return;
            pick.HasHammer = true;
            pick.HammerUntil = Now + HammerWindow;
            AddFx(6, pick.Name, "", 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Only Chaos mode runs duels, and it needs two distinct alive players in Main. The second
        /// pick is redrawn up to 20 times; if it still matches the first, the duel is abandoned.
        /// The duellists are moved to opposite corners 140 units in, given the same random weapon,
        /// and have their automatic weapon swap delayed by 20 s.
        /// </summary>
        private void StartDuel()
        {
            if (Mode != GameMode.Chaos) return;
            var pool = new List<SimPlayer>();
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.Alive && p.Scene == 0) pool.Add(p);
            }
            if (pool.Count < 2) return;
            var a = pool[Rng.Next(pool.Count)];
            var b = pool[Rng.Next(pool.Count)];
            int guard = 0;
            while (b == a && guard++ < 20) b = pool[Rng.Next(pool.Count)];
            if (b == a) return;
            a.X = 140f; a.Y = 140f;
            b.X = Main.W - 140f; b.Y = Main.H - 140f;
            byte w = (byte)Rng.Next(Weapons.All.Length);
            a.WeaponId = w; b.WeaponId = w;
            a.NextWeaponAt = Now + 20000;
            b.NextWeaponAt = Now + 20000;
            AddFx(10, "ДУЭЛЬ: " + a.Name + " против " + b.Name, "", 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Only alive players in Main are moved. Impulse is cleared so knockback from the old spot
        /// does not carry over to the new one.
        /// </summary>
        private void TeleportAll()
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.Scene != 0) continue;
                float x, y;
                Main.RandomFreePoint(Rng, out x, out y);
                p.X = x; p.Y = y;
                p.ImpX = 0f; p.ImpY = 0f;
            }
        }

        /// <summary>
        /// Rerolls every alive player in both arenas and postpones their next automatic swap by 6
        /// s.
        /// </summary>
        private void RerollAll()
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive) continue;
                p.WeaponId = Weapons.RandomId(Rng, p.WeaponId);
                p.NextWeaponAt = Now + 6000;
            }
        }

        /// <summary>
        /// The impact point stays 80 units inside Main's edges but ignores walls. Owner 65535 means
        /// no player is spared from the blast, and Damage skips DmgMul for that value. Meteors only
        /// hit scene 0.
        /// </summary>
        private void DropMeteor()
        {
            float x = Rng.Range(80f, Main.W - 80f);
            float y = Rng.Range(80f, Main.H - 80f);
            AddFx(11, "", "", x, y, 85f, 0, 0);
            Explode(x, y, 85f, 30f, 65535, 0);
        }

        /// <summary>
        /// Kind 0 is the healing pickup handled in UpdatePickups. Pizzas expire after 15 s and
        /// always land in Main.
        /// </summary>
        private void DropPizza()
        {
            float x, y;
            Main.RandomFreePoint(Rng, out x, out y);
            var pk = new Pickup();
            pk.Scene = 0;
            pk.Kind = 0;
            pk.X = x; pk.Y = y;
            pk.ExpireAt = Now + 15000;
            Pickups.Add(pk);
        }

        /// <summary>
        /// Only battle royale has a zone. It starts as a 3600 circle centred on Main, holds for
        /// ZoneHoldMs, and the first shrink target (stage 1) is chosen at once so clients can be
        /// shown it early.
        /// </summary>
        private void InitZone()
        {
            HasZone = (Mode == GameMode.BattleRoyale);
            if (!HasZone) return;
            ZoneCX = Main.CX; ZoneCY = Main.CY;
            ZoneStage = 0;
            ZoneR = ZoneRadii[0];
            ZoneShrinking = false;
            ZoneHoldUntil = Now + ZoneHoldMs;
            PickZoneTarget(1);
        }

        /// <summary>
        /// Indexes past the end are clamped to the last stage. The centre is drawn so that the
        /// target circle plus a 120 margin fits inside the arena. For example, with r = 2600 and a
        /// 6000-wide arena, minX = 2720 and maxX = 3280. The final clamp keeps the centre at least
        /// 120 from every edge even when the circle is wider than the arena.
        /// </summary>
        private void PickZoneTarget(int index)
        {
            if (index >= ZoneRadii.Length) index = ZoneRadii.Length - 1;
            float r = ZoneRadii[index];
            ZoneTargetR = r;
            float margin = 120f;
            float minX = Math.Min(r, Main.W * 0.5f) + margin;
            float maxX = Main.W - minX;
            float minY = Math.Min(r, Main.H * 0.5f) + margin;
            float maxY = Main.H - minY;
            ZoneTargetCX = MathX.Clamp(Rng.Range(minX, maxX), 120f, Main.W - 120f);
            ZoneTargetCY = MathX.Clamp(Rng.Range(minY, maxY), 120f, Main.H - 120f);
        }

        /// <summary>
        /// Runs as a two-state machine: hold until ZoneHoldUntil, then shrink for ZoneShrinkMs.
        /// Damage outside the circle is applied on every call during play, whichever state the zone
        /// is in.
        /// </summary>
        private void UpdateZone()
        {
            if (!HasZone || Phase != 0) return;
            if (!ZoneShrinking)
            {
                // No new shrink starts once ZoneStage is the last index. The fx 14 announces the
                // target circle and the stage it leaves.
                if (Now >= ZoneHoldUntil && ZoneStage < ZoneRadii.Length - 1)
                {
                    ZoneShrinking = true;
                    ZoneStartR = ZoneR;
                    ZoneStartCX = ZoneCX; ZoneStartCY = ZoneCY;
                    ZoneShrinkStart = Now;
                    ZoneShrinkEnd = Now + ZoneShrinkMs;
                    AddFx(14, "", "", ZoneTargetCX, ZoneTargetCY, ZoneTargetR, ZoneStage, 0);
                }
            }
            else
            {
                // Linear interpolation with a 1000 ms floor on the duration. For example, 6000 ms
                // into a 12000 ms shrink gives t = 0.5, so the radius moving from 3600 to 2600 is
                // 3100, and the centre is halfway along too.
                float t = (float)(Now - ZoneShrinkStart) / Math.Max(1000, ZoneShrinkMs);
                if (t > 1f) t = 1f;
                ZoneR = ZoneStartR + (ZoneTargetR - ZoneStartR) * t;
                ZoneCX = ZoneStartCX + (ZoneTargetCX - ZoneStartCX) * t;
                ZoneCY = ZoneStartCY + (ZoneTargetCY - ZoneStartCY) * t;
                if (t >= 1f)
                {
                    ZoneShrinking = false;
                    ZoneR = ZoneTargetR;
                    ZoneCX = ZoneTargetCX; ZoneCY = ZoneTargetCY;
                    // The target is copied exactly so rounding cannot leave a gap. If more stages
                    // remain, the next target is chosen and the hold timer restarts; after the
                    // last stage the target is pinned to the closed circle.
                    ZoneStage++;
                    if (ZoneStage < ZoneRadii.Length - 1)
                    {
                        PickZoneTarget(ZoneStage + 1);
                        ZoneHoldUntil = Now + ZoneHoldMs;
                    }
                    else
                    {
                        ZoneTargetR = 0f; ZoneTargetCX = ZoneCX; ZoneTargetCY = ZoneCY;
                    }
                }
            }
            // урон всем за пределами круга; сильнее глубже за краем
            float dt = 0.016f;
            // Each call applies dps × 0.016 at a fixed step instead of the tick's dt. This damage
            // bypasses Damage, so DmgMul never scales it and kills are attributed to 65535.
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.Scene != 0) continue;
                float d = MathX.Dist(p.X, p.Y, ZoneCX, ZoneCY);
                if (d <= ZoneR) continue;
                float over = d - ZoneR;
                // Damage grows with distance past the edge: 3 + over/45 × 4 hp per second. At 90
                // units out that is 3 + 8 = 11 hp/s. The cap of 34 is reached at 348.75 units out.
                float dps = 3f + over / 45f * 4f;
                if (dps > 34f) dps = 34f;
                p.Hp -= dps * dt;
                // Refreshing LastDamageAt blocks regeneration for the next 6 s.
                p.LastDamageAt = Now;
                if (p.Hp <= 0f) Kill(p, 65535);
            }
        }

        private void UpdatePlayers(float dt)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                // Banned players do nothing until their ban time passes; Unban then puts them back
                // or makes them spectators.
                if (p.State == PlayerState.Banned)
                {
                    if (Now >= p.BannedUntil) Unban(p);
                    continue;
                }
                if (p.State == PlayerState.Spectator) continue;
                // State 1 is what Kill assigns to a dead player waiting for RespawnAt. In battle
                // royale only deaths inside the respawn arena wait here, because main-arena deaths
                // are moved on immediately by Kill.
                if (p.State == 1)
                {
                    if (Now >= p.RespawnAt)
                    {
                        if (Mode == GameMode.BattleRoyale && p.Scene == 1) RespawnInRespawnArena(p);
                        else RespawnInMain(p);
                    }
                    continue;
                }

                var arena = p.ArenaOf(this);
                float r = RadiusOf(p);
                // A slow, applied by bullets with flag bit 16, halves speed until SlowUntil.
                float speed = World.BaseSpeed * SpeedMul;
                if (Now < p.SlowUntil) speed *= 0.5f;

                float x = p.X, y = p.Y;
                // Input movement is applied first. Knockback impulse is added on top, and
                // ResolveCircle then runs on the combined position, so impulse cannot push a
                // player through a wall.
                arena.MoveCircle(p.InMx, p.InMy, InvertAxes, speed, r, dt, ref x, ref y);
                x += p.ImpX * dt;
                y += p.ImpY * dt;
                arena.ResolveCircle(ref x, ref y, r);
                // The impulse decays as e^(-7·dt): about 0.89 per tick at 60 Hz, halving in
                // roughly ln2/7 ≈ 0.1 s.
                float damp = (float)Math.Exp(-7.0 * dt);
                p.ImpX *= damp; p.ImpY *= damp;
                p.X = x; p.Y = y;

                // Regeneration adds 5 hp per second after 6 s without damage, capped at 100,
                // unless an active event sets NoRegen.
                if (!NoRegen && Now - p.LastDamageAt > 6000 && p.Hp < 100f)
                    p.Hp = Math.Min(100f, p.Hp + 5f * dt);

                // An active WeaponLock event pauses automatic swaps. Overdue swaps then happen on
                // the first tick after the lock ends.
                if (!WeaponLock && Now >= p.NextWeaponAt)
                {
                    p.WeaponId = Weapons.RandomId(Rng, p.WeaponId);
                    p.NextWeaponAt = Now + (long)Rng.Range(6000f, 10000f);
                }

                // Holding fire shoots as often as NextFireAt allows; Fire moves that time forward
                // by the weapon cooldown.
                if (p.InFire && Now >= p.NextFireAt) Fire(p);

                if (p.HasHammer && Now >= p.HammerUntil)
                {
                    p.HasHammer = false;
                    AddFx(10, "Молот бана у " + p.Name + " растворился", "", 0, 0, 0, 0, 0);
                }
            }

            // столкновения игроков друг с другом (мягкие)
            for (int i = 0; i < Players.Count; i++)
            {
                var a = Players[i];
                // Soft separation: each overlapping pair in the same scene is pushed apart by half
                // the overlap each, then each player is resolved against their arena's walls. For
                // example, radii 20 + 20 = 40 at distance 30 moves each player by 5. Pairs are
                // handled in list order within one pass, so a large cluster can stay partly
                // overlapped until later ticks.
                if (!a.Alive) continue;
                for (int j = i + 1; j < Players.Count; j++)
                {
                    var b = Players[j];
                    if (!b.Alive || b.Scene != a.Scene) continue;
                    float ra = RadiusOf(a), rb = RadiusOf(b);
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    float d2 = dx * dx + dy * dy;
                    float need = ra + rb;
                    // Pairs that are apart are skipped, as are pairs at almost the same point,
                    // which have no usable direction and would divide by near zero.
                    if (d2 >= need * need || d2 <= 0.001f) continue;
                    float d = (float)Math.Sqrt(d2);
                    float push = (need - d) * 0.5f;
                    float nx = dx / d, ny = dy / d;
                    a.X -= nx * push; a.Y -= ny * push;
                    b.X += nx * push; b.Y += ny * push;
                    var aa = a.ArenaOf(this);
                    var ab = b.ArenaOf(this);
                    aa.ResolveCircle(ref a.X, ref a.Y, ra);
                    ab.ResolveCircle(ref b.X, ref b.Y, rb);
                }
            }
        }

        /// <summary>
        /// Fully resets the player into Main, with a 300 ms delay before firing. While the battle
        /// royale zone is wider than 120, the spawn point is inside 75% of the current circle;
        /// otherwise the normal spawn picker is used with no slot.
        /// </summary>
        private void RespawnInMain(SimPlayer p)
        {
            p.State = PlayerState.Playing;
            p.Scene = 0;
            p.Hp = 100f;
            p.ImpX = 0; p.ImpY = 0;
            p.SlowUntil = 0;
            p.WeaponId = (byte)Rng.Next(Weapons.All.Length);
            p.NextWeaponAt = Now + (long)Rng.Range(5000f, 9000f);
            p.NextFireAt = Now + 300;
            float sx, sy;
            if (HasZone && ZoneR > 120f)
            {
                // бой идёт внутри круга — появляемся в нём, чтобы не умирать от зоны сразу
                Main.RandomPointInCircle(Rng, ZoneCX, ZoneCY, ZoneR * 0.75f, out sx, out sy);
            }
            else
            {
                Main.PickSpawn(Rng, -1, out sx, out sy);
            }
            p.X = sx; p.Y = sy;
        }

        /// <summary>
        /// Unlike SendToRespawnArena, this keeps RespawnKills. Kills made in the respawn arena
        /// therefore survive deaths there and count toward a return.
        /// </summary>
        private void RespawnInRespawnArena(SimPlayer p)
        {
            p.State = PlayerState.Playing;
            p.Scene = 1;
            p.Hp = 100f;
            p.ImpX = 0; p.ImpY = 0;
            p.SlowUntil = 0;
            p.WeaponId = (byte)Rng.Next(Weapons.All.Length);
            p.NextWeaponAt = Now + (long)Rng.Range(5000f, 9000f);
            p.NextFireAt = Now + 300;
            float sx, sy;
            Resp.PickSpawn(Rng, -1, out sx, out sy);
            p.X = sx; p.Y = sy;
        }

        /// <summary>
        /// Used when a player first enters the respawn arena. The return counter restarts at zero
        /// and firing is held off for 400 ms.
        /// </summary>
        private void SendToRespawnArena(SimPlayer p)
        {
            p.State = PlayerState.Playing;
            p.Scene = 1;
            p.Hp = 100f;
            p.ImpX = 0; p.ImpY = 0;
            p.SlowUntil = 0;
            p.RespawnKills = 0;
            p.WeaponId = (byte)Rng.Next(Weapons.All.Length);
            p.NextWeaponAt = Now + (long)Rng.Range(5000f, 9000f);
            p.NextFireAt = Now + 400;
            float sx, sy;
            Resp.PickSpawn(Rng, -1, out sx, out sy);
            p.X = sx; p.Y = sy;
        }

        /// <summary>
        /// The fx 16 carries the reason text. Hp 0 and cleared hammer and impulse leave nothing to
        /// act on until StartRound revives spectators.
        /// </summary>
        private void MakeSpectator(SimPlayer p, string reason)
        {
            p.State = PlayerState.Spectator;
            p.Scene = 0;
            p.Hp = 0f;
            p.HasHammer = false;
            p.RespawnKills = 0;
            p.ImpX = 0; p.ImpY = 0;
            AddFx(16, p.Name, reason, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Only works in battle royale while more than 2 players are alive in Main. When the check
        /// fails the player stays where they are with RespawnKills at 3 or more, so every later
        /// kill there retries the return.
        /// </summary>
        private void TryReturn(SimPlayer p)
        {
            if (Mode != GameMode.BattleRoyale) return;
            if (AliveCount(0) <= 2) return;
            p.State = PlayerState.Playing;
            p.Scene = 0;
            p.Hp = 100f;
            p.RespawnKills = 0;
            p.ImpX = 0; p.ImpY = 0;
            p.NextFireAt = Now + 600;
            // During a shrink the player lands inside the circle the zone is heading to, so they
            // are not caught outside it on arrival.
            float cx = ZoneShrinking ? ZoneTargetCX : ZoneCX;
            float cy = ZoneShrinking ? ZoneTargetCY : ZoneCY;
            float cr = ZoneShrinking ? ZoneTargetR : ZoneR;
            float px, py;
            // The landing radius is 70% of that circle but never below 140. A target of 400 gives
            // 280, and a target of 0 gives 140.
            Main.RandomPointInCircle(Rng, cx, cy, Math.Max(140f, cr * 0.7f), out px, out py);
            p.X = px; p.Y = py;
            AddFx(15, p.Name, "", 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Runs only during play in battle royale. Spectating applies to everyone in scene 1 who is
        /// not banned, including dead players waiting for RespawnAt.
        /// </summary>
        private void UpdateReturnWindow()
        {
            if (Mode != GameMode.BattleRoyale || Phase != 0) return;
            if (AliveCount(0) > 2) return;
            // в игре осталось 2 и меньше: тех, кто в арене возрождения, возвращать нельзя
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.Scene != 1) continue;
                if (p.State == PlayerState.Banned) continue;
                MakeSpectator(p, "наблюдение");
            }
        }

        // ----------------------------------------------------------------
        // стрельба
        // ----------------------------------------------------------------
        private void Fire(SimPlayer p)
        {
            // Cooldown in ms is Cd × 1000 × CdMul, floored at 16. For example, Cd 0.25 with CdMul
            // 0.5 gives 125 ms. The cooldown is committed before any pellet spawns, so it applies
            // even when the bullet cap cuts the shot short.
            var w = Weapons.Get(p.WeaponId);
            float cd = w.Cd * 1000f * CdMul;
            if (cd < 16f) cd = 16f;
            p.NextFireAt = Now + (long)cd;
            float aim = p.Aim;
            float pr = RadiusOf(p);
            for (int i = 0; i < w.Count; i++)
            {
                if (Bullets.Count >= _maxBullets) return;
                // Each pellet deviates by a spread scaled by SpreadMul plus a small jitter of up
                // to 0.01 rad, assuming NextFloat returns values in [0, 1). Its speed also varies
                // by ±5%.
                float spread = (Rng.NextFloat() - 0.5f) * w.Spread * SpreadMul;
                float a = aim + spread + (Rng.NextFloat() - 0.5f) * 0.02f;
                float speed = w.Speed * Rng.Range(0.95f, 1.05f);
                var b = new Bullet();
                // Pellets start along the exact aim direction, just past the shooter's radius plus
                // half the bullet radius, so they do not begin inside the shooter.
                b.X = p.X + (float)Math.Cos(aim) * (pr + 6f + w.R * 0.5f);
                b.Y = p.Y + (float)Math.Sin(aim) * (pr + 6f + w.R * 0.5f);
                b.VX = (float)Math.Cos(a) * speed;
                b.VY = (float)Math.Sin(a) * speed;
                b.Speed = speed;
                b.R = w.R;
                // The weapon's base damage is stored. DmgMul is applied later in Damage, so events
                // that change during flight affect bullets already in the air.
                b.Dmg = w.Dmg;
                b.Life = w.Life;
                b.Owner = p.Id;
                b.Scene = p.Scene;
                b.Weapon = w.Id;
                b.Flags = w.Flags;
                b.ExplR = w.ExplR;
                b.ExplDmg = w.ExplDmg;
                b.Knock = w.Knock;
                // Flag bit 2 gives 4 bounces, and each bounce off an edge or wall uses one.
                b.Bounces = (w.Flags & 2) != 0 ? 4 : 0;
                Bullets.Add(b);
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt is safe. Age is in seconds, compared with Life. A bullet
        /// with flag bit 4 explodes where it expires.
        /// </summary>
        private void UpdateBullets(float dt)
        {
            for (int bi = Bullets.Count - 1; bi >= 0; bi--)
            {
                var b = Bullets[bi];
                var arena = b.Scene == 1 ? Resp : Main;

                bool remove = false;
                b.Age += dt;
                if (b.Age > b.Life)
                {
                    if ((b.Flags & 4) != 0)
                        Explode(b.X, b.Y, b.ExplR, b.ExplDmg, b.Owner, b.Scene);
                    Bullets.RemoveAt(bi);
                    continue;
                }

                // Steering from bits 1, 32 and 64 runs before the position update, so the new
                // velocity is used this tick. Bit 64 moves nearby players, not the bullet.
                if ((b.Flags & 1) != 0) SteerHoming(b, dt);
                if ((b.Flags & 32) != 0) SteerBoomerang(b, dt);
                if ((b.Flags & 64) != 0) PullGravity(b, dt);

                b.X += b.VX * dt;
                b.Y += b.VY * dt;

                // отскоки от стен арены
                if (b.X < b.R) { if (b.Bounces > 0) { b.X = b.R; b.VX = -b.VX; b.Bounces--; } else remove = true; }
                else if (b.X > arena.W - b.R) { if (b.Bounces > 0) { b.X = arena.W - b.R; b.VX = -b.VX; b.Bounces--; } else remove = true; }
                if (!remove && b.Y < b.R) { if (b.Bounces > 0) { b.Y = b.R; b.VY = -b.VY; b.Bounces--; } else remove = true; }
                else if (!remove && b.Y > arena.H - b.R) { if (b.Bounces > 0) { b.Y = arena.H - b.R; b.VY = -b.VY; b.Bounces--; } else remove = true; }

                // столкновение с внутренними стенами
                float nx, ny;
                // A wall hit reflects the velocity about the wall normal, v − 2(v·n)n, and nudges
                // the bullet 2 units out of the wall. For example, v = (100, 0) with n = (−1, 0)
                // gives dot = −100 and v = (−100, 0). Without bounces left, an explosive bullet
                // detonates at the wall.
                if (!remove && arena.BulletHitsWall(b.X, b.Y, b.R, out nx, out ny))
                {
                    if (b.Bounces > 0)
                    {
                        float dot = b.VX * nx + b.VY * ny;
                        b.VX -= 2f * dot * nx;
                        b.VY -= 2f * dot * ny;
                        b.X += nx * 2f; b.Y += ny * 2f;
                        b.Bounces--;
                    }
                    else
                    {
                        if ((b.Flags & 4) != 0)
                            Explode(b.X, b.Y, b.ExplR, b.ExplDmg, b.Owner, b.Scene);
                        remove = true;
                    }
                }

                if (!remove)
                {
                    // попадание в игроков
                    for (int pi = 0; pi < Players.Count; pi++)
                    {
                        var p = Players[pi];
                        // Dead players, the owner and players in the other scene are skipped.
                        // HitIds makes each player take at most one hit from a given bullet, even
                        // across ticks.
                        if (!p.Alive) continue;
                        if (p.Id == b.Owner) continue;
                        if (p.Scene != b.Scene) continue;
                        bool already = false;
                        for (int h = 0; h < b.HitIds.Count; h++) if (b.HitIds[h] == p.Id) { already = true; break; }
                        if (already) continue;
                        float rr = b.R + RadiusOf(p);
                        if (MathX.Dist2(b.X, b.Y, p.X, p.Y) > rr * rr) continue;
                        float velLen = (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY);
                        if (velLen > 0.01f)
                        {
                            // Knockback pushes along the bullet's direction of travel, scaled by
                            // the weapon's Knock and the event KnockMul.
                            p.ImpX += b.VX / velLen * b.Knock * KnockMul;
                            p.ImpY += b.VY / velLen * b.Knock * KnockMul;
                        }
                        if ((b.Flags & 16) != 0)
                            p.SlowUntil = Now + 2500;
                        Damage(p, b.Dmg, b.Owner);
                        // The shooter heals Dmg × DmgMul × LifestealFrac, capped at 100. For
                        // example, 20 × 1.5 × 0.3 = 9 hp. This happens after Damage, so it also
                        // applies to a killing hit.
                        if (LifestealFrac > 0f)
                        {
                            var shooter = FindPlayer(b.Owner);
                            if (shooter != null && shooter.Alive && shooter.Id != p.Id)
                                shooter.Hp = Math.Min(100f, shooter.Hp + b.Dmg * DmgMul * LifestealFrac);
                        }
                        b.HitIds.Add(p.Id);
                        // An explosive bullet explodes at the hit point and is removed. Explode
                        // spares only the owner, so a target that survives the direct hit also
                        // takes blast damage.
                        if ((b.Flags & 4) != 0)
                        {
                            Explode(b.X, b.Y, b.ExplR, b.ExplDmg, b.Owner, b.Scene);
                            remove = true;
                            break;
                        }
                        // Flag bit 8 lets the bullet continue after a hit until it has hit 4
                        // different players; the fourth hit removes it. Without that bit, the
                        // first hit ends it.
                        if ((b.Flags & 8) != 0 && b.HitIds.Count < 4) continue;
                        remove = true;
                        break;
                    }
                }

                if (remove) Bullets.RemoveAt(bi);
            }
        }

        /// <summary>
        /// Homes on the nearest valid player within 600 units (360000 is 600²), turning at most 5.5
        /// rad/s while keeping its speed. With no player in range the course does not change.
        /// </summary>
        private void SteerHoming(Bullet b, float dt)
        {
            SimPlayer target = null;
            float best = 360000f;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.Id == b.Owner || p.Scene != b.Scene) continue;
                float d = MathX.Dist2(b.X, b.Y, p.X, p.Y);
                if (d < best) { best = d; target = p; }
            }
            if (target == null) return;
            float cur = (float)Math.Atan2(b.VY, b.VX);
            float want = (float)Math.Atan2(target.Y - b.Y, target.X - b.X);
            float next = MathX.ApproachAngle(cur, want, 5.5f * dt);
            float sp = (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY);
            b.VX = (float)Math.Cos(next) * sp;
            b.VY = (float)Math.Sin(next) * sp;
        }

        /// <summary>
        /// After 0.45 s the bullet turns back toward its owner at up to 7 rad/s, with speed kept at
        /// 320 or more. The hit loop skips the owner, so the returning bullet flies through its
        /// shooter until Life ends. If the owner no longer exists it flies straight.
        /// </summary>
        private void SteerBoomerang(Bullet b, float dt)
        {
            if (b.Age < 0.45f) return;
            var owner = FindPlayer(b.Owner);
            if (owner == null) return;
            float cur = (float)Math.Atan2(b.VY, b.VX);
            float want = (float)Math.Atan2(owner.Y - b.Y, owner.X - b.X);
            float next = MathX.ApproachAngle(cur, want, 7f * dt);
            float sp = Math.Max(320f, (float)Math.Sqrt(b.VX * b.VX + b.VY * b.VY));
            b.VX = (float)Math.Cos(next) * sp;
            b.VY = (float)Math.Sin(next) * sp;
        }

        /// <summary>
        /// Pulls every alive player in the bullet's scene who is within 240 units toward the
        /// bullet, owner included. The pull is added to impulse: 1300 × (1 − d/240) per second. For
        /// example, at d = 120 it adds 650 × dt.
        /// </summary>
        private void PullGravity(Bullet b, float dt)
        {
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.Scene != b.Scene) continue;
                float dx = b.X - p.X, dy = b.Y - p.Y;
                float d2 = dx * dx + dy * dy;
                float range = 240f;
                if (d2 > range * range || d2 < 1f) continue;
                float d = (float)Math.Sqrt(d2);
                float force = 1300f * (1f - d / range);
                p.ImpX += dx / d * force * dt;
                p.ImpY += dy / d * force * dt;
            }
        }

        /// <summary>
        /// Reaches anyone whose circle touches the blast, that is d ≤ radius + player radius.
        /// Falloff is 1 − clamp(d/(radius+1), 0, 0.85), so it runs from 1 at the centre down to a
        /// floor of 0.15. For example, radius 85 and d = 43 gives 43/86 = 0.5, so 30 damage becomes
        /// 15 before DmgMul, with a 130-unit push.
        /// </summary>
        public void Explode(float x, float y, float radius, float dmg, ushort owner, byte scene)
        {
            AddFx(2, "", "", x, y, radius, 0, 0);
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (!p.Alive || p.Id == owner) continue;
                if (p.Scene != scene) continue;
                float d = MathX.Dist(x, y, p.X, p.Y);
                if (d > radius + RadiusOf(p)) continue;
                float falloff = 1f - MathX.Clamp(d / (radius + 1f), 0f, 0.85f);
                if (d > 1f)
                {
                    p.ImpX += (p.X - x) / d * 260f * falloff;
                    p.ImpY += (p.Y - y) / d * 260f * falloff;
                }
                Damage(p, dmg * falloff, owner);
            }
        }

        /// <summary>
        /// Dead targets take nothing, and null targets are ignored. Damage from 65535, the attacker
        /// used for meteors and the zone, skips DmgMul. Reaching 0 hp calls Kill with the same
        /// attacker.
        /// </summary>
        public void Damage(SimPlayer p, float amount, ushort attacker)
        {
            if (p == null || !p.Alive) return;
            float dm = amount * DmgMul;
            if (attacker == 65535) dm = amount;
            p.Hp -= dm;
            p.LastDamageAt = Now;
            if (p.Hp <= 0f) Kill(p, attacker);
        }

        /// <summary>
        /// FindPlayer returns null for 65535 or a removed id, so environment deaths have no killer.
        /// </summary>
        private void Kill(SimPlayer victim, ushort attacker)
        {
            var killer = FindPlayer(attacker);

            // A death inside the respawn arena keeps the victim there with a 1.6 s respawn;
            // UpdatePlayers then uses RespawnInRespawnArena because Scene is still 1. Kills there
            // count only toward RespawnKills, never toward Kills, and only if the killer is alive
            // in scene 1.
            if (Mode == GameMode.BattleRoyale && victim.Scene == 1)
            {
                victim.State = 1;
                victim.Hp = 0f;
                victim.Deaths++;
                victim.RespawnAt = Now + 1600;
                victim.ImpX = 0; victim.ImpY = 0;
                victim.HasHammer = false;
                if (killer != null && killer != victim && killer.Alive && killer.Scene == 1)
                {
                    killer.RespawnKills++;
                    killer.WeaponId = Weapons.RandomId(Rng, killer.WeaponId);
                    killer.NextWeaponAt = Now + (long)Rng.Range(6000f, 10000f);
                    AddFx(1, killer.Name, victim.Name, 0, 0, 0, 0, killer.WeaponId);
                    if (killer.RespawnKills >= RespawnKillsToReturn) TryReturn(killer);
                }
                else
                {
                    AddFx(10, victim.Name + " выбыл на арене возрождения", "", 0, 0, 0, 0, 0);
                }
                return;
            }

            victim.State = 1;
            victim.Hp = 0f;
            victim.Deaths++;
            victim.ImpX = 0; victim.ImpY = 0;
            victim.SlowUntil = 0;
            victim.HasHammer = false;

            // Suicides and environment deaths show an empty killer name. The kill-feed weapon is
            // read before the killer's reward reroll below changes it.
            string killerName = killer != null && killer.Id != victim.Id ? killer.Name : "";
            byte weaponOnKill = killer != null ? killer.WeaponId : (byte)0;
            // A valid kill adds to Kills and gives the killer a new random weapon with a fresh
            // 6–10 s swap timer.
            if (killer != null && killer != victim && killer.Alive)
            {
                killer.Kills++;
                killer.WeaponId = Weapons.RandomId(Rng, killer.WeaponId);
                killer.NextWeaponAt = Now + (long)Rng.Range(6000f, 10000f);
            }
            AddFx(1, killerName, victim.Name, 0, 0, 0, 0, weaponOnKill);

            // By now the victim is no longer Playing, so AliveCount excludes them. While more than
            // 2 remain in Main the victim goes to the respawn arena; otherwise they become a
            // spectator.
            if (Mode == GameMode.BattleRoyale)
            {
                victim.Scene = 0;
                if (AliveCount(0) > 2)
                {
                    SendToRespawnArena(victim);
                    AddFx(10, victim.Name + " — на арене возрождения (3 фрага и вернёшься)", "", 0, 0, 0, 0, 0);
                }
                else
                {
                    MakeSpectator(victim, "в игре осталось двое");
                }
            }
            else
            {
                // A Chaos victim respawns after 2.6 s, and with 35% chance leaves a pizza at the
                // death spot that lasts 20 s.
                victim.RespawnAt = Now + 2600;
                if (Rng.Chance(0.35f))
                {
                    var pk = new Pickup();
                    pk.Scene = 0;
                    pk.Kind = 0;
                    pk.X = victim.X; pk.Y = victim.Y;
                    pk.ExpireAt = Now + 20000;
                    Pickups.Add(pk);
                }
                // Reaching the kill limit ends the round at once, ahead of the same check in
                // UpdateRound.
                if (killer != null && killer.Kills >= KillLimit)
                    EndRound(killer.Name);
            }
        }

        /// <summary>
        /// Expired pickups are removed first. Otherwise the first alive player, in list order,
        /// within 26 units plus their radius claims it. Kind 0 heals 35 hp up to 100; any other
        /// kind rerolls the weapon and delays the next swap by 9 s.
        /// </summary>
        private void UpdatePickups(float dt)
        {
            for (int i = Pickups.Count - 1; i >= 0; i--)
            {
                var pk = Pickups[i];
                if (Now > pk.ExpireAt)
                {
                    Pickups.RemoveAt(i);
                    continue;
                }
                bool taken = false;
                for (int j = 0; j < Players.Count; j++)
                {
                    var p = Players[j];
                    if (!p.Alive || p.Scene != pk.Scene) continue;
                    if (MathX.Dist(p.X, p.Y, pk.X, pk.Y) > 26f + RadiusOf(p)) continue;
                    if (pk.Kind == 0)
                    {
                        p.Hp = Math.Min(100f, p.Hp + 35f);
                        AddFx(13, "ПИЦЦА +35 HP", "", pk.X, pk.Y, 0, 0, 0);
                    }
                    else
                    {
                        p.WeaponId = Weapons.RandomId(Rng, p.WeaponId);
                        p.NextWeaponAt = Now + 9000;
                        AddFx(13, Weapons.Get(p.WeaponId).Name, "", pk.X, pk.Y, 0, 0, p.WeaponId);
                    }
                    taken = true;
                    break;
                }
                if (taken) Pickups.RemoveAt(i);
            }
        }

        /// <summary>
        /// Every 8–12 s, a weapon pickup is added if fewer than 6 pickups exist; pizzas count
        /// toward that limit. This is not gated by Phase, so it also runs during intermission.
        /// </summary>
        private void UpdateSpawning(float dt)
        {
            if (Now >= NextPickupAt)
            {
                NextPickupAt = Now + (long)Rng.Range(8000f, 12000f);
                if (Pickups.Count < 6)
                {
                    float x, y;
                    Main.RandomFreePoint(Rng, out x, out y);
                    var pk = new Pickup();
                    pk.Scene = 0;
                    pk.Kind = 1;
                    pk.X = x; pk.Y = y;
                    pk.ExpireAt = Now + 25000;
                    Pickups.Add(pk);
                }
            }
        }

        /// <summary>
        /// In battle royale the round ends when 1 or no players are alive in Main, but the winner
        /// is LeaderName, the top killer, not necessarily the survivor. In Chaos the first alive
        /// player at the kill limit wins. Either mode also ends at RoundEndsAt. EndRound ignores
        /// repeat calls in the same tick.
        /// </summary>
        private void UpdateRound()
        {
            if (Phase == 0)
            {
                if (Mode == GameMode.BattleRoyale)
                {
                    int alive = AliveCount(0);
                    if (alive <= 1) EndRound(LeaderName());
                }
                else
                {
                    for (int i = 0; i < Players.Count; i++)
                        if (Players[i].Alive && Players[i].Kills >= KillLimit)
                        { EndRound(Players[i].Name); return; }
                }
                if (Now >= RoundEndsAt) EndRound(LeaderName());
            }
            else if (Phase == 1)
            {
                // The intermission lasts IntermissionMs (9 s), after which the next round starts
                // automatically.
                if (Now >= IntermissionEndsAt) StartRound();
            }
        }

        /// <summary>
        /// Ties go to the earlier player in the list because the comparison is strict. Banned
        /// players are skipped, and the fallback name is returned when there is no one else.
        /// </summary>
        public string LeaderName()
        {
            SimPlayer best = null;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.State == PlayerState.Banned) continue;
                if (best == null || p.Kills > best.Kills) best = p;
            }
            return best == null ? "НИКТО" : best.Name;
        }

        /// <summary>
        /// Does nothing unless a round is running, so only the first end condition in a tick sets
        /// the winner.
        /// </summary>
        public void EndRound(string winner)
        {
            if (Phase != 0) return;
            Phase = 1;
            Winner = string.IsNullOrEmpty(winner) ? "НИКТО" : winner;
            IntermissionEndsAt = Now + IntermissionMs;
            AddFx(8, Winner, "", 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// A pending mode change is applied first, so its BuildWorld and RoundMs take effect for
        /// this round.
        /// </summary>
        public void StartRound()
        {
            if (PendingSel != 255)
            {
                ApplyModeSel(PendingSel);
                PendingSel = 255;
            }
            Phase = 0;
            // Setting RoundStarted unfreezes Tick in lobby mode.
            RoundStarted = true;
            Winner = "";
            RoundEndsAt = Now + RoundMs;
            NextEventAt = Now + 6000;
            LastEventId = 255;
            // Zeroing the periodic timers makes an effect fire at once if re-enabled. StartEvent
            // schedules them anyway.
            NextMeteorAt = NextPizzaAt = NextTeleportAt = NextRouletteAt = 0;
            // Events from the previous round are ended with fx 5 so clients clear them.
            for (int i = ActiveEvents.Count - 1; i >= 0; i--)
            {
                AddFx(5, "", "", 0, 0, 0, ActiveEvents[i].Def.Id, 0);
                ActiveEvents.RemoveAt(i);
            }
            Bullets.Clear();
            Pickups.Clear();
            WallsShifting = false;
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                if (p.State == PlayerState.Spectator) { p.State = PlayerState.Playing; p.Hp = 100f; float sx, sy; Main.PickSpawn(Rng, p.Slot, out sx, out sy); p.X = sx; p.Y = sy; p.Scene = 0; }
            }
            if (Mode == GameMode.BattleRoyale)
            {
                // The arena is regenerated every round; in Chaos only Main is regenerated and Resp
                // keeps its layout.
                Main.Generate(Rng, 64, 60f, 200f, 90f, 1100f);
                Main.BuildEdgeSpawns(Rng, 150f);
                Resp.Generate(Rng, 6, 50f, 120f, 70f, 420f);
            }
            else
            {
                Main.Generate(Rng, 10, 80f, 150f, 60f, 620f);
            }
            // Called after Generate so the zone is centred on the new Main, restarting from stage
            // 0 with a fresh hold timer.
            InitZone();
            // Scores reset for everyone, including banned players. Every other player returns to
            // Main at their slot spawn with full health and a new weapon, so ghosts, spectators
            // and respawn-arena players all start equal.
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                p.Kills = 0; p.Deaths = 0;
                p.RespawnKills = 0; p.HasHammer = false; p.HammerUntil = 0;
                p.NextFireAt = 0; p.SlowUntil = 0;
                if (p.State != PlayerState.Banned)
                {
                    p.State = PlayerState.Playing;
                    p.Scene = 0;
                    p.Hp = 100f;
                    p.WeaponId = (byte)Rng.Next(Weapons.All.Length);
                    p.NextWeaponAt = Now + (long)Rng.Range(5000f, 9000f);
                    float sx, sy;
                    Main.PickSpawn(Rng, p.Slot, out sx, out sy);
                    p.X = sx; p.Y = sy;
                    p.ImpX = 0; p.ImpY = 0;
                }
            }
            AddFx(9, "", "", 0, 0, 0, 0, 0);
        }

        // ----------------------------------------------------------------
        // бан молотом
        // ----------------------------------------------------------------
        public bool RequestBan(ushort holderId, ushort targetId, out string reason)
        {
            // The checks run in order, and the first failure returns false with a reason text. A
            // successful ban lasts BanMs and uses up the holder's hammer, so each hammer bans
            // once. The target's own hammer is removed too.
            reason = "";
            var holder = FindPlayer(holderId);
            if (holder == null) { reason = "нет игрока"; return false; }
            if (!holder.HasHammer) { reason = "у тебя нет молота"; return false; }
            if (Now >= holder.HammerUntil) { reason = "молот уже растворился"; return false; }
            var t = FindPlayer(targetId);
            if (t == null) { reason = "цель не найдена"; return false; }
            if (t.Id == holder.Id) { reason = "себя банить нельзя"; return false; }
            if (t.Banned) { reason = "уже забанен"; return false; }
            t.BannedUntil = Now + BanMs;
            t.State = PlayerState.Banned;
            t.Hp = 0f;
            t.BannedBy = holder.Name;
            t.HasHammer = false; t.HammerUntil = 0;
            t.ImpX = 0; t.ImpY = 0;
            holder.HasHammer = false; holder.HammerUntil = 0;
            AddFx(7, holder.Name, t.Name, 0, 0, 0, 0, 0);
            return true;
        }

        /// <summary>
        /// In battle royale with 2 or fewer players alive in Main, the unbanned player only
        /// spectates. A player who was in the respawn arena re-enters it with the return counter
        /// reset. Everyone else respawns in Main, announced with fx 12.
        /// </summary>
        private void Unban(SimPlayer p)
        {
            p.BannedUntil = 0;
            p.BannedBy = "";
            if (Mode == GameMode.BattleRoyale && AliveCount(0) <= 2)
            {
                MakeSpectator(p, "разбанен, но поздно");
                return;
            }
            if (Mode == GameMode.BattleRoyale && p.Scene == 1)
                SendToRespawnArena(p);
            else
                RespawnInMain(p);
            AddFx(12, p.Name, "", 0, 0, 0, 0, 0);
        }

        // ----------------------------------------------------------------
        // служебное
        // ----------------------------------------------------------------
        // выбор в комнате: классика / королевская / большая классика / большая королевская
        // большие варианты отличаются только видом от третьего лица
        public static void ModeSelInfo(byte sel, out GameMode mode, out bool thirdPerson)
        {
            // sel 1 is battle royale, 2 is Chaos with the third-person flag, and 3 is battle
            // royale with it. Any other value, 0 included, maps to Chaos without it.
            switch (sel)
            {
                case 1: mode = GameMode.BattleRoyale; thirdPerson = false; break;
                case 2: mode = GameMode.Chaos; thirdPerson = true; break;
                case 3: mode = GameMode.BattleRoyale; thirdPerson = true; break;
                default: mode = GameMode.Chaos; thirdPerson = false; break;
            }
        }

        /// <summary>
        /// ForceThirdPerson is ORed into the snapshot's Chase flag.
        /// </summary>
        public void SetThirdPerson(bool on)
        {
            ForceThirdPerson = on;
        }

        /// <summary>
        /// Values above 3 are ignored. The choice waits in PendingSel until the next StartRound,
        /// and 255 means nothing is pending.
        /// </summary>
        public void RequestMode(byte sel)
        {
            if (sel > 3) return;
            PendingSel = sel;
            AddFx(4, "", "", 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// The world is rebuilt only when the mode actually changes. The third-person flag is
        /// applied on every call.
        /// </summary>
        private void ApplyModeSel(byte sel)
        {
            GameMode g; bool tps;
            ModeSelInfo(sel, out g, out tps);
            ForceThirdPerson = tps;
            if (g != Mode) { Mode = g; BuildWorld(); }
        }

        /// <summary>
        /// Starts the event directly, regardless of Phase or the random picker, and leaves
        /// NextEventAt unchanged.
        /// </summary>
        public void ForceEvent(byte id)
        {
            StartEvent(Events.Get(id));
        }

        /// <summary>
        /// Unlike GrantHammer this targets one player and does not check HasHammer, so it can also
        /// renew an existing hammer for another 20 s.
        /// </summary>
        public void GrantHammerTo(ushort id)
        {
            var p = FindPlayer(id);
            if (p == null || !p.Alive || p.Banned) return;
            p.HasHammer = true;
            p.HammerUntil = Now + HammerWindow;
            AddFx(6, p.Name, "", 0, 0, 0, 0, 0);
        }

        // ----------------------------------------------------------------
        // снимок состояния для передачи клиентам
        // ----------------------------------------------------------------
        public Snapshot BuildSnapshot()
        {
            var s = new Snapshot();
            s.Tick = TickCount;
            s.Phase = Phase;
            // During play this is the time left in the round; during intermission, the time until
            // the next round.
            s.TimeLeft = Phase == 0
                ? (int)Math.Max(0, RoundEndsAt - Now)
                : (int)Math.Max(0, IntermissionEndsAt - Now);
            s.Winner = Winner;
            s.Mode = (byte)Mode;
            s.HasZone = HasZone;
            if (HasZone)
            {
                var z = new ZoneSnap();
                z.Stage = ZoneStage;
                z.CX = ZoneCX; z.CY = ZoneCY; z.R = ZoneR;
                z.TargetCX = ZoneTargetCX; z.TargetCY = ZoneTargetCY; z.TargetR = ZoneTargetR;
                // MsLeft counts down to the end of the current shrink, or to the end of the
                // current hold.
                z.MsLeft = ZoneShrinking
                    ? (int)Math.Max(0, ZoneShrinkEnd - Now)
                    : (int)Math.Max(0, ZoneHoldUntil - Now);
                s.Zone = z;
            }
            s.AliveMain = AliveCount(0);
            s.AliveRespawn = AliveCount(1);
            s.SpeedMul = SpeedMul;
            s.DmgMul = DmgMul;
            s.SizeMul = SizeMul;
            s.CdMul = CdMul;
            s.SpreadMul = SpreadMul;
            s.Invert = InvertAxes;
            s.Fog = FogOn;
            s.Roulette = RouletteOn;
            s.Teleport = TeleportOn;
            s.Meteors = MeteorsOn;
            s.Tps = ThirdPerson;
            // Clients get a single camera flag, true when either an event asks for it or the room
            // forces third person.
            s.Chase = Chase || ForceThirdPerson;
            s.Lobby = LobbyMode && !RoundStarted;
            for (int i = 0; i < ActiveEvents.Count; i++)
            {
                var e = new EventSnap();
                e.Id = ActiveEvents[i].Def.Id;
                e.MsLeft = (int)Math.Max(0, ActiveEvents[i].EndMs - Now);
                s.Events.Add(e);
            }
            // The wall lists are copied, so later shifts or regeneration do not change a snapshot
            // already built.
            s.WallVerMain = (uint)Main.LayoutVersion;
            s.WallsMain = new List<RectF>(Main.Walls);
            s.WallVerResp = (uint)Resp.LayoutVersion;
            s.WallsResp = new List<RectF>(Resp.Walls);
            for (int i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                var ps = new PlayerSnap();
                ps.Id = p.Id;
                ps.Name = p.Name;
                ps.Scene = p.Scene;
                ps.X = p.X;
                ps.Y = p.Y;
                ps.Aim = p.Aim;
                // Health is rounded and clamped to fit a byte: 99.6 gives 100 and −3 gives 0.
                ps.Hp = (byte)MathX.Clamp((int)Math.Round(p.Hp), 0, 100);
                ps.State = p.State;
                ps.Weapon = p.WeaponId;
                // Kills and deaths saturate at 255 instead of wrapping.
                ps.Kills = (byte)Math.Min(255, p.Kills);
                ps.Deaths = (byte)Math.Min(255, p.Deaths);
                ps.RespawnKills = p.RespawnKills;
                // Player flag bits: 1 means hammer held, 2 means currently slowed, 4 means lobby
                // ready.
                byte fl = 0;
                if (p.HasHammer) fl |= 1;
                if (Now < p.SlowUntil) fl |= 2;
                if (p.Ready) fl |= 4;
                ps.Flags = fl;
                // For a banned player, the remaining ban time in ms; 0 otherwise.
                ps.BanMs = (uint)(p.Banned ? Math.Max(0, p.BannedUntil - Now) : 0);
                ps.BanBy = p.BannedBy;
                s.Players.Add(ps);
            }
            for (int i = 0; i < Bullets.Count; i++)
            {
                var b = Bullets[i];
                var bs = new BulletSnap();
                bs.Scene = b.Scene;
                bs.Weapon = b.Weapon;
                bs.X = b.X; bs.Y = b.Y; bs.VX = b.VX; bs.VY = b.VY;
                // Radius is rounded and clamped to 1..40 to fit a byte.
                bs.R = (byte)MathX.Clamp((int)Math.Round(b.R), 1, 40);
                // Only three bullet flags are sent, renumbered: internal bit 4 becomes 1, bit 64
                // becomes 2, and bit 1 becomes 4.
                byte fl = 0;
                if ((b.Flags & 4) != 0) fl |= 1;
                if ((b.Flags & 64) != 0) fl |= 2;
                if ((b.Flags & 1) != 0) fl |= 4;
                bs.Flags = fl;
                s.Bullets.Add(bs);
            }
            for (int i = 0; i < Pickups.Count; i++)
            {
                var pk = new PickupSnap();
                pk.Scene = Pickups[i].Scene;
                pk.Kind = Pickups[i].Kind;
                pk.X = Pickups[i].X; pk.Y = Pickups[i].Y;
                s.Pickups.Add(pk);
            }
            return s;
        }

        /// <summary>
        /// Returns the queued effects as a new list and empties the queue, so each effect is
        /// delivered once. An empty queue returns a new empty list.
        /// </summary>
        public List<Fx> DrainFx()
        {
            if (FxOut.Count == 0) return new List<Fx>();
            var r = new List<Fx>(FxOut);
            FxOut.Clear();
            return r;
        }
    }
}
