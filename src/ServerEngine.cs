/*
 * Answers SLP discovery on behalf of a fixed device at icomIp and offers that device's TCP ports
 * on the VPN address. Requests arrive in two ways: relayed datagrams on vpnIp:7427, handled by
 * ControlLoop, and direct SLP datagrams on vpnIp:427, handled by DirectSlpLoop. Both send the
 * request by unicast from lanIp to icomIp and return a reply that NetUtil.RewriteSlpReply rewrites
 * to carry the VPN address. Start sets up a TcpProxy for each original port and falls back to an
 * alternate local port plus a netsh portproxy entry when the original cannot be bound. Dispose
 * tears down the sockets, the proxies and the portproxy entries that were recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    public class ServerEngine : IDisposable
    {
        private IPAddress vpnIp;
        private IPAddress lanIp;
        /// <summary>
        /// Kept as a string and parsed again on each unicast query.
        /// </summary>
        private string icomIp;
        private Action<string> log;
        private UdpClient control;
        /// <summary>
        /// Receives direct SLP requests and also sends every reply from both loops, so each send is
        /// done under lock(slp).
        /// </summary>
        private UdpClient slp;
        private CancellationTokenSource cts = new CancellationTokenSource();
        private List<TcpProxy> proxies = new List<TcpProxy>();
        /// <summary>
        /// Holds only the ports whose portproxy entry was created and passed the check, so Dispose
        /// deletes only those entries.
        /// </summary>
        private List<int> createdPortProxyPorts = new List<int>();

        public ServerEngine(IPAddress vpnIp, IPAddress lanIp, string icomIp, IEnumerable<int> ports, Action<string> log)
        {
            this.vpnIp = vpnIp;
            this.lanIp = lanIp;
            this.icomIp = icomIp;
            this.log = log;
        }

        public void Start()
        {
            // Runs first because netsh portproxy entries rely on the IP Helper service. After
            // that, control binds to vpnIp:7427 without address sharing, while slp shares
            // vpnIp:427.
            EnsureIpHelper();
            control = new UdpClient(new IPEndPoint(vpnIp, 7427));
            slp = new UdpClient();
            slp.ExclusiveAddressUse = false;
            slp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            slp.Client.Bind(new IPEndPoint(vpnIp, 427));

            // Each call gives an original port and an inclusive range of alternates, tried in
            // order if the original cannot be bound; for example, 5302 tries 15302 through 15320.
            StartOriginalPort(5302, 15302, 15320);
            StartOriginalPort(6801, 16801, 16820);
            StartOriginalPort(6802, 16821, 16840);
            StartOriginalPort(13400, 23400, 23420);
            StartOriginalPort(50160, 55160, 55179);
            StartOriginalPort(50161, 55180, 55199);
            StartOriginalPort(52410, 62410, 62420);
            StartOriginalPort(52411, 62421, 62431);
            StartOriginalPort(58000, 58010, 58030);

            Task.Run(() => ControlLoop());
            Task.Run(() => DirectSlpLoop());
            log("SLP Relay aktiv auf " + vpnIp + ":427 / 7427");
            log("ICOM fest gebunden auf " + icomIp + " • Antworten anderer LAN-Geräte werden ignoriert.");
            log("Remote-Seite verwendet weiterhin die ORIGINALPORTS:");
            log("  " + vpnIp + ":5302");
            log("  " + vpnIp + ":6801");
            log("  " + vpnIp + ":6802");
            log("  " + vpnIp + ":50160");
            log("  " + vpnIp + ":50161");
        }

        /// <summary>
        /// Sets the service to start automatically and then starts it. RunCmd does not throw on a
        /// non-zero exit code, so a failing sc or net command is not reported here; only a failure
        /// to launch cmd.exe reaches the catch.
        /// </summary>
        private void EnsureIpHelper()
        {
            try
            {
                RunCmd("sc config iphlpsvc start= auto");
                RunCmd("net start iphlpsvc");
                log("Windows IP-Hilfsdienst für Portweiterleitung geprüft.");
            }
            catch (Exception ex) { log("IP-Hilfsdienst: " + ex.Message); }
        }

        private void StartOriginalPort(int originalPort, int altStart, int altEnd)
        {
            // Removes any earlier portproxy entry on vpnIp for this port first, since such an
            // entry could hold the port and block the direct bind.
            DeleteOwnPortProxy(originalPort);

            // Erster Versuch: das ORIGINAL direkt öffnen. Nur falls verweigert, Alias-Fallback.
            SocketException directError;
            TcpProxy direct = new TcpProxy(vpnIp, icomIp, originalPort, originalPort, log);
            if (direct.TryStart(out directError))
            {
                proxies.Add(direct);
                log("ORIGINALPORT " + originalPort + " direkt übernommen.");
                return;
            }

            direct.Dispose();
            log("ORIGINALPORT " + originalPort + " direkt blockiert: Winsock " +
                ((directError != null) ? ((int)directError.SocketErrorCode).ToString() : "?") + " / " +
                ((directError != null) ? directError.Message : "unbekannter Fehler"));

            // Kurze Diagnose, ob ein Windows-Dienst/ein anderes Programm den Port lokal hält.
            string owner = GetPortOwner(originalPort);
            if (!String.IsNullOrWhiteSpace(owner))
                log("Portdiagnose " + originalPort + ": " + owner);

            // Zweiter Versuch: ICOM-Original über einen versteckten Alias anbieten.
            for (int alt = altStart; alt <= altEnd; alt++)
            {
                SocketException aliasError;
                // The alias listens on alt but still connects to icomIp at originalPort. Example:
                // if 5302 is blocked and 15302 binds, netsh maps vpnIp:5302 to vpnIp:15302, which
                // forwards to icomIp:5302.
                TcpProxy p = new TcpProxy(vpnIp, icomIp, alt, originalPort, log);
                if (!p.TryStart(out aliasError)) { p.Dispose(); continue; }
                proxies.Add(p);
                if (CreatePortProxy(originalPort, alt))
                {
                    createdPortProxyPorts.Add(originalPort);
                    log("ORIGINALPORT ERSETZT: " + vpnIp + ":" + originalPort + " → Windows PortProxy → " + vpnIp + ":" + alt + " → ICOM:" + originalPort);
                    return;
                }

                log("Windows PortProxy für " + originalPort + " konnte nicht erstellt werden.");
                // If the alias binds but the portproxy entry cannot be created, the alias is
                // dropped and the next alternate is tried.
                p.Dispose();
                proxies.Remove(p);
            }
            // Reached when the range runs out. Nothing is recorded for this port, so Dispose has
            // nothing to undo for it.
            log("WARNUNG: Originalport " + originalPort + " konnte weder direkt noch über Windows PortProxy bereitgestellt werden.");
        }
        private bool CreatePortProxy(int originalPort, int internalPort)
        {
            try
            {
                string ip = vpnIp.ToString();

                // Erst entfernen, danach erneut anlegen. Anschließend wird die Zuordnung aktiv verifiziert.
                RunCmd("netsh interface portproxy delete v4tov4 listenaddress=" + ip + " listenport=" + originalPort);
                // The mapping is deleted and then added again. After a 250 ms pause it is checked
                // line by line. If that fails, a looser check only needs the address and both port
                // numbers to appear somewhere in the whole output, not on the same line.
                RunCmd("netsh interface portproxy add v4tov4 listenaddress=" + ip + " listenport=" + originalPort + " connectaddress=" + ip + " connectport=" + internalPort);
                System.Threading.Thread.Sleep(250);

                if (VerifyPortProxy(originalPort, internalPort))
                    return true;

                string all = RunCmd("netsh interface portproxy show all");
                return all.Contains(ip) && all.Contains(originalPort.ToString()) && all.Contains(internalPort.ToString());
            }
            catch (Exception ex)
            {
                log("PortProxy " + originalPort + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Matches by plain substring on each output line of show all. Any exception, including a
        /// failure to run netsh, counts as not verified.
        /// </summary>
        private bool VerifyPortProxy(int originalPort, int internalPort)
        {
            try
            {
                string all = RunCmd("netsh interface portproxy show all");
                string ip = vpnIp.ToString();
                foreach (string line in all.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (line.Contains(ip) && line.Contains(originalPort.ToString()) && line.Contains(internalPort.ToString()))
                        return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Errors are ignored. It is used both before a port is started and during Dispose.
        /// </summary>
        private void DeleteOwnPortProxy(int port)
        {
            try { RunCmd("netsh interface portproxy delete v4tov4 listenaddress=" + vpnIp + " listenport=" + port); } catch { }
        }

        private string RunCmd(string command)
        {
            // cmd.exe /c is used so that shell pipes, such as the one in GetPortOwner, work.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + command);
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Reads all of stdout, then stderr, then waits up to 5 seconds. stderr is added to
                // the result only when the exit code is non-zero and stderr has text, so callers
                // judge success from the returned text.
                string o = p.StandardOutput.ReadToEnd(); string e = p.StandardError.ReadToEnd(); p.WaitForExit(5000);
                if (p.ExitCode != 0 && !String.IsNullOrWhiteSpace(e)) return o + Environment.NewLine + e;
                return o;
            }
        }

        private string GetPortOwner(int port)
        {
            try
            {
                // netstat lists TCP sockets with their owning PIDs, and findstr keeps LISTENING
                // lines that contain ":port" followed by a space.
                string result = RunCmd("netstat -ano -p tcp | findstr /R /C:\":" + port + " .*LISTENING\"");
                if (String.IsNullOrWhiteSpace(result)) return "kein LISTENING-Prozess gefunden; Windows reserviert/blockiert den Port möglicherweise intern.";
                List<string> names = new List<string>();
                foreach (string rawLine in result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = System.Text.RegularExpressions.Regex.Split(rawLine.Trim(), "\\s+");
                    if (parts.Length < 5) continue;
                    int pid; if (!Int32.TryParse(parts[parts.Length - 1], out pid)) continue;
                    string label = "PID " + pid;
                    try { Process pr = Process.GetProcessById(pid); label = pr.ProcessName + ".exe (PID " + pid + ")"; } catch { }
                    names.Add(label);
                }
                // Duplicates are removed. If no line parses, the result is an empty string and the
                // caller logs nothing.
                return String.Join(", ", names.Distinct().ToArray());
            }
            catch (Exception ex) { return "Portdiagnose fehlgeschlagen: " + ex.Message; }
        }

        private byte[] RewriteForVpn(byte[] packet, string realIp)
        {
            return NetUtil.RewriteSlpReply(packet, realIp, vpnIp.ToString());
        }

        private Tuple<byte[], string> QueryFixedIcom(byte[] request)
        {
            byte[] reply = QueryIcomUnicast(request);
            if (reply == null) { log("Keine SLP-Antwort vom fest eingestellten ICOM " + icomIp); return null; }
            // Pairs the reply with icomIp so that RewriteForVpn knows which address to replace.
            return Tuple.Create(reply, icomIp);
        }

        private byte[] QueryIcomUnicast(byte[] request)
        {
            using (UdpClient c = new UdpClient(new IPEndPoint(lanIp, 0)))
            {
                // Waits up to 1400 ms for one datagram and returns the first one that arrives on
                // this socket from any sender. A timeout or receive error gives null, while a send
                // failure throws to the calling loop, which logs it.
                c.Client.ReceiveTimeout = 1400;
                c.Send(request, request.Length, new IPEndPoint(IPAddress.Parse(icomIp), 427));
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                try { return c.Receive(ref ep); } catch { return null; }
            }
        }

        private async Task ControlLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult res = await control.ReceiveAsync();
                    // The first 4 bytes are a header: the client's SLP port at offset 0 and the
                    // payload length at offset 2. Example: a 60-byte datagram with length 56 is
                    // accepted, while a length of 0 or one longer than the bytes after the header
                    // is dropped.
                    if (res.Buffer.Length < 4) continue;
                    int clientSlpPort = NetUtil.U16(res.Buffer, 0);
                    int len = NetUtil.U16(res.Buffer, 2);
                    if (len <= 0 || 4 + len > res.Buffer.Length) continue;
                    byte[] request = new byte[len]; Buffer.BlockCopy(res.Buffer, 4, request, 0, len);
                    var found = QueryFixedIcom(request);
                    if (found == null) continue;
                    byte[] reply = RewriteForVpn(found.Item1, found.Item2);
                    // The reply leaves from port 427 and goes to the relaying client's address,
                    // but to the requester port taken from the header, not to the port the control
                    // datagram came from.
                    lock (slp) { slp.Send(reply, reply.Length, new IPEndPoint(res.RemoteEndPoint.Address, clientSlpPort)); }
                    log("AutoSearch " + res.RemoteEndPoint.Address + " → FESTES ICOM " + icomIp + " → Originalports veröffentlicht");
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested) log("Discovery: " + ex.Message); }
            }
        }

        private async Task DirectSlpLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult res = await slp.ReceiveAsync();
                    if (!NetUtil.IsSlpRequest(res.Buffer)) continue;
                    // The request goes to icomIp unchanged. Because the query blocks for up to
                    // 1400 ms, this loop handles one request at a time.
                    byte[] reply = QueryIcomUnicast(res.Buffer);
                    if (reply == null) continue;
                    byte[] rewritten = RewriteForVpn(reply, this.icomIp);
                    // The reply goes back to the exact endpoint that sent the request.
                    lock (slp) { slp.Send(rewritten, rewritten.Length, res.RemoteEndPoint); }
                    log("SLP fn=" + res.Buffer[1] + " → echtes ICOM → VPN-IP mit Originalports");
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested) log("SLP: " + ex.Message); }
            }
        }

        public void Dispose()
        {
            // Cancels first so that both loops treat the exceptions from the closing sockets as
            // shutdown and stay silent. If Start never ran, control and slp are null and their
            // Close calls fail inside the empty catches.
            try { cts.Cancel(); } catch { }
            try { control.Close(); } catch { }
            try { slp.Close(); } catch { }
            foreach (TcpProxy p in proxies) try { p.Dispose(); } catch { }
            // Deletes only the portproxy entries recorded by StartOriginalPort.
            foreach (int port in createdPortProxyPorts)
                try { DeleteOwnPortProxy(port); log("Windows PortProxy entfernt: " + vpnIp + ":" + port); } catch { }
            createdPortProxyPorts.Clear();
        }
    }
}
