using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// Vehicle side of the V2 cloud relay, the mirror of CloudClientEngine: it carries the remote
    /// PC's OPEN, SLP and UDP requests to the fixed ICOM from the LAN address.
    /// </summary>
    public class CloudServerEngine : IDisposable
    {
        private readonly string host; private readonly int cloudPort; private readonly string sessionId; private readonly IPAddress lanIp; private readonly string icomIp; private readonly Action<string> log;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly List<IDisposable> open = new List<IDisposable>();
        private CloudTlsConnection control;

        public CloudServerEngine(string host, int cloudPort, string sessionId, IPAddress lanIp, string icomIp, Action<string> log)
        { this.host = host; this.cloudPort = cloudPort; this.sessionId = CloudConfig.NormalizeSession(sessionId); this.lanIp = lanIp; this.icomIp = icomIp; this.log = log; }

        public void Start()
        {
            control = new CloudTlsConnection();
            log("Cloud: TLS-Verbindung zu " + host + ":" + cloudPort + " ...");
            control.Connect(host, cloudPort);
            control.SendLine("V2|SERVER|" + sessionId + "|" + CloudConfig.SessionToken(sessionId));
            string ready = control.ReadLine();
            if (ready == null || !ready.StartsWith("OK")) throw new Exception("Cloud-Server-Anmeldung abgelehnt: " + ready);
            log("TalmeNia Cloud SERVER verbunden • Session " + sessionId + " • ICOM " + icomIp);
            NetUtil.Forget(Task.Run(() => ControlLoop()));
        }

        private void ControlLoop()
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    string line = control.ReadLine();
                    if (line == null) throw new IOException("Cloud-Verbindung getrennt.");
                    var p = line.Split(new char[] { '|' }, 4);
                    int port;
                    if (p[0] == "OPEN" && p.Length >= 3 && int.TryParse(p[2], out port)) { string id = p[1]; NetUtil.Forget(Task.Run(() => OpenTunnel(id, port))); }
                    else if (p[0] == "SLP" && p.Length >= 3) { string id = p[1]; byte[] request = Convert.FromBase64String(p[2]); NetUtil.Forget(Task.Run(() => AnswerUdp(id, 427, request))); }
                    else if (p[0] == "UDP" && p.Length >= 4 && int.TryParse(p[2], out port)) { string id = p[1]; byte[] request = Convert.FromBase64String(p[3]); NetUtil.Forget(Task.Run(() => AnswerUdp(id, port, request))); }
                    else if (p[0] == "PING") control.SendLine("PONG");
                    else if (p[0] == "ERROR") log("Cloud Relay: " + line);
                }
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("Cloud SERVER Verbindung beendet: " + ex.Message); }
        }

        /// <summary>
        /// Connects to the ICOM first, so that a data connection is only opened for a port that
        /// answers.
        /// </summary>
        private async Task OpenTunnel(string id, int port)
        {
            TcpClient icom = null; CloudTlsConnection data = null;
            try
            {
                icom = new TcpClient(new IPEndPoint(lanIp, 0));
                lock (open) open.Add(icom);
                await icom.ConnectAsync(IPAddress.Parse(icomIp), port);
                data = new CloudTlsConnection();
                lock (open) open.Add(data);
                data.Connect(host, cloudPort);
                data.SendLine("V2|DATA|" + sessionId + "|" + CloudConfig.SessionToken(sessionId) + "|" + id + "|SERVER");
                string ack = data.ReadLine();
                if (ack != "OK") throw new Exception("Datentunnel abgelehnt: " + ack);
                log("Cloud TCP Hetzner → ICOM " + icomIp + ":" + port + " verbunden");
                await CloudClientEngine.PumpBoth(icom.GetStream(), data.Stream);
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("Cloud Server TCP " + port + ": " + ex.Message); }
            finally
            {
                lock (open) { open.Remove(icom); open.Remove(data); }
                try { if (icom != null) icom.Close(); } catch { }
                try { if (data != null) data.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Sends the request to the ICOM from the LAN address and answers with the first reply
        /// from that ICOM; SLP on 427 as SLP_REPLY, other ports as UDP_REPLY.
        /// </summary>
        private void AnswerUdp(string id, int port, byte[] request)
        {
            try
            {
                using (var u = new UdpClient(new IPEndPoint(lanIp, 0)))
                {
                    u.Client.ReceiveTimeout = 1400;
                    var icom = new IPEndPoint(IPAddress.Parse(icomIp), port);
                    u.Send(request, request.Length, icom);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply;
                    do reply = u.Receive(ref from); while (!from.Address.Equals(icom.Address));
                    string b64 = Convert.ToBase64String(reply);
                    control.SendLine(port == 427 ? "SLP_REPLY|" + id + "|" + icomIp + "|" + b64 : "UDP_REPLY|" + id + "|" + port + "|" + b64);
                    log((port == 427 ? "Cloud SLP fn=" + request[1] : "Cloud UDP " + port) + " → ICOM " + icomIp + " → Antwort");
                }
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("Cloud UDP " + port + " → ICOM: " + ex.Message); }
        }

        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            try { if (control != null) control.Dispose(); } catch { }
            IDisposable[] all;
            lock (open) { all = open.ToArray(); open.Clear(); }
            foreach (var d in all) try { if (d != null) d.Dispose(); } catch { }
        }
    }
}
