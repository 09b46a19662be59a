/*
 * Relays local named-pipe clients to a TLS connection to the cloud host, one cloud connection per
 * pipe connection. Start runs the accept loop on a background task, and that loop hands each
 * connected pipe to HandlePipe on its own task. A client's first line is either STATUS, which gets
 * the session id back, or OPEN|channel, which triggers a cloud handshake with the current token;
 * after an OK both streams are copied raw in both directions. Dispose cancels the shared token
 * source and closes the pipe still waiting for a client, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    public class VehicleLinkAuxPipeServer : IDisposable
    {
        public const string AgentPipeName = "VehicleLink.Agent.Aux";
        public const string TechnicianPipeName = "VehicleLink.Technician.Aux";

        private readonly bool technicianSide;
        private readonly string host;
        private readonly int cloudPort;
        private readonly string sessionId;
        /// <summary>
        /// Called once per OPEN request, so each new channel uses whatever token is current at that
        /// moment.
        /// </summary>
        private readonly Func<string> tokenProvider;
        private readonly Action<string> log;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Guards currentAccept between the accept loop and Dispose so that a pending pipe is
        /// either closed by Dispose or seen as cancelled by the loop.
        /// </summary>
        private readonly object acceptLock = new object();
        private NamedPipeServerStream currentAccept;

        public VehicleLinkAuxPipeServer(bool technicianSide, string host, int cloudPort, string sessionId, Func<string> tokenProvider, Action<string> log)
        {
            this.technicianSide = technicianSide;
            this.host = host;
            this.cloudPort = cloudPort;
            this.sessionId = CloudConfig.NormalizeSession(sessionId);
            this.tokenProvider = tokenProvider;
            this.log = log ?? delegate { };
        }

        public string PipeName { get { return technicianSide ? TechnicianPipeName : AgentPipeName; } }

        public void Start()
        {
            // Returns at once; the loop keeps creating pipe instances until cancellation.
            NetUtil.Forget(Task.Run(AcceptLoop));
        }

        private void AcceptLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // Mehrere Instanzen erlauben viele gleichzeitige Datei-/App-Übertragungen.
                    pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        16,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        0,
                        0,
                        CreatePipeSecurity());
                    // The pending pipe is recorded so that Dispose can close it and unblock
                    // WaitForConnection. The loop then ends through the ObjectDisposedException
                    // handler. A Dispose that came before the record found nothing to close, so
                    // the loop ends here and finally closes the pipe.
                    lock (acceptLock) { currentAccept = pipe; if (cts.IsCancellationRequested) break; }
                    // Blocks until a client connects, or until Dispose closes the pipe and the
                    // resulting ObjectDisposedException is handled below.
                    pipe.WaitForConnection();
                    lock (acceptLock) { if (object.ReferenceEquals(currentAccept, pipe)) currentAccept = null; }
                    if (cts.IsCancellationRequested) { pipe.Dispose(); break; }
                    NamedPipeServerStream connected = pipe;
                    // Ownership passes to HandlePipe, so clearing the local keeps the finally
                    // block from disposing a stream that is now in use.
                    pipe = null;
                    NetUtil.Forget(Task.Run(() => HandlePipe(connected)));
                }
                catch (ObjectDisposedException)
                {
                    if (cts.IsCancellationRequested) break;
                }
                catch (Exception ex)
                {
                    if (!cts.IsCancellationRequested)
                    {
                        log("Remote-App Bridge: " + ex.Message);
                        // The pause stops a tight retry loop when pipe creation keeps failing, for
                        // example while all 16 instances are busy and a new one throws.
                        try { Thread.Sleep(500); } catch { }
                    }
                }
                finally
                {
                    if (pipe != null) { try { pipe.Dispose(); } catch { } }
                }
            }
        }

        private async Task HandlePipe(NamedPipeServerStream pipe)
        {
            CloudTlsConnection cloud = null;
            try
            {
                // A client that closes without sending anything yields null, which falls through
                // to the invalid-request error below.
                string first = ReadPipeLine(pipe);
                if (string.Equals(first, "STATUS", StringComparison.Ordinal))
                {
                    WritePipeLine(pipe, "OK|" + sessionId);
                    return;
                }
                if (string.IsNullOrWhiteSpace(first) || !first.StartsWith("OPEN|", StringComparison.Ordinal))
                    throw new Exception("Ungültige lokale Bridge-Anfrage.");
                // For "OPEN|Files\r\n" the CR is dropped by ReadPipeLine, and Substring(5) plus
                // lowercasing gives "files", which is then checked against the allowed characters.
                string channel = first.Substring(5).Trim().ToLowerInvariant();
                if (!IsValidChannel(channel)) throw new Exception("Ungültiger Remote-App Kanal.");
                string token = tokenProvider == null ? "" : tokenProvider();
                if (string.IsNullOrWhiteSpace(token)) throw new Exception(technicianSide ? "VehicleLink Techniker-Sitzung ist noch nicht authentifiziert." : "VehicleLink Agent-Sitzung ist noch nicht bereit.");

                cloud = new CloudTlsConnection();
                cloud.Connect(host, cloudPort);
                // The handshake is pipe-separated: version tag, side, session, token, channel, and
                // a trailing 1; none of these fields may contain a pipe character, and the channel
                // has already been checked for that.
                cloud.SendLine("V7|" + (technicianSide ? "AUX_TECH" : "AUX_AGENT") + "|" + sessionId + "|" + token + "|" + channel + "|1");
                string ok = cloud.ReadLine();
                if (ok != "OK") throw new Exception("VehicleLink Remote-App Kanal abgelehnt: " + ok);
                WritePipeLine(pipe, "OK");

                // From here on the pipe carries raw bytes only; the "OK" line is the last
                // line-framed message the client receives.
                await PumpBoth(pipe, cloud.Stream);
            }
            catch (Exception ex)
            {
                // Reports the failure to the client only if it is still connected, and write
                // errors are swallowed so the original exception is the one that gets logged.
                try { if (pipe != null && pipe.IsConnected) WritePipeLine(pipe, "ERROR|" + SanitizeError(ex.Message)); } catch { }
                if (!cts.IsCancellationRequested) log("Remote-App Bridge: " + ex.Message);
            }
            finally
            {
                try { if (cloud != null) cloud.Dispose(); } catch { }
                try { if (pipe != null) pipe.Dispose(); } catch { }
            }
        }

        private static PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Grants full control to the account running this process.
                security.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            // Adds a deny entry for the network logon group so that connections arriving over the
            // network are refused.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            return security;
        }

        private static bool IsValidChannel(string value)
        {
            // Only lowercase letters are accepted, which relies on the caller lowercasing the
            // channel first.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
            foreach (char c in value)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.';
                if (!ok) return false;
            }
            return true;
        }

        private static string SanitizeError(string value)
        {
            // Pipes become slashes and line breaks become spaces, so the message stays one field
            // on one ERROR line.
            if (string.IsNullOrWhiteSpace(value)) return "UNKNOWN";
            return value.Replace("|", "/").Replace("\r", " ").Replace("\n", " ");
        }

        private static string ReadPipeLine(Stream s)
        {
            var bytes = new List<byte>();
            // Stops after 4096 bytes even without a newline, and any remaining bytes stay unread
            // in the stream.
            while (bytes.Count < 4096)
            {
                int b = s.ReadByte();
                if (b < 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (b == 10) break;
                // CR bytes are skipped anywhere in the line, not just before the LF.
                if (b != 13) bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static void WritePipeLine(Stream s, string line)
        {
            byte[] b = Encoding.UTF8.GetBytes((line ?? "") + "\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        private static async Task PumpBoth(Stream a, Stream b)
        {
            Task t1 = Pump(a, b);
            Task t2 = Pump(b, a);
            // Completes as soon as either direction ends; the other pump is stopped when
            // HandlePipe's finally disposes both streams and its pending read or write fails.
            await Task.WhenAny(t1, t2);
        }


        private static async Task Pump(Stream src, Stream dst)
        {
            byte[] buf = new byte[65536];
            while (true)
            {
                int n;
                // A read failure, including one caused by the stream being disposed, ends this
                // direction quietly instead of faulting the task.
                try { n = await src.ReadAsync(buf, 0, buf.Length); }
                catch { break; }
                if (n <= 0) break;
                try
                {
                    await dst.WriteAsync(buf, 0, n);
                    await dst.FlushAsync();
                }
                catch { break; }
            }
        }

        public void Dispose()
        {
            // Cancelling first makes the accept loop and the handlers treat the exceptions that
            // follow as shutdown rather than logging them.
            try { cts.Cancel(); } catch { }
            lock (acceptLock)
            {
                try { if (currentAccept != null) currentAccept.Dispose(); } catch { }
                currentAccept = null;
            }
        }
    }
}
