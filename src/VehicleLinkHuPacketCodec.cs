using System;
using System.Net;
using System.Net.NetworkInformation;

namespace VelriNia
{
    /// <summary>
    /// Reine Paketlogik des HU Packet-Proxys: Ethernet-II-Rahmen (14-Byte-Kopf), ARP (RFC 826)
    /// und IPv4/UDP mit Prüfsummen. Alle Mehrbyte-Felder sind Big Endian.
    /// </summary>
    internal static class VehicleLinkHuPacketCodec
    {
        public static readonly IPAddress Hu99 = IPAddress.Parse(VehicleLinkVirtualDcanAdapter.HuIpJacinto);
        public static readonly IPAddress Hu119 = IPAddress.Parse(VehicleLinkVirtualDcanAdapter.HuIpOmap);
        public static readonly byte[] ProxyMac = PhysicalAddress.Parse(VehicleLinkVirtualDcanAdapter.HuProxyMacText).GetAddressBytes();

        // Die einzige lokale Adresse des HU-TAP; Antworten aus dem Fahrzeug gehen an sie.
        public const string TechnicianIp = VehicleLinkVirtualDcanAdapter.HuLocalIp;

        private const int EthHeader = 14;
        private const int ArpLength = 28;

        /// <summary>
        /// Returns the first inner exception of (nested) AggregateExceptions, as tasks wrap them.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// True for an Ethernet/IPv4 ARP request (operation 1) whose target protocol address is
        /// <paramref name="target"/>.
        /// </summary>
        public static bool IsArpRequestFor(byte[] frame, int length, IPAddress target)
        {
            IPAddress asked;
            return target != null && TryArpRequestTarget(frame, length, out asked) && asked.Equals(target);
        }

        /// <summary>
        /// True for an ARP request for an address in 169.254.1.0/24, the Entry-Evo head-unit net
        /// that ConfigureHuIp routes onto the HU-TAP as well; <paramref name="target"/> is the
        /// asked address.
        /// </summary>
        public static bool IsArpRequestInEntryEvo(byte[] frame, int length, out IPAddress target)
        {
            if (TryArpRequestTarget(frame, length, out target) && IsEntryEvo(target.GetAddressBytes(), 0)) return true;
            target = null;
            return false;
        }

        private static bool TryArpRequestTarget(byte[] frame, int length, out IPAddress target)
        {
            target = null;
            if (frame == null || length < EthHeader + ArpLength || length > frame.Length) return false;
            // EtherType 0x0806, hardware type 1 (Ethernet), protocol 0x0800 (IPv4), sizes 6 and 4,
            // operation 1 (request).
            if (NetUtil.U16(frame, 12) != 0x0806 || NetUtil.U16(frame, 14) != 1 || NetUtil.U16(frame, 16) != 0x0800 ||
                frame[18] != 6 || frame[19] != 4 || NetUtil.U16(frame, 20) != 1) return false;
            byte[] tpa = new byte[4];
            Buffer.BlockCopy(frame, 38, tpa, 0, 4);
            target = new IPAddress(tpa);
            return true;
        }

        /// <summary>
        /// Builds the ARP reply "<paramref name="ip"/> is at <paramref name="mac"/>" to the asker
        /// of <paramref name="request"/>, padded to the 60-byte Ethernet minimum.
        /// </summary>
        public static byte[] BuildArpReply(byte[] request, int length, IPAddress ip, byte[] mac)
        {
            if (request == null || length < EthHeader + ArpLength || length > request.Length ||
                ip == null || mac == null || mac.Length != 6) return null;
            byte[] spa = ip.GetAddressBytes();
            if (spa.Length != 4) return null;
            byte[] f = new byte[60];
            Buffer.BlockCopy(request, 22, f, 0, 6);     // Ziel: Absender-MAC der Anfrage
            Buffer.BlockCopy(mac, 0, f, 6, 6);
            f[12] = 0x08; f[13] = 0x06;
            f[15] = 1;                                  // Hardware Ethernet
            f[16] = 0x08;                               // Protokoll IPv4
            f[18] = 6; f[19] = 4;
            f[21] = 2;                                  // Operation: Antwort
            Buffer.BlockCopy(mac, 0, f, 22, 6);
            Buffer.BlockCopy(spa, 0, f, 28, 4);
            Buffer.BlockCopy(request, 22, f, 32, 10);   // Absender-MAC und -IP der Anfrage
            return f;
        }

