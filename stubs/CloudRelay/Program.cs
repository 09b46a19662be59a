// STAND-IN: this is not the maker's server. It stands in for the VehicleLink cloud relay
// (relay-cloud.example / product.example, TLS port 7443) so the engines in src/ can be run
// against something on this machine. It speaks the relay protocol as the code in src/ does:
// V2 for real (token check, CLIENT/SERVER pairing, line passing, data pairing),
// the V6 agent login (session assignment, PEER_OFFLINE), and it refuses every request that
// carries a licence with ERROR|LICENSE_REVOKED: a stand-in for a licence server never accepts.
//
// Start: dotnet stubs/CloudRelay/bin/Debug/net10.0/CloudRelay.dll [port] [pfx] [pingSeconds]
// Defaults: 7443, stubs/certs/server.pfx (also for an empty pfx argument; empty password, made
// by stubs/setup-stand-ins.sh), 15.
// Listens on 127.0.0.1 only and prints a line with READY once it does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia.Stubs
{
    public static class CloudRelay
    {
        private const string SessionChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The first two fields of every request that carries a licence (or a technician's token).
        private static readonly string[] LicenceRequests = { "V6|TECH", "V6|TECH_VIN", "V6|TECH_DATA", "V7|AUX_TECH", "V6|ACCOUNT", "V6|ACCOUNT_STATUS", "V6|ACCOUNT_RESET" };
        private static readonly object gate = new object();
        // V2 control connections by session: [0] = CLIENT, [1] = SERVER.
        private static readonly Dictionary<string, Conn[]> v2 = new Dictionary<string, Conn[]>();
        // V2 data connections waiting for their other side, by "S|id".
        private static readonly Dictionary<string, (string Role, Conn Conn)> pendingData = new Dictionary<string, (string, Conn)>();
        // V6 agent sessions: S -> token.
        private static readonly Dictionary<string, string> agents = new Dictionary<string, string>();
        // Control connections that get the relay's PING.
        private static readonly List<Conn> controls = new List<Conn>();
        private static X509Certificate2 cert;

        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7443;
            string pfx = args.Length > 1 && args[1].Length > 0 ? args[1] : Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "certs", "server.pfx");
            int pingMs = (args.Length > 2 ? int.Parse(args[2]) : 15) * 1000;
            cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, "");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            using var pinger = new Timer(delegate
            {
                Conn[] all;
                lock (gate) all = controls.ToArray();
                foreach (Conn c in all) c.TrySend("PING");
            }, null, pingMs, pingMs);
            Console.WriteLine("CloudRelay READY 127.0.0.1:" + port);
            while (true)
            {
                TcpClient tcp = await listener.AcceptTcpClientAsync();
                _ = Handle(tcp);
            }
        }

        private static async Task Handle(TcpClient tcp)
        {
            var c = new Conn(tcp);
            try
            {
                await c.Stream.AuthenticateAsServerAsync(cert);
                string first = await c.ReadLine();
                if (first == null) { c.Close(); return; }
                string[] p = first.Split('|');
                string kind = p.Length > 1 ? p[0] + "|" + p[1] : first;
                if (Array.IndexOf(LicenceRequests, kind) >= 0) Refuse(c, "LICENSE_REVOKED", kind);
                else if (kind == "V2|CLIENT" || kind == "V2|SERVER") await V2Control(c, p);
                else if (kind == "V2|DATA") await V2Data(c, p);
                else if (kind == "V6|AGENT") await Agent(c, p);
                else if (kind == "V6|AGENT_DATA" || kind == "V7|AUX_AGENT") await AgentData(c, p);
                else Refuse(c, "BAD_REQUEST", kind);
            }
            catch
            {
                c.Close();
            }
        }

        private static void Refuse(Conn c, string code, string kind)
        {
            Console.WriteLine("ERROR|" + code + " für " + kind);
            c.TrySend("ERROR|" + code);
            c.Close();
        }

        private static bool TokenOk(string session, string token)
        {
            return CloudConfig.IsValidSession(session) && token == CloudConfig.SessionToken(session);
        }

        /// <summary>
        /// V2|CLIENT|S|T or V2|SERVER|S|T: one of each per session; each line goes unchanged to the
        /// other side (dropped while there is none), except PONG.
        /// </summary>
        private static async Task V2Control(Conn c, string[] p)
        {
            if (p.Length != 4) { Refuse(c, "BAD_REQUEST", p[0] + "|" + p[1]); return; }
            string s = CloudConfig.NormalizeSession(p[2]);
            if (!TokenOk(s, p[3])) { Refuse(c, "BAD_TOKEN", "V2|" + p[1]); return; }
            int me = p[1] == "CLIENT" ? 0 : 1;
            lock (gate)
            {
                if (!v2.TryGetValue(s, out Conn[] pair)) v2[s] = pair = new Conn[2];
                if (pair[me] == null)
                {
                    pair[me] = c;
                    controls.Add(c);
                    // Sent before the peer can see this connection, so OK is the first line.
                    c.Send("OK");
                }
                else me = -1;
            }
            if (me < 0) { Refuse(c, "ROLE_IN_USE", "V2|" + p[1]); return; }
            try
            {
                string line;
                while ((line = await c.ReadLine()) != null)
                {
                    if (line == "PONG") continue;
                    Conn peer;
                    lock (gate) peer = v2[s][1 - me];
                    peer?.TrySend(line);
                }
            }
            finally
            {
                lock (gate)
                {
                    controls.Remove(c);
                    Conn[] pair = v2[s];
                    if (pair[me] == c) pair[me] = null;
                    if (pair[0] == null && pair[1] == null) v2.Remove(s);
                }
                c.Close();
            }
        }

        /// <summary>
        /// V2|DATA|S|T|id|CLIENT and ...|SERVER, in either order: both get exactly OK, then the
        /// byte streams are joined. A side left alone for 30 s gets ERROR|DATA_TIMEOUT.
        /// </summary>
        private static async Task V2Data(Conn c, string[] p)
        {
            if (p.Length != 6) { Refuse(c, "BAD_REQUEST", "V2|DATA"); return; }
            string s = CloudConfig.NormalizeSession(p[2]);
            if (!TokenOk(s, p[3])) { Refuse(c, "BAD_TOKEN", "V2|DATA"); return; }
            if (p[5] != "CLIENT" && p[5] != "SERVER") { Refuse(c, "BAD_ROLE", "V2|DATA"); return; }
            string key = s + "|" + p[4];
            Conn other = null;
            bool duplicate = false;
            lock (gate)
            {
                if (!pendingData.TryGetValue(key, out var waiting)) pendingData[key] = (p[5], c);
                else if (waiting.Role == p[5]) duplicate = true;
                else { pendingData.Remove(key); other = waiting.Conn; }
            }
            if (duplicate) { Refuse(c, "ROLE_IN_USE", "V2|DATA"); return; }
            if (other == null)
            {
                await Task.Delay(30000);
                bool stale;
                lock (gate) stale = pendingData.TryGetValue(key, out var w) && w.Conn == c && pendingData.Remove(key);
                if (stale) Refuse(c, "DATA_TIMEOUT", "V2|DATA");
                return;
            }
            other.Send("OK");
            c.Send("OK");
            Task a = other.Stream.CopyToAsync(c.Stream);
            Task b = c.Stream.CopyToAsync(other.Stream);
            await Task.WhenAny(a, b);
            other.Close();
            c.Close();
        }

        /// <summary>
        /// V6|AGENT|vin|version|type: a new session; the technician never comes, so the agent is
        /// told PEER_OFFLINE once and then only gets PING.
        /// </summary>
        private static async Task Agent(Conn c, string[] p)
        {
            if (p.Length != 5) { Refuse(c, "BAD_REQUEST", "V6|AGENT"); return; }
            string s;
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (gate)
            {
                do s = RandomNumberGenerator.GetString(SessionChars, 10); while (agents.ContainsKey(s));
                agents[s] = token;
                controls.Add(c);
                c.Send("SESSION|" + s + "|" + token);
                c.Send("PEER_OFFLINE");
            }
            try
            {
                // Lines for a technician who is not there, and PONG: nothing to do.
                while (await c.ReadLine() != null) { }
            }
            finally
            {
                lock (gate) { agents.Remove(s); controls.Remove(c); }
                c.Close();
            }
        }

        /// <summary>
        /// V6|AGENT_DATA|S|token|id and V7|AUX_AGENT|S|token|channel|1: checked, then left waiting
        /// for a technician's side that never comes (until the agent closes them).
        /// </summary>
        private static async Task AgentData(Conn c, string[] p)
        {
            string kind = p[0] + "|" + p[1];
            if (p.Length != (p[0] == "V6" ? 5 : 6)) { Refuse(c, "BAD_REQUEST", kind); return; }
            bool known;
            lock (gate) known = agents.TryGetValue(p[2], out string token) && token == p[3];
            if (!known) { Refuse(c, "BAD_TOKEN", kind); return; }
            var one = new byte[1];
            while (await c.Stream.ReadAsync(one, 0, 1) > 0) { }
            c.Close();
        }

        /// <summary>
        /// One TLS connection: lines in and out (UTF-8, "\n"), never reading past a line's end.
        /// </summary>
        private sealed class Conn
        {
            public readonly SslStream Stream;
            private readonly TcpClient tcp;
            private readonly object writeLock = new object();

            public Conn(TcpClient tcp)
            {
                this.tcp = tcp;
                Stream = new SslStream(tcp.GetStream());
            }

            /// <summary>The next line without its "\r\n"; null at the end of the stream.</summary>
            public async Task<string> ReadLine()
            {
                var bytes = new List<byte>();
                var one = new byte[1];
                while (true)
                {
                    if (await Stream.ReadAsync(one, 0, 1) == 0) return null;
                    if (one[0] == (byte)'\n') break;
                    bytes.Add(one[0]);
                }
                return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            }

            public void Send(string line)
            {
                byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                lock (writeLock) Stream.Write(b, 0, b.Length);
            }

            /// <summary>Send, closing the connection when that fails.</summary>
            public void TrySend(string line)
            {
                try { Send(line); } catch { Close(); }
            }

            public void Close()
            {
                try { Stream.Dispose(); } catch { }
                try { tcp.Close(); } catch { }
            }
        }
    }
}
