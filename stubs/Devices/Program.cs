// STAND-IN: these are not devices. This program stands in for the vehicle-side interfaces that
// src/ talks to and that cannot be had here: a BMW ICOM, a car on ENET (HSFZ) and a car on DoIP.
// Each answers what its callers in src/ send (MainForm's ICOM search, IcomControlProtocol,
// ServerEngine's SLP relay, VehicleLinkVehicleTest, the ENET/DoIP discovery):
// - ICOM (default 127.0.0.2): SLPv2 on UDP 427, unicast and the multicast group
//   239.255.255.253 joined on the loopback interface (service types, attributes, service URLs);
//   TCP 5302 the connector's SOAP reserve/release and the nVm reboot over HTTP, anything else
//   echoed; TCP 6801, 6802, 13400, 50160, 50161, 52410, 52411, 58000 echo. After a reboot it
//   answers on none of these for RebootSeconds, as a restarting device.
// - ENET car (default 127.0.0.3): HSFZ vehicle identification on UDP 6811, HSFZ diagnosis on
//   TCP 6801 (ECUs 0x10, 0x12, 0x40; the DME 0x12 answers OBD 01 42 with the battery voltage).
// - DoIP car (default 127.0.0.4): DoIP vehicle identification on UDP 13400, TCP 13400 echoes,
//   TCP 6801 as the ENET car.
//
// Start: dotnet stubs/Devices/bin/Debug/net10.0/Devices.dll [icom[=ip]] [enet[=ip]] [doip[=ip]]
//        [vin=<ENET VIN>] [doipvin=<DoIP VIN>]
// Without icom/enet/doip all three run. Binds only to the devices' own 127.0.0.x addresses
// (port 427 needs root) and prints a line with READY once everything listens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia.Stubs
{
    public static class Devices
    {
        // The ICOM's identity as its SLP attributes announce it.
        private const string IcomSerial = "IC2400123";
        private const string IcomDevId = "ICOM-IC2400123";
        private const string IcomMac = "001A37123456";
        private const string EnetMac = "001A37AABBCC";
        private const string DoipMac = "001A37AABBDD";
        private const int BatteryMv = 12600;
        private const string ConnectorNs = "http://www.bmw.com/services/ivm/Connector/v1";
        private static readonly Encoding Latin1 = Encoding.Latin1;
        private static readonly object gate = new object();
        // The connector's reservation: empty while the ICOM is free.
        private static string owner = "", handle = "";
        private static int nextHandle = 1;
        private static string icomIp;
        private const int RebootSeconds = 4;
        // Until then the ICOM is restarting and answers nothing.
        private static DateTime downUntil;

        private static bool Rebooting { get { lock (gate) return DateTime.UtcNow < downUntil; } }

        public static async Task Main(string[] args)
        {
            var picked = new Dictionary<string, string>();
            string enetVin = "WBA3A5C53CF256985", doipVin = "WBA5R1C00LFH12345";
            foreach (string a in args)
            {
                string[] kv = a.Split('=', 2);
                string key = kv[0].ToLowerInvariant();
                if (key == "vin") enetVin = kv[1];
                else if (key == "doipvin") doipVin = kv[1];
                else picked[key] = kv.Length > 1 ? kv[1] : null;
            }
            bool all = picked.Count == 0;
            var up = new List<string>();
            if (all || picked.ContainsKey("icom"))
            {
                icomIp = picked.GetValueOrDefault("icom") ?? "127.0.0.2";
                StartIcom(icomIp);
                up.Add("ICOM " + icomIp);
            }
            if (all || picked.ContainsKey("enet"))
            {
                string ip = picked.GetValueOrDefault("enet") ?? "127.0.0.3";
                byte[] ident = Encoding.ASCII.GetBytes("DIAGADR10BMWMAC" + EnetMac + "BMWVIN" + enetVin);
                Udp(ip, 6811, (q, multicast) => q.Length >= 6 && q[4] == 0x00 && q[5] == 0x11 ? Hsfz(0x0011, ident) : null);
                Tcp(ip, 6801, HsfzDiagnosis);
                up.Add("ENET " + ip + " VIN " + enetVin);
            }
            if (all || picked.ContainsKey("doip"))
            {
                string ip = picked.GetValueOrDefault("doip") ?? "127.0.0.4";
                // Vehicle identification response: VIN, logical address 0x0010, EID, GID, further
                // action 0x00, VIN/GID sync status 0x00.
                var body = new List<byte>(Encoding.ASCII.GetBytes(doipVin)) { 0x00, 0x10 };
                body.AddRange(Convert.FromHexString(DoipMac));
                body.AddRange(Convert.FromHexString(DoipMac));
                body.Add(0x00); body.Add(0x00);
                byte[] announce = Doip(0x0004, body.ToArray());
                Udp(ip, 13400, (q, multicast) => q.Length >= 8 && q[0] == 0x02 && q[1] == 0xFD && q[2] == 0x00 && q[3] == 0x01 ? announce : null);
                Tcp(ip, 13400, c => Echo(c, null, 0));
                Tcp(ip, 6801, HsfzDiagnosis);
                up.Add("DoIP " + ip + " VIN " + doipVin);
            }
            Console.WriteLine("Devices READY " + string.Join(" • ", up));
            await Task.Delay(Timeout.Infinite);
        }

        private static void StartIcom(string ip)
        {
            var unicast = Bound(ip, 427);
            var group = IPAddress.Parse("239.255.255.253");
            var multicast = new UdpClient();
            multicast.ExclusiveAddressUse = false;
            multicast.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            multicast.Client.Bind(new IPEndPoint(group, 427));
            multicast.JoinMulticastGroup(group, IPAddress.Loopback);
            Serve(unicast, unicast, false, SlpAnswer);
            // Requests to the group are answered from the unicast socket, so the reply comes from
            // the ICOM's own address.
            Serve(multicast, unicast, true, SlpAnswer);
            // A restarting ICOM drops every connection at once.
            Func<Func<TcpClient, Task>, Func<TcpClient, Task>> whileUp = handle => c => { if (!Rebooting) return handle(c); c.Close(); return Task.CompletedTask; };
            Tcp(ip, 5302, whileUp(Connector));
            foreach (int port in new[] { 6801, 6802, 13400, 50160, 50161, 52410, 52411, 58000 }) Tcp(ip, port, whileUp(c => Echo(c, null, 0)));
        }

        // ---- SLP (RFC 2608) ----

        private static string Attributes(string url)
        {
            if (url.StartsWith("service:bmw-vci", StringComparison.OrdinalIgnoreCase))
                return "(DevClass=BMW-VCI),(DevType=ICOM_NEXT),(DevId=" + IcomDevId + "),(Serial=" + IcomSerial + "),(MacAddress=" + IcomMac + ")," +
                    "(IfhProtocol=RPlus),(Kl15Voltage=12400),(Kl30Voltage=" + BatteryMv + ")";
            if (url.StartsWith("service:ivm.connector", StringComparison.OrdinalIgnoreCase))
                lock (gate) return "(Service=ivm-connector),(State=" + (owner.Length == 0 ? "free" : "reserved") + "),(Owner=" + owner + ")";
            return null;
        }

        private static byte[] SlpAnswer(byte[] q, bool multicast)
        {
            if (q.Length < 14 || q[0] != 2 || Rebooting) return null;
            int fn = q[1];
            ushort xid = U16(q, 10);
            int o = 14 + U16(q, 12);
            if (o > q.Length) return null;
            string lang = Encoding.ASCII.GetString(q, 14, o - 14);
            var body = new List<byte>();
            if (fn == 9)
            {
                // SrvTypeRqst → SrvTypeRply: error 0, the service types.
                Console.WriteLine("ICOM SLP Diensttypen" + (multicast ? " (Multicast)" : ""));
                PutU16(body, 0);
                PutString(body, "service:bmw-vci,service:ivm.connector");
                return Slp(10, xid, lang, body);
            }
            if (fn != 6 && fn != 1) return null;
            // AttrRqst and SrvRqst both start with the PR list, then the URL or service type.
            ReadString(q, ref o);
            string url = ReadString(q, ref o) ?? "";
            if (fn == 6)
            {
                // AttrRqst → AttrRply: error 0, attribute list, no authentication blocks.
                string attrs = Attributes(url);
                Console.WriteLine("ICOM SLP Attribute " + url);
                if (attrs == null && multicast) return null;
                PutU16(body, 0);
                PutString(body, attrs ?? "");
                body.Add(0);
                return Slp(7, xid, lang, body);
            }
            // SrvRqst → SrvRply: error 0 and one URL entry (reserved, lifetime, URL, no auths)
            // carrying the ICOM's address.
            string type = url.StartsWith("service:bmw-vci", StringComparison.OrdinalIgnoreCase) ? "service:bmw-vci"
                : url.StartsWith("service:ivm.connector", StringComparison.OrdinalIgnoreCase) ? "service:ivm.connector" : null;
            if (type == null && multicast) return null;
            PutU16(body, 0);
            PutU16(body, type == null ? 0 : 1);
            if (type != null)
            {
                body.Add(0);
                PutU16(body, 0xFFFF);
                PutString(body, type + "://" + icomIp);
                body.Add(0);
            }
            return Slp(2, xid, lang, body);
        }

        private static byte[] Slp(int function, ushort xid, string lang, List<byte> body)
        {
            byte[] l = Encoding.ASCII.GetBytes(lang);
            int len = 14 + l.Length + body.Count;
            var p = new List<byte> { 2, (byte)function, (byte)(len >> 16), (byte)(len >> 8), (byte)len, 0, 0, 0, 0, 0 };
            PutU16(p, xid);
            PutU16(p, l.Length);
            p.AddRange(l);
            p.AddRange(body);
            return p.ToArray();
        }

        private static string ReadString(byte[] q, ref int o)
        {
            if (o + 2 > q.Length) return null;
            int n = U16(q, o);
            if (o + 2 + n > q.Length) return null;
            string s = Encoding.ASCII.GetString(q, o + 2, n);
            o += 2 + n;
            return s;
        }

        private static void PutString(List<byte> b, string s)
        {
            byte[] x = Encoding.ASCII.GetBytes(s);
            PutU16(b, x.Length);
            b.AddRange(x);
        }

        private static void PutU16(List<byte> b, int v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }

        private static ushort U16(byte[] b, int o) { return (ushort)((b[o] << 8) | b[o + 1]); }

        // ---- TCP 5302: connector (SOAP) and nVm over HTTP ----

        private static async Task Connector(TcpClient c)
        {
            var s = c.GetStream();
            var buf = new byte[65536];
            int n = await s.ReadAsync(buf);
            if (n <= 0) { c.Close(); return; }
            var raw = new MemoryStream();
            raw.Write(buf, 0, n);
            string text = Latin1.GetString(buf, 0, n);
            if (!text.StartsWith("POST ") && !text.StartsWith("GET ")) { await Echo(c, buf, n); return; }
            int end;
            while ((end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                n = await s.ReadAsync(buf);
                if (n <= 0) { c.Close(); return; }
                raw.Write(buf, 0, n);
                text += Latin1.GetString(buf, 0, n);
            }
            string head = text.Substring(0, end);
            var lengthMatch = Regex.Match(head, @"(?im)^Content-Length:\s*(\d+)");
            int length = lengthMatch.Success ? int.Parse(lengthMatch.Groups[1].Value) : 0;
            // HttpWebRequest asks with "Expect: 100-continue" before it sends the body.
            if (raw.Length - end - 4 < length && Regex.IsMatch(head, @"(?im)^Expect:\s*100-continue"))
                await s.WriteAsync(Latin1.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            while (raw.Length - end - 4 < length)
            {
                n = await s.ReadAsync(buf);
                if (n <= 0) break;
                raw.Write(buf, 0, n);
            }
            // The body is UTF-8, as the client sends it.
            string body = Encoding.UTF8.GetString(raw.GetBuffer(), end + 4, (int)raw.Length - end - 4);
            string path = head.Split(' ')[1];
            string answer = path == "/ivm/services/ConnectorService" ? Soap(body) : path == "/nVm" ? Nvm(body) : null;
            byte[] data = Encoding.UTF8.GetBytes(answer ?? "");
            string status = answer == null ? "404 Not Found" : "200 OK";
            await s.WriteAsync(Latin1.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n\r\n"));
            await s.WriteAsync(data);
            c.Close();
        }

        // Error codes: 1 unknown device, 2 reserved by another owner, 3 wrong reservation handle.
        private static string Soap(string body)
        {
            string device = XmlValue(body, "deviceId");
            string result;
            if (body.Contains("<reserveDevice"))
            {
                string who = XmlValue(body, "owner");
                int error;
                string h = "";
                lock (gate)
                {
                    if (device != IcomDevId) error = 1;
                    else if (owner.Length > 0 && owner != who) error = 2;
                    else
                    {
                        if (owner.Length == 0) { owner = who; handle = "H" + nextHandle++; }
                        h = handle;
                        error = 0;
                    }
                }
                Console.WriteLine("ICOM reserveDevice " + who + " → " + error + " " + h);
                result = "<reserveDeviceResponse xmlns=\"" + ConnectorNs + "\"><error>" + error + "</error>" + (error == 0 ? "<handle>" + h + "</handle>" : "") + "</reserveDeviceResponse>";
            }
            else if (body.Contains("<releaseDevice"))
            {
                int error;
                lock (gate)
                {
                    error = device != IcomDevId ? 1 : handle.Length == 0 || XmlValue(body, "handle") != handle ? 3 : 0;
                    if (error == 0) owner = handle = "";
                }
                Console.WriteLine("ICOM releaseDevice → " + error);
                result = "<releaseDeviceResponse xmlns=\"" + ConnectorNs + "\"><error>" + error + "</error></releaseDeviceResponse>";
            }
            else return null;
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + result + "</s:Body></s:Envelope>";
        }

        private static string Nvm(string body)
        {
            // The multipart field FunctionName: its headers, a blank line, then the name.
            string function = Regex.Match(body, "name=\"FunctionName\"[^\r\n]*\r\n(?:[^\r\n]+\r\n)*\r\n([^\r\n]*)").Groups[1].Value;
            if (function != "nvmRebootDevice") return null;
            // A reboot ends the reservation; the ICOM goes away for a few seconds.
            lock (gate) { owner = handle = ""; downUntil = DateTime.UtcNow.AddSeconds(RebootSeconds); }
            Console.WriteLine("ICOM nvmRebootDevice");
            return "<?xml version='1.0'?><wddxPacket version='1.0'><header/><data><struct>" +
                "<var name='function'><string>nvmRebootDevice</string></var><var name='code'><number>0</number></var>" +
                "</struct></data></wddxPacket>";
        }

        private static string XmlValue(string xml, string name)
        {
            var m = Regex.Match(xml, "<(?:\\w+:)?" + name + "\\b[^>]*>([^<]*)</(?:\\w+:)?" + name + ">");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
        }

        // ---- HSFZ diagnosis (ENET, TCP 6801) ----

        private static readonly int[] Ecus = { 0x10, 0x12, 0x40 };

        private static async Task HsfzDiagnosis(TcpClient c)
        {
            var s = c.GetStream();
            while (true)
            {
                byte[] h = await ReadExact(s, 6);
                if (h == null) break;
                int len = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
                int control = (h[4] << 8) | h[5];
                if (len < 0 || len > 65535) break;
                byte[] p = await ReadExact(s, len);
                if (p == null) break;
                // Only diagnostic frames (source, target, request) are answered; the tester's
                // alive-check answers and the like need nothing.
                if (control != 0x0001 || p.Length < 3) continue;
                // The gateway acknowledges each request by sending it back with control 0x0002.
                await s.WriteAsync(Hsfz(0x0002, p));
                int tester = p[0], target = p[1], sid = p[2];
                // A functional request (0xDF) is answered by the DME alone.
                int ecu = target == 0xDF ? 0x12 : target;
                if (Array.IndexOf(Ecus, ecu) < 0) continue;
                byte[] answer = ecu == 0x12 && p.Length == 4 && sid == 0x01 && p[3] == 0x42
                    ? new byte[] { 0x41, 0x42, BatteryMv >> 8, BatteryMv & 0xFF }   // OBD PID 42: control module voltage in mV
                    : new byte[] { 0x7F, (byte)sid, 0x11 };                         // serviceNotSupported
                var reply = new List<byte> { (byte)ecu, (byte)tester };
                reply.AddRange(answer);
                await s.WriteAsync(Hsfz(0x0001, reply.ToArray()));
            }
            c.Close();
        }

        private static byte[] Hsfz(int control, byte[] payload)
        {
            int n = payload.Length;
            var f = new List<byte> { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n, (byte)(control >> 8), (byte)control };
            f.AddRange(payload);
            return f.ToArray();
        }

        private static byte[] Doip(int type, byte[] payload)
        {
            int n = payload.Length;
            var f = new List<byte> { 0x02, 0xFD, (byte)(type >> 8), (byte)type, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
            f.AddRange(payload);
            return f.ToArray();
        }

        // ---- sockets ----

        private static void Tcp(string ip, int port, Func<TcpClient, Task> handle)
        {
            var listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        try { await handle(c); }
                        catch (Exception) { c.Close(); }
                    });
                }
            });
        }

        private static void Udp(string ip, int port, Func<byte[], bool, byte[]> answer)
        {
            var rx = Bound(ip, port);
            Serve(rx, rx, false, answer);
            // Identification requests go to the broadcast address of loopback's subnet; they are
            // answered from the device's own address.
            Serve(Bound("127.255.255.255", port), rx, true, answer);
        }

        /// <summary>
        /// ReuseAddress lets the engines under test bind the same port on 0.0.0.0 beside the
        /// device's own address, as they would on a PC where the device is another host.
        /// </summary>
        private static UdpClient Bound(string ip, int port)
        {
            var u = new UdpClient();
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            return u;
        }

        private static void Serve(UdpClient rx, UdpClient tx, bool multicast, Func<byte[], bool, byte[]> answer)
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        UdpReceiveResult r = await rx.ReceiveAsync();
                        byte[] reply = answer(r.Buffer, multicast);
                        if (reply != null) await tx.SendAsync(reply, reply.Length, r.RemoteEndPoint);
                    }
                    catch (SocketException) { }
                }
            });
        }

        private static async Task Echo(TcpClient c, byte[] first, int n)
        {
            var s = c.GetStream();
            var buf = first ?? new byte[65536];
            if (first == null) n = await s.ReadAsync(buf);
            while (n > 0)
            {
                await s.WriteAsync(buf.AsMemory(0, n));
                n = await s.ReadAsync(buf);
            }
            c.Close();
        }

        private static async Task<byte[]> ReadExact(NetworkStream s, int n)
        {
            var b = new byte[n];
            int pos = 0;
            while (pos < n)
            {
                int x = await s.ReadAsync(b.AsMemory(pos, n - pos));
                if (x <= 0) return null;
                pos += x;
            }
            return b;
        }
    }
}