        /// <summary>
        /// Returns the IPv4 packet carried by an Ethernet II frame, cut to the IPv4 total length so
        /// Ethernet padding is not passed on; null for anything else or a malformed header.
        /// </summary>
        public static byte[] ExtractIpv4(byte[] frame, int length)
        {
            if (frame == null || length < EthHeader + 20 || length > frame.Length) return null;
            if (NetUtil.U16(frame, 12) != 0x0800 || (frame[EthHeader] >> 4) != 4) return null;
            int ihl = (frame[EthHeader] & 0xf) * 4;
            int total = NetUtil.U16(frame, EthHeader + 2);
            if (ihl < 20 || total < ihl || total > length - EthHeader) return null;
            byte[] ip = new byte[total];
            Buffer.BlockCopy(frame, EthHeader, ip, 0, total);
            return ip;
        }

        /// <summary>
        /// True when the destination is a head unit: .99, .119 or the Entry-Evo net
        /// 169.254.1.0/24, the addresses whose ARP the proxy answers.
        /// </summary>
        public static bool IsHuDestination(byte[] ip)
        {
            if (!IsIpv4(ip)) return false;
            byte[] dst = new byte[4];
            Buffer.BlockCopy(ip, 16, dst, 0, 4);
            IPAddress a = new IPAddress(dst);
            return a.Equals(Hu99) || a.Equals(Hu119) || IsEntryEvo(ip, 16);
        }

        /// <summary>
        /// True when the destination is the technician's HU-TAP address (TechnicianIp).
        /// </summary>
        public static bool IsTechnicianDestination(byte[] ip)
        {
            if (!IsIpv4(ip)) return false;
            byte[] dst = new byte[4];
            Buffer.BlockCopy(ip, 16, dst, 0, 4);
            return new IPAddress(dst).ToString() == TechnicianIp;
        }

        /// <summary>
        /// True for a TCP segment with SYN, FIN or RST set: connection set-up and tear-down, which
        /// the proxy logs.
        /// </summary>
        public static bool IsTcpControl(byte[] ip)
        {
            if (!IsIpv4(ip) || ip[9] != 6) return false;
            int ihl = (ip[0] & 0xf) * 4;
            if (ihl < 20 || ip.Length < ihl + 14) return false;
            return (ip[ihl + 13] & 0x07) != 0;
        }

