using System.Collections.Generic;

namespace ChaosArena {
public class SimPlayer {
    public ushort Id;
    public string Name = "";
    public byte[] Avatar;
    public float X, Y, Hp = 100f, Aim;
    public byte State;
    public byte Scene;             // 0 — мир, 1 — каземат
    public long NextWeaponAt;
    public int Kills, Deaths;   // за текущий раунд
    public byte WeaponId;          // выбранное оружие; 0 — пистолет
    public long NextFireAt;        // перезарядка выбранного оружия
    public byte RespawnKills;      // сколько мелких убийств за эту жизнь
    public long RespawnAt;
    public long LastDamageAt;      // последний раз, когда реально задели — для регена
    public long BannedUntil;       // до какого момента сидит в мире; 0 — не сидит
    public long HammerUntil;       // пока своя — кувалда висит на руке, бьёт и толкает
    public long SlowUntil;         // до какого момента снижена скорость
    public bool HasHammer;
    public float ImpX, ImpY;       // удар по игроку
    public float InMx, InMy;       // последнее намерение в этом тике
    public bool InFire;
    public int Slot;
    public string BannedBy = "";

    /// <summary>
    /// Stays null for bots.
    /// </summary>
    public object Conn;            // ClientConn (null у бота)

    public bool IsBot;
    public bool Ready;             // в лобби: нажат ГОТОВ
    public float BotSkill = 0.5f;  // 0 — пень, 1 — точный
    public long BotNextThink;
    public ushort BotTargetId;
    public float BotStrafeDir = 1f;
    public float BotWander;

    /// <summary>
    /// State 0 means alive and 2 means banned. Any other value counts as neither.
    /// </summary>
    public bool Alive { get { return State == PlayerState.Playing; } }
    public bool Banned { get { return State == PlayerState.Banned; } }
    /// <summary>
    /// Scene 1 maps to the Resp arena. Every other value maps to Main.
    /// </summary>
    public Arena ArenaOf(Sim sim) { return Scene == 1 ? sim.Resp : sim.Main; }
}

public class Bullet {
    public float X, Y, VX, VY, R, Dmg, Life, Age, Speed;
    public ushort Owner;
    public byte Scene;
    public byte Weapon;
    public ushort Flags;
    public float ExplR, ExplDmg, Knock;
    public int Bounces;
    public readonly List<ushort> HitIds = new List<ushort>();
}

public class Pickup {
    public byte Scene;
    public byte Kind;
    public float X, Y;
    public long ExpireAt;
}
}
