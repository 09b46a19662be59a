using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// One TLS connection to the relay, spoken one text line at a time; after a data connection's
    /// "OK", Stream carries raw bytes. Lines are read byte by byte so that nothing after the line
    /// end is taken from Stream.
    /// </summary>
    public class CloudTlsConnection : IDisposable
    {
        private TcpClient tcp;
        private SslStream ssl;
        private readonly object writeLock = new object();
        private readonly object readLock = new object();
        private Task<string> pendingRead;

        public Stream Stream { get { return ssl; } }

        /// <summary>
        /// The certificate is checked as the machine checks any other: chain and host name.
        /// </summary>
        public void Connect(string host, int port)
        {
            tcp = new TcpClient();
            tcp.NoDelay = true;
            tcp.Connect(host, port);
            ssl = new SslStream(tcp.GetStream(), false);
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
        }

        public void SendLine(string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\n");
            lock (writeLock) { ssl.Write(data, 0, data.Length); ssl.Flush(); }
        }

        /// <summary>
        /// Reads on the caller's thread, after a line that a timed-out ReadLineWithTimeout left on
        /// its way.
        /// </summary>
        public string ReadLine()
        {
            Task<string> pending;
            lock (readLock) { pending = pendingRead; pendingRead = null; }
            if (pending == null) return ReadLineCore();
            try { return pending.Result; }
            catch (AggregateException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Null when no whole line came within ms; the line still on its way is returned by the
        /// next read.
        /// </summary>
        public string ReadLineWithTimeout(int ms)
        {
            Task<string> task;
            lock (readLock) { if (pendingRead == null) pendingRead = Task.Run(() => ReadLineCore()); task = pendingRead; }
            try
            {
                if (!task.Wait(ms)) return null;
            }
            catch (AggregateException ex)
            {
                lock (readLock) pendingRead = null;
                throw ex.InnerException;
            }
            lock (readLock) pendingRead = null;
            return task.Result;
        }

        /// <summary>
        /// Applies to each blocking read of the socket; 0 waits without end.
        /// </summary>
        public void SetReadTimeout(int ms)
        {
            tcp.ReceiveTimeout = ms;
        }

        private string ReadLineCore()
        {
            var bytes = new List<byte>();
            while (true)
            {
                int b = ssl.ReadByte();
                if (b < 0) { if (bytes.Count == 0) return null; break; }
                if (b == '\n') break;
                bytes.Add((byte)b);
            }
            if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r') bytes.RemoveAt(bytes.Count - 1);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public void Dispose()
        {
            try { if (ssl != null) ssl.Dispose(); } catch { }
            try { if (tcp != null) tcp.Close(); } catch { }
        }
    }
}
