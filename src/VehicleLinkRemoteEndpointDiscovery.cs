/*
 * Finds more hosts on a vehicle's Ethernet link. It reads the ARP cache of the LAN interface,
 * keeps addresses that fit that link, and probes each one on the head-unit TCP ports with a 250 ms
 * timeout. Only the ENET and DOIP connection types are probed. The primary address is left out of
 * the returned list of address strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace VelriNia
{
    public static class VehicleLinkRemoteEndpointDiscovery
    {
        /// <summary>
        /// Matches dotted quads that are not part of a longer digit run. Octet ranges are enforced
        /// later by IPAddress.TryParse.
        /// </summary>
        private static readonly Regex Ipv4Regex = new Regex(@"(?<!\d)(?:\d{1,3}\.){3}\d{1,3}(?!\d)", RegexOptions.Compiled);
        private static bool IsLinkLocal(IPAddress ip) { if (ip == null) return false; byte[] b = ip.GetAddressBytes(); return b.Length == 4 && b[0] == 169 && b[1] == 254; }
        private static bool IsSafeCandidate(IPAddress lanIp, IPAddress candidate)
        {
            if (lanIp == null || candidate == null || candidate.Equals(lanIp)) return false;
            byte[] c = candidate.GetAddressBytes();
            if (c.Length != 4 || c[0] == 0 || c[0] == 127 || c[0] >= 224) return false;
            if (IsLinkLocal(lanIp)) return IsLinkLocal(candidate) && !(c[2] == 255 && c[3] == 255);
            byte[] l = lanIp.GetAddressBytes();
            return l.Length == 4 && l[0] == c[0] && l[1] == c[1] && l[2] == c[2];
        }
        private static bool TcpReachable(IPAddress lanIp, IPAddress target, int port, int timeoutMs)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                // Binding to lanIp with an ephemeral port makes the probe leave through that
                // interface. If the bind fails, the OS chooses the route.
                try { client.Client.Bind(new IPEndPoint(lanIp, 0)); } catch { }
                var pending = client.BeginConnect(target, port, null, null);
                // A connect that has not finished within timeoutMs counts as unreachable. The
                // finally block closes the client, which also abandons that connect.
                if (!pending.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                client.EndConnect(pending);
                return client.Connected;
            }
            catch { return false; }
            finally { try { if (client != null) client.Close(); } catch { } }
        }
        private static IEnumerable<IPAddress> ArpCandidates(IPAddress lanIp)
        {
            var result = new List<IPAddress>();
            try
            {
                // "arp -a -N" limits the listing to the given interface. Its header line also
                // contains lanIp, which IsSafeCandidate rejects, and duplicates are skipped.
                string output = CloudPortProxy.Run("arp -a -N " + lanIp);
                foreach (Match m in Ipv4Regex.Matches(output ?? ""))
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(m.Value, out ip) && IsSafeCandidate(lanIp, ip) && !result.Any(x => x.Equals(ip))) result.Add(ip);
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Further addresses beside the vehicle (primaryIp) on a car's Ethernet link, such as the
        /// head unit: ARP neighbours that accept TCP on one of the ports the technician bridges.
        /// </summary>
        public static List<string> Find(IPAddress lanIp, string primaryIp, string connectionType, Action<string> log)
        {
            var found = new List<string>();
            // Only a car's own Ethernet link has such neighbours; an ICOM, a WLAN adapter or the
            // USB cable's route adapter sits on a workshop or home network, which is not probed.
            if (connectionType != "ENET" && connectionType != "DOIP") return found;
            // Any stops at the first port that answers, so each candidate costs at most one 250 ms
            // wait per port. The primary address is compared as text.
            foreach (IPAddress ip in ArpCandidates(lanIp))
                if (ip.ToString() != primaryIp && TechnicianCloudEngine.HeadunitTcpPorts.Any(port => TcpReachable(lanIp, ip, port, 250))) found.Add(ip.ToString());
            if (found.Count > 0 && log != null) log("Weitere Fahrzeug-Endpunkte: " + string.Join(",", found));
            return found;
        }
    }
}
