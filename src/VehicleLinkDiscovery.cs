using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// The agent's search for a way to the vehicle: ICOM (SLP), ENET (HSFZ vehicle identification,
    /// UDP 6811), DoIP (vehicle identification, UDP 13400), THOR/MHD CAN over WLAN and K+DCAN USB.
    /// </summary>
    public static class VehicleLinkDiscovery
    {
        private const int SlpPort = 427;
        private const int HsfzPort = 6811;
        private const int DoipPort = 13400;
        private const int ReplyMs = 1500;
        private static readonly IPAddress SlpMulticast = IPAddress.Parse("239.255.255.253");
        // HSFZ: length 0, control word 0x0011 (vehicle identification).
        private static readonly byte[] HsfzIdentRequest = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x11 };
        // DoIP: version 2, inverse 0xFD, payload type 0x0001 (vehicle identification request), length 0.
        private static readonly byte[] DoipIdentRequest = { 0x02, 0xFD, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Searches every ICOM search adapter at once. An address is listed once, the first of
        /// ICOM, ENET, DoIP, D-CAN that answered there (a gateway that speaks HSFZ and DoIP is
        /// ENET); K+DCAN USB cables come last. Never throws.
        /// </summary>
        public static List<IcomCandidate> FindAll(Action<string> log)
        {
            if (log == null) log = delegate { };
            var result = new List<IcomCandidate>();
            try
            {
                List<AdapterInfo> lans = NetUtil.GetIcomSearchAdapters();
                foreach (AdapterInfo lan in lans) log("Fahrzeugsuche auf " + lan.Name + " / " + lan.Address + " …");
                var searches = new Func<AdapterInfo, List<IcomCandidate>>[]
                {
                    lan => FindIcoms(lan, log),
                    lan => FindByIdentification(lan, HsfzIdentRequest, HsfzPort, ParseHsfzVin, "ENET", "ENET erkannt: ", log),
                    lan => FindByIdentification(lan, DoipIdentRequest, DoipPort, ParseDoipVin, "DOIP", "DoIP erkannt: ", log),
                    lan => FindDcanWifi(lan, log)
                };
                // Tasks in the order search by search, adapter by adapter, so the merge below keeps
                // that priority.
                var tasks = new List<Task<List<IcomCandidate>>>();
                foreach (var search in searches)
                    foreach (AdapterInfo lan in lans)
                    {
                        tasks.Add(Task.Run(() => Guard(search, lan, log)));
                    }
                Task.WaitAll(tasks.ToArray());
                foreach (var task in tasks)
                    foreach (IcomCandidate c in task.Result)
                        if (!result.Any(x => x.Ip == c.Ip)) result.Add(c);
            }
            catch (Exception ex) { log("Fahrzeugsuche Fehler: " + ex.Message); }

            try
            {
                foreach (DcanSerialDevice d in DcanSerialDiscovery.FindAll(log))
                    result.Add(new IcomCandidate { ConnectionType = "DCAN_USB", SerialPortName = d.PortName, FriendlyName = d.DisplayName });
            }
            catch (Exception ex) { log("K+DCAN Suche Fehler: " + ex.Message); }
            return result;
        }

        private static List<IcomCandidate> Guard(Func<AdapterInfo, List<IcomCandidate>> search, AdapterInfo lan, Action<string> log)
        {
            try { return search(lan); }
            catch (Exception ex)
            {
                log("Fahrzeugsuche auf " + lan.Name + " / " + lan.Address + ": " + ex.Message);
                return new List<IcomCandidate>();
            }
        }

        /// <summary>
        /// As MainForm's ICOM search: an SLP service-type request to the SLP multicast group, then
        /// an attribute query to each device that names a BMW ICOM service.
        /// </summary>
        private static List<IcomCandidate> FindIcoms(AdapterInfo lan, Action<string> log)
        {
            var ips = new List<IPAddress>();
            foreach (var reply in Exchange(lan.Address, NetUtil.BuildServiceTypeRequest(), new[] { new IPEndPoint(SlpMulticast, SlpPort) }, 1800))
            {
                string txt = Encoding.ASCII.GetString(reply.Value);
                if ((txt.Contains("service:bmw-vci") || txt.Contains("service:ivm.connector")) && !ips.Contains(reply.Key.Address)) ips.Add(reply.Key.Address);
            }
            var found = new List<IcomCandidate>();
            foreach (IPAddress ip in ips)
            {
                IcomLiveStatus st = IcomControlProtocol.QueryStatus(lan.Address, ip.ToString(), log);
                if (!st.Available || !LooksLikeIcom(st.RawAttrs)) continue;
                var c = new IcomCandidate
                {
                    Ip = ip.ToString(),
                    ConnectionType = "ICOM",
                    DevType = st.DevType,
                    Serial = st.Serial,
                    DevId = st.DevId,
                    Mac = IcomControlProtocol.ExtractAttr(st.RawAttrs, "MacAddress"),
                    RawAttrs = st.RawAttrs
                };
                found.Add(Found(c, lan, "ICOM erkannt: ", log));
            }
            return found;
        }

        private static bool LooksLikeIcom(string attrs)
        {
            return attrs.IndexOf("DevClass=BMW-VCI", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("DevType=ICOM", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("IfhProtocol=RPlus", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("Service=ivm-connector", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// ENET and DoIP: the identification request to the subnet's broadcast and to
        /// 255.255.255.255; every sender of a valid answer is a vehicle, with the VIN it names.
        /// </summary>
        private static List<IcomCandidate> FindByIdentification(AdapterInfo lan, byte[] request, int port, Func<byte[], string> parseVin, string type, string logPrefix, Action<string> log)
        {
            var targets = new List<IPEndPoint> { new IPEndPoint(IPAddress.Broadcast, port) };
            IPAddress directed = DirectedBroadcast(lan.Address, lan.Mask);
            if (directed != null) targets.Insert(0, new IPEndPoint(directed, port));

            var found = new List<IcomCandidate>();
            foreach (var reply in Exchange(lan.Address, request, targets, ReplyMs))
            {
                string vin = parseVin(reply.Value);
                string ip = reply.Key.Address.ToString();
                if (vin == null || found.Any(x => x.Ip == ip)) continue;
                found.Add(Found(new IcomCandidate { Ip = ip, ConnectionType = type, Vin = vin }, lan, logPrefix, log));
            }
            return found;
        }

        /// <summary>
        /// THOR/MHD CAN adapters serve raw D-CAN on TCP 23 of their WLAN access point, the
        /// endpoint EdiabasLib is pointed at (VehicleLinkEdiabasLibDcan.RawEndpoint). Only the
        /// adapter in that subnet tries it.
        /// </summary>
        private static List<IcomCandidate> FindDcanWifi(AdapterInfo lan, Action<string> log)
        {
            var found = new List<IcomCandidate>();
            string[] endpoint = VehicleLinkEdiabasLibDcan.RawEndpoint.Split(':');
            IPAddress ip = IPAddress.Parse(endpoint[1]);
            int port = int.Parse(endpoint[2]);
            AdapterInfo wifi = NetUtil.GetAdapterForIp(ip);
            if (wifi == null || !wifi.Address.Equals(lan.Address)) return found;

            bool open;
            using (var tcp = new TcpClient(new IPEndPoint(lan.Address, 0)))
            {
                Task connect = tcp.ConnectAsync(ip, port);
                NetUtil.Forget(connect);
                try { open = connect.Wait(1000) && tcp.Connected; }
                catch { open = false; }
            }
            if (open) found.Add(Found(new IcomCandidate { Ip = ip.ToString(), ConnectionType = "DCAN" }, lan, "D-CAN WLAN erkannt: ", log));
            return found;
        }

        private static IcomCandidate Found(IcomCandidate c, AdapterInfo lan, string logPrefix, Action<string> log)
        {
            c.LocalAdapterIp = lan.Address.ToString();
            c.LocalAdapterName = lan.Name;
            log(logPrefix + c + " • Netzwerk " + lan.Name + " / " + lan.Address);
            return c;
        }

        /// <summary>
        /// Sends the packet from a socket bound to the adapter to every target and collects the
        /// answers until the time is up. A target that cannot be sent to (no route) is skipped.
        /// </summary>
        private static List<KeyValuePair<IPEndPoint, byte[]>> Exchange(IPAddress local, byte[] packet, IEnumerable<IPEndPoint> targets, int ms)
        {
            var replies = new List<KeyValuePair<IPEndPoint, byte[]>>();
            using (var udp = new UdpClient(new IPEndPoint(local, 0)))
            {
                udp.EnableBroadcast = true;
                try { udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes()); }
                catch { }
                foreach (IPEndPoint target in targets)
                {
                    try { udp.Send(packet, packet.Length, target); }
                    catch (SocketException) { }
                }
                DateTime end = DateTime.Now.AddMilliseconds(ms);
                while (true)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0) break;
                    udp.Client.ReceiveTimeout = left;
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref from);
                        replies.Add(new KeyValuePair<IPEndPoint, byte[]>(from, data));
                    }
                    catch (SocketException ex)
                    {
                        // Windows reports an ICMP port-unreachable of a send on the next receive;
                        // that is skipped, anything else (the timeout) ends the wait.
                        if (ex.SocketErrorCode != SocketError.ConnectionReset) break;
                    }
                }
            }
            return replies;
        }

        /// <summary>
        /// The subnet's directed broadcast, e.g. 169.254.255.255 for 169.254.12.3/16; null when
        /// the subnet has none of its own (/32 or no mask).
        /// </summary>
        public static IPAddress DirectedBroadcast(IPAddress address, IPAddress mask)
        {
            if (address == null || mask == null || address.AddressFamily != AddressFamily.InterNetwork || mask.AddressFamily != AddressFamily.InterNetwork) return null;
            byte[] a = address.GetAddressBytes(), m = mask.GetAddressBytes();
            for (int i = 0; i < 4; i++) a[i] = (byte)(a[i] | ~m[i]);
            var broadcast = new IPAddress(a);
            return broadcast.Equals(address) || broadcast.Equals(IPAddress.Broadcast) ? null : broadcast;
        }

        /// <summary>
        /// VIN from an HSFZ vehicle identification answer: 4-byte length, control word 0x0011,
        /// then ASCII such as "DIAGADR10BMWMAC001A37123456BMWVIN" and the 17-character VIN. Null
        /// when the packet is no such answer (an empty one is the request itself), "" when it names
        /// no VIN.
        /// </summary>
        public static string ParseHsfzVin(byte[] reply)
        {
            if (reply == null || reply.Length < 6 || NetUtil.U16(reply, 4) != 0x0011) return null;
            long length = U32(reply, 0);
            if (length == 0 || length > reply.Length - 6) return null;
            string payload = Encoding.ASCII.GetString(reply, 6, (int)length);
            int i = payload.IndexOf("BMWVIN", StringComparison.Ordinal);
            return i >= 0 && i + 6 + 17 <= payload.Length ? payload.Substring(i + 6, 17) : "";
        }

        /// <summary>
        /// VIN from a DoIP vehicle identification response (payload type 0x0004: VIN 17, logical
        /// address 2, EID 6, GID 6, further action 1, optionally sync status 1). Null when the
        /// packet is no such response, "" when the VIN is not set (only 0x00 or 0xFF bytes).
        /// </summary>
        public static string ParseDoipVin(byte[] reply)
        {
            if (reply == null || reply.Length < 8 + 32 || (reply[0] ^ reply[1]) != 0xFF || NetUtil.U16(reply, 2) != 0x0004) return null;
            long length = U32(reply, 4);
            if (length < 32 || length > reply.Length - 8) return null;
            bool set = false;
            for (int i = 8; i < 8 + 17; i++) if (reply[i] != 0x00 && reply[i] != 0xFF) set = true;
            return set ? Encoding.ASCII.GetString(reply, 8, 17) : "";
        }

        private static long U32(byte[] data, int offset)
        {
            return ((long)data[offset] << 24) | ((long)data[offset + 1] << 16) | ((long)data[offset + 2] << 8) | data[offset + 3];
        }
    }
}
