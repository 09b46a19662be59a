/*
 * Bridges IPv4 traffic between a TAP adapter and a cloud stream. RunAsync starts two loops.
 * TapToCloud answers frames the codec matches as ARP requests for the proxy or lease addresses,
 * and forwards IPv4 packets bound for the headunit or lease address through the framing helper.
 * CloudToTap keeps only packets the codec addresses to the technician, may rewrite identification
 * reply sources, wraps them in Ethernet and writes them to the TAP. SetHuLease installs a /32
 * netsh route that Dispose removes, and the shared CancellationTokenSource ends both loops at
 * their next iteration and blocks route changes after Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    // Technician-Pfad: leitet IPv4-Pakete zwischen dem HU-TAP-Adapter und dem Cloud-Stream
    // weiter, beantwortet ARP-Anfragen für die Proxy-Adressen auf der TAP-Ebene und schreibt
    // bei Bedarf die Quelladresse von Identifikationsantworten um.
    internal sealed class VehicleLinkHuTechnicianPacketProxy : IDisposable
    {
        /// <summary>
        /// Opened in the constructor and owned by this object, which releases it in Dispose.
        /// </summary>
        private readonly VehicleLinkTapDevice tap;
        /// <summary>
        /// Read only by CloudToTap and written only through WritePacket; Dispose does not close it.
        /// </summary>
        private readonly Stream cloud;
        private readonly Action<string> log;
        // Zähler für Paketstatistik und TAP-Schreibfehler. Schreibfehler führen bewusst
        // NICHT zum Abbruch, sie werden nur gezählt und protokolliert.
        private long txPackets;
        private long rxPackets;
        private long txBytes;
        private long rxBytes;
        /// <summary>
        /// Incremented with Interlocked; its running value also throttles the error log in
        /// SafeTapWrite.
        /// </summary>
        private int tapWriteErrors;
        /// <summary>
        /// Used both to open the TAP and as the interface= argument of every netsh route command.
        /// </summary>
        private readonly int tapIfIndex;         // konfigurierter VehicleLinkHU-Tap-Index
        // Adresse der Headunit, für die eine Host-Route über den TAP gesetzt wird.
        private volatile IPAddress huLeaseIp;
        /// <summary>
        /// Set only after all three netsh calls in SetHuLease return without throwing; it decides
        /// whether a later SetHuLease or Dispose deletes a route.
        /// </summary>
        private volatile bool leaseRouteAdded;

        /// <summary>
        /// Read once per packet in RewriteIdentReply; while null, no reply is rewritten.
        /// </summary>
        public IPAddress IdentReplySourceIp;
        /// <summary>
        /// Flag of 0 or 1 set with Interlocked.Exchange, so only the first rewrite is logged.
        /// </summary>
        private int identRewriteLogged;

        /// <summary>
        /// An exception from VehicleLinkTapDevice.Open propagates out of the constructor before the
        /// other fields are set.
        /// </summary>
        public VehicleLinkHuTechnicianPacketProxy(int tapIfIndex, Stream cloud, Action<string> log)
        {
            tap = VehicleLinkTapDevice.Open(tapIfIndex);
            this.tapIfIndex = tapIfIndex;
            this.cloud = cloud;
            this.log = log;
        }

        // Setzt die Headunit-Adresse und legt eine IPv4-Host-Route über den TAP-Index an,
        // damit Pakete an diese Adresse über den Headunit-Tunnel laufen.
        public void SetHuLease(IPAddress lease)
        {
            // Non-IPv4 addresses are ignored, and repeating the current address runs no netsh
            // command.
            if (lease == null || lease.AddressFamily != AddressFamily.InterNetwork) return;
            if (huLeaseIp != null && huLeaseIp.Equals(lease)) return;
            IPAddress previous = huLeaseIp;
            huLeaseIp = lease;
            // After Dispose has cancelled, the new address is still stored, but no route is
            // changed.
            if (cts.IsCancellationRequested) return;
            try
            {
                // The route of an earlier address goes first, since Dispose removes only the
                // latest one.
                if (leaseRouteAdded && previous != null)
                    Netsh(string.Concat("interface ipv4 delete route prefix=", previous, "/32 interface=", tapIfIndex));
                // Clears any existing route for the same prefix on this interface, so the add
                // starts from a known state.
                Netsh(string.Concat(
                    "interface ipv4 delete route prefix=", lease, "/32 interface=", tapIfIndex));
                // store=active keeps the route out of the persistent store.
                Netsh(string.Concat(
                    "interface ipv4 add route prefix=",
                    lease, "/32 interface=", tapIfIndex,
                    " store=active"));
                leaseRouteAdded = true;
                log("[HU PACKET] Headunit-Adresse " + lease + " wird über den Headunit-Tunnel geleitet (Route via HU-TAP).");
            }
            catch (Exception ex)
            {
                log("[HU PACKET] Route zu " + lease + " nicht gesetzt • " + VehicleLinkHuPacketCodec.Unwrap(ex).Message);
            }
        }

        /// <summary>
        /// Runs netsh hidden, drains and discards both output streams, then waits up to 5 seconds;
        /// the exit code is not read, so only failures to start the process throw.
        /// </summary>
        private static void Netsh(string args)
        {
            ProcessStartInfo p = new ProcessStartInfo("netsh.exe", args);
            p.UseShellExecute = false; p.CreateNoWindow = true;
            p.RedirectStandardOutput = true; p.RedirectStandardError = true;
            using (Process proc = Process.Start(p))
            {
                proc.StandardOutput.ReadToEnd(); proc.StandardError.ReadToEnd();
                proc.WaitForExit(5000);
            }
        }

        private bool IsLeaseDestination(byte[] ip)
        {
            IPAddress lease = huLeaseIp;
            if (lease == null || ip == null || ip.Length < 20 || (ip[0] >> 4) != 4) return false;
            byte[] b = lease.GetAddressBytes();
            return ip[16] == b[0] && ip[17] == b[1] && ip[18] == b[2] && ip[19] == b[3];
        }

        /// <summary>
        /// A null frame returns false without counting; any write exception is counted, swallowed
        /// and logged for errors 1 to 5 and then every 250th (250, 500, …).
        /// </summary>
        private async Task<bool> SafeTapWrite(byte[] frame, string what)
        {
            if (frame == null) return false;
            try { await tap.WriteAsync(frame); return true; }
            catch (Exception ex)
            {
                int err = Interlocked.Increment(ref tapWriteErrors);
                if (err <= 5 || err % 250 == 0)
                {
                    Exception first = VehicleLinkHuPacketCodec.Unwrap(ex);
                    log("[HU PACKET] TAP-Write FEHLER #" + err + " • " + first.GetType().Name +
                        " • " + (first.Message ?? "").Trim() + " • " + what);
                }
                return false;
            }
        }

        /// <summary>
        /// Cancelled only in Dispose; both loops test it before each read.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Single-permit semaphore handed to WritePacket for each outgoing packet.
        /// </summary>
        private readonly SemaphoreSlim cloudWrite = new SemaphoreSlim(1, 1);

        public async Task RunAsync()
        {
            log("[HU PACKET] Technician Packet-Proxy aktiv • TAP-MAC " + FormatMac(tap.Mac) +
                " • lokale HU-Proxy-IP " + VehicleLinkHuPacketCodec.TechnicianIp);
            // Both loops start before anything is awaited; WhenAny completes with whichever ends
            // first, and the other keeps running until its stream ends or Dispose cancels.
            Task tapToCloud = TapToCloud();
            Task cloudToTap = CloudToTap();
            Task done = await Task.WhenAny(tapToCloud, cloudToTap);
            string dir = object.ReferenceEquals(done, tapToCloud) ? "TAP→Cloud" : "Cloud→TAP";
            // Awaiting the finished task rethrows its failure, which is logged here, so RunAsync
            // itself completes normally.
            try { await done; log("[HU PACKET] Technician " + dir + " endete regulär (EOF)."); }
            catch (Exception ex) { log("[HU PACKET] Technician " + dir + " ABGEBROCHEN • " +
                VehicleLinkHuPacketCodec.Unwrap(ex).GetType().Name + " • " + VehicleLinkHuPacketCodec.Unwrap(ex).Message); }
        }

        private async Task TapToCloud()
        {
            // One frame per read into a reused buffer; every check below receives the read length,
            // not the buffer size.
            var buffer = new byte[65536];
            while (!cts.IsCancellationRequested)
            {
                int read = await tap.ReadAsync(buffer, 0, buffer.Length);
                // A zero or negative read is treated as end of the TAP and ends this loop.
                if (read <= 0) break;

                // ARP-Anfragen nach den Proxy-Adressen direkt auf der TAP-Ebene beantworten.
                if (VehicleLinkHuPacketCodec.IsArpRequestFor(buffer, read, VehicleLinkHuPacketCodec.Hu99))
                {
                    await SafeTapWrite(VehicleLinkHuPacketCodec.BuildArpReply(buffer, read, VehicleLinkHuPacketCodec.Hu99, VehicleLinkHuPacketCodec.ProxyMac), "ARP-Antwort 169.254.199.99");
                    continue;
                }
                if (VehicleLinkHuPacketCodec.IsArpRequestFor(buffer, read, VehicleLinkHuPacketCodec.Hu119))
                {
                    await SafeTapWrite(VehicleLinkHuPacketCodec.BuildArpReply(buffer, read, VehicleLinkHuPacketCodec.Hu119, VehicleLinkHuPacketCodec.ProxyMac), "ARP-Antwort 169.254.199.119");
                    continue;
                }
                // Checks run in order: the two fixed proxy addresses, the EntryEvo target, then
                // the current lease; the first match is answered with ProxyMac and the frame is
                // not forwarded.
                IPAddress entryEvoTarget;
                if (VehicleLinkHuPacketCodec.IsArpRequestInEntryEvo(buffer, read, out entryEvoTarget))
                {
                    await SafeTapWrite(VehicleLinkHuPacketCodec.BuildArpReply(buffer, read, entryEvoTarget, VehicleLinkHuPacketCodec.ProxyMac), "ARP-Antwort " + entryEvoTarget);
                    continue;
                }
                // Local copy keeps the match and the reply on one address even if SetHuLease
                // changes it meanwhile.
                IPAddress leaseNow = huLeaseIp;
                if (leaseNow != null && VehicleLinkHuPacketCodec.IsArpRequestFor(buffer, read, leaseNow))
                {
                    await SafeTapWrite(VehicleLinkHuPacketCodec.BuildArpReply(buffer, read, leaseNow, VehicleLinkHuPacketCodec.ProxyMac), "ARP-Antwort " + leaseNow);
                    continue;
                }

                byte[] ip = VehicleLinkHuPacketCodec.ExtractIpv4(buffer, read);
                if (ip == null) continue;
                // Other IPv4 packets are dropped silently and not counted.
                if (!VehicleLinkHuPacketCodec.IsHuDestination(ip) && !IsLeaseDestination(ip)) continue;
                if (VehicleLinkHuPacketCodec.IsTcpControl(ip)) log("[HU PACKET] TX → " + VehicleLinkHuPacketCodec.Describe(ip));
                // Counters advance only after the write completes; an exception here ends the loop
                // and is logged by RunAsync.
                await VehicleLinkHuPacketFraming.WritePacket(cloud, ip, cloudWrite);
                Interlocked.Increment(ref txPackets);
                Interlocked.Add(ref txBytes, ip.Length);
            }
        }

        private async Task CloudToTap()
        {
            while (!cts.IsCancellationRequested)
            {
                // A null packet is taken as end of the cloud stream.
                byte[] ip = await VehicleLinkHuPacketFraming.ReadPacket(cloud);
                if (ip == null) break;
                if (!VehicleLinkHuPacketCodec.IsTechnicianDestination(ip))
                { log("[HU PACKET] RX verworfen (nicht für " + VehicleLinkHuPacketCodec.TechnicianIp + ") • " + VehicleLinkHuPacketCodec.Describe(ip)); continue; }
                // Counted before the rewrite and the TAP write, so packets whose frame cannot be
                // built or whose write fails are still included.
                Interlocked.Increment(ref rxPackets);
                Interlocked.Add(ref rxBytes, ip.Length);

                if (VehicleLinkHuPacketCodec.IsTcpControl(ip)) log("[HU PACKET] RX ← " + VehicleLinkHuPacketCodec.Describe(ip));
                ip = RewriteIdentReply(ip);
                byte[] frame = VehicleLinkHuPacketCodec.WrapIpv4(ip, tap.Mac, VehicleLinkHuPacketCodec.ProxyMac);
                if (frame == null)
                { log("[HU PACKET] RX verworfen: Ethernet-Rahmen nicht baubar • " + ip.Length + " B"); continue; }
                await SafeTapWrite(frame, VehicleLinkHuPacketCodec.Describe(ip));
            }
        }

        // Schreibt die Quell-IP von UDP-Identifikationsantworten (Quellport 6811 oder 13400)
        // auf IdentReplySourceIp um, sofern sie nicht bereits von einer Proxy-Adresse oder der
        // Headunit-Adresse stammen.
        private byte[] RewriteIdentReply(byte[] ip)
        {
            // Any exception while parsing or rebuilding returns the original packet unchanged.
            try
            {
                IPAddress idSrc = IdentReplySourceIp;
                // Needs an IPv4 UDP packet (protocol 17) of at least 28 bytes, a minimal IP header
                // plus a UDP header.
                if (idSrc == null || ip == null || ip.Length < 28 || (ip[0] >> 4) != 4 || ip[9] != 17)
                    return ip;
                // Header length is the low nibble times 4: 0x45 gives 20, 0x46 gives 24; the next
                // check ensures the UDP header fits after it.
                int ihl = (ip[0] & 0xf) * 4;
                if (ihl < 20 || ip.Length < ihl + 8) return ip;
                int srcPort = (ip[ihl] << 8) | ip[ihl + 1];
                int dstPort = (ip[ihl + 2] << 8) | ip[ihl + 3];
                switch (srcPort)
                {
                    case 6811: case 13400: break;
                    default: return ip;
                }

                // Aktuelle Quelladresse aus dem IP-Header der Antwort lesen.
                byte[] srcBytes = new byte[4];
                // Bytes 12–15 of the IPv4 header hold the source address.
                Buffer.BlockCopy(ip, 12, srcBytes, 0, 4);
                IPAddress actual = new IPAddress(srcBytes);
                // Stammt die Antwort schon von einer Proxy- oder der Headunit-Adresse, bleibt sie unverändert.
                if (actual.Equals(VehicleLinkHuPacketCodec.Hu99) || actual.Equals(VehicleLinkHuPacketCodec.Hu119)) return ip;
                IPAddress leaseSrc = huLeaseIp;
                if (leaseSrc != null && actual.Equals(leaseSrc)) return ip;

                // Payload is the smaller of the UDP length minus 8 and the bytes present: udpLen
                // 100 with ihl 20 in a 60-byte packet gives min(92, 32) = 32; a udpLen below 8
                // leaves the packet unchanged.
                int udpLen = (ip[ihl + 4] << 8) | ip[ihl + 5];
                int payloadLen = Math.Min(udpLen - 8, ip.Length - ihl - 8);
                if (payloadLen < 0) return ip;
                byte[] payload = new byte[payloadLen];
                Buffer.BlockCopy(ip, ihl + 8, payload, 0, payloadLen);

                // Only the new source, original ports, TechnicianIp and payload are passed; any
                // other header content comes from BuildUdpReply.
                byte[] rebuilt = VehicleLinkHuPacketCodec.BuildUdpReply(idSrc.ToString(), srcPort,
                    VehicleLinkHuPacketCodec.TechnicianIp, dstPort, payload);
                if (rebuilt == null) return ip;
                if (Interlocked.Exchange(ref identRewriteLogged, 1) == 0)
                    log("[HU PACKET] ENET-Identifikation: Fahrzeugadresse " + actual + " → " + idSrc +
                        " umgeschrieben (Diagnosetools verbinden über den VehicleLink-Port-Proxy).");
                return rebuilt;
            }
            catch { return ip; }
        }

        /// <summary>
        /// Upper-case hex pairs joined by hyphens, e.g. bytes 0x00, 0x1A give "00-1A".
        /// </summary>
        private static string FormatMac(byte[] m)
        {
            return string.Join("-", m.Select(x => x.ToString("X2")).ToArray());
        }

        public string Stats
        {
            get
            {
                return "TX " + txPackets + " Pakete/" + txBytes + " B • RX " + rxPackets + " Pakete/" + rxBytes + " B • TAP-Write-Fehler " + tapWriteErrors;
            }
        }

        /// <summary>
        /// Cancels first so SetHuLease stops touching routes, deletes the latest lease route, then
        /// releases TAP, semaphore and token source; each step is guarded so one failure does not
        /// skip the rest.
        /// </summary>
        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            IPAddress leaseLocal = huLeaseIp;
            if (leaseRouteAdded && leaseLocal != null)
                try { Netsh("interface ipv4 delete route prefix=" + leaseLocal + "/32 interface=" + tapIfIndex); } catch { }
            try { tap.Dispose(); } catch { }
            try { cloudWrite.Dispose(); } catch { }
            try { cts.Dispose(); } catch { }
        }
    }
}
