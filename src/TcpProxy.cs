using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    // Nimmt lokale TCP-Verbindungen an und leitet sie an ICOM weiter.
    public class TcpProxy : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string targetIp;
        private readonly int listenPort;
        private readonly int targetPort;
        public int ListenPort { get { return listenPort; } }
        public int TargetPort { get { return targetPort; } }
        private readonly Action<string> log;
        /// <summary>
        /// Cancelled only by Dispose; the accept loop checks it to tell a deliberate shutdown from
        /// an accept error.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public TcpProxy(IPAddress listenIp, String targetIp, int listenPort, int targetPort, Action<string> log)
        {
            this.listener = new TcpListener(listenIp, listenPort);
            this.targetIp = targetIp;
            this.listenPort = listenPort;
            this.targetPort = targetPort;
            this.log = log;
        }

        /// <summary>
        /// Returns false and hands back the exception when the listener cannot start; on success
        /// the accept loop runs in the background and the call returns at once.
        /// </summary>
        public bool TryStart(out SocketException socketError)
        {
            socketError = null;
            try
            {
                listener.Start();
                log("Proxy " + ((IPEndPoint)listener.LocalEndpoint).Address + ":" + listenPort
                    + "  →  " + targetIp + ":" + targetPort);
                Task.Run(async () => await AcceptLoop());
                return true;
            }
            catch (SocketException ex) { socketError = ex; return false; }
        }

        /// <summary>
        /// Accept errors are swallowed and the loop retries, so it ends only after cancellation.
        /// </summary>
        private async Task AcceptLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var c = await listener.AcceptTcpClientAsync();
                    // Each accepted client is bridged on its own task, so a slow target connect
                    // does not block further accepts.
                    NetUtil.Forget(Task.Run(async () => await Bridge(c)));
                }
                catch { if (cts.IsCancellationRequested) break; }
            }
        }

        /// <summary>
        /// Opens a fresh connection to the target for each accepted client and copies bytes both
        /// ways until either side finishes.
        /// </summary>
        private async Task Bridge(TcpClient incoming)
        {
            TcpClient ico = null;
            try
            {
                ico = new TcpClient();
                await ico.ConnectAsync(targetIp, targetPort);
                log("TCP " + listenPort + " → ICOM:" + targetPort + " verbunden: " + incoming.Client.RemoteEndPoint);
                var srcLocal = incoming.GetStream();
                var srcRemote = ico.GetStream();

                Task t1 = Pump(srcLocal, srcRemote);
                Task t2 = Pump(srcRemote, srcLocal);
                // Waiting on either direction means one side closing ends the bridge; the finally
                // block then closes both sockets, which makes the other pump's pending read fail
                // and end quietly.
                await Task.WhenAny(t1, t2);
            }
            catch (Exception ex) { log("TCP " + listenPort + "→" + targetPort + ": " + ex.Message); }
            finally
            {
                try { incoming.Close(); } catch { }
                try { ico?.Close(); } catch { }
            }
        }

        private async Task Pump(System.IO.Stream src, System.IO.Stream dst)
        {
            var buf = new byte[65536];
            try
            {
                while (true)
                {
                    int n = await src.ReadAsync(buf, 0, buf.Length);
                    // A read of zero means the peer closed its side.
                    if (n <= 0) break;
                    await dst.WriteAsync(buf, 0, n);
                    // Flushing after every chunk forwards each read at once instead of holding it
                    // in any stream buffer.
                    await dst.FlushAsync();
                }
            }
            catch { }
        }

        public void Dispose()
        {
            // Cancelling before stopping lets the failing accept call break the loop instead of
            // retrying.
            try { cts.Cancel(); } catch { }
            try { listener.Stop(); } catch { }
        }
    }
}
