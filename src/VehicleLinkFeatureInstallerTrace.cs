/*
 * Records diagnostic traces of traffic to two fixed link-local endpoints in two layers: an
 * internal text log that Record appends to, and a pktmon packet capture filtered to those
 * addresses when Windows Packet Monitor exists and is not already capturing. Start creates a
 * timestamped set of file paths and sets up the capture. StopAndConvert stops the capture,
 * converts the ETL file to brief text and pcapng, and then BuildSummary parses both the packet
 * text and the internal log to list the ports seen. Every public entry point locks one object, so
 * a Record call made during Start or StopAndConvert waits. Dispose routes into StopAndConvert, so
 * a session is closed even without an explicit stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    internal sealed class VehicleLinkFeatureInstallerTrace : IDisposable
    {
        /// <summary>
        /// These endpoints are used in four places: the two pktmon filters (index 0 and index 1
        /// each get their own named filter), the match tests in both line parsers, and the header
        /// of both output files.
        /// </summary>
        private static readonly string[] HuIps = new [] { "169.254.199.99", "169.254.199.119" };
        /// <summary>
        /// Ports in this list count as expected; BuildSummary logs any observed TCP port outside
        /// it.
        /// </summary>
        private static readonly int[] KnownTcpPorts = new [] { 21, 22, 23, 80, 443, 2222, 6801, 6802, 8080, 8443 };
        private readonly Action<string> log;
        private readonly object sync = new object();
        /// <summary>
        /// started gates internal tracing and the summary, while pktmonStarted only decides whether
        /// StopAndConvert stops and converts a capture.
        /// </summary>
        private bool started;
        private bool pktmonStarted;
        /// <summary>
        /// All paths share one base name set in Start and stay empty until then, which is why
        /// Record checks internalPath.
        /// </summary>
        private string etlPath = "";
        private string txtPath = "";
        private string pcapPath = "";
        private string summaryPath = "";
        private string internalPath = "";

        public VehicleLinkFeatureInstallerTrace(Action<string> logger)
        {
            // A null logger becomes a no-op, so later log calls need no null check.
            this.log = logger ?? delegate (string value) { };
        }

        /// <summary>
        /// Wraps the value in double quotes for a command line and backslash-escapes inner quotes,
        /// e.g. C:\a b\x.etl becomes "C:\a b\x.etl"; null gives an empty quoted string.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs a hidden process and returns its exit code with stdout then stderr joined and
        /// trimmed; -2 with "Timeout" means it was killed after timeoutMs, and -1 with the
        /// exception message means starting or reading failed, so callers never see an exception
        /// from here.
        /// </summary>
        private static CommandResult Run(string exe, string args, int timeoutMs)
        {
            CommandResult result = new CommandResult();
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exe, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process process = Process.Start(info))
                {
                    // Both pipes are read to the end before the timeout wait, so the timeout only
                    // applies once the child has closed its output; a child that keeps stdout open
                    // blocks here regardless of timeoutMs. Standard error is read alongside, so a
                    // full error pipe cannot stall the child.
                    Task<string> stderrRead = process.StandardError.ReadToEndAsync();
                    string stdout = process.StandardOutput.ReadToEnd();
                    string stderr = stderrRead.Result;
                    if (!process.WaitForExit(timeoutMs))
                    {
                        try { process.Kill(); } catch { }
                        result.ExitCode = -2;
                        result.Output = "Timeout";
                        return result;
                    }
                    result.ExitCode = process.ExitCode;
                    result.Output = (stdout + Environment.NewLine + stderr).Trim();
                }
            }
            catch (Exception ex)
            {
                result.ExitCode = -1;
                result.Output = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Treats pktmon status text as a running capture only when it mentions .etl together with
        /// one of the activity words, compared case-insensitively; empty or whitespace output
        /// counts as not running.
        /// </summary>
        private static bool LooksLikeActivePktmon(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;
            string lower = status.ToLowerInvariant();
            // WARNING: do not treat the mere presence of pktmon.etl as an
            // active VehicleLink capture.  VehicleLink must be able to create
            // its scoped HU packet trace even if an old ETL file exists as
            // capture/trace data.
            return lower.Contains(".etl") && (lower.Contains("logger") || lower.Contains("capture") || lower.Contains("logging") || lower.Contains("collected"));
        }

        public void Start()
        {
            lock (sync)
            {
                if (started) return;
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeatureInstallerTrace");
                Directory.CreateDirectory(folder);
                // The timestamp has one-second resolution, so two sessions started in the same
                // second share names and the internal header is overwritten.
                string baseName = "FI_TRACE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string full = Path.Combine(folder, baseName);
                etlPath = full + ".etl";
                txtPath = full + ".txt";
                pcapPath = full + ".pcapng";
                summaryPath = full + "_SUMMARY.txt";
                internalPath = full + "_INTERNAL.txt";
                // Set before any pktmon check, so every early return below still leaves internal
                // tracing and the final summary working.
                this.started = true;
                try
                {
                    // Written as UTF-8 without a BOM; a failure is swallowed, so an unwritable
                    // folder silently disables the header and later Record appends alike.
                    File.WriteAllText(internalPath, "VehicleLink Feature Installer Internal Trace" + Environment.NewLine +
                        "Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine +
                        "HU endpoints: " + string.Join(", ", HuIps) + Environment.NewLine + Environment.NewLine,
                        new UTF8Encoding(false));
                }
                catch { }
                log("[FI TRACE] Interner VehicleLink-Trace aktiv: " + internalPath);

                string pktmon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pktmon.exe");
                if (!File.Exists(pktmon))
                {
                    log("[FI TRACE] Windows Packet Monitor (pktmon.exe) nicht gefunden. Interner Tunnel-Trace bleibt aktiv.");
                    return;
                }

                // If another capture looks active it is left untouched and the method returns with
                // pktmonStarted false, so StopAndConvert will not stop it either.
                CommandResult status = Run(pktmon, "status", 6000);
                if (status.ExitCode == 0 && LooksLikeActivePktmon(status.Output))
                {
                    log("[FI TRACE] pktmon läuft bereits außerhalb von VehicleLink. Fremde Aufzeichnung wird nicht verändert. Interner Tunnel-Trace bleibt aktiv.");
                    return;
                }

                // Clears existing filters so the capture uses only the two added below; each
                // failure path removes the filters again so none are left behind.
                Run(pktmon, "filter remove", 6000);
                CommandResult f1 = Run(pktmon, "filter add VehicleLinkHU99 -i " + HuIps[0], 6000);
                CommandResult f2 = Run(pktmon, "filter add VehicleLinkHU119 -i " + HuIps[1], 6000);
                if (f1.ExitCode != 0 || f2.ExitCode != 0)
                {
                    Run(pktmon, "filter remove", 6000);
                    log("[FI TRACE] HU-Paketfilter konnten nicht aktiviert werden. " + (f1.Output + " " + f2.Output).Trim() + " • Interner Tunnel-Trace bleibt aktiv.");
                    return;
                }
                // Captures from all components, truncating each packet to 128 bytes, in circular
                // mode with --file-size 64, so older data is overwritten once the limit is reached
                // instead of the file growing.
                CommandResult start = Run(pktmon, "start --capture --comp all --pkt-size 128 --file-name " + Quote(etlPath) + " --file-size 64 --log-mode circular", 10000);
                if (start.ExitCode != 0)
                {
                    Run(pktmon, "filter remove", 6000);
                    log("[FI TRACE] Paketaufzeichnung konnte nicht gestartet werden: " + start.Output + " • Interner Tunnel-Trace bleibt aktiv.");
                    return;
                }
                // Set only after a successful start; StopAndConvert relies on it to decide whether
                // pktmon must be stopped.
                pktmonStarted = true;
                log("[FI TRACE] Feature-Installer-Paketaufzeichnung aktiv • HU .99/.119 • TCP + UDP.");
                log("[FI TRACE] Rohlog: " + etlPath);
                log("[FI TRACE] Nach dem Trennen erzeugt VehicleLink TXT + PCAPNG + internen Trace + Zusammenfassung.");
            }
        }

        /// <summary>
        /// Appends one timestamped line to the internal trace; CR and LF become spaces so each
        /// message stays a single line, which AddInternalTcpPort depends on, and messages before
        /// Start or after StopAndConvert are dropped.
        /// </summary>
        public void Record(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            lock (sync)
            {
                if (!started || string.IsNullOrWhiteSpace(internalPath)) return;
                try
                {
                    File.AppendAllText(internalPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message.Replace("\r"," ").Replace("\n"," ") + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        /// <summary>
        /// Parses one line of pktmon brief text and adds its destination port to tcp or udp; lines
        /// naming neither endpoint address are skipped before the regex runs.
        /// </summary>
        private static void AddPacketDestinationPort(string line, SortedSet<int> tcp, SortedSet<int> udp)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            bool hu = HuIps.Any(ip => line.IndexOf(ip, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!hu) return;

            // pktmon brief packet lines look like:
            //   IP   169.254.199.99.22001 > 169.254.199.118.1972: TCP ...
            //   IP   169.254.199.99.59776 > 169.254.199.118.548: UDP ...
            // The destination endpoint IP:PORT always follows the arrow.  Do not
            // simply collect every "IP.number" because the source side is part of
            // every line and would create false service ports.
            Match m = Regex.Match(line, @">\s+(?:\d{1,3}\.){3}\d{1,3}\.(\d{1,5}):\s*(TCP|UDP)\b", RegexOptions.IgnoreCase);
            // The regex takes the port after the dotted quad that follows the arrow, e.g.
            // "169.254.199.99.22001 > 169.254.199.118.1972: TCP" yields 1972 into tcp. The
            // endpoint check matches either side, so packets sent from an endpoint record the
            // receiving host's port.
            if (!m.Success) return;

            int port;
            // Values outside 1..65535 are ignored.
            if (!int.TryParse(m.Groups[1].Value, out port) || port < 1 || port > 65535) return;
            if (string.Equals(m.Groups[2].Value, "TCP", StringComparison.OrdinalIgnoreCase)) tcp.Add(port);
            else udp.Add(port);
        }

        /// <summary>
        /// Collects endpoint IP:port pairs only from lines carrying one of the four tags, and
        /// counts every hit as TCP. The lookahead makes a run of six or more digits after the colon
        /// produce no match rather than a truncated port.
        /// </summary>
        private static void AddInternalTcpPort(string line, SortedSet<int> tcp)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (line.IndexOf("[FI TRACE]", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("[SSH TRACE]", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("[ANDROID]", StringComparison.OrdinalIgnoreCase) < 0 &&
                line.IndexOf("[AGENT]", StringComparison.OrdinalIgnoreCase) < 0)
                return;
            foreach (string ip in HuIps)
            {
                MatchCollection matches = Regex.Matches(line, Regex.Escape(ip) + @":(\d{1,5})(?!\d)", RegexOptions.IgnoreCase);
                foreach (Match m in matches)
                {
                    int port;
                    if (int.TryParse(m.Groups[1].Value, out port) && port >= 1 && port <= 65535) tcp.Add(port);
                }
            }
        }

        /// <summary>
        /// Builds the summary from both sources, parsing each only if its file exists, so without a
        /// packet capture only internal ports appear; any exception is logged instead of thrown.
        /// </summary>
        private void BuildSummary()
        {
            try
            {
                SortedSet<int> tcp = new SortedSet<int>();
                SortedSet<int> udp = new SortedSet<int>();
                SortedSet<int> internalTcp = new SortedSet<int>();
                if (File.Exists(txtPath))
                {
                    foreach (string line in File.ReadLines(txtPath))
                        AddPacketDestinationPort(line, tcp, udp);
                }
                if (File.Exists(internalPath))
                {
                    foreach (string line in File.ReadLines(internalPath))
                        AddInternalTcpPort(line, internalTcp);
                }
                // combinedTcp is the union of both sources, e.g. packet ports {22, 6801} plus
                // internal {2222} gives 22,2222,6801, and unknown keeps those not in
                // KnownTcpPorts, here 2222.
                SortedSet<int> combinedTcp = new SortedSet<int>(tcp);
                combinedTcp.UnionWith(internalTcp);
                HashSet<int> known = new HashSet<int>(KnownTcpPorts);
                int[] unknown = combinedTcp.Where(port => !known.Contains(port)).ToArray();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("VehicleLink Feature Installer Trace Summary");
                sb.AppendLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("HU endpoints: " + string.Join(", ", HuIps));
                sb.AppendLine();
                sb.AppendLine("VehicleLink internal TCP ports observed: " + (internalTcp.Count == 0 ? "none" : string.Join(",", internalTcp.Select(x => x.ToString()).ToArray())));
                sb.AppendLine("Packet-trace TCP destination ports observed: " + (tcp.Count == 0 ? "none" : string.Join(",", tcp.Select(x => x.ToString()).ToArray())));
                sb.AppendLine("Combined TCP HU ports observed: " + (combinedTcp.Count == 0 ? "none" : string.Join(",", combinedTcp.Select(x => x.ToString()).ToArray())));
                sb.AppendLine("SSH / TCP 22 observed: " + (combinedTcp.Contains(22) ? "YES" : "NO"));
                sb.AppendLine("Packet-trace UDP destination ports observed: " + (udp.Count == 0 ? "none" : string.Join(",", udp.Select(x => x.ToString()).ToArray())));
                sb.AppendLine("HU transport mode: full IPv4 packet proxy (TCP/UDP/ICMP, no fixed TCP allowlist)");
                sb.AppendLine("Unknown TCP ports observed: n/a - all IPv4 TCP ports are tunneled");
                sb.AppendLine();
                sb.AppendLine("Internal trace: " + internalPath);
                if (File.Exists(txtPath)) sb.AppendLine("Packet trace text: " + txtPath);
                File.WriteAllText(summaryPath, sb.ToString(), new UTF8Encoding(false));
                log("[FI TRACE] Port-Zusammenfassung: " + summaryPath);
                if (unknown.Length > 0)
                {
                    log("[HU PACKET] Zusätzliche HU-TCP-Ports gesehen: " + string.Join(",", unknown.Select(x => x.ToString()).ToArray()) + " • werden in V1.6.8.0 automatisch im Packet-Tunnel transportiert.");
                }
                if (combinedTcp.Contains(22))
                {
                    log("[SSH TRACE] SSH/TCP 22 wurde im kombinierten FI-Trace erkannt.");
                }
                if (udp.Count > 0)
                {
                    log("[FI TRACE] HU-Pakettrace UDP-Zielports: " + string.Join(",", udp.Select(x => x.ToString()).ToArray()) + " • Quellports werden nicht mehr fälschlich als Dienstports gewertet.");
                }
            }
            catch (Exception ex)
            {
                log("[FI TRACE] Zusammenfassung fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the capture and removes the filters only if this instance started them, converts
        /// the ETL, then summarizes; started is cleared last, so a second call returns at once.
        /// </summary>
        public void StopAndConvert()
        {
            lock (sync)
            {
                if (!started) return;
                if (pktmonStarted)
                {
                    string pktmon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pktmon.exe");
                    // The capture is stopped before etl2txt and etl2pcap read the ETL file, and
                    // the filters are removed whatever stop returned.
                    Run(pktmon, "stop", 10000);
                    Run(pktmon, "filter remove", 6000);
                    pktmonStarted = false;
                    if (File.Exists(etlPath))
                    {
                        // --brief gives the one-line-per-packet format that
                        // AddPacketDestinationPort parses; a failed conversion is logged and the
                        // summary still runs with no packet ports.
                        CommandResult etl2txt = Run(pktmon, "etl2txt " + Quote(etlPath) + " --out " + Quote(txtPath) + " --brief", 30000);
                        if (etl2txt.ExitCode == 0 && File.Exists(txtPath)) log("[FI TRACE] Textlog gespeichert: " + txtPath);
                        else log("[FI TRACE] ETL→TXT fehlgeschlagen: " + etl2txt.Output);

                        // A failed pcapng conversion produces no log line.
                        CommandResult etl2pcap = Run(pktmon, "etl2pcap " + Quote(etlPath) + " --out " + Quote(pcapPath), 30000);
                        if (etl2pcap.ExitCode == 0 && File.Exists(pcapPath)) log("[FI TRACE] PCAPNG gespeichert: " + pcapPath);
                    }
                }
                // Runs even when pktmon never started, so every session gets a summary built from
                // its internal trace.
                BuildSummary();
                started = false;
            }
        }

        /// <summary>
        /// Output defaults to empty so callers can concatenate it without null checks.
        /// </summary>
        private sealed class CommandResult
        {
            public int ExitCode;
            public string Output = "";
        }

        public void Dispose()
        {
            // Exceptions are swallowed so Dispose never throws; after an explicit StopAndConvert,
            // started is false and this call does nothing.
            try { StopAndConvert(); } catch { }
        }
    }
}
