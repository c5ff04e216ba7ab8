/*
 * Holds the entry point and all install and uninstall logic for a per-user installer that needs no
 * elevation. Main picks one of three paths from the arguments: --uninstall, a silent install with
 * no window, or the InstallForm window whose button calls Install. Install extracts the game exe
 * from an embedded resource into InstallDir, copies the running installer there as Uninstall.exe,
 * writes version.txt, creates shortcuts and writes an uninstall entry under HKCU; the shortcut and
 * registry steps log failures instead of throwing. Uninstall removes the same items and, when it
 * runs from inside the install folder, hands folder deletion to a temporary cmd script. The static
 * _silent flag, set once in Main, decides whether Uninstall shows message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ChaosArenaSetup
{
    public static class SetupProgram
    {
        /// <summary>
        /// Also the Start menu folder name, so Uninstall finds that folder through the same
        /// constant.
        /// </summary>
        public const string AppName = "ХАОС-АРЕНА";
        public const string Version = "3.0.0";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER by both Install and Uninstall; the two must use this same
        /// path.
        /// </summary>
        public const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChaosArena";

        // In silent mode (--silent) all dialogs are skipped.
        private static bool _silent;

        /// <summary>
        /// Recomputed on every read: a non-empty CHAOS_INSTALL_DIR wins, otherwise
        /// %LOCALAPPDATA%\ChaosArena, so install and uninstall only agree on the folder if they see
        /// the same environment.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("CHAOS_INSTALL_DIR");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChaosArena");
            }
        }

        /// <summary>
        /// Windows Forms and the late-bound WScript.Shell COM object both expect a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Flags match only exactly and case-sensitively, at any position in args.
            _silent = HasArg(args, "--silent");
            // Checked before anything else, so "--uninstall --silent" removes the game without any
            // dialog.
            if (HasArg(args, "--uninstall"))
            {
                int r = Uninstall();
                if (!_silent) Application.Exit();
                return r;
            }
            // Only the install paths reach these calls; Uninstall's message boxes appear without
            // them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (_silent)
            {
                // A null owner is fine because Install never uses the owner it is given.
                try { Install(null); Log("silent install ok -> " + InstallDir); return 0; }
                catch (Exception ex)
                {
                    Log("silent install FAILED: " + ex);
                    try { Console.Error.WriteLine("SETUP ERROR: " + ex); } catch { }
                    // The exit code is the silent caller's signal; the guarded stderr write cannot
                    // stop it from being returned.
                    return 1;
                }
            }
            // Returns 0 once the window closes, whether or not the install succeeded.
            using (var form = new InstallForm()) Application.Run(form);
            return 0;
        }

        /// <summary>Where logs and helper scripts go. CHAOS_TEMP_DIR can override the system temp dir.</summary>
        public static string TempDir()
        {
            // If the override folder cannot be created, the system temp path is used instead.
            string env = Environment.GetEnvironmentVariable("CHAOS_TEMP_DIR");
            if (!string.IsNullOrEmpty(env))
            {
                try { Directory.CreateDirectory(env); return env; } catch { }
            }
            return Path.GetTempPath();
        }

        /// <summary>
        /// Appends a line stamped HH:mm:ss to chaos-setup.log in TempDir and echoes it with the
        /// path to stderr; every error is swallowed so logging can never break install or
        /// uninstall.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                string path = Path.Combine(TempDir(), "chaos-setup.log");
                try { Console.Error.WriteLine("[log] " + path + " :: " + message); } catch { }
                File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        private static bool HasArg(string[] args, string flag)
        {
            // A null array counts as no flags.
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++) if (args[i] == flag) return true;
            return false;
        }

        public static void Install(IWin32Window owner)
        {
            // Steps up to and including version.txt are unguarded, so their exceptions reach the
            // caller; later steps only log.
            Directory.CreateDirectory(InstallDir);
            string gameExe = Path.Combine(InstallDir, "ChaosArena.exe");
            // Overwrites any existing ChaosArena.exe at the target.
            ExtractResource("ChaosArena.exe", gameExe);
            // Копируем именно этот установщик как Uninstall.exe
            string selfPath = Application.ExecutablePath;
            string uninstallExe = Path.Combine(InstallDir, "Uninstall.exe");
            try
            {
                // Skips the copy when this process already is the installed Uninstall.exe, since
                // copying a file onto itself would fail.
                if (!string.Equals(Path.GetFullPath(selfPath), Path.GetFullPath(uninstallExe), StringComparison.OrdinalIgnoreCase))
                    File.Copy(selfPath, uninstallExe, true);
            }
            catch { }

            File.WriteAllText(Path.Combine(InstallDir, "version.txt"), Version, Encoding.UTF8);

            try
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The shortcut name must match the path Uninstall deletes from the desktop.
                CreateShortcut(Path.Combine(desktop, "ХАОС-АРЕНА.lnk"), gameExe, "", InstallDir);
            }
            catch (Exception ex) { Log("ярлык на рабочем столе не создан: " + ex.Message); }

            try
            {
                string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                Directory.CreateDirectory(programs);
                CreateShortcut(Path.Combine(programs, "ХАОС-АРЕНА.lnk"), gameExe, "", InstallDir);
                // Adds --uninstall so the Start menu entry takes the uninstall branch in Main.
                CreateShortcut(Path.Combine(programs, "Удалить ХАОС-АРЕНА.lnk"), uninstallExe, "--uninstall", InstallDir);
            }
            catch (Exception ex) { Log("меню «Пуск» не обновлено: " + ex.Message); }

            WriteUninstallEntry(uninstallExe, gameExe);
        }

        public static void LaunchGame()
        {
            string gameExe = Path.Combine(InstallDir, "ChaosArena.exe");
            if (!File.Exists(gameExe)) return;
            try { Process.Start(gameExe); } catch { }
        }

        private static void ExtractResource(string name, string target)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has exactly this name, which
            // is turned into an exception naming it.
            using (Stream s = asm.GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("в установщике нет ресурса " + name);
                using (FileStream fs = File.Create(target)) s.CopyTo(fs);
            }
        }

        private static void CreateShortcut(string lnkPath, string target, string arguments, string workDir)
        {
            try
            {
                // Works through late binding on the WScript.Shell ProgID, so no interop assembly
                // is referenced. Because every error is swallowed here, the log calls around it in
                // Install only see failures outside this method, such as creating the Start menu
                // folder.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
                // ",0" selects the first icon inside the target exe.
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                // Game shortcuts pass an empty string, so only the uninstall shortcut gets
                // arguments.
                if (!string.IsNullOrEmpty(arguments))
                    lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch { /* ярлык не критичен */ }
        }

        private static void WriteUninstallEntry(string uninstallPath, string gamePath)
        {
            try
            {
                // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
                // earlier values.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey))
                {
                    if (key == null) return;
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", "evdalix.ru");
                    key.SetValue("InstallLocation", InstallDir);
                    key.SetValue("DisplayIcon", gamePath);
                    // The path is quoted so spaces in InstallDir do not split the command from its
                    // --uninstall flag.
                    key.SetValue("UninstallString", "\"" + uninstallPath + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    try
                    {
                        // EstimatedSize is in kilobytes and counts only the game exe: a
                        // 5,242,880-byte file gives 5120.
                        long kb = new FileInfo(gamePath).Length / 1024;
                        key.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log("запись в реестр не удалась: " + ex.Message); }
        }

        public static int Uninstall()
        {
            // A silent run skips confirmation; answering No returns 1 with nothing removed.
            if (!_silent)
            {
                DialogResult r = MessageBox.Show("Удалить ХАОС-АРЕНА с компьютера?\n\nБудут удалены файлы игры и ярлыки. Настройки и скриншоты в папке игры тоже исчезнут.",
                    "Удаление ХАОС-АРЕНА", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return 1;
            }
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ХАОС-АРЕНА.lnk");
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
            try { if (File.Exists(desktop)) File.Delete(desktop); } catch { }
            try { if (Directory.Exists(programs)) Directory.Delete(programs, true); } catch { }
            // With false as the second argument, a missing key raises no exception.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false); } catch { }

            string selfPath = Application.ExecutablePath;
            string selfDir = Path.GetDirectoryName(selfPath);
            // Both sides go through GetFullPath and a case-insensitive compare, so different
            // spellings of the same folder still match.
            bool runningFromInstallDir = string.Equals(Path.GetFullPath(selfDir), Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase);
            if (runningFromInstallDir)
            {
                // Нельзя удалить папку, оставаясь внутри неё: процесс продолжит держать файл Uninstall.exe открытым.
                // Запускаем отдельный скрипт, который подождёт нашего выхода и сам всё удалит.
                string scriptPath = Path.Combine(TempDir(), "chaos-uninstall.cmd");
                // The script waits 2 seconds, then loops each second while any process named
                // Uninstall.exe is listed, then removes the folder and finally deletes itself.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("timeout /t 2 /nobreak >nul");
                sb.AppendLine(":wait");
                sb.AppendLine("tasklist /fi \"imagename eq Uninstall.exe\" | find /i \"Uninstall.exe\" >nul");
                sb.AppendLine("if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto wait )");
                // selfDir equals InstallDir in this branch.
                sb.AppendLine("rd /s /q \"" + selfDir + "\" >nul 2>nul");
                sb.AppendLine("(goto) 2>nul & del \"%~f0\"");
                // cmd reads a script in the OEM code page, not the ANSI one
                File.WriteAllText(scriptPath, sb.ToString(), Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                // Started with no window and not waited on; this process returns and exits, which
                // ends the script's wait loop.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + scriptPath + "\"") { CreateNoWindow = true, UseShellExecute = false });
            }
            else
            {
                // Deletes directly when the uninstaller runs from elsewhere; errors are ignored.
                try { if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true); } catch { }
            }
            if (!_silent)
                MessageBox.Show("ХАОС-АРЕНА удалена.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returns 0 after a confirmed uninstall, whatever the individual deletions did.
            return 0;
        }
    }
}
