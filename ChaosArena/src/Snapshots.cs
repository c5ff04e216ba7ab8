/*
 * Plain data carriers that describe what a client sees: effects, per-player state, bullets,
 * pickups, the current event and the zone. The server fills them from Sim, and Proto writes them
 * into frames. Apart from PlayerSnap's derived flags, they hold values only and contain no logic.
 */
namespace ChaosArena
{
    public class Fx
    {
        /// <summary>
        /// Type selects how the client reads the remaining generic fields X, Y, R, Weapon, I, A and
        /// B.
        /// </summary>
        public byte Type;
        public float X;
        public float Y;
        public float R;
        public byte Weapon;
        public int I;
        public string A = "";
        public string B = "";
    }

    public class PlayerSnap
    {
        public ushort Id;
        public float X;
        public float Y;
        public float Aim;
        public byte Hp;
        public byte State;
        public byte Scene;
        public byte Weapon;
        public byte Kills;
        public byte Deaths;
        public byte RespawnKills;
        /// <summary>
        /// Bit flags. Bit 0 is read as Hammer and bit 1 as Slowed. Other bits have no reader here.
        /// </summary>
        public byte Flags;
        public uint BanMs;
        public bool Hammer { get { return (Flags & 1) != 0; } }
        public bool Slowed { get { return (Flags & 2) != 0; } }
        /// <summary>
        /// Compared with PlayerState.Playing. InRespawnArena instead needs State 1 together with
        /// Scene 1.
        /// </summary>
        public bool Alive { get { return State == PlayerState.Playing; } }
        public bool InRespawnArena { get { return State == 1 && Scene == 1; } }
        /// <summary>
        /// Initialised to empty, so readers never see null for a snapshot built without a name.
        /// </summary>
        public string Name = "";
        public string BanBy = "";
    }

    public class BulletSnap
    {
        public byte Scene;
        public byte Weapon;
        public float X;
        public float Y;
        public float VX;
        public float VY;
        public byte R;
        public byte Flags;
    }

    public class PickupSnap
    {
        public byte Scene;
        public byte Kind;
        public float X;
        public float Y;
    }

    public class EventSnap
    {
        public byte Id;
        public int MsLeft;
    }

    /// <summary>
    /// MsLeft counts down toward the next zone stage. The Target fields hold the circle that the
    /// current one moves toward.
    /// </summary>
    public class ZoneSnap
    {
        public byte Stage;
        public float CX;
        public float CY;
        public float R;
        public float TargetCX;
        public float TargetCY;
        public float TargetR;
        public int MsLeft;
    }
}
