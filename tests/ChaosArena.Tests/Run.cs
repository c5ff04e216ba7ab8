/*
 * Helpers shared by all tests. They give paths to the built programs, a free loopback port and
 * fresh temp folders. They also start programs under mono with extra environment variables,
 * collect their output, and poll for conditions. Proc wraps one process, gathers stdout and stderr
 * into one locked buffer, and kills the process on Dispose if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Tests share static state (Auth, Session, the WinForms thread), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ChaosArena.Tests
{
    // Programs started as processes under Mono, and waiting helpers.
    static class Run
    {
        public static readonly string Here = Path.GetDirectoryName(typeof(Run).Assembly.Location);
        /// <summary>
        /// Goes five levels up from Here: Root/tests/ChaosArena.Tests/bin/Debug/net48 leads back to
        /// Root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Here, "../../../../.."));
        /// <summary>
        /// The parent of Here's folder names the build configuration, for example Debug in
        /// .../bin/Debug/net48.
        /// </summary>
        public static readonly string Config = new DirectoryInfo(Here.TrimEnd('/')).Parent.Name;

        // the built output of a project folder, as `dotnet build -c <Config>` leaves it
        public static string Bin(string project, string exe)
        {
            return Path.Combine(Root, project, "bin", Config, "net48", exe);
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read back and released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string TempDir()
        {
            // Each call makes a new, empty folder under the system temp path.
            string d = Path.Combine(Path.GetTempPath(), "chaos-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Proc Start(string exe, string args, params string[] env)
        {
            // The program path is quoted so a path with spaces stays one argument. args is passed
            // on as written.
            return new Proc("mono", "\"" + exe + "\" " + args, env);
        }

        // runs to the end; the exit code and everything printed
        public static int Exe(out string output, string exe, string args, params string[] env)
        {
            using (var p = Start(exe, args, env))
            {
                // Waits at most two minutes, then throws a timeout that names the command line.
                if (!p.Process.WaitForExit(120000)) throw new TimeoutException(exe + " " + args);
                // The second, untimed wait lets the asynchronous output handlers finish, so Output
                // is complete.
                p.Process.WaitForExit();
                output = p.Output;
                return p.Process.ExitCode;
            }
        }

        public static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (cond()) return true;
                Thread.Sleep(20);
            }
            // One last check after the deadline, so a condition met during the final sleep still
            // counts.
            return cond();
        }

        // keeps the WinForms message loop of this thread going
        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            // Without DoEvents, windows created on this thread would neither paint nor handle
            // input during the wait.
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }
    }

    sealed class Proc : IDisposable
    {
        public readonly Process Process;
        readonly StringBuilder _out = new StringBuilder();

        public Proc(string program, string args, string[] env)
        {
            var psi = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // env holds name,value pairs, and a lone trailing name is ignored.
            for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            Process = new Process { StartInfo = psi };
            // Both streams feed one buffer under the same lock, in the order lines arrive. A null
            // line marks the end of a stream and is skipped.
            Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output { get { lock (_out) return _out.ToString(); } }

        public bool WaitOutput(string text, int ms) { return Run.WaitFor(() => Output.Contains(text), ms); }

        public void Dispose()
        {
            // A process that has already exited, or that cannot be killed, is left as it is.
            try { if (!Process.HasExited) Process.Kill(); } catch { }
            Process.Dispose();
        }
    }
}