        /// <summary>
        /// One log line for an IPv4 packet, e.g. "TCP 169.254.199.1:50000 → 169.254.199.99:22
        /// [SYN] • 60 B". Never throws.
        /// </summary>
        public static string Describe(byte[] ip)
        {
            try
            {
                if (!IsIpv4(ip)) return "kein IPv4 • " + (ip == null ? 0 : ip.Length) + " B";
                int ihl = (ip[0] & 0xf) * 4;
                string src = ip[12] + "." + ip[13] + "." + ip[14] + "." + ip[15];
                string dst = ip[16] + "." + ip[17] + "." + ip[18] + "." + ip[19];
                int proto = ip[9];
                if ((proto == 6 || proto == 17) && ihl >= 20 && ip.Length >= ihl + (proto == 6 ? 14 : 8))
                {
                    string text = (proto == 6 ? "TCP " : "UDP ") + src + ":" + NetUtil.U16(ip, ihl) + " → " + dst + ":" + NetUtil.U16(ip, ihl + 2);
                    if (proto == 6)
                    {
                        int fl = ip[ihl + 13];
                        string flags = ((fl & 0x02) != 0 ? "SYN," : "") + ((fl & 0x10) != 0 ? "ACK," : "") +
                                       ((fl & 0x01) != 0 ? "FIN," : "") + ((fl & 0x04) != 0 ? "RST," : "") +
                                       ((fl & 0x08) != 0 ? "PSH," : "");
                        if (flags.Length > 0) text += " [" + flags.TrimEnd(',') + "]";
                    }
                    return text + " • " + ip.Length + " B";
                }
                return (proto == 1 ? "ICMP " : "IP-Protokoll " + proto + " ") + src + " → " + dst + " • " + ip.Length + " B";
            }
            catch (Exception ex)
            {
                return "Paket nicht lesbar • " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Wraps an IPv4 packet in an Ethernet II frame from <paramref name="srcMac"/> to
        /// <paramref name="dstMac"/>; null when it is no IPv4 packet or exceeds the 1500-byte
        /// Ethernet MTU.
        /// </summary>
        public static byte[] WrapIpv4(byte[] ip, byte[] dstMac, byte[] srcMac)
        {
            if (!IsIpv4(ip) || ip.Length > 1500 || dstMac == null || dstMac.Length != 6 ||
                srcMac == null || srcMac.Length != 6) return null;
            byte[] f = new byte[EthHeader + ip.Length];
            Buffer.BlockCopy(dstMac, 0, f, 0, 6);
            Buffer.BlockCopy(srcMac, 0, f, 6, 6);
            f[12] = 0x08; f[13] = 0x00;
            Buffer.BlockCopy(ip, 0, f, EthHeader, ip.Length);
            return f;
        }

        /// <summary>
        /// Builds an IPv4/UDP packet (TTL 64, DF, no options) with valid header and UDP checksums;
        /// null for an address that is not IPv4 text, a port out of range or an oversize payload.
        /// </summary>
        public static byte[] BuildUdpReply(string srcIp, int srcPort, string dstIp, int dstPort, byte[] payload)
        {
            IPAddress src, dst;
            if (!IPAddress.TryParse(srcIp ?? "", out src) || !IPAddress.TryParse(dstIp ?? "", out dst)) return null;
            byte[] s = src.GetAddressBytes(), d = dst.GetAddressBytes();
            if (s.Length != 4 || d.Length != 4) return null;
            if (srcPort < 0 || srcPort > 65535 || dstPort < 0 || dstPort > 65535) return null;
            if (payload == null) payload = new byte[0];
            int udpLen = 8 + payload.Length;
            int total = 20 + udpLen;
            if (total > 65535) return null;

            byte[] p = new byte[total];
            p[0] = 0x45;                                // Version 4, IHL 5
            Put16(p, 2, total);
            p[6] = 0x40;                                // Don't Fragment, ID 0 (RFC 6864)
            p[8] = 64;
            p[9] = 17;
            Buffer.BlockCopy(s, 0, p, 12, 4);
            Buffer.BlockCopy(d, 0, p, 16, 4);
            Put16(p, 10, Checksum(p, 0, 20, 0));

            Put16(p, 20, srcPort);
            Put16(p, 22, dstPort);
            Put16(p, 24, udpLen);
            Buffer.BlockCopy(payload, 0, p, 28, payload.Length);
            // Pseudo-header: source, destination, protocol 17 and UDP length; a computed 0 is sent
            // as 0xFFFF because 0 means "no checksum".
            uint pseudo = (uint)(NetUtil.U16(s, 0) + NetUtil.U16(s, 2) + NetUtil.U16(d, 0) + NetUtil.U16(d, 2) + 17 + udpLen);
            int udpSum = Checksum(p, 20, udpLen, pseudo);
            Put16(p, 26, udpSum == 0 ? 0xFFFF : udpSum);
            return p;
        }

        // Internet checksum (RFC 1071): ones' complement of the ones' complement sum of 16-bit
        // words, an odd last byte padded with zero.
        private static int Checksum(byte[] b, int offset, int count, uint sum)
        {
            int i = 0;
            for (; i + 1 < count; i += 2) sum += NetUtil.U16(b, offset + i);
            if (i < count) sum += (uint)(b[offset + i] << 8);
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            return (int)(~sum & 0xFFFF);
        }

        private static bool IsIpv4(byte[] ip)
        {
            return ip != null && ip.Length >= 20 && (ip[0] >> 4) == 4;
        }

        private static bool IsEntryEvo(byte[] b, int at)
        {
            return b[at] == 169 && b[at + 1] == 254 && b[at + 2] == 1;
        }

        private static void Put16(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 8);
            b[at + 1] = (byte)v;
        }
    }
}
