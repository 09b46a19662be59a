using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VelriNia.Tests
{
    /// <summary>
    /// Starts a stand-in from stubs/ (built with the solution) as its own process and waits for the
    /// line "READY" it prints once it listens. Dispose ends it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;

        private StandIn(Process process) { this.process = process; }

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "VelriNia.slnx"))) dir = dir.Parent;
                return dir == null ? throw new DirectoryNotFoundException("VelriNia.slnx") : dir.FullName;
            }
        }

        public static StandIn Start(string name, string args = "")
        {
            string dll = Path.Combine(Root, "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var p = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("READY")) ready.Set(); };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!ready.Wait(20000)) { try { p.Kill(); } catch { } throw new TimeoutException(name + " did not start"); }
            return new StandIn(p);
        }

        public void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { }
        }
    }
}
