using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// Adapter lookups and the SLPv2 (RFC 2608) packet helpers the engines share.
    /// </summary>
    public static class NetUtil
    {
        private static readonly string[] VpnWords = { "vpn", "radmin", "teamviewer", "tunnel" };

        /// <summary>
        /// Every IPv4 address of every adapter that is up, the loopback adapter last. An adapter
        /// counts as VPN by its name or description, or by the ranges Radmin (26.x) and
        /// TeamViewer VPN (7.x) hand out.
        /// </summary>
        public static List<AdapterInfo> GetAdapters()
        {
            var result = new List<AdapterInfo>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback))
                {
                    bool loopback = ni.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                    if (ni.OperationalStatus != OperationalStatus.Up && !loopback) continue;
                    string text = (ni.Name + " " + ni.Description).ToLowerInvariant();
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte first = ua.Address.GetAddressBytes()[0];
                        IPAddress mask = ua.IPv4Mask;
                        if (mask == null || mask.Equals(IPAddress.Any)) mask = IPAddress.Parse(loopback ? "255.0.0.0" : "255.255.255.0");
                        result.Add(new AdapterInfo
                        {
                            Name = ni.Name,
                            Address = ua.Address,
                            Mask = mask,
                            IsVpn = !loopback && (VpnWords.Any(text.Contains) || first == 26 || first == 7)
                        });
                    }
                }
            }
            catch { }
            return result;
        }

        private static bool SameSubnet(AdapterInfo a, IPAddress ip)
        {
            byte[] x = a.Address.GetAddressBytes(), y = ip.GetAddressBytes(), m = a.Mask.GetAddressBytes();
            for (int i = 0; i < 4; i++) if ((x[i] & m[i]) != (y[i] & m[i])) return false;
            return true;
        }

        public static AdapterInfo GetAdapterForIp(IPAddress ip)
        {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            return GetAdapters().FirstOrDefault(a => SameSubnet(a, ip));
        }

        /// <summary>
        /// The adapter whose address the system would use towards host; a connected UDP socket
        /// sends nothing, it only picks the route.
        /// </summary>
        public static AdapterInfo GetRouteAdapter(string host, int port)
        {
            try
            {
                var target = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (target == null) return null;
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(target, port);
                    var local = ((IPEndPoint)s.LocalEndPoint).Address;
                    return GetAdapters().FirstOrDefault(a => a.Address.Equals(local));
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Addresses in the adapter's subnet that the neighbour (ARP) table knows.
        /// </summary>
        public static IEnumerable<IPAddress> GetNeighborIps(AdapterInfo adapter)
        {
            var result = new List<IPAddress>();
            if (adapter == null) return result;
            string table = "";
            try
            {
                if (File.Exists("/proc/net/arp")) table = File.ReadAllText("/proc/net/arp");
                else
                {
                    var psi = new ProcessStartInfo("arp", "-a -N " + adapter.Address) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
                    using (var p = Process.Start(psi)) { table = p.StandardOutput.ReadToEnd(); p.WaitForExit(3000); }
                }
            }
            catch { }
            foreach (Match m in Regex.Matches(table, @"(?<![\d.])(\d{1,3}(?:\.\d{1,3}){3})(?![\d.])"))
            {
                IPAddress ip;
                if (!IPAddress.TryParse(m.Groups[1].Value, out ip) || !SameSubnet(adapter, ip)) continue;
                byte[] b = ip.GetAddressBytes();
                // Broadcast and network addresses of the subnet and multicast entries are no peers.
                if (b[3] == 255 || b[3] == 0 || b[0] >= 224 || result.Contains(ip)) continue;
                result.Add(ip);
            }
            return result;
        }

        /// <summary>
        /// The adapters an ICOM can sit behind: every non-VPN adapter.
        /// </summary>
        public static List<AdapterInfo> GetIcomSearchAdapters()
        {
            return GetAdapters().Where(a => !a.IsVpn).ToList();
        }

        /// <summary>
        /// SrvTypeRqst (function 9) for all naming authorities in scope DEFAULT, with the
        /// request-multicast flag set.
        /// </summary>
        public static byte[] BuildServiceTypeRequest()
        {
            byte[] scope = Encoding.ASCII.GetBytes("DEFAULT");
            var body = new List<byte>();
            PutU16(body, 0);
            PutU16(body, 0xFFFF);
            PutU16(body, scope.Length); body.AddRange(scope);
            byte[] packet = BuildSlp(9, (ushort)new Random().Next(1, 65535), "en", body.ToArray());
            packet[5] = 0x20;
            return packet;
        }

        public static byte[] BuildSlp(int function, ushort xid, string lang, byte[] body)
        {
            byte[] langBytes = Encoding.ASCII.GetBytes(lang ?? "");
            var p = new List<byte> { 2, (byte)function, 0, 0, 0, 0, 0, 0, 0, 0 };
            PutU16(p, xid);
            PutU16(p, langBytes.Length); p.AddRange(langBytes);
            p.AddRange(body ?? new byte[0]);
            byte[] packet = p.ToArray();
            SetLength(packet);
            return packet;
        }

        private static void SetLength(byte[] packet)
        {
            packet[2] = (byte)(packet.Length >> 16); packet[3] = (byte)(packet.Length >> 8); packet[4] = (byte)packet.Length;
        }

        public static void PutU16(List<byte> buffer, int value)
        {
            buffer.Add((byte)(value >> 8)); buffer.Add((byte)value);
        }

        public static ushort U16(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        /// <summary>
        /// SLPv2 service, attribute or service-type request.
        /// </summary>
        public static bool IsSlpRequest(byte[] packet)
        {
            return packet != null && packet.Length >= 14 && packet[0] == 2 && (packet[1] == 1 || packet[1] == 6 || packet[1] == 9);
        }

        /// <summary>
        /// Replaces the advertised address in the URL or attribute strings of a service, attribute,
        /// service-type or SA reply and fixes their lengths and the total length. Anything it cannot
        /// read is returned unchanged.
        /// </summary>
        public static byte[] RewriteSlpReply(byte[] reply, string oldIp, string newIp)
        {
            try
            {
                if (reply == null || reply.Length < 14 || reply[0] != 2 || string.IsNullOrEmpty(oldIp) || string.IsNullOrEmpty(newIp) || oldIp == newIp) return reply;
                int pos = 14 + U16(reply, 12);
                var result = new List<byte>(reply.Take(pos));
                Action<int> copy = n => { result.AddRange(reply.Skip(pos).Take(n)); pos += n; };
                Action text = () =>
                {
                    int len = U16(reply, pos);
                    string s = Encoding.ASCII.GetString(reply, pos + 2, len);
                    byte[] b = Encoding.ASCII.GetBytes(Regex.Replace(s, "(?<![0-9])" + Regex.Escape(oldIp) + "(?![0-9])", newIp));
                    PutU16(result, b.Length); result.AddRange(b);
                    pos += 2 + len;
                };
                switch (reply[1])
                {
                    case 2: // SrvRply: error, count, then URL entries
                        int count = U16(reply, pos + 2);
                        copy(4);
                        for (int i = 0; i < count; i++)
                        {
                            copy(3); text();
                            int auths = reply[pos]; copy(1);
                            if (auths != 0) break;
                        }
                        break;
                    case 7: // AttrRply
                    case 10: // SrvTypeRply
                        copy(2); text();
                        break;
                    case 11: // SAAdvert: URL, scopes, attributes
                        text(); text(); text();
                        break;
                }
                copy(reply.Length - pos);
                byte[] packet = result.ToArray();
                SetLength(packet);
                return packet;
            }
            catch { return reply; }
        }

        /// <summary>
        /// Observes a fire-and-forget task's exception so it is never raised as unobserved.
        /// </summary>
        public static void Forget(Task task)
        {
            if (task != null) task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
