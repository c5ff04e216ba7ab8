/*
 * Runs the built setup executable with its install and temp folders redirected through environment
 * variables, then checks the copied game binary, uninstaller, version file and per-user uninstall
 * registry entry. It then runs the installed uninstaller from inside the folder to check the
 * cleanup script it writes. Finally it uninstalls through the setup executable and checks that the
 * folder and key are gone.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ChaosArena.Tests
{
    // ChaosArenaSetup.exe as a process: silent install, then silent uninstall from outside the folder.
    public class SetupTests
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChaosArena";

        [Fact]
        public void SilentInstallThenUninstall()
        {
            // The Cyrillic folder name puts a non-ASCII path through the registry values and the
            // script encoding.
            string tmp = Run.TempDir(), dir = Path.Combine(tmp, "Игра");
            string setup = Run.Bin("ChaosArenaSetup", "ChaosArenaSetup.exe"), output;
            // Name/value pairs, so both folders end up under the temporary directory.
            string[] env = { "CHAOS_INSTALL_DIR", dir, "CHAOS_TEMP_DIR", tmp };

            Assert.True(Run.Exe(out output, setup, "--silent", env) == 0, output);
            Assert.Equal(File.ReadAllBytes(Run.Bin("ChaosArena", "ChaosArena.exe")), File.ReadAllBytes(Path.Combine(dir, "ChaosArena.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "Uninstall.exe")));
            Assert.Equal("3.0.0", File.ReadAllText(Path.Combine(dir, "version.txt")));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.NotNull(key);
                Assert.Equal("3.0.0", key.GetValue("DisplayVersion"));
                Assert.Equal(dir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(dir, "Uninstall.exe") + "\" --uninstall", key.GetValue("UninstallString"));
            }

            // from inside the folder the removal goes to a cmd.exe script (Windows only), which
            // cmd reads in the OEM code page: ru-RU's 866 for the Cyrillic folder
            Run.Exe(out output, Path.Combine(dir, "Uninstall.exe"), "--uninstall --silent", env[0], env[1], env[2], env[3], "LANG", "ru_RU.UTF-8");
            Assert.Contains("rd /s /q \"" + dir + "\"", File.ReadAllText(Path.Combine(tmp, "chaos-uninstall.cmd"), Encoding.GetEncoding(866)));

            // The exit code of the in-folder run is not checked; this run from outside must return
            // zero.
            Assert.True(Run.Exe(out output, setup, "--uninstall --silent", env) == 0, output);
            Assert.False(Directory.Exists(dir));
            // OpenSubKey returns null for a missing key, so this confirms the entry was deleted.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.Null(key);
        }
    }
}
