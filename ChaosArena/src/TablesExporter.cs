/*
 * Builds one tab-separated text file holding the weapon table and the event table, and writes it
 * to the given path. Write adds a header row and then one row per entry of Weapons.All. It then
 * adds a blank line, a second header, and one row per entry of Events.All. Row turns every cell
 * into invariant-culture text, and Hex turns a colour into six hex digits.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace ChaosArena
{
    // Выгрузка таблиц оружия и событий (--export-tables): два блока TSV, у каждого строка заголовка.
    public static class TablesExporter
    {
        public static void Write(string path)
        {
            var sb = new StringBuilder();
            Row(sb, "Id", "Name", "Tag", "Color", "Cd", "Dmg", "Speed", "Spread", "Life", "Knock", "Count", "R", "Flags", "ExplR", "ExplDmg");
            // Each weapon row must keep the header's order, 15 cells per row.
            foreach (WeaponDef w in Weapons.All)
                Row(sb, w.Id, w.Name, w.Tag, Hex(w.Color), w.Cd, w.Dmg, w.Speed, w.Spread, w.Life, w.Knock, w.Count, w.R, w.Flags, w.ExplR, w.ExplDmg);
            sb.AppendLine();
            Row(sb, "Id", "Name", "Desc", "DurMs", "Weight", "Color", "Effect", "PeriodMs",
                "SpeedMul", "DmgMul", "SizeMul", "LifestealFrac", "Invert", "Fog", "NoRegen", "WeaponLock", "ThirdPerson", "Chase",
                "CdMul", "SpreadMul", "KnockMul", "Disabled", "BrAllowed");
            // Each event row has 23 cells in header order. Fog is the 14th column (index 13),
            // which the table test reads by position.
            foreach (EventDef e in Events.All)
            {
                EventMods m = e.Mods;
                Row(sb, e.Id, e.Name, e.Desc, e.DurMs, e.Weight, Hex(e.Color), e.Effect, e.PeriodMs,
                    m.SpeedMul, m.DmgMul, m.SizeMul, m.LifestealFrac, m.Invert, m.Fog, m.NoRegen, m.WeaponLock, m.ThirdPerson, m.Chase,
                    m.CdMul, m.SpreadMul, m.KnockMul, e.Disabled, e.BrAllowed);
            }
            // A folder that doesn't exist throws here, and the caller reports it.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The alpha channel is dropped: R=255, G=0, B=16 gives "#FF0010".
        /// </summary>
        private static string Hex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        private static void Row(StringBuilder sb, params object[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                // Invariant culture writes decimals as 1.5 rather than 1,5 on a Russian system.
                // Bools come out as True or False, and enums by name.
                sb.Append(Convert.ToString(cells[i], CultureInfo.InvariantCulture));
            }
            sb.AppendLine();
        }
    }
}
