/*
 * Quick reachability test for a vehicle interface: a TCP connect to port 6801 limited to 2.5 s
 * and, for ENET connections, a diagnostic request sent on the same socket to each address in
 * Targets in turn until one returns a voltage. Messages carry a 6-byte header (4-byte big-endian
 * payload length, then a 2-byte type); Frame builds them and ReadExact reads them back. Partial
 * results are kept in Result and reported in one log line.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VelriNia
{
    /// <summary>
    /// Sofort-Statustest beim Hinzufügen eines Fahrzeugs:
    /// TCP 6801 und bei ENET zusätzlich ein Diagnoseversuch, der die
    /// Bordnetzspannung abfragt.
    /// </summary>
    public static class VehicleLinkVehicleTest
    {
        /// <summary>
        /// Fields keep their defaults (-1, false or "") for any step that was not reached.
        /// </summary>
        public sealed class Result
        {
            public string Ip = "";
            public string ConnectionType = "";
            public string Vin = "";
            public bool TcpOk;
            public bool DiagOk;
            public int VoltageMv = -1;
            public int LatencyMs = -1;
            public string Error = "";
            /// <summary>
            /// Non-ENET connections need only the TCP connect; ENET also needs some diagnostic
            /// reply, even one without a voltage.
            /// </summary>
            public bool Ready { get { return TcpOk && (ConnectionType != "ENET" || DiagOk); } }
            public string VoltageText
            {
                get
                {
                    // VoltageMv 12345 gives 12, then 345 / 10 = 34, so "12,34 V"; the third
                    // decimal is truncated, not rounded. A negative value gives "".
                    return VoltageMv >= 0 ? (VoltageMv / 1000) + "," + ((VoltageMv % 1000) / 10).ToString("00") + " V" : "";
                }
            }
        }

        /// <summary>
        /// Tried in this order; the first target that yields a voltage ends the loop.
        /// </summary>
        static readonly int[] Targets = new int[] { 0x12, 0x10, 0x40, 0xDF };
        const int HsfzPort = 6801;
        /// <summary>
        /// Written as the first payload byte of each request and acknowledgement.
        /// </summary>
        const int Tester = 0xF4;

        public static Result Run(IcomCandidate c, Action<string> log)
        {
            Result r = new Result();
            r.Ip = c.Ip ?? "";
            r.ConnectionType = c.ConnectionType ?? "";
            r.Vin = c.Vin ?? "";
            IPAddress ip;
            // An empty or unparsable IP returns at once, without a log line.
            if (!IPAddress.TryParse(r.Ip, out ip)) { r.Error = "keine IP"; return r; }
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (TcpClient cli = new TcpClient())
                {
                    IAsyncResult ar = cli.BeginConnect(ip, HsfzPort, null, null);
                    // Waiting on the handle gives the connect a time limit; on timeout the using
                    // block disposes the client, which ends the pending attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(2500))
                    { r.Error = "Port 6801 antwortet nicht"; return r; }
                    cli.EndConnect(ar);
                    r.TcpOk = true;
                    // Measures the connect time only.
                    r.LatencyMs = (int)sw.ElapsedMilliseconds;
                    // Diagnoseversuch nur bei ENET
                    if (r.ConnectionType == "ENET")
                    {
                        // NoDelay sends the small frames at once; the timeouts keep reads and
                        // writes from blocking indefinitely.
                        cli.NoDelay = true;
                        cli.ReceiveTimeout = 2500;
                        cli.SendTimeout = 2500;
                        NetworkStream ns = cli.GetStream();
                        foreach (int target in Targets)
                        {
                            int v = TryTarget(ns, target, r, log);
                            if (v >= 0) { r.VoltageMv = v; break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after a successful connect leaves Error empty, so the TCP result
                // still stands.
                if (!r.TcpOk) r.Error = ex.Message;
            }
            if (log != null)
                log("[TEST] " + r.Ip + ": Port 6801 " + (r.TcpOk ? "ok " + r.LatencyMs + " ms" : "nicht erreichbar " + r.Error)
                    + (r.ConnectionType == "ENET" ? " • Diagnose " + (r.DiagOk ? "ok" : "keine Antwort") + (r.VoltageMv >= 0 ? " • " + r.VoltageText : "") : ""));
            return r;
        }

        /// <summary>
        /// Returns millivolts or -1. The 3 s deadline is checked only between frames, so a blocked
        /// read can run on for up to the 2.5 s receive timeout.
        /// </summary>
        static int TryTarget(NetworkStream ns, int target, Result r, Action<string> log)
        {
            try
            {
                // Anfrage 01 42 (Bordnetzspannung) an das Zielsteuergerät
                byte[] request = Frame(0x0001, new byte[] { Tester, (byte)target, 0x01, 0x42 });
                ns.Write(request, 0, request.Length);
                ns.Flush();
                DateTime until = DateTime.UtcNow.AddMilliseconds(3000);
                while (DateTime.UtcNow < until)
                {
                    byte[] hdr = ReadExact(ns, 6);
                    if (hdr == null) break;
                    // Big-endian: bytes 00 00 00 04 give a length of 4.
                    int len = (hdr[0] << 24) | (hdr[1] << 16) | (hdr[2] << 8) | hdr[3];
                    int type = (hdr[4] << 8) | hdr[5];
                    // A set top bit makes len negative; both that and lengths over 65535 end this
                    // target before any buffer is allocated.
                    if (len < 0 || len > 65535) break;
                    byte[] pl = ReadExact(ns, len);
                    if (pl == null) break;
                    // Any such frame also counts as diagnostic contact.
                    if (type == 0x0011)   // Frame-Typ 0x11 → mit 0x12 quittieren
                    {
                        byte[] ack = Frame(0x0012, new byte[] { 0x00, Tester });
                        ns.Write(ack, 0, ack.Length);
                        r.DiagOk = true;
                    }
                    else if (type == 0x0001 && pl.Length >= 3)   // ECU-Antwort
                    {
                        r.DiagOk = true;
                        // Bytes 0 and 1 hold the two address bytes; a match needs 41 42 next (the
                        // request's 01 42 with 0x40 added to the first byte), and the value comes
                        // from bytes 4–5, so 30 39 gives 12345 mV.
                        if (pl.Length >= 6 && pl[2] == 0x41 && pl[3] == 0x42)
                            return (pl[4] << 8) | pl[5];          // Spannung in Millivolt
                        // negative Antwort
                        if (pl[2] == 0x7F) return -1;
                    }
                    // sonstige Frames → weiterlesen
                }
            }
            catch (Exception ex)
            {
                // Only the first target's error is logged, so one broken connection yields a
                // single line instead of one per target.
                if (log != null && target == Targets[0]) log("[TEST] 0x" + target.ToString("X2") + ": " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Type 0x0001 with a 4-byte payload gives the header 00 00 00 04 00 01 followed by the
        /// payload.
        /// </summary>
        static byte[] Frame(int type, byte[] payload)
        {
            int n = payload.Length;
            byte[] f = new byte[6 + n];
            f[0] = (byte)(n >> 24); f[1] = (byte)(n >> 16); f[2] = (byte)(n >> 8); f[3] = (byte)n;
            f[4] = (byte)(type >> 8); f[5] = (byte)type;
            Buffer.BlockCopy(payload, 0, f, 6, n);
            return f;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for; returns null when the stream
        /// ends. A read timeout throws instead, which TryTarget catches.
        /// </summary>
        static byte[] ReadExact(NetworkStream ns, int n)
        {
            byte[] b = new byte[n];
            int pos = 0;
            while (pos < n)
            {
                int x = ns.Read(b, pos, n - pos);
                if (x <= 0) return null;
                pos += x;
            }
            return b;
        }
    }
}
