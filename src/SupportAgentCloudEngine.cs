using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// The vehicle side of the V6 relay (VehicleLink Agent): holds the support session and serves
    /// what TechnicianCloudEngine asks of its peer, towards the car, its head unit, the K+DCAN
    /// serial port or the ICOM.
    /// </summary>
    public class SupportAgentCloudEngine : IDisposable
    {
        /// <summary>
        /// One request line from the technician. Number is the port (OPEN, OPEN_TARGET, UDP), the
        /// baud rate (OPEN_SERIAL) or the milliseconds (PING_VALUE); Text is the decoded CHAT
        /// message or ICOM owner; Data is the SLP or UDP datagram.
        /// </summary>
        public sealed class Request
        {
            public string Kind = "";
            public string Id = "";
            public string Ip = "";
            public int Number;
            public string Text = "";
            public byte[] Data;
        }

        private readonly string host;
        private readonly int port;
        private readonly IPAddress vehicleLocalIp;
        private readonly IPAddress vehicleIp;
        private readonly string adapterText;
        private readonly string connectionType;
        private readonly string localAdapterName;
        private readonly Action<string> log;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        // Vehicle sockets, serial ports and data connections that are open right now.
        private readonly List<IDisposable> open = new List<IDisposable>();
        private readonly object icomLock = new object();
        private CloudTlsConnection control;
        private VehicleLinkAuxPipeServer aux;
        private string token = "";
        private string icomAttrs = "";
        private string vehicleVin = "";
        private bool peerOnline;
        private int statusBusy;
        // The ICOM reservation this session made, kept for Release.
        private volatile string reservedDeviceId = "";
        private volatile string reservedHandle = "";

        public event Action<string> SessionAssigned;
        public event Action<bool> TechnicianStateChanged;
        public event Action<int> PingUpdated;

        public string SessionId { get; private set; }

        /// <summary>
        /// adapterText is the vehicle's address (ICOM, ENET or DoIP car, WLAN CAN adapter), or the
        /// serial port name for K+DCAN USB.
        /// </summary>
        public SupportAgentCloudEngine(string host, int port, IPAddress vehicleLocalIp, string adapterText, string connectionType, string localAdapterName, Action<string> log)
        {
            this.host = host;
            this.port = port;
            this.vehicleLocalIp = vehicleLocalIp;
            this.adapterText = (adapterText ?? "").Trim();
            this.connectionType = (connectionType ?? "").Trim().ToUpperInvariant();
            this.localAdapterName = localAdapterName ?? "";
            this.log = log ?? delegate { };
            IPAddress.TryParse(this.adapterText, out vehicleIp);
            SessionId = "";
        }

        public void SetIcomIfhAttributes(string attrs) { icomAttrs = attrs ?? ""; }

        public void SetVehicleVin(string vin) { vehicleVin = CloudConfig.NormalizeVin(vin); }

        /// <summary>
        /// Opens the control connection and waits for the session; throws with a message for the
        /// window when the relay cannot be reached or refuses.
        /// </summary>
        public void Start()
        {
            log("Verbinde sicher mit VehicleLink Cloud …");
            control = new CloudTlsConnection();
            try { control.Connect(host, port); }
            catch (Exception ex) { throw new Exception("VehicleLink Cloud nicht erreichbar: " + ex.GetBaseException().Message); }
            control.SendLine("V6|AGENT|" + (CloudConfig.IsValidVin(vehicleVin) ? vehicleVin : "-") + "|1.7.1.16|" + connectionType);
            string answer = control.ReadLineWithTimeout(15000);
            string[] p = (answer ?? "").Split('|');
            if (p.Length < 3 || p[0] != "SESSION" || p[1].Length == 0)
            {
                // A refused or silent login leaves no connection behind that a late answer could
                // still turn into a session.
                control.Dispose();
                if (answer == null) throw new Exception("Keine Antwort von VehicleLink Cloud.");
                if (p[0] == "ERROR") throw new Exception("VehicleLink Cloud hat die Sitzung abgelehnt: " + answer);
                throw new Exception("Unerwartete Antwort von VehicleLink Cloud: " + answer);
            }
            // A Dispose during the login wins: no session is announced and the connection closes.
            if (cts.IsCancellationRequested) { control.Dispose(); return; }
            SessionId = CloudConfig.NormalizeSession(p[1]);
            token = p[2];
            log("Support-Sitzung erstellt: " + SessionId);
            aux = new VehicleLinkAuxPipeServer(false, host, port, SessionId, () => token, log);
            aux.Start();
            Action<string> assigned = SessionAssigned;
            if (assigned != null) assigned(SessionId);
            NetUtil.Forget(Task.Run(() => ControlLoop()));
        }

        /// <summary>
        /// The AGENT_META capability from the ICOM's SLP attributes: IfhProtocol read as
        /// EdiabasConfigManager reads its override (trimmed, upper case, exactly RPLUS or REMOTE);
        /// anything else leaves the choice to the technician.
        /// </summary>
        public static string IcomCapability(string attrs)
        {
            string v = IcomControlProtocol.ExtractAttr(attrs, "IfhProtocol").Trim().ToUpperInvariant();
            return v == "RPLUS" || v == "REMOTE" ? "ICOM_" + v : "ICOM_UNKNOWN";
        }

        /// <summary>
        /// Splits a line from the relay into a Request; null when a field is missing or malformed.
        /// Lines without arguments (PING, PEER_ONLINE, ICOM_STATUS_REQ …) give just the Kind.
        /// </summary>
        public static Request ParseRequest(string line)
        {
            string[] p = (line ?? "").Split('|');
            var r = new Request { Kind = p[0] };
            try
            {
                switch (r.Kind)
                {
                    case "OPEN":
                    case "OPEN_SERIAL":
                        r.Id = p[1];
                        r.Number = int.Parse(p[2]);
                        break;
                    case "OPEN_TARGET":
                        r.Id = p[1];
                        r.Ip = p[2];
                        r.Number = int.Parse(p[3]);
                        break;
                    case "SLP":
                        r.Id = p[1];
                        r.Data = Convert.FromBase64String(p[2]);
                        break;
                    case "UDP":
                        r.Id = p[1];
                        r.Number = int.Parse(p[2]);
                        r.Data = Convert.FromBase64String(p[3]);
                        if (p.Length > 4) r.Ip = p[4];
                        break;
                    case "PEER_PING":
                        r.Id = p[1];
                        r.Text = p[2];
                        break;
                    case "PING_VALUE":
                        r.Number = int.Parse(p[1]);
                        break;
                    case "CHAT":
                    case "ICOM_RESERVE_REQ":
                        r.Text = Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
                        break;
                }
            }
            catch { return null; }
            bool opens = r.Kind == "OPEN" || r.Kind == "OPEN_TARGET" || r.Kind == "OPEN_SERIAL";
            if (opens && r.Id.Length == 0) return null;
            if ((opens || r.Kind == "UDP") && (r.Number <= 0 || (r.Kind != "OPEN_SERIAL" && r.Number > 65535))) return null;
            return r;
        }

        private void ControlLoop()
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    string line = control.ReadLine();
                    if (line == null) throw new IOException("Cloud-Verbindung getrennt.");
                    Request r = ParseRequest(line);
                    if (r == null) { log("Ungültige Anfrage vom Techniker: " + line); continue; }
                    Handle(r, line);
                }
            }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested)
                {
                    log("VehicleLink Cloud-Verbindung beendet: " + ex.Message);
                    SetPeer(false);
                }
            }
        }

        /// <summary>
        /// Quick answers go out from the control loop; whatever waits on the car, the serial port
        /// or the ICOM runs on its own task, so pings are never held up.
        /// </summary>
        private void Handle(Request r, string line)
        {
            switch (r.Kind)
            {
                case "PING":
                    control.SendLine("PONG");
                    break;
                case "PEER_ONLINE":
                    SetPeer(true);
                    control.SendLine("AGENT_META|CAP|" + IcomCapability(icomAttrs));
                    control.SendLine("PEER_INFO|" + connectionType);
                    NetUtil.Forget(Task.Run(() => SendEndpoints()));
                    break;
                case "PEER_OFFLINE":
                    SetPeer(false);
                    break;
                case "PEER_PING":
                    control.SendLine("PEER_PONG|" + r.Id + "|" + r.Text);
                    break;
                case "PING_VALUE":
                    Action<int> ping = PingUpdated;
                    if (ping != null) ping(r.Number);
                    break;
                case "CHAT":
                    log("Nachricht vom Techniker: " + r.Text);
                    break;
                case "OPEN":
                case "OPEN_TARGET":
                case "OPEN_SERIAL":
                    NetUtil.Forget(Task.Run(() => OpenTunnel(r)));
                    break;
                case "SLP":
                    NetUtil.Forget(Task.Run(() => AnswerDatagram(r, 427)));
                    break;
                case "UDP":
                    NetUtil.Forget(Task.Run(() => AnswerDatagram(r, r.Number)));
                    break;
                case "ICOM_STATUS_REQ":
                    // The technician polls every 1.8 s; a query still running takes the next one's
                    // place instead of queueing behind it.
                    if (Interlocked.Exchange(ref statusBusy, 1) == 0) NetUtil.Forget(Task.Run(() => AnswerIcomStatus()));
                    break;
                case "ICOM_RESERVE_REQ":
                case "ICOM_RELEASE_REQ":
                case "ICOM_REBOOT_REQ":
                    NetUtil.Forget(Task.Run(() => AnswerIcomAction(r)));
                    break;
                case "ERROR":
                    log("VehicleLink Cloud: " + line);
                    break;
            }
        }

        private void SetPeer(bool online)
        {
            // Only a change is reported: the relay's PEER_OFFLINE right after the session leaves
            // the window at "ready".
            if (peerOnline == online) return;
            peerOnline = online;
            if (online) log("Techniker verbunden.");
            Action<bool> changed = TechnicianStateChanged;
            if (changed != null) changed(online);
        }

        private void SendEndpoints()
        {
            try
            {
                List<string> found = VehicleLinkRemoteEndpointDiscovery.Find(vehicleLocalIp, adapterText, connectionType, log);
                if (found.Count > 0) control.SendLine("PEER_ENDPOINTS|" + string.Join(",", found) + "|ADAPTER=" + localAdapterName);
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("Endpunkt-Suche fehlgeschlagen: " + ex.Message); }
        }

        /// <summary>
        /// The vehicle, or the address the technician names (a head unit); null when it is no
        /// address.
        /// </summary>
        private IPAddress Target(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return vehicleIp;
            IPAddress parsed;
            return IPAddress.TryParse(ip, out parsed) ? parsed : null;
        }

        /// <summary>
        /// OPEN: the vehicle's port; OPEN_TARGET: the named address's port; OPEN_SERIAL: the
        /// K+DCAN port. Then the agent's data connection for the same id, and bytes both ways
        /// until either side closes.
        /// </summary>
        private async Task OpenTunnel(Request r)
        {
            string what = r.Kind == "OPEN_SERIAL" ? adapterText : r.Kind == "OPEN_TARGET" ? r.Ip + ":" + r.Number : adapterText + ":" + r.Number;
            var mine = new List<IDisposable>();
            try
            {
                Stream vehicle;
                if (r.Kind == "OPEN_SERIAL")
                {
                    var serial = new SerialPort(adapterText, r.Number, Parity.None, 8, StopBits.One);
                    Track(mine, serial);
                    serial.Open();
                    vehicle = serial.BaseStream;
                }
                else
                {
                    IPAddress target = Target(r.Kind == "OPEN_TARGET" ? r.Ip : "");
                    if (target == null) throw new Exception("Ungültige Zieladresse.");
                    var tcp = new TcpClient(new IPEndPoint(vehicleLocalIp, 0));
                    Track(mine, tcp);
                    await tcp.ConnectAsync(target, r.Number);
                    tcp.NoDelay = true;
                    vehicle = tcp.GetStream();
                }
                var data = new CloudTlsConnection();
                Track(mine, data);
                data.Connect(host, port);
                data.SendLine("V6|AGENT_DATA|" + SessionId + "|" + token + "|" + r.Id);
                string ack = data.ReadLine();
                if (ack != "OK") throw new Exception("Datentunnel abgelehnt: " + ack);
                await CloudClientEngine.PumpBoth(vehicle, data.Stream);
            }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested) log("Datentunnel " + what + " fehlgeschlagen: " + ex.GetBaseException().Message);
            }
            finally
            {
                lock (open) foreach (IDisposable d in mine) open.Remove(d);
                foreach (IDisposable d in mine) { try { d.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// Registers d for Dispose; after Dispose has run it is closed at once.
        /// </summary>
        private void Track(List<IDisposable> mine, IDisposable d)
        {
            mine.Add(d);
            lock (open) open.Add(d);
            if (cts.IsCancellationRequested) throw new OperationCanceledException();
        }

        /// <summary>
        /// SLP (port 427) and UDP: the datagram goes from the vehicle-side address to the vehicle
        /// (or, for UDP, the given endpoint); the first answer from there goes back.
        /// </summary>
        private void AnswerDatagram(Request r, int targetPort)
        {
            try
            {
                IPAddress target = Target(r.Ip);
                if (target == null) throw new Exception("Ungültige Zieladresse.");
                byte[] reply = null;
                using (var udp = new UdpClient(new IPEndPoint(vehicleLocalIp, 0)))
                {
                    udp.Client.ReceiveTimeout = 2000;
                    udp.Send(r.Data, r.Data.Length, new IPEndPoint(target, targetPort));
                    DateTime until = DateTime.UtcNow.AddMilliseconds(2000);
                    while (reply == null && DateTime.UtcNow < until)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] got;
                        try { got = udp.Receive(ref from); }
                        catch (SocketException) { break; }
                        if (from.Address.Equals(target)) reply = got;
                    }
                }
                if (reply == null) { log((r.Kind == "SLP" ? "SLP" : "UDP " + targetPort) + ": keine Antwort von " + target); return; }
                string b64 = Convert.ToBase64String(reply);
                if (r.Kind == "SLP") control.SendLine("SLP_REPLY|" + r.Id + "|" + target + "|" + b64);
                else control.SendLine("UDP_REPLY|" + r.Id + "|" + targetPort + "|" + b64 + (r.Ip.Length > 0 ? "|" + target : ""));
            }
            catch (Exception ex)
            {
                if (!cts.IsCancellationRequested) log(r.Kind + " " + targetPort + " fehlgeschlagen: " + ex.Message);
            }
        }

        private void AnswerIcomStatus()
        {
            try
            {
                IcomLiveStatus status = IcomControlProtocol.QueryStatus(vehicleLocalIp, adapterText, log);
                control.SendLine("ICOM_STATUS_REPLY|" + (status.Available ? "OK|" + B64(status.RawAttrs) : "ERROR|" + B64(status.Error)));
            }
            catch { }
            finally { Interlocked.Exchange(ref statusBusy, 0); }
        }

        /// <summary>
        /// Reserve keeps the device id and handle for Release; a reboot ends the reservation and,
        /// once accepted, is answered a second time when the ICOM is back.
        /// </summary>
        private void AnswerIcomAction(Request r)
        {
            try
            {
                bool ok;
                string message;
                string reply = r.Kind.Replace("_REQ", "_REPLY");
                lock (icomLock)
                {
                    if (r.Kind == "ICOM_RESERVE_REQ")
                    {
                        string deviceId = IcomLiveStatus.FromAttributes(icomAttrs).DeviceId;
                        if (deviceId.Length == 0) deviceId = IcomControlProtocol.QueryStatus(vehicleLocalIp, adapterText, log).DeviceId;
                        string handle, error;
                        ok = IcomControlProtocol.Reserve(adapterText, deviceId, r.Text, out handle, out error);
                        if (ok) { reservedDeviceId = deviceId; reservedHandle = handle; }
                        message = ok ? "ICOM reserviert für " + r.Text + "." : error;
                    }
                    else if (r.Kind == "ICOM_RELEASE_REQ")
                    {
                        string error;
                        ok = IcomControlProtocol.Release(adapterText, reservedDeviceId, reservedHandle, out error);
                        if (ok) reservedHandle = "";
                        message = ok ? "ICOM freigegeben." : error;
                    }
                    else
                    {
                        ok = IcomControlProtocol.Reboot(adapterText, log, out message);
                        if (ok) reservedHandle = "";
                    }
                }
                if (!ok) log(reply + ": " + message);
                control.SendLine(reply + "|" + (ok ? "OK" : "ERROR") + "|" + B64(message));
                if (ok && r.Kind == "ICOM_REBOOT_REQ") AwaitIcomBack();
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("ICOM " + r.Kind + " fehlgeschlagen: " + ex.Message); }
        }

        /// <summary>
        /// Watches the ICOM's status until it has gone away and answers again (at most two
        /// minutes, while the session lasts), then tells the technician that it is "wieder
        /// online", which renews the reservation there.
        /// </summary>
        private void AwaitIcomBack()
        {
            bool gone = false;
            DateTime until = DateTime.UtcNow.AddMinutes(2);
            while (!cts.IsCancellationRequested && DateTime.UtcNow < until)
            {
                bool up = IcomControlProtocol.QueryStatus(vehicleLocalIp, adapterText, null).Available;
                if (gone && up)
                {
                    log("ICOM nach Neustart wieder online.");
                    control.SendLine("ICOM_REBOOT_REPLY|OK|" + B64("ICOM ist wieder online."));
                    return;
                }
                gone |= !up;
                cts.Token.WaitHandle.WaitOne(1000);
            }
        }

        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Ends the session at the relay (closing the control connection), every tunnel, the aux
        /// pipe, and an ICOM reservation this session still holds.
        /// </summary>
        public void Dispose()
        {
            // Cancelling first lets the loops take the errors from the closes below as shutdown.
            try { cts.Cancel(); } catch { }
            try { if (aux != null) aux.Dispose(); } catch { }
            try { if (control != null) control.Dispose(); } catch { }
            IDisposable[] all;
            lock (open) { all = open.ToArray(); open.Clear(); }
            foreach (IDisposable d in all) { try { d.Dispose(); } catch { } }
            string handle = reservedHandle;
            if (handle.Length > 0)
            {
                reservedHandle = "";
                string error;
                if (!IcomControlProtocol.Release(adapterText, reservedDeviceId, handle, out error)) log("ICOM-Freigabe beim Beenden fehlgeschlagen: " + error);
            }
        }
    }
}
