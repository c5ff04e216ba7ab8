/*
 * Turns one server tick of world state into a flat little-endian byte stream and back, along with
 * a list of visual effects, a player roster with avatars, and a length-prefixed message frame.
 * Each Write method has a Read partner that must consume the same fields in the same order and
 * with the same widths, or every field after the first difference is read from the wrong offset.
 * Collection sizes travel as a count of one byte or two bytes in front of the items. ReadSnapshot
 * fills a Snapshot the caller already owns, so one instance can be reused from tick to tick.
 * Framed wraps any payload as a 4-byte length, then a type byte, then the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Media;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Text;

namespace ChaosArena
{
    /// <summary>Полное состояние мира на один тик сервера.</summary>
    public class Snapshot
    {
        public uint Tick;
        public byte Phase;
        public int TimeLeft;
        public string Winner = "";
        public byte Mode;
        public bool HasZone;
        public ZoneSnap Zone;
        public int AliveMain, AliveRespawn;
        public uint WallVerMain, WallVerResp;

        /// <summary>
        /// The five multipliers start at 1 so that a Snapshot built by hand scales nothing until a
        /// server value is set or read in.
        /// </summary>
        public float SpeedMul = 1f, DmgMul = 1f, SizeMul = 1f;
        public float CdMul = 1f, SpreadMul = 1f;
        public bool Invert, Fog, Roulette, Teleport, Meteors, Tps, Chase, Lobby;
        /// <summary>
        /// The collections are readonly, so ReadSnapshot empties them instead of replacing them;
        /// anyone holding a reference sees the new contents after each read.
        /// </summary>
        public readonly List<EventSnap> Events = new List<EventSnap>();
        public List<RectF> WallsMain, WallsResp;

        public readonly List<PlayerSnap> Players = new List<PlayerSnap>();
        public readonly List<BulletSnap> Bullets = new List<BulletSnap>();
        public readonly List<PickupSnap> Pickups = new List<PickupSnap>();

        /// <summary>
        /// Linear scan that returns the first player whose Id matches, or null when none does.
        /// </summary>
        public PlayerSnap Find(ushort id)
        {
            for (int i = 0; i < Players.Count; i++) if (Players[i].Id == id) return Players[i];
            return null;
        }

        /// <summary>
        /// Builds a new list on every call with the players whose Scene equals the argument, in
        /// their order in Players; it is empty when none match.
        /// </summary>
        public List<PlayerSnap> ByScene(byte scene)
        {
            var r = new List<PlayerSnap>();
            for (int i = 0; i < Players.Count; i++) if (Players[i].Scene == scene) r.Add(Players[i]);
            return r;
        }
    }

    /// <summary>
    /// Бинарный протокол.
    /// Строки: длина в 1 байт + UTF8.
    /// </summary>
    public static class Proto
    {
        /// <summary>
        /// Protocol constants. MaxAvatarBytes (40000) is below 65535, so any accepted avatar length
        /// fits in the two-byte prefix used by WriteBytes.
        /// </summary>
        public const int Version = 6;
        public const int MaxAvatarBytes = 40000;

        /// <summary>
        /// A null string is written as an empty one. Text is first cut to 200 UTF-16 chars. If it
        /// still encodes to more than 250 bytes, it is cut to 80 chars, because a char encodes to
        /// at most 3 UTF-8 bytes (80 × 3 = 240) and that always fits the one-byte length. Example:
        /// 200 Cyrillic letters take 400 bytes, so they are cut to 80 letters, which take 160
        /// bytes.
        /// </summary>
        public static void WriteString(BinaryWriter w, string s)
        {
            if (s == null) s = "";
            if (s.Length > 200) s = s.Substring(0, 200);
            byte[] b = Encoding.UTF8.GetBytes(s);
            if (b.Length > 250) { s = s.Substring(0, Math.Min(s.Length, 80)); b = Encoding.UTF8.GetBytes(s); }
            w.Write((byte)b.Length);
            w.Write(b);
        }

        /// <summary>
        /// The mirror of WriteString: one length byte (0–255), then that many UTF-8 bytes.
        /// </summary>
        public static string ReadString(BinaryReader r)
        {
            int n = r.ReadByte();
            if (n == 0) return "";
            byte[] b = r.ReadBytes(n);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// A null array and one longer than MaxAvatarBytes are both sent as length 0, so the
        /// receiver gets an empty array either way and cannot tell the two cases apart.
        /// </summary>
        public static void WriteBytes(BinaryWriter w, byte[] data)
        {
            if (data == null) { w.Write((ushort)0); return; }
            if (data.Length > MaxAvatarBytes) { w.Write((ushort)0); return; }
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        /// <summary>
        /// A zero length gives a fresh empty array, not null. A length over MaxAvatarBytes throws
        /// InvalidDataException instead of reading the bytes, which leaves the stream at that
        /// point.
        /// </summary>
        public static byte[] ReadBytes(BinaryReader r)
        {
            int n = r.ReadUInt16();
            if (n <= 0) return new byte[0];
            if (n > MaxAvatarBytes) throw new InvalidDataException("аватар слишком большой");
            return r.ReadBytes(n);
        }

        // ---------- снимок реплицируемого состояния мира ----------

        public static void WriteSnapshot(BinaryWriter w, Snapshot s)
        {
            w.Write(s.Tick);
            w.Write(s.Phase);
            w.Write(s.TimeLeft);
            WriteString(w, s.Winner);
            w.Write(s.Mode);
            // The eight zone fields follow only when HasZone is true; ReadSnapshot tests the same
            // bool to decide whether to read them.
            w.Write(s.HasZone);
            if (s.HasZone)
            {
                w.Write(s.Zone.Stage);
                w.Write(s.Zone.CX);
                w.Write(s.Zone.CY);
                w.Write(s.Zone.R);
                w.Write(s.Zone.TargetCX);
                w.Write(s.Zone.TargetCY);
                w.Write(s.Zone.TargetR);
                w.Write(s.Zone.MsLeft);
            }
            // The alive counts are cast to one byte each, and ReadSnapshot reads one byte each.
            w.Write((byte)s.AliveMain);
            w.Write((byte)s.AliveRespawn);
            w.Write(s.SpeedMul);
            w.Write(s.DmgMul);
            w.Write(s.SizeMul);
            w.Write(s.CdMul);
            w.Write(s.SpreadMul);
            // Packs the eight boolean effects into one byte, one bit each, from Invert = 1 up to
            // Lobby = 128. Example: Fog and Meteors give 2 | 16 = 18. ReadSnapshot unpacks them
            // with the same masks.
            byte flags = 0;
            if (s.Invert) flags |= 1;
            if (s.Fog) flags |= 2;
            if (s.Roulette) flags |= 4;
            if (s.Teleport) flags |= 8;
            if (s.Meteors) flags |= 16;
            if (s.Tps) flags |= 32;
            if (s.Chase) flags |= 64;
            if (s.Lobby) flags |= 128;
            w.Write(flags);
            // The event count takes one byte; each event is an Id followed by MsLeft.
            w.Write((byte)s.Events.Count);
            for (int q = 0; q < s.Events.Count; q++) { w.Write(s.Events[q].Id); w.Write(s.Events[q].MsLeft); }
            // The main walls come before the respawn walls; ReadSnapshot reads them in that order.
            WriteWalls(w, s.WallVerMain, s.WallsMain);
            WriteWalls(w, s.WallVerResp, s.WallsResp);
            // The player count takes one byte, and the bullet count further on takes two bytes.
            // Readers use exactly these widths.
            w.Write((byte)s.Players.Count);
            for (int i = 0; i < s.Players.Count; i++)
            {
                PlayerSnap p = s.Players[i];
                w.Write(p.Id);
                WriteString(w, p.Name);
                w.Write(p.Scene);
                w.Write(p.X);
                w.Write(p.Y);
                w.Write(p.Aim);
                w.Write(p.Hp);
                w.Write(p.State);
                w.Write(p.Weapon);
                w.Write(p.Kills);
                w.Write(p.Deaths);
                w.Write(p.RespawnKills);
                w.Write(p.Flags);
                w.Write(p.BanMs);
                WriteString(w, p.BanBy);
            }
            w.Write((ushort)s.Bullets.Count);
            for (int i = 0; i < s.Bullets.Count; i++)
            {
                BulletSnap b = s.Bullets[i];
                w.Write(b.Scene);
                w.Write(b.Weapon);
                w.Write(b.X);
                w.Write(b.Y);
                w.Write(b.R);
                w.Write(b.Flags);
                w.Write(b.VX);
                w.Write(b.VY);
            }
            w.Write((byte)s.Pickups.Count);
            for (int i = 0; i < s.Pickups.Count; i++)
            {
                w.Write(s.Pickups[i].Scene);
                w.Write(s.Pickups[i].Kind);
                w.Write(s.Pickups[i].X);
                w.Write(s.Pickups[i].Y);
            }
        }

        /// <summary>
        /// Writes the version first, then a presence byte: 0 for a null list, which has no further
        /// data, and 1 for a list, which is followed by a ushort count and four floats per
        /// rectangle. So an empty list (1, then count 0) stays distinct from null.
        /// </summary>
        private static void WriteWalls(BinaryWriter w, uint ver, List<RectF> walls)
        {
            w.Write(ver);
            w.Write((byte)(walls == null ? 0 : 1));
            if (walls == null) return;
            w.Write((ushort)walls.Count);
            for (int i = 0; i < walls.Count; i++)
            {
                w.Write(walls[i].X);
                w.Write(walls[i].Y);
                w.Write(walls[i].W);
                w.Write(walls[i].H);
            }
        }

        /// <summary>
        /// Always returns the version through out, even when the list is absent. In that case it
        /// returns null, so callers can tell "walls not sent" from "no walls".
        /// </summary>
        private static List<RectF> ReadWalls(BinaryReader r, out uint ver)
        {
            ver = r.ReadUInt32();
            byte has = r.ReadByte();
            if (has == 0) return null;
            int n = r.ReadUInt16();
            var list = new List<RectF>(n);
            for (int i = 0; i < n; i++)
            {
                RectF e = new RectF();
                e.X = r.ReadSingle();
                e.Y = r.ReadSingle();
                e.W = r.ReadSingle();
                e.H = r.ReadSingle();
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// All lists are cleared and both wall lists set to null before reading, so a reused
        /// Snapshot keeps nothing from the previous tick.
        /// </summary>
        public static void ReadSnapshot(BinaryReader r, Snapshot s)
        {
            s.Events.Clear();
            s.Players.Clear();
            s.Bullets.Clear();
            s.Pickups.Clear();
            s.WallsMain = null;
            s.WallsResp = null;
            s.Tick = r.ReadUInt32();
            s.Phase = r.ReadByte();
            s.TimeLeft = r.ReadInt32();
            s.Winner = ReadString(r);
            s.Mode = r.ReadByte();
            s.HasZone = r.ReadBoolean();
            // When HasZone is false, Zone is not assigned, so a reused Snapshot keeps whatever
            // Zone it held before; check HasZone before using Zone.
            if (s.HasZone)
            {
                ZoneSnap z = new ZoneSnap();
                z.Stage = r.ReadByte();
                z.CX = r.ReadSingle();
                z.CY = r.ReadSingle();
                z.R = r.ReadSingle();
                z.TargetCX = r.ReadSingle();
                z.TargetCY = r.ReadSingle();
                z.TargetR = r.ReadSingle();
                z.MsLeft = r.ReadInt32();
                s.Zone = z;
            }
            s.AliveMain = r.ReadByte();
            s.AliveRespawn = r.ReadByte();
            s.SpeedMul = r.ReadSingle();
            s.DmgMul = r.ReadSingle();
            s.SizeMul = r.ReadSingle();
            s.CdMul = r.ReadSingle();
            s.SpreadMul = r.ReadSingle();
            byte ef = r.ReadByte();
            s.Invert = (ef & 1) != 0;
            s.Fog = (ef & 2) != 0;
            s.Roulette = (ef & 4) != 0;
            s.Teleport = (ef & 8) != 0;
            s.Meteors = (ef & 16) != 0;
            s.Tps = (ef & 32) != 0;
            s.Chase = (ef & 64) != 0;
            s.Lobby = (ef & 128) != 0;
            {
                int n = r.ReadByte();
                for (int q = 0; q < n; q++)
                {
                    EventSnap ev = new EventSnap();
                    ev.Id = r.ReadByte();
                    ev.MsLeft = r.ReadInt32();
                    s.Events.Add(ev);
                }
            }
            s.WallsMain = ReadWalls(r, out s.WallVerMain);
            s.WallsResp = ReadWalls(r, out s.WallVerResp);
            {
                int n = r.ReadByte();
                for (int i = 0; i < n; i++)
                {
                    PlayerSnap p = new PlayerSnap();
                    p.Id = r.ReadUInt16();
                    p.Name = ReadString(r);
                    p.Scene = r.ReadByte();
                    p.X = r.ReadSingle();
                    p.Y = r.ReadSingle();
                    p.Aim = r.ReadSingle();
                    p.Hp = r.ReadByte();
                    p.State = r.ReadByte();
                    p.Weapon = r.ReadByte();
                    p.Kills = r.ReadByte();
                    p.Deaths = r.ReadByte();
                    p.RespawnKills = r.ReadByte();
                    p.Flags = r.ReadByte();
                    p.BanMs = r.ReadUInt32();
                    p.BanBy = ReadString(r);
                    s.Players.Add(p);
                }
            }
            {
                int n = r.ReadUInt16();
                for (int i = 0; i < n; i++)
                {
                    BulletSnap b = new BulletSnap();
                    b.Scene = r.ReadByte();
                    b.Weapon = r.ReadByte();
                    b.X = r.ReadSingle();
                    b.Y = r.ReadSingle();
                    b.R = r.ReadByte();
                    b.Flags = r.ReadByte();
                    b.VX = r.ReadSingle();
                    b.VY = r.ReadSingle();
                    s.Bullets.Add(b);
                }
            }
            {
                int n = r.ReadByte();
                for (int i = 0; i < n; i++)
                {
                    PickupSnap p = new PickupSnap();
                    p.Scene = r.ReadByte();
                    p.Kind = r.ReadByte();
                    p.X = r.ReadSingle();
                    p.Y = r.ReadSingle();
                    s.Pickups.Add(p);
                }
            }
        }

        public static void WriteFx(BinaryWriter w, List<Fx> list)
        {
            // Trims the caller's list in place, dropping items from the front so that only the
            // last 250 remain. The list therefore comes back shorter, and the count always fits
            // the ushort.
            if (list.Count > 250) list.RemoveRange(0, list.Count - 250);
            w.Write((ushort)list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                Fx f = list[i];
                w.Write(f.Type);
                // Type picks which fields follow. A type with no case here writes only its type
                // byte, and ReadFx reads nothing more for it, so the two switches must list the
                // same types with the same fields.
                switch (f.Type)
                {
                    case 1: WriteString(w, f.A); WriteString(w, f.B); w.Write(f.Weapon); break;
                    case 3: w.Write(f.X); w.Write(f.Y); w.Write((ushort)f.I); w.Write(f.Weapon); break;
                    case 2: case 11: w.Write(f.X); w.Write(f.Y); w.Write(f.R); break;
                    case 4: case 5: w.Write(f.I); break;
                    case 6: case 8: case 10: case 12: case 15: case 16:
                        WriteString(w, f.A); break;
                    case 7: WriteString(w, f.A); WriteString(w, f.B); break;
                    case 14: w.Write(f.I); w.Write(f.R); w.Write(f.X); w.Write(f.Y); break;
                    case 13: w.Write(f.X); w.Write(f.Y); w.Write(f.Weapon); WriteString(w, f.A); break;
                }
            }
        }

        /// <summary>
        /// Appends to outList without clearing it, so the caller decides whether effects from
        /// several messages pile up.
        /// </summary>
        public static void ReadFx(BinaryReader r, List<Fx> outList)
        {
            int n = r.ReadUInt16();
            for (int i = 0; i < n; i++)
            {
                Fx f = new Fx();
                f.Type = r.ReadByte();
                switch (f.Type)
                {
                    case 1: f.A = ReadString(r); f.B = ReadString(r); f.Weapon = r.ReadByte(); break;
                    case 3: f.X = r.ReadSingle(); f.Y = r.ReadSingle(); f.I = r.ReadUInt16(); f.Weapon = r.ReadByte(); break;
                    case 2: case 11: f.X = r.ReadSingle(); f.Y = r.ReadSingle(); f.R = r.ReadSingle(); break;
                    case 4: case 5: f.I = r.ReadInt32(); break;
                    case 6: case 8: case 10: case 12: case 15: case 16:
                        f.A = ReadString(r); break;
                    case 7: f.A = ReadString(r); f.B = ReadString(r); break;
                    case 14: f.I = r.ReadInt32(); f.R = r.ReadSingle(); f.X = r.ReadSingle(); f.Y = r.ReadSingle(); break;
                    case 13: f.X = r.ReadSingle(); f.Y = r.ReadSingle(); f.Weapon = r.ReadByte(); f.A = ReadString(r); break;
                }
                outList.Add(f);
            }
        }

        public static void WriteRoster(BinaryWriter w, List<RosterEntry> entries)
        {
            // Both the count and the loop stop at 255, so the count byte always matches the number
            // of entries written after it.
            w.Write((byte)Math.Min(255, entries.Count));
            for (int i = 0; i < entries.Count && i < 255; i++)
            {
                w.Write(entries[i].Id);
                WriteString(w, entries[i].Name);
                WriteBytes(w, entries[i].Avatar);
            }
        }

        public static void ReadRoster(BinaryReader r, List<RosterEntry> outList)
        {
            int n = r.ReadByte();
            for (int i = 0; i < n; i++)
            {
                RosterEntry e = new RosterEntry();
                e.Id = r.ReadUInt16();
                e.Name = ReadString(r);
                // Every entry carries an avatar field, even when it is empty; ReadBytes returns an
                // empty array for length 0.
                e.Avatar = ReadBytes(r);
                outList.Add(e);
            }
        }

        /// <summary>Сборка пакета с заранее известной длиной. Резервируем заголовок и бэкфилим длину.</summary>
        public class Framed
        {
            public MemoryStream Stream;
            public BinaryWriter Writer;
            /// <summary>
            /// Writes an int 0 as a 4-byte length placeholder and then the type byte, so the body
            /// starts at offset 5. The extra 8 bytes of capacity cover this header.
            /// </summary>
            public Framed(byte msgType, int capacity)
            {
                Stream = new MemoryStream(capacity + 8);
                Writer = new BinaryWriter(Stream, Encoding.UTF8);
                Writer.Write(0);
                Writer.Write(msgType);
            }

            /// <summary>
            /// Call this only after the whole body is written. It rewinds to offset 0 and writes
            /// over the placeholder with the total length minus 4, so the value counts the type
            /// byte and the body but not the prefix itself. Example: type byte plus 10 body bytes
            /// gives a 15-byte frame with prefix 11. ToArray copies the whole stream no matter
            /// where the position is, but the position is left at 4, so a later write through
            /// Writer would overwrite the type byte.
            /// </summary>
            public byte[] Finish()
            {
                Writer.Flush();
                long len = Stream.Length;
                Stream.Position = 0;
                // A second writer is used to patch the prefix and is not disposed, because
                // disposing a BinaryWriter also closes the stream it writes to.
                var bw = new BinaryWriter(Stream, Encoding.UTF8);
                bw.Write((int)(len - 4));
                bw.Flush();
                return Stream.ToArray();
            }
        }

        /// <summary>
        /// One roster row: a player Id, a name and the raw avatar bytes that WriteBytes sends.
        /// </summary>
        public class RosterEntry
        {
            public ushort Id;
            public string Name = "";
            public byte[] Avatar;
        }
    }
}
