using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    public class ClientEngine : IDisposable
    {
        /// <summary>
        /// Forwarded datagrams leave from ownVpn, and NormalLoop drops anything arriving from
        /// serverVpn, so the server's own traffic is never relayed back to it.
        /// </summary>
        private IPAddress ownVpn;
        private IPAddress serverVpn;
        private Action<string> log;
        private UdpClient rx;
        /// <summary>
        /// Only changes the log suffix in Forward.
        /// </summary>
        private bool rawMode;
        /// <summary>
        /// Each loop checks this token on every pass, and it also decides whether an exception
        /// caused by Dispose closing a socket is logged or ignored.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Kept so that Dispose can close each socket, which ends the blocking Receive in its
        /// RawLoop.
        /// </summary>
        private readonly List<System.Net.Sockets.Socket> rawSockets = new List<System.Net.Sockets.Socket>();

        public ClientEngine(IPAddress ownVpn, IPAddress serverVpn, Action<string> log)
        {
            this.ownVpn = ownVpn;
            this.serverVpn = serverVpn;
            this.log = log;
        }

        /// <summary>
        /// Only AccessDenied (Winsock 10013) leads to the raw fallback. Any other socket error, and
        /// the exception StartRawFallback throws when no adapter could be bound, reaches the
        /// caller.
        /// </summary>
        public void Start()
        {
            try
            {
                StartNormalSlpListener();
                log("SLP Capture: Standard UDP-427 Modus.");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AccessDenied)
            {
                log("Windows verweigert UDP 427 (Winsock 10013).");
                log("Aktiviere automatisch Windows-7 Raw-Socket-Fallback ...");
                StartRawFallback();
                // Set only after StartRawFallback returns, so the flag stays false if the fallback
                // throws.
                rawMode = true;
                log("SLP Capture: Windows-7 Raw-Socket Modus aktiv.");
            }
        }

        private void StartNormalSlpListener()
        {
            rx = new UdpClient();
            // Address sharing is set up before Bind because socket options set after binding do
            // not affect that bind; this lets port 427 be shared with other listeners.
            rx.ExclusiveAddressUse = false;
            rx.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            rx.Client.Bind(new IPEndPoint(IPAddress.Any, 427));
            foreach (var adapter in NetUtil.GetAdapters())
            {
                try
                {
                    // A join failure on one adapter is swallowed, so that adapter is skipped and
                    // the listener keeps running on the others.
                    rx.JoinMulticastGroup(IPAddress.Parse("239.255.255.253"), adapter.Address);
                    log("SLP lauscht auf " + adapter.Name + " / " + adapter.Address);
                }
                catch { }
            }
            // The loop runs on a thread-pool task, so Start returns right away.
            Task.Run(() => NormalLoop());
        }

        private async Task NormalLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult res = await rx.ReceiveAsync();
                    // Datagrams that fail either check are dropped. The sender's source port goes
                    // along so that the server can later send its reply to that port.
                    if (res.RemoteEndPoint.Address.Equals(serverVpn)) continue;
                    if (!NetUtil.IsSlpRequest(res.Buffer)) continue;
                    Forward(res.Buffer, res.RemoteEndPoint.Port);
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested) log("Client: " + ex.Message); }
            }
        }

        /// <summary>
        /// Opens one raw socket per non-VPN adapter, binds it to the adapter's address and turns on
        /// receive-all, so every IPv4 packet on that interface arrives with its header. If one
        /// adapter fails, that socket is closed and the next adapter is tried. The method throws
        /// only when no adapter could be bound.
        /// </summary>
        private void StartRawFallback()
        {
            int bound = 0;
            foreach (var adapter in NetUtil.GetAdapters())
            {
                if (adapter.IsVpn) continue;
                System.Net.Sockets.Socket s = null;
                try
                {
                    s = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                    s.Bind(new IPEndPoint(adapter.Address, 0));
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
                    // ReceiveAll takes a 4-byte option value, and 1 turns capture on.
                    byte[] input = BitConverter.GetBytes(1);
                    byte[] output = new byte[4];
                    s.IOControl(IOControlCode.ReceiveAll, input, output);
                    rawSockets.Add(s);
                    bound++;
                    log("RAW Capture aktiv auf " + adapter.Name + " / " + adapter.Address);
                    // s and adapter are declared inside the loop body, so each task captures its
                    // own socket and adapter.
                    Task.Run(() => RawLoop(s, adapter));
                }
                catch (Exception ex) { if (s != null) s.Close(); log("RAW auf " + adapter.Name + " nicht möglich: " + ex.Message); }
            }
            if (bound == 0) throw new Exception("Windows-7-Fallback konnte auf keinem lokalen Netzwerkadapter gestartet werden. Programm bitte als Administrator starten.");
        }

        /// <summary>
        /// Runs synchronously on its own task. A SocketException ends the loop only after
        /// cancellation, that is, when Dispose has closed s; otherwise the loop keeps receiving and
        /// the error is not logged.
        /// </summary>
        private void RawLoop(System.Net.Sockets.Socket s, AdapterInfo adapter)
        {
            byte[] buffer = new byte[65535];
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    int len = s.Receive(buffer);
                    // 28 bytes is the smallest IPv4 header (20) plus a UDP header (8).
                    if (len < 28) continue;
                    int version = (buffer[0] >> 4) & 0x0F;
                    if (version != 4) continue;
                    // Example: a first byte of 0x45 gives version 4 and a header length of 5*4 =
                    // 20, so the ports and the UDP length are read big-endian from offsets 20 to
                    // 25 and the payload starts at 28.
                    int ipHeaderLen = (buffer[0] & 0x0F) * 4;
                    // A header length below 20 is invalid, and a header with options must still
                    // leave a full UDP header inside the received bytes.
                    if (ipHeaderLen < 20 || len < ipHeaderLen + 8) continue;
                    byte protocol = buffer[9];
                    if (protocol != 17) continue; // UDP
                    int srcPort = (buffer[ipHeaderLen] << 8) | buffer[ipHeaderLen + 1];
                    int dstPort = (buffer[ipHeaderLen + 2] << 8) | buffer[ipHeaderLen + 3];
                    int udpLen = (buffer[ipHeaderLen + 4] << 8) | buffer[ipHeaderLen + 5];
                    if (dstPort != 427) continue;
                    int payloadPos = ipHeaderLen + 8;
                    // The minimum keeps the copy within both the received bytes and the UDP
                    // length. Example: len 100 and a 20-byte header leave 72 bytes, while udpLen
                    // 60 allows 52, so 52 bytes are copied. A udpLen below 8 gives a negative
                    // value, which the next check drops.
                    int payloadLen = Math.Min(len - payloadPos, udpLen - 8);
                    if (payloadLen < 16) continue;
                    byte[] slp = new byte[payloadLen];
                    Buffer.BlockCopy(buffer, payloadPos, slp, 0, payloadLen);
                    if (!NetUtil.IsSlpRequest(slp)) continue;
                    Forward(slp, srcPort);
                }
                catch (SocketException) { if (cts.IsCancellationRequested) break; }
                catch (Exception ex) { if (!cts.IsCancellationRequested) log("RAW Capture: " + ex.Message); }
            }
        }

        /// <summary>
        /// Builds the relay datagram: originalPort, then the payload length (both written with
        /// NetUtil.PutU16), then the SLP bytes. ServerEngine.ControlLoop reads the two fields at
        /// offsets 0 and 2 and takes the payload from offset 4.
        /// </summary>
        private void Forward(byte[] slpPayload, int originalPort)
        {
            try
            {
                List<byte> payload = new List<byte>();
                NetUtil.PutU16(payload, originalPort);
                NetUtil.PutU16(payload, slpPayload.Length);
                payload.AddRange(slpPayload);
                // A new client is created for every request and bound to ownVpn on an ephemeral
                // port, so the datagram leaves from the VPN address. It is disposed right after
                // the send.
                using (UdpClient c = new UdpClient(new IPEndPoint(ownVpn, 0)))
                {
                    byte[] data = payload.ToArray();
                    c.Send(data, data.Length, new IPEndPoint(serverVpn, 7427));
                }
                // Byte 1 of the payload is logged as fn.
                log("AutoSearch fn=" + slpPayload[1] + " → " + serverVpn + (rawMode ? " [Win7 RAW]" : ""));
            }
            catch (Exception ex) { if (!cts.IsCancellationRequested) log("Weiterleitung: " + ex.Message); }
        }

        /// <summary>
        /// Cancels first, so loops woken by the closing sockets see the token and exit without
        /// logging. It then closes rx if it was created, and every raw socket. Each step swallows
        /// its own exceptions, so one failure does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            try { if (rx != null) rx.Close(); } catch { }
            foreach (var s in rawSockets) { try { s.Close(); } catch { } }
            rawSockets.Clear();
        }
    }
}
