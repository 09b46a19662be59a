/*
 * Runs the client end of a cloud relay. It exposes local TCP and UDP ports on a virtual local IP
 * and carries their traffic through TLS connections to a relay host. Start logs in on one control
 * connection, then opens local listeners, SLP capture and UDP control capture, and finally starts
 * ControlLoop. Each accepted TCP client gets its own TLS data connection, joined to the control
 * channel by a fresh id. Captured SLP and UDP requests go out on the control line, and their
 * replies come back by id through ControlLoop. Dispose cancels the shared token, closes every
 * socket and removes the port proxies it created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNia
{
    /// <summary>
    /// Must be started once with Start and torn down with Dispose. Most work then runs on
    /// background tasks that share the control connection and the pending-request maps.
    /// </summary>
    public class CloudClientEngine : IDisposable
    {
        /// <summary>
        /// ports is the set of TCP ports to expose locally. log receives every status and error
        /// message, since background loops catch their exceptions instead of throwing.
        /// </summary>
        private string host; private string sessionId; private int cloudPort; private IPAddress localIp; private int[] ports; private Action<string> log;
        /// <summary>
        /// Cancelled only in Dispose. The loops test it to stop and to stay quiet about errors
        /// caused by closing their sockets.
        /// </summary>
        private CancellationTokenSource cts=new CancellationTokenSource();
        private CloudTlsConnection control;
        private UdpClient slpRx;
        private List<Socket> rawSockets=new List<Socket>();
        /// <summary>
        /// Requests forwarded to the relay, keyed by a random id and mapped to the local sender so
        /// ControlLoop can route the reply. An entry is removed when its reply arrives. Replies
        /// with an unknown id are dropped.
        /// </summary>
        private Dictionary<string,IPEndPoint> pendingSlp=new Dictionary<string,IPEndPoint>();
        private Dictionary<string,IPEndPoint> pendingUdp=new Dictionary<string,IPEndPoint>();
        /// <summary>
        /// Guards both pending maps, which are written by the capture loops and read by
        /// ControlLoop.
        /// </summary>
        private object pendingLock=new object();
        private List<UdpClient> udpListeners=new List<UdpClient>();
        // Control ports that could not be bound directly; only these are forwarded from the raw capture.
        private readonly HashSet<int> rawUdpPorts=new HashSet<int>();
        private readonly int[] udpControlPorts=new int[]{6811,13400};
        private List<CloudLocalListener> listeners=new List<CloudLocalListener>();
        /// <summary>
        /// Original ports for which CloudPortProxy.Add succeeded, so Dispose deletes exactly those
        /// mappings.
        /// </summary>
        private List<int> createdPortProxy=new List<int>();
        public CloudClientEngine(string host,int cloudPort,string sessionId,IPAddress localIp,IEnumerable<int> ports,Action<string> log)
        { this.host=host; this.cloudPort=cloudPort; this.sessionId=CloudConfig.NormalizeSession(sessionId); this.localIp=localIp; this.ports=ports.Distinct().ToArray(); this.log=log; }
        public void Start()
        {
            CloudPortProxy.EnsureIpHelper();
            // Clears port-proxy entries left over for these ports before anything binds, so the
            // direct binds in StartLocalPorts are not blocked by stale mappings.
            CloudPortProxy.CleanupKnown(localIp,ports);
            control=new CloudTlsConnection();
            log("Cloud: TLS-Verbindung zu "+host+":"+cloudPort+" ...");
            control.Connect(host,cloudPort);
            // The login line must be answered with a line starting with OK before any listener
            // starts. A null reply, meaning the connection closed, is also treated as a rejection.
            control.SendLine("V2|CLIENT|"+sessionId+"|"+CloudConfig.SessionToken(sessionId));
            string ready=control.ReadLine();
            if(ready==null || !ready.StartsWith("OK")) throw new Exception("Cloud-Client-Anmeldung abgelehnt: "+ready);
            log("TalmeNia Cloud CLIENT verbunden • Session "+sessionId);
            log("Lokale virtuelle ICOM-IP: "+localIp);
            // Listeners and captures start only after login, because their handlers write to
            // control. ControlLoop starts last and from then on is the only reader of control.
            StartLocalPorts();
            StartSlpCapture();
            StartUdpControlCapture();
            NetUtil.Forget(Task.Run(()=>ControlLoop()));
        }
        private void StartLocalPorts()
        {
            // Each port gets a fallback range used when the port itself can't be bound. By default
            // this is p+10000 up to 20 more, so 8080 tries 18080 to 18100. The listed ports use
            // fixed ranges instead. A port above 55535 without its own range gets start greater
            // than end, so no fallback is tried.
            foreach(int p in ports)
            {
                int start,end;
                start=p+10000; end=Math.Min(65535,start+20);
                if(p==5302){start=15302;end=15320;}
                if(p==6801){start=16801;end=16820;}
                if(p==6802){start=16821;end=16840;}
                if(p==13400){start=23400;end=23420;}
                if(p==50160){start=55160;end=55179;}
                if(p==50161){start=55180;end=55199;}
                if(p==52410){start=62410;end=62420;}
                if(p==52411){start=62421;end=62431;}
                if(p==58000){start=58010;end=58030;}
                if(p==60080){start=60100;end=60120;}
                StartLocalPort(p,start,end);
            }
        }
        private void StartLocalPort(int originalPort,int altStart,int altEnd)
        {
            // The direct listener binds and advertises the same port. A fallback listener binds
            // another port but still advertises the original, so the relay is always asked for the
            // original port.
            SocketException firstError;
            var direct=new CloudLocalListener(localIp,originalPort,originalPort,delegate(TcpClient client,int advertisedPort){return HandleLocalTcp(client,advertisedPort);},log);
            if(direct.TryStart(out firstError)){listeners.Add(direct);log("Cloud Local "+localIp+":"+originalPort+" aktiv.");return;}
            direct.Dispose();
            log("Cloud Originalport "+originalPort+" blockiert. Suche internen Fallback ...");
            for(int port=altStart;port<=altEnd;port++)
            {
                var alt=new CloudLocalListener(localIp,port,originalPort,delegate(TcpClient client,int advertisedPort){return HandleLocalTcp(client,advertisedPort);},log);
                SocketException altError;
                if(!alt.TryStart(out altError)){alt.Dispose();continue;}
                // A fallback bind is only useful if the original port is proxied to it. If the
                // proxy can't be added, the listener is dropped and the next port in the range is
                // tried.
                if(CloudPortProxy.Add(localIp,originalPort,port))
                {listeners.Add(alt);createdPortProxy.Add(originalPort);log("Cloud PortProxy: "+localIp+":"+originalPort+" → "+localIp+":"+port);return;}
                alt.Dispose();
            }
            log("WARNUNG: Cloud-Port "+originalPort+" konnte nicht bereitgestellt werden.");
        }
        /// <summary>
        /// port is the advertised original port, not the port the listener actually bound.
        /// </summary>
        private async Task HandleLocalTcp(TcpClient local,int port)
        {
            CloudTlsConnection data=null;
            try
            {
                string id=Guid.NewGuid().ToString("N");
                var sw=Stopwatch.StartNew();
                // OPEN announces the id on the control line before the data connection presents
                // the same id. This lets the relay pair the two connections.
                control.SendLine("OPEN|"+id+"|"+port);
                data=new CloudTlsConnection();
                data.Connect(host,cloudPort);
                data.SendLine("V2|DATA|"+sessionId+"|"+CloudConfig.SessionToken(sessionId)+"|"+id+"|CLIENT");
                string ack=data.ReadLine();
                // The acknowledgement must be exactly OK, which is stricter than the login check.
                if(ack!="OK") throw new Exception("Datentunnel abgelehnt: "+ack);
                log("Cloud TCP lokal:"+port+" → Hetzner → ICOM • Tunnel nach "+sw.ElapsedMilliseconds+" ms bereit");
                // Returns as soon as either direction ends. The finally block then closes both
                // sides, which also ends the other pump.
                await PumpBoth(local.GetStream(),data.Stream);
            }
            catch(Exception ex){log("Cloud Client TCP "+port+": "+ex.Message);}
            finally
            {
                // Runs on success and failure alike, so a rejected tunnel still closes the local
                // client.
                try{local.Close();}catch{}
                try{if(data!=null)data.Dispose();}catch{}
            }
        }
        private void StartUdpControlCapture()
        {
            // These ports are bound on all addresses with address reuse, so they can share with
            // other local sockets.
            foreach(int port in udpControlPorts)
            {
                UdpClient u=null;
                try
                {
                    u=new UdpClient();
                    u.ExclusiveAddressUse=false;
                    u.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
                    u.EnableBroadcast=true;
                    u.Client.Bind(new IPEndPoint(IPAddress.Any,port));
                    udpListeners.Add(u);
                    NetUtil.Forget(Task.Run(()=>UdpControlLoop(u,port)));
                    log("Cloud UDP Control Capture aktiv auf "+port+".");
                }
                catch(SocketException ex)
                {
                    if(u!=null)u.Close();
                    // A port that fails here is served only by RawLoop. Raw capture runs only when
                    // StartSlpCapture fell back to it, so otherwise this port is not captured at
                    // all.
                    rawUdpPorts.Add(port);
                    log("Cloud UDP "+port+" konnte nicht direkt gebunden werden: "+ex.SocketErrorCode+" / "+ex.Message+" • RAW-Capture übernimmt diesen Port falls verfügbar.");
                }
            }
        }
        private async Task UdpControlLoop(UdpClient u,int port)
        {
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    // Errors are logged and the loop goes on. After Dispose closes the socket, the
                    // cancelled token ends the loop without logging.
                    var res=await u.ReceiveAsync();
                    ForwardUdpControl(res.Buffer,res.RemoteEndPoint,port);
                }
                catch(Exception ex){ if(!cts.IsCancellationRequested) log("Cloud UDP "+port+": "+ex.Message); }
            }
        }
        private void ForwardUdpControl(byte[] request,IPEndPoint requester,int port)
        {
            try
            {
                string id=Guid.NewGuid().ToString("N");
                // The id is stored before the request is sent, so a fast reply always finds its
                // entry.
                lock(pendingLock)pendingUdp[id]=requester;
                // Datagrams are Base64 encoded so binary payloads fit the line-based,
                // pipe-separated control protocol.
                control.SendLine("UDP|"+id+"|"+port+"|"+Convert.ToBase64String(request));
                log("Cloud UDP "+port+" → Hetzner → ICOM");
            }catch(Exception ex){log("Cloud UDP "+port+": "+ex.Message);}
        }
        private void SendUdpControlReply(byte[] data,IPEndPoint target,int sourcePort)
        {
            try
            {
                var u=new UdpClient();
                u.ExclusiveAddressUse=false;
                u.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
                // Binding to the original port on localIp makes the reply come from the port the
                // requester addressed. If that port is taken, an ephemeral port on localIp is used
                // instead.
                try
                {
                    u.Client.Bind(new IPEndPoint(localIp,sourcePort));
                }
                catch
                {
                    try{u.Close();}catch{}
                    u=new UdpClient(new IPEndPoint(localIp,0));
                }
                // A new socket is made and closed for each reply.
                try{u.Send(data,data.Length,target);}finally{u.Close();}
                log("Cloud UDP Reply "+sourcePort+" → "+target.Address+":"+target.Port);
            }catch(Exception ex){log("Cloud UDP Antwort "+sourcePort+": "+ex.Message);}
        }
        private void StartSlpCapture()
        {
            try
            {
                slpRx=new UdpClient();
                slpRx.ExclusiveAddressUse=false;
                slpRx.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);
                slpRx.Client.Bind(new IPEndPoint(IPAddress.Any,427));
                // The group is joined on each adapter separately. Adapters that refuse the join
                // are skipped.
                foreach(var a in NetUtil.GetAdapters()){try{slpRx.JoinMulticastGroup(IPAddress.Parse("239.255.255.253"),a.Address);}catch{}}
                NetUtil.Forget(Task.Run(()=>SlpLoop()));
                log("Cloud SLP Capture auf UDP 427 aktiv.");
            }
            catch(SocketException ex)
            {
                // Only an access-denied bind switches to raw capture. Any other socket error
                // propagates out of Start.
                if(ex.SocketErrorCode!=SocketError.AccessDenied) throw;
                log("Cloud SLP UDP 427 blockiert • aktiviere RAW-Fallback.");
                StartRawFallback();
            }
        }
        private async Task SlpLoop()
        {
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    var r=await slpRx.ReceiveAsync();
                    // Datagrams that NetUtil.IsSlpRequest rejects are ignored.
                    if(!NetUtil.IsSlpRequest(r.Buffer)) continue;
                    ForwardSlp(r.Buffer,r.RemoteEndPoint);
                }
                catch(Exception ex){ if(!cts.IsCancellationRequested) log("Cloud SLP: "+ex.Message); }
            }
        }
        private void StartRawFallback()
        {
            // Opens one raw IPv4 socket per adapter in receive-all mode. Adapters that fail are
            // skipped, but at least one must succeed or Start fails.
            int active=0;
            foreach(var a in NetUtil.GetAdapters())
            {
                Socket s=null;
                try
                {
                    s=new Socket(AddressFamily.InterNetwork,SocketType.Raw,ProtocolType.IP);
                    s.Bind(new IPEndPoint(a.Address,0));
                    s.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.HeaderIncluded,true);
                    byte[] input=BitConverter.GetBytes(1),output=new byte[4];
                    s.IOControl(IOControlCode.ReceiveAll,input,output);
                    rawSockets.Add(s);active++;
                    NetUtil.Forget(Task.Run(()=>RawLoop(s)));
                }catch{if(s!=null)s.Close();}
            }
            if(active==0) throw new Exception("Cloud RAW-SLP-Fallback konnte nicht gestartet werden.");
            log("Cloud RAW-SLP-Fallback aktiv.");
        }
        private void RawLoop(Socket s)
        {
            var buffer=new byte[65535];
            while(!cts.IsCancellationRequested)
            {
                try
                {
                    int n=s.Receive(buffer);
                    // 28 bytes is the smallest IPv4 header (20) plus a UDP header (8).
                    if(n<28) continue;
                    // The IPv4 header length comes from its low nibble in 32-bit words. Byte 9 is
                    // the protocol field, and 17 means UDP. The UDP source and destination ports
                    // follow the IP header.
                    int ihl=(buffer[0]&0x0f)*4;
                    if(ihl<20||n<ihl+8||buffer[9]!=17) continue;
                    int sp=(buffer[ihl]<<8)|buffer[ihl+1];
                    int dp=(buffer[ihl+2]<<8)|buffer[ihl+3];
                    switch(dp)
                    {
                        case 427:
                        case 13400:
                        case 6811:
                            int len=(buffer[ihl+4]<<8)|buffer[ihl+5];
                            // The payload is bounded both by the bytes captured and by the UDP
                            // length field minus its 8-byte header. For n=60, ihl=20 and len=40,
                            // off is 28 and payLen is min(32, 32) = 32.
                            int off=ihl+8;int payLen=Math.Min(n-off,len-8);
                            if(payLen<=0) continue;
                            var payload=new byte[payLen];Buffer.BlockCopy(buffer,off,payload,0,payLen);
                            // Bytes 12 to 15 of the IPv4 header hold the source address, which
                            // becomes the reply target.
                            var src=new IPAddress(new byte[]{buffer[12],buffer[13],buffer[14],buffer[15]});
                            if(dp==427)
                            {
                                // SLP payloads under 16 bytes are dropped before the request
                                // check.
                                if(payLen<16 || !NetUtil.IsSlpRequest(payload)) continue;
                                ForwardSlp(payload,new IPEndPoint(src,sp));
                            }
                            // A port that a direct listener holds is forwarded by that listener alone.
                            else if(rawUdpPorts.Contains(dp))
                            {
                                ForwardUdpControl(payload,new IPEndPoint(src,sp),dp);
                            }
                            break;
                        default: break;
                    }
                }catch{if(cts.IsCancellationRequested)break;}
            }
        }
        private void ForwardSlp(byte[] request,IPEndPoint requester)
        {
            try
            {
                string id=Guid.NewGuid().ToString("N");
                lock(pendingLock)pendingSlp[id]=requester;
                control.SendLine("SLP|"+id+"|"+Convert.ToBase64String(request));
                // Byte 1 of the request is logged as its SLP function id.
                log("Cloud AutoSearch fn="+request[1]+" → "+host);
            }catch(Exception ex){log("Cloud AutoSearch: "+ex.Message);}
        }
        private void ControlLoop()
        {
            try
            {
                while(!cts.IsCancellationRequested)
                {
                    string line=control.ReadLine();
                    if(line==null) throw new IOException("Cloud-Verbindung getrennt.");
                    // The split is limited to four parts, so everything after the third separator
                    // stays together as the payload field.
                    var p=line.Split(new char[]{'|'},4);
                    if(p.Length==0) continue;
                    if(p[0]=="SLP_REPLY" && p.Length>=4)
                    {
                        string id=p[1],sender=p[2];
                        byte[] data=Convert.FromBase64String(p[3]);
                        IPEndPoint target=null;
                        // Look-up and removal happen under one lock, so each reply is delivered at
                        // most once.
                        lock(pendingLock){if(pendingSlp.ContainsKey(id)){target=pendingSlp[id];pendingSlp.Remove(id);}}
                        if(target!=null)
                        {
                            // The reply is rewritten to name localIp in place of the sender
                            // address reported by the relay, so local clients connect through the
                            // local listeners.
                            byte[] rewritten=NetUtil.RewriteSlpReply(data,sender,localIp.ToString());
                            SendSlpReply(rewritten,target);
                            log("Cloud SLP Reply • echtes ICOM "+sender+" → lokal "+localIp);
                        }
                    }
                    else if(p[0]=="UDP_REPLY" && p.Length>=4)
                    {
                        string id=p[1];
                        int port;
                        if(int.TryParse(p[2],out port))
                        {
                            byte[] data=Convert.FromBase64String(p[3]);
                            IPEndPoint target=null;
                            lock(pendingLock){if(pendingUdp.ContainsKey(id)){target=pendingUdp[id];pendingUdp.Remove(id);}}
                            // The reply's source port is the port from the message, which matches
                            // the port the request came in on.
                            if(target!=null) SendUdpControlReply(data,target,port);
                        }
                    }
                    else if(p[0]=="PING") control.SendLine("PONG");
                    else if(p[0]=="ERROR") log("Cloud Relay: "+line);
                }
            }catch(Exception ex){if(!cts.IsCancellationRequested)log("Cloud CLIENT Verbindung beendet: "+ex.Message);}            
        }
        private void SendSlpReply(byte[] data,IPEndPoint target)
        {
            // Sending through slpRx makes the reply come from the SLP port. Without slpRx, as
            // under raw fallback, or if that send fails, an ephemeral socket on localIp is used.
            try{if(slpRx!=null){lock(slpRx){slpRx.Send(data,data.Length,target);}return;}}catch{}
            try{using(var u=new UdpClient(new IPEndPoint(localIp,0))){u.Send(data,data.Length,target);}}catch(Exception ex){log("Cloud SLP Antwort: "+ex.Message);}            
        }
        internal static async Task PumpBoth(Stream a,Stream b)
        {
            // Both copies start at once. WhenAny means the first direction to end finishes the
            // pump while the other may still be running.
            var t=new[]{Pump(a,b),Pump(b,a)};
            await Task.WhenAny(t);
        }
        private static async Task Pump(Stream src,Stream dst)
        {
            var b=new byte[65536];
            // A read of zero bytes ends the copy. Each write is flushed at once so small messages
            // are not held in a buffer. Errors end the copy silently.
            try{while(true){int n=await src.ReadAsync(b,0,b.Length);if(n<=0)break;await dst.WriteAsync(b,0,n);await dst.FlushAsync();}}catch{}
        }
        public void Dispose()
        {
            // Cancel runs first so the loops treat the exceptions caused by the closes below as
            // shutdown and don't log them.
            try{cts.Cancel();}catch{}
            try{if(slpRx!=null)slpRx.Close();}catch{}
            try{if(control!=null)control.Dispose();}catch{}
            foreach(var u in udpListeners){try{u.Close();}catch{}}
            foreach(var s in rawSockets){try{s.Close();}catch{}}
            foreach(var l in listeners){try{l.Dispose();}catch{}}
            foreach(int p in createdPortProxy)CloudPortProxy.Delete(localIp.ToString(),p);
            // Runs the same cleanup as Start, so known mappings for these ports are removed even
            // if they were not created here.
            CloudPortProxy.CleanupKnown(localIp,ports);
        }
    }
}
