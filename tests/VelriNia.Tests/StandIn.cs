using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
        private readonly List<string> output;

        private StandIn(Process process, List<string> output) { this.process = process; this.output = output; }

        /// <summary>How many lines the stand-in has printed that are exactly line.</summary>
        public int Printed(string line) { lock (output) return output.Count(l => l == line); }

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
            var output = new List<string>();
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (output) output.Add(e.Data);
                if (e.Data.Contains("READY")) ready.Set();
            };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!ready.Wait(20000)) { try { p.Kill(); } catch { } throw new TimeoutException(name + " did not start"); }
            return new StandIn(p, output);
        }

        public void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch { }
        }
    }
}

namespace VelriNia.Tests
{
    using System.Reflection;
    using System.Runtime.ExceptionServices;
    using System.Windows.Forms;
    using Xunit;

    /// <summary>
    /// The device stand-ins (ICOM 127.0.0.2, ENET car 127.0.0.3, DoIP car 127.0.0.4) and the
    /// relay stand-in on 127.0.0.1:7443, started once for the tests that need them.
    /// </summary>
    public sealed class StandInsFixture : IDisposable
    {
        public readonly StandIn Devices = StandIn.Start("Devices");
        public readonly StandIn Relay = StandIn.Start("CloudRelay", "7443 \"\" 2");

        public void Dispose() { Devices.Dispose(); Relay.Dispose(); }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandInsFixture> { }

    /// <summary>
    /// Reaches a window's private parts as its own handlers do, and answers the message boxes it
    /// shows, keeping their texts.
    /// </summary>
    public static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        public static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Any).Invoke(o, args); }

        /// <summary>A static method of type, public or not; its own exception comes out as it is.</summary>
        public static object Static(Type type, string method, params object[] args)
        {
            try { return type.GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>Waits for done, keeping the windows' messages going; throws after ms.</summary>
        public static void Until(Func<bool> done, int ms = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static List<string> Dialogs(Action action)
        {
            var texts = new List<string>();
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    var text = f.GetType().GetField("msgbox_text", Any);
                    if (text == null) continue;
                    texts.Add((string)text.GetValue(f));
                    f.Close();
                }
            };
            timer.Start();
            try { action(); } finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }
    }
}
