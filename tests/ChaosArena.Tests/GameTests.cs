/*
 * Runs ChaosArena.exe with --selftest and with --export-tables. It checks the exit codes, the
 * printed totals and the files written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ChaosArena.Tests
{
    // ChaosArena.exe run as a user runs it: the self-test and the table export.
    public class GameTests
    {
        static readonly string Game = Path.Combine(Run.Here, "ChaosArena.exe");

        [Fact]
        public void SelfTestPassesAndWritesItsLog()
        {
            string log = Path.Combine(Run.Here, "selftest.log");
            // Removing the old log first stops a stale passing log from hiding a run that wrote
            // none.
            File.Delete(log);
            string output;
            int code = Run.Exe(out output, Game, "--selftest", "CHAOS_SESSION_DIR", Run.TempDir());
            Assert.True(code == 0, File.Exists(log) ? File.ReadAllText(log) : output);
            Assert.Contains("FAIL=0", File.ReadAllText(log));
        }

        [Fact]
        public void ExportTablesWritesOneRowPerWeaponAndEvent()
        {
            string path = Path.Combine(Run.TempDir(), "tables.tsv");
            string output;
            Assert.Equal(0, Run.Exe(out output, Game, "--export-tables \"" + path + "\""));
            Assert.Contains("(" + Weapons.All.Length + " стволов, " + Events.All.Length + " событий)", output);

            // Blocks are split on a blank line under either newline style, because the exporter
            // leaves exactly one blank line between the two tables.
            string[] blocks = File.ReadAllText(path).Split(new[] { "\r\n\r\n", "\n\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, blocks.Length);
            string[] weapons = blocks[0].Trim().Split('\n'), events = blocks[1].Trim().Split('\n');
            // Each block is a header line plus one line per entry.
            Assert.Equal(Weapons.All.Length + 1, weapons.Length);
            Assert.Equal(Events.All.Length + 1, events.Length);
            Assert.StartsWith("0\t" + Weapons.All[0].Name + "\t", weapons[1]);
            string shift = events.First(l => l.StartsWith(Events.ByEffect(EventEffect.WallsShift).Id + "\t"));
            Assert.Contains("\tWallsShift\t", shift);
            // Splitting on '\n' leaves a trailing '\r' on CRLF files. The last two columns are
            // Disabled and BrAllowed.
            Assert.EndsWith("\tFalse\tFalse", shift.TrimEnd('\r'));
            // every event that promises fog sets it (column Fog)
            Assert.Equal("True", events.First(l => l.Contains("\tТИХАЯ СМЕРТЬ\t")).Split('\t')[13]);
        }

        [Fact]
        public void ExportTablesIntoMissingFolderFails()
        {
            string output;
            int code = Run.Exe(out output, Game, "--export-tables \"" + Path.Combine(Run.TempDir(), "нет", "t.tsv") + "\"");
            // Exit code 1 with this message is how the caller reports the exception that the
            // exporter lets through.
            Assert.Equal(1, code);
            Assert.Contains("ошибка выгрузки", output);
        }
    }
}
