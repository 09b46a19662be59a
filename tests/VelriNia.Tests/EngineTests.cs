/*
 * Runs the relay engines on loopback addresses and talks to them as a diagnostic PC would: UDP
 * service and attribute requests to port 427 built by SlpRequest and sent by Ask, and TCP round
 * trips through the relayed ports by Echo. ServerEngine answers and relays on the vehicle side;
 * ClientEngine captures a remote PC's requests and forwards them to a ServerEngine;
 * CloudServerEngine and CloudClientEngine meet through relay-cloud.example under one session code.
 * Every engine writes through Log into one shared list that the assertions search. The xUnit
 * collection attribute keeps these tests from running in parallel with MainFormTests, which drives
 * the same addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// The relay engines as MainForm.StartEngine builds them, against the ICOM stand-in on
    /// 127.0.0.2 and the relay stand-in on relay-cloud.example:7443.
    /// </summary>
    [Collection("stand-ins")]
    public class EngineTests
    {
        /// <summary>
        /// The TCP ports the engines accept connections on and carry through to the device; the
        /// tests use 6801 and 6802.
        /// </summary>
        private static readonly int[] IcomPorts = { 5302, 6801, 6802, 13400, 50160, 50161, 52410, 52411, 58000 };
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// Log is the callback handed to every engine, which may call it from its own threads, so
        /// each add takes the list's lock.
        /// </summary>
        private void Log(string s) { lock (log) log.Add(s); }

        /// <summary>
        /// An attribute (6) or service (1) request for service:bmw-vci in scope DEFAULT.
        /// </summary>
        internal static byte[] SlpRequest(int function)
        {
            // The body holds an empty previous-responder list, the service URL, the scope list,
            // and two empty trailing fields; service and attribute requests share this layout.
            var body = new List<byte>();
            byte[] url = Encoding.ASCII.GetBytes("service:bmw-vci"), scope = Encoding.ASCII.GetBytes("DEFAULT");
            NetUtil.PutU16(body, 0);
            NetUtil.PutU16(body, url.Length); body.AddRange(url);
            NetUtil.PutU16(body, scope.Length); body.AddRange(scope);
            NetUtil.PutU16(body, 0); NetUtil.PutU16(body, 0);
            // BuildSlp puts the SLP header with the given function and the language tag en in
            // front of the body.
            return NetUtil.BuildSlp(function, 7, "en", body.ToArray());
        }

        /// <summary>
        /// Binds to the from address on a free port so the reply comes back to that address, then
        /// returns the first datagram received from anyone as ASCII.
        /// </summary>
        internal static string Ask(string from, string to, int port, byte[] request)
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                // A missing reply makes Receive throw a SocketException after five seconds instead
                // of hanging the test.
                u.Client.ReceiveTimeout = 5000;
                u.Send(request, request.Length, new IPEndPoint(IPAddress.Parse(to), port));
                var any = new IPEndPoint(IPAddress.Any, 0);
                return Encoding.ASCII.GetString(u.Receive(ref any));
            }
        }

        /// <summary>
        /// Returns what the far end sends back for text, reading exactly as many bytes as were
        /// sent.
        /// </summary>
        internal static string Echo(string ip, int port, string text)
        {
            using (var c = new TcpClient())
            {
                c.Connect(ip, port);
                c.ReceiveTimeout = 15000;
                var s = c.GetStream();
                byte[] b = Encoding.ASCII.GetBytes(text);
                s.Write(b, 0, b.Length);
                var got = new byte[b.Length];
                int n = 0;
                // TCP may deliver the echo in pieces, so reading loops; when the peer closes early
                // the loop stops and the shorter string makes the assertion fail.
                while (n < got.Length) { int r = s.Read(got, n, got.Length - n); if (r <= 0) break; n += r; }
                return Encoding.ASCII.GetString(got, 0, n);
            }
        }

        [Fact]
        public void VpnVehicleSideAnswersSlpWithItsOwnAddressAndRelaysTcp()
        {
            using (var server = new ServerEngine(IPAddress.Parse("127.0.0.10"), IPAddress.Loopback, "127.0.0.2", IcomPorts, Log))
            {
                server.Start();
                string reply = Ask("127.0.0.20", "127.0.0.10", 427, SlpRequest(1));
                Assert.Contains("service:bmw-vci://127.0.0.10", reply);
                Assert.DoesNotContain("127.0.0.2", reply.Replace("127.0.0.20", "").Replace("127.0.0.10", ""));
                // Function 6 asks for attributes, and the device's type string must come back
                // through the engine.
                Assert.Contains("ICOM_NEXT", Ask("127.0.0.20", "127.0.0.10", 427, SlpRequest(6)));
                Assert.Equal("diagnose", Echo("127.0.0.10", 6801, "diagnose"));
            }
        }

        [Fact]
        public void VpnRemotePcCarriesCapturedSlpToTheServerAndBack()
        {
            using (var server = new ServerEngine(IPAddress.Parse("127.0.0.10"), IPAddress.Loopback, "127.0.0.2", IcomPorts, Log))
            using (var client = new ClientEngine(IPAddress.Parse("127.0.0.11"), IPAddress.Parse("127.0.0.10"), Log))
            {
                server.Start();
                client.Start();
                string reply = Ask("127.0.0.11", "127.0.0.11", 427, SlpRequest(1));
                Assert.Contains("service:bmw-vci://127.0.0.10", reply);
                // The client logs each forwarded request with its function number and the target
                // server.
                Assert.Contains(log, l => l.StartsWith("AutoSearch fn=1 → 127.0.0.10"));
            }
        }

        [Fact]
        public void CloudRelayCarriesTcpAndSlpBetweenRemotePcAndVehicle()
        {
            string session = "MC-ABCDEFGHJK";
            // The two engines share nothing but the relay host, port and session code; the remote
            // side exposes IcomPorts on 127.0.0.12.
            var vehicle = new CloudServerEngine("relay-cloud.example", 7443, session, IPAddress.Loopback, "127.0.0.2", Log);
            var remote = new CloudClientEngine("relay-cloud.example", 7443, session, IPAddress.Parse("127.0.0.12"), IcomPorts, Log);
            try
            {
                vehicle.Start();
                remote.Start();
                Assert.Equal("over the relay", Echo("127.0.0.12", 6801, "over the relay"));
                string reply = Ask("127.0.0.12", "127.0.0.12", 427, SlpRequest(1));
                // The remote side answers with its own address, not the vehicle's.
                Assert.Contains("service:bmw-vci://127.0.0.12", reply);

                // STOP at the vehicle closes the remote PC's tunnels; starting again works.
                using (var open = new TcpClient("127.0.0.12", 6802))
                {
                    // The held connection stays open while a second connection proves the 6802
                    // tunnel works.
                    open.ReceiveTimeout = 15000;
                    Assert.Equal("x", Echo("127.0.0.12", 6802, "x"));
                    System.Threading.Thread.Sleep(300);
                    vehicle.Dispose();
                    // A read returning 0 means the remote PC closed the held connection once the
                    // vehicle engine was disposed.
                    Assert.Equal(0, open.GetStream().Read(new byte[1], 0, 1));
                }
                // Only the vehicle side is recreated; the remote engine keeps running, and the
                // echo shows it relays through the new vehicle engine without a restart.
                vehicle = new CloudServerEngine("relay-cloud.example", 7443, session, IPAddress.Loopback, "127.0.0.2", Log);
                vehicle.Start();
                Assert.Equal("again", Echo("127.0.0.12", 6801, "again"));
            }
            finally { vehicle.Dispose(); remote.Dispose(); }
        }
    }
}
