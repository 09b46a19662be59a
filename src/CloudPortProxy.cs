/*
 * Manages Windows netsh IPv4-to-IPv4 port forwarding rules and runs a TCP accept loop that hands
 * each connection to a callback. Every netsh call goes through Run. AddOwned reads the forwarding
 * table through GetEntries and adds a rule only when its listen address and port are free. It then
 * re-reads the table to confirm the rule before registering it with the session cleanup registry.
 * DeleteIfOwned removes a rule only while it still matches that record exactly. CloudLocalListener
 * works on its own: TryStart must succeed before any connection is accepted, and Dispose ends the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace VelriNia
{
    public static class CloudPortProxy
    {
        /// <summary>
        /// Runs the text hidden through "cmd /c", reads all of stdout and then all of stderr, and
        /// then waits up to five seconds for the process to exit. The result is stdout alone when
        /// stderr is blank; otherwise it is both, joined by a newline. An exception from starting
        /// the process reaches the caller, which is why most callers wrap this in try/catch.
        /// </summary>
        public static string Run(string command)
        {
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit(5000);
                return string.IsNullOrWhiteSpace(error) ? output : output + Environment.NewLine + error;
            }
        }

        /// <summary>
        /// Sets the IP Helper service, which the portproxy rules depend on, to start automatically,
        /// and then starts it. Each step has its own try, so a failure of the first step does not
        /// prevent the second.
        /// </summary>
        public static void EnsureIpHelper()
        {
            try { Run("sc config iphlpsvc start= auto"); } catch { }
            try { Run("net start iphlpsvc"); } catch { }
        }

        public static void Delete(string listenIp, int port)
        {
            try
            {
                IPAddress parsed;
                // Only "*" or text that parses as an IP address reaches the command line. Anything
                // else returns without effect, and netsh errors are discarded.
                if (listenIp != "*" && !IPAddress.TryParse(listenIp, out parsed)) return;
                Run("netsh interface portproxy delete v4tov4 listenaddress=" + listenIp + " listenport=" + port);
            }
            catch { }
        }

        private static Dictionary<string, string> ParseArguments(string line)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            MatchCollection matches = Regex.Matches(line ?? "", "([A-Za-z]+)=(\"[^\"]*\"|[^\\s]+)");
            foreach (Match m in matches)
            {
                string key = m.Groups[1].Value;
                string value = m.Groups[2].Value.Trim().Trim('"');
                result[key] = value;
            }
            return result;
        }
        public static List<VehicleLinkPortProxyRecord> GetEntries()
        {
            List<VehicleLinkPortProxyRecord> entries = new List<VehicleLinkPortProxyRecord>();
            try
            {
                string output = Run("netsh interface portproxy dump");
                foreach (string raw in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    string line = (raw ?? "").Trim();
                    // Only lines that name v4tov4 and carry listenport= are parsed, so headers and
                    // other rule kinds are skipped.
                    if (line.IndexOf("v4tov4", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (line.IndexOf("listenport=", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var args = ParseArguments(line);
                    int lp, cp;
                    if (!args.ContainsKey("listenport") || !int.TryParse(args["listenport"], out lp)) continue;
                    if (!args.ContainsKey("connectport") || !int.TryParse(args["connectport"], out cp)) continue;
                    string listenIp = args.ContainsKey("listenaddress") ? args["listenaddress"] : "0.0.0.0";
                    string connectIp = args.ContainsKey("connectaddress") ? args["connectaddress"] : "127.0.0.1";
                    entries.Add(new VehicleLinkPortProxyRecord(listenIp, lp, connectIp, cp));
                }
            }
            catch { }
            // On any failure this returns the entries collected so far, which may be an empty
            // list.
            return entries;
        }
        /// <summary>
        /// Compares all four fields, with addresses compared case-insensitively. A null on either
        /// side never matches, so a vanished rule counts as different.
        /// </summary>
        private static bool Same(VehicleLinkPortProxyRecord a, VehicleLinkPortProxyRecord b)
        {
            if (a == null || b == null) return false;
            return string.Equals(a.ListenIp, b.ListenIp, StringComparison.OrdinalIgnoreCase) &&
                a.ListenPort == b.ListenPort &&
                string.Equals(a.ConnectIp, b.ConnectIp, StringComparison.OrdinalIgnoreCase) &&
                a.ConnectPort == b.ConnectPort;
        }
        /// <summary>
        /// Runs a fresh netsh dump on every call and matches the literal listen address text and
        /// the port. The first match wins.
        /// </summary>
        public static VehicleLinkPortProxyRecord Find(string listenIp, int listenPort)
        {
            return GetEntries().FirstOrDefault(x => string.Equals(x.ListenIp, listenIp, StringComparison.OrdinalIgnoreCase) && x.ListenPort == listenPort);
        }
        public static bool AddOwned(IPAddress localIp, int originalPort, int internalPort, Action<string> log, out VehicleLinkPortProxyRecord created)
        {
            created = null;
            string ip = localIp.ToString();
            var desired = new VehicleLinkPortProxyRecord(ip, originalPort, ip, internalPort);
            var existing = Find(ip, originalPort);
            if (existing != null)
            {
                if (log != null) log("Portproxy " + ip + ":" + originalPort + " bereits belegt • bleibt unangetastet.");
                return false;
            }

            Run("netsh interface portproxy add v4tov4 listenaddress=" + ip + " listenport=" + originalPort + " connectaddress=" + ip + " connectport=" + internalPort);
            // A short pause before the table is re-read for confirmation.
            Thread.Sleep(200);
            existing = Find(ip, originalPort);
            // If the rule is missing or differs after the add, created stays null and nothing is
            // registered.
            if (!Same(existing, desired))
            {
                return false;
            }
            created = desired;
            // Registration happens only after confirmation, so session cleanup covers only rules
            // this method created.
            VehicleLinkSessionCleanup.RegisterPortProxy(desired);
            return true;
        }
        public static void DeleteIfOwned(VehicleLinkPortProxyRecord record, Action<string> log)
        {
            if (record == null) return;
            // Returns without effect when no rule is listening there any more. A rule whose
            // connect side no longer matches the record is kept.
            var current = Find(record.ListenIp, record.ListenPort);
            if (current == null) return;
            if (!Same(current, record))
            {
                if (log != null) log("Portproxy wurde extern geändert und bleibt erhalten: " + record.ListenIp + ":" + record.ListenPort);
                return;
            }
            Delete(record.ListenIp, record.ListenPort);
            if (log != null) log("VehicleLink Portproxy entfernt: " + record.ListenIp + ":" + record.ListenPort);
        }
        public static void CleanupKnown(IPAddress localIp, IEnumerable<int> ports)
        {
            foreach (int p in ports.Distinct())
            {
                Delete("*", p);
                Delete("0.0.0.0", p);
                Delete(localIp.ToString(), p);
            }
        }

        // Legacy wrapper. Neue Aufrufer verwenden AddOwned und erhalten so sofort einen
        // eindeutigen Eigentumsbeleg für den sauberen Wegfall.
        public static bool Add(IPAddress localIp, int originalPort, int internalPort)
        {
            VehicleLinkPortProxyRecord created;
            // The ownership record is discarded here, but AddOwned has already registered it for
            // session cleanup.
            return AddOwned(localIp, originalPort, internalPort, null, out created);
        }
    }

    /// <summary>
    /// The handler receives advertisedPort rather than the port the socket listens on, so one
    /// callback can tell which public port a connection belongs to.
    /// </summary>
    public class CloudLocalListener : IDisposable
    {
        private TcpListener listener;
        private Func<TcpClient, int, Task> handler;
        private CancellationTokenSource cts = new CancellationTokenSource();
        private int advertisedPort;
        private Action<string> log;

        public CloudLocalListener(IPAddress ip, int listenPort, int advertisedPort, Func<TcpClient, int, Task> handler, Action<string> log)
        {
            this.listener = new TcpListener(ip, listenPort);
            this.advertisedPort = advertisedPort;
            this.handler = handler;
            this.log = log;
        }

        /// <summary>
        /// Bind failures, such as a port in use, come back through error instead of throwing. The
        /// accept loop starts only after Start succeeds.
        /// </summary>
        public bool TryStart(out SocketException error)
        {
            error = null;
            try
            {
                listener.Start();
                NetUtil.Forget(Task.Run(() => Loop()));
                return true;
            }
            catch (SocketException ex)
            {
                error = ex;
                return false;
            }
        }

        private async Task Loop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    TcpClient c = await listener.AcceptTcpClientAsync();
                    // Each client goes to the handler on the thread pool without being awaited, so
                    // a slow handler does not hold up further accepts.
                    NetUtil.Forget(Task.Run(() => handler(c, advertisedPort)));
                }
                catch
                {
                    // Once Dispose stops the listener, the pending accept throws, and the cancel
                    // flag turns that into an exit. Other accept errors are swallowed and the loop
                    // tries again.
                    if (cts.IsCancellationRequested) break;
                }
            }
        }

        public void Dispose()
        {
            // Cancel comes before Stop so that the accept failure caused by Stop is seen as a
            // shutdown.
            try { cts.Cancel(); } catch { }
            try { listener.Stop(); } catch { }
        }
    }
}
