/*
 * Runs the technician side of a cloud relay: it logs in over a TLS control connection, then
 * exposes local TCP listeners, SLP and UDP capture, serial bridges and an optional headunit
 * tunnel, and carries their traffic to a remote peer through the cloud. Start performs the login
 * handshake and launches the capture loops, ControlLoop and four timers. ControlLoop then reacts
 * to peer lines by changing shared state such as peerOnline, currentVehicleType and the HU flags.
 * Each accepted local stream first announces an id on the control connection, then opens a second
 * TLS connection that presents that id with the current token, and pumps bytes both ways. UDP and
 * SLP requests wait in pending tables keyed by a fresh id until the matching reply line arrives,
 * and Dispose cancels the shared token source first so loops treat the following socket errors as
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Linq;

namespace VelriNia
{
    /// <summary>
    /// Owns the sockets, listeners, port proxy records, timers and temporary adapters it creates,
    /// and Dispose releases them. Most handlers swallow their own exceptions, so one failing path
    /// does not stop the control loop.
    /// </summary>
    public class TechnicianCloudEngine : IDisposable
    {
        private readonly string host;
        private readonly int cloudPort;
        /// <summary>
        /// Not readonly because a VIN login replaces the empty value with the session the cloud
        /// resolves; a legacy login keeps the value taken from the constructor argument.
        /// </summary>
        private string sessionId;
        private readonly string vehicleVin;
        private readonly IPAddress localIp;
        private readonly string localAdapterName;
        private readonly int[] ports;
        private readonly Action<string> log; // leitet interne Techniker-Meldungen in den Trace um
        private readonly Action<string> uiLog; // sichtbares VehicleLink-Log
        /// <summary>
        /// Internal messages logged before a trace exists are buffered here with a time stamp, at
        /// most 300 of them, and replayed into the trace once StartFeatureInstallerTrace creates
        /// it.
        /// </summary>
        private readonly List<string> hiddenBeforeTrace = new List<string>();
        public event Action<string> EnetVoltageUpdated;
        /// <summary>
        /// Arguments are the battery value (or -1), the C flag as a bool, the signal as a negative
        /// value (or 0) and the type digit, all parsed from a DEVB token in ControlLoop.
        /// </summary>
        public event Action<int, bool, int, int> CustomerDeviceUpdated;

        /// <summary>
        /// Cancelled only by Dispose. Background loops and timer callbacks check it, and
        /// ControlLoop uses it to tell a requested shutdown from a lost connection.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Holds one raw socket per adapter once the raw fallback starts; a non-zero count also
        /// marks that fallback as running, so both capture starters launch it at most once.
        /// </summary>
        private List<Socket> rawSockets = new List<Socket>();
        private List<UdpClient> udpListeners = new List<UdpClient>();
        /// <summary>
        /// Ports bound for UDP capture; any port that cannot be bound is added to rawUdpPorts and
        /// served by RawLoop instead, which filters on the same two numbers.
        /// </summary>
        private readonly int[] udpControlPorts = new int[] { 6811, 13400 };
        /// <summary>
        /// Requester endpoints and ping stopwatches are keyed by a random id sent to the cloud, and
        /// the matching reply line carries the id back. All three tables are guarded by pendingLock
        /// because capture loops, timers and ControlLoop touch them from different threads.
        /// </summary>
        private Dictionary<string, IPEndPoint> pendingSlp = new Dictionary<string, IPEndPoint>();
        private Dictionary<string, IPEndPoint> pendingUdp = new Dictionary<string, IPEndPoint>();
        private Dictionary<string, Stopwatch> pendingPing = new Dictionary<string, Stopwatch>();
        private object pendingLock = new object();

        /// <summary>
        /// Local TCP listeners for the configured ports and the D-CAN endpoint, disposed together
        /// in Dispose; createdPortProxy holds only the port proxy rules this instance added, so
        /// only those are deleted.
        /// </summary>
        private List<CloudLocalListener> listeners = new List<CloudLocalListener>();
        private List<VehicleLinkPortProxyRecord> createdPortProxy = new List<VehicleLinkPortProxyRecord>();
        /// <summary>
        /// Address of the virtual D-CAN endpoint; EnsureDcanEndpoint binds port 23 on it and the
        /// serial EDIABAS bridge connects to that port.
        /// </summary>
        private readonly IPAddress dcanVirtualIp = IPAddress.Parse("192.168.4.1");
        private CloudLocalListener dcanListener;
        private VehicleLinkPortProxyRecord dcanPortProxy;
        private CancellationTokenSource dcanUsbCts;
        private CancellationTokenSource dcanWifiEdiabasCts;
        /// <summary>
        /// Names of the COM ports currently bridged, reset to empty when the matching bridge stops.
        /// </summary>
        private string dcanUsbBridgePort = "";
        private string dcanWifiEdiabasBridgePort = "";

        public string IcomIfhCapability { get { return icomIfhCapability; } }
        /// <summary>
        /// Upper-case type from the last accepted PEER_INFO line, empty before one arrives and
        /// after PEER_OFFLINE or Dispose; the ICOM actions and the status poll run only while it is
        /// "ICOM".
        /// </summary>
        private volatile string currentVehicleType = "";
        /// <summary>
        /// Set from AGENT_META capability tokens to RPLUS, REMOTE or UNKNOWN, and reset to UNKNOWN
        /// when the peer goes offline.
        /// </summary>
        private volatile string icomIfhCapability = "UNKNOWN";
        /// <summary>
        /// Token from AUTH_OK or a later TOKEN line. Every data connection reads it at connect
        /// time, and the aux pipe reads it through a delegate, so both pick up refreshed values.
        /// </summary>
        private volatile string cloudAuthToken = "";
        private long cloudAuthExpiryUnix;
        public event Action<bool> PeerStateChanged;
        public event Action<int> PingUpdated;
        public event Action<string> ChatReceived;
        public event Action<string> VehicleTypeChanged;
        public event Action<IcomLiveStatus> IcomStatusUpdated;
        public event Action<bool, string> IcomActionCompleted;
        public event Action ConnectionLost;
        /// <summary>
        /// Control ports whose normal bind failed; RawLoop forwards raw packets to these ports
        /// only.
        /// </summary>
        private readonly HashSet<int> rawUdpPorts = new HashSet<int>();
        /// <summary>
        /// The only endpoints ApplyRemoteEndpoints accepts from PEER_ENDPOINTS, and the only
        /// addresses SendUdpControlReply will use as a reply source instead of the local address.
        /// </summary>
        private static readonly string[] HeadunitEndpoints = new[] {
            "169.254.199.99", "169.254.199.119"
        };

        /// <summary>
        /// TCP ports bound on each headunit address in socket mode; each accepted connection is
        /// tunnelled with OPEN_TARGET to the same address and port on the peer side.
        /// </summary>
        internal static readonly int[] HeadunitTcpPorts = new[] {
            21, 22, 23, 80, 443, 2222, 6801, 6802, 8080, 8443
        };
        /// <summary>
        /// Socket-mode listeners per headunit address, keyed case-insensitively. A non-empty map
        /// makes StartHuSocketBridge return early, so ClearRemoteEndpointBindings must empty it
        /// before the bridge can be rebuilt.
        /// </summary>
        private readonly object remoteEndpointLock = new object();
        private readonly Dictionary<string, List<CloudLocalListener>> remoteEndpointListeners =
            new Dictionary<string, List<CloudLocalListener>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the single HU packet proxy slot: huPacketStarting, huPacketProxy, huPacketTunnel
        /// and huPacketSid change together under this lock.
        /// </summary>
        private readonly object huPacketLock = new object();
        /// <summary>
        /// huPacketSuppressed blocks further packet-tunnel attempts after one fails,
        /// huDisabledForAdapter blocks HU handling for an adapter whose name starts with MHD, and
        /// huUdpDropLogged limits the dropped-UDP notice to once. PEER_ONLINE and PEER_OFFLINE
        /// reset all three.
        /// </summary>
        private volatile bool huPacketSuppressed;
        private volatile bool huDisabledForAdapter;
        private volatile bool huUdpDropLogged;
        private VehicleLinkHuTechnicianPacketProxy huPacketProxy;
        private CloudTlsConnection huPacketTunnel;
        private string huPacketSid = "";
        private bool huPacketStarting;
        /// <summary>
        /// True while the temporary headunit TAP adapter exists; set when EnsureHuTemporary
        /// succeeds and cleared only in ClearRemoteEndpointBindings after CleanupHuOwned.
        /// </summary>
        private bool headunitTapReady;
        private VehicleLinkFeatureInstallerTrace featureInstallerTrace;
        /// <summary>
        /// Learned from the HU_PACKET and HU_UDP capability tokens and cleared on PEER_OFFLINE;
        /// they choose packet mode versus socket mode and decide whether headunit UDP is forwarded.
        /// </summary>
        private volatile bool peerSupportsHuPacket;
        private volatile bool peerSupportsHuUdp;
        /// <summary>
        /// Headunit address reported in an HULEASE token; passed to a running packet proxy at once
        /// and to a new proxy when it is created.
        /// </summary>
        private volatile IPAddress huPeerLease;
        /// <summary>
        /// Last logged voltage, so the log line appears only when the value changes, while the
        /// event fires on every report.
        /// </summary>
        private volatile int lastVoltageMv;

        /// <summary>
        /// A message that starts with one of these prefixes or contains one of the texts below
        /// counts as internal and goes to the trace instead of the visible log, unless
        /// IsTechnicianInternal lets a failure message through first.
        /// </summary>
        private static readonly string[] TechnicianInternalPrefixes = new string[] { "[FI TRACE]", "[SSH TRACE]", "[HU ", "[AGENT] [HU ", "[ANDROID] [HU " };
        private static readonly string[] TechnicianInternalTexts = new string[] {
            "TAP-Windows6", "OpenVPN tapctl.exe", "Erstelle isolierten VehicleLink Headunit TAP",
            "VehicleLink Headunit Packet-TAP aktiv", "Temporärer VehicleLink Headunit TAP entfernt",
            "HU TAP IP-Status", "HU Packet-Proxy TAP isoliert aktiv", "Peer beherrscht den HU Packet-Proxy", "Socket-Modus:",
            "HU Ziel bereit", "HU Socket-Modus aktiv"
        };

        private volatile bool peerOnline;
        /// <summary>
        /// True only with an open control connection, an online peer and vehicle type "ICOM", the
        /// same conditions the ICOM actions check before sending.
        /// </summary>
        public bool IcomControlReady
        {
            get
            {
                return control != null && peerOnline && string.Equals(currentVehicleType, "ICOM", StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Builds the owner name sent with ICOM_RESERVE_REQ from the machine name, with every
        /// character outside letters, digits, underscore and hyphen removed and the result cut to
        /// 20 characters. For example "WS-Büro 01" becomes "WS-Bro01" after the fixed prefix; a
        /// null machine name becomes "PC".
        /// </summary>
        public string IcomOwnerName
        {
            get
            {
                string m = Regex.Replace(Environment.MachineName ?? "PC", "[^A-Za-z0-9_-]", "");
                if (m.Length > 20) m = m.Substring(0, 20);
                return "VehicleLink-" + m;
            }
        }
        private CloudTlsConnection control; private VehicleLinkAuxPipeServer auxPipe; private UdpClient slpRx;
        private Timer pingTimer; private Timer cloudKeepAliveTimer; private Timer tokenRefreshTimer; private Timer icomStatusTimer;
        private int icomStatusPollActive;
        private LicenseData activeLicense;
        private bool rawForSlp;

        /// <summary>
        /// Normalizes the VIN once; when the normalized value is not 17 characters long, the same
        /// argument is treated as a legacy session id. Duplicate ports are removed so
        /// StartLocalPorts binds each once, and the internal log delegate is TechnicianLog, which
        /// splits messages between the visible log and the trace.
        /// </summary>
        public TechnicianCloudEngine(string host, int cloudPort, string vehicleVin, IPAddress localIp, string localAdapterName, IEnumerable<int> ports, Action<string> log)
        {
            this.host = host;
            this.cloudPort = cloudPort;
            this.vehicleVin = CloudConfig.NormalizeVin(vehicleVin);
            // Legacy: ältere Kunden übergeben die Session-ID statt einer VIN.
            this.sessionId = this.vehicleVin.Length == 17 ? "" : CloudConfig.NormalizeSession(vehicleVin);
            this.localIp = localIp;
            this.localAdapterName = localAdapterName ?? "";
            this.ports = ports.Distinct().ToArray();
            this.uiLog = log ?? delegate { };
            this.log = TechnicianLog;
        }

        // Überprüft nur Lizenz/Konto/Passwort, ohne ein Fahrzeug zu suchen oder eine Sitzung zu öffnen.
        public static bool AccountGetStatus(string host, int port, LicenseData license, out string state, out string registeredEmail, out string error)
        {
            // Uses a one-shot TLS connection, sends the license text in Base64 and answers an
            // optional CHALLENGE by signing a transcript made of a fixed tag, the license id and
            // the challenge. It returns true only for UNREGISTERED, REGISTERED and RESET_REQUIRED;
            // any other state returns false with an empty error, while ERROR codes, silence and
            // exceptions fill error.
            state = "UNKNOWN";
            registeredEmail = "";
            error = "";
            try
            {
                if (license == null || !license.Valid)
                {
                    error = "VehicleLink Lizenz ungültig.";
                    return false;
                }

                string text = LicenseManager.GetCurrentLicenseText();
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                using (CloudTlsConnection tls = new CloudTlsConnection())
                {
                    tls.Connect(host, port);
                    // ACCOUNT_STATUS enthält niemals ein Passwort. Es liefert aber
                    // die auf diesem Gerät bestätigte Registrierungs-E-Mail.
                    tls.SendLine("V6|ACCOUNT_STATUS|" + b64 + "|1.7.1.16");
                    string answer = tls.ReadLineWithTimeout(15000);
                    if (answer == null)
                    {
                        error = "VehicleLink Cloud hat nicht geantwortet.";
                        return false;
                    }
                    // The server may skip the challenge; the answer then goes straight to the
                    // ACCOUNT_STATUS and ERROR checks below.
                    if (answer.StartsWith("CHALLENGE|", StringComparison.Ordinal))
                    {
                        string challenge = answer.Substring("CHALLENGE|".Length);
                        string transcript = "VEHICLELINK-ACCOUNT-STATUS-V6|" + license.LicenseId + "|" + challenge;
                        tls.SendLine("PROOF|" + VehicleLinkDeviceIdentity.SignProofBase64(transcript));
                        answer = tls.ReadLineWithTimeout(15000);
                    }
                    if (answer != null && answer.StartsWith("ACCOUNT_STATUS|", StringComparison.Ordinal))
                    {
                        // Field 1 is the state, trimmed and upper-cased; field 2 is the registered
                        // e-mail in Base64 and decodes to empty when malformed, so a bad e-mail
                        // field never fails the call.
                        string[] p = answer.Split('|');
                        if (p.Length >= 2) state = (p[1] ?? "UNKNOWN").Trim().ToUpperInvariant();
                        if (p.Length >= 3 && !String.IsNullOrWhiteSpace(p[2]))
                        {
                            try { registeredEmail = Encoding.UTF8.GetString(Convert.FromBase64String(p[2])); }
                            catch { registeredEmail = ""; }
                        }
                        return state == "UNREGISTERED" || state == "REGISTERED" || state == "RESET_REQUIRED";
                    }
                    if (answer != null && answer.StartsWith("ERROR|"))
                    {
                        // Substring(6) drops the "ERROR|" prefix; known codes map to German
                        // messages, and anything else is shown after a generic prefix.
                        string code = answer.Substring(6);
                        if (code == "ACCOUNT_REVOKED") error = "Dieses VehicleLink Benutzerkonto wurde gesperrt.";
                        else if (code == "LICENSE_REVOKED") error = "Diese VehicleLink Lizenz wurde gesperrt.";
                        else if (code == "LICENSE_EXPIRED") error = "Die VehicleLink Lizenz ist abgelaufen.";
                        else if (code == "DEVICE_PROOF") error = "Geräteprüfung fehlgeschlagen.";
                        else error = "VehicleLink Cloud: " + code;
                        return false;
                    }
                    error = "Account-Status konnte nicht geladen werden.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "VehicleLink Cloud nicht erreichbar: " + ex.Message;
                return false;
            }
        }

        // Wählt ein neues Passwort für ein bereits serverseitig bestätigtes Konto.
        public static bool AccountResetPassword(string host, int port, LicenseData license, string email, string newPassword, out string error)
        {
            // Validates the new credentials locally, then sends the trimmed, lower-cased e-mail
            // and the password in Base64. The challenge transcript includes the same lower-cased
            // e-mail, so the signed proof covers the account named in the request, and only the
            // exact reply ACCOUNT_RESET_OK counts as success; a null reply ends at the generic
            // message.
            error = "";
            try
            {
                string response;
                if (!LicenseManager.ValidateAccountInput(email, newPassword, out response))
                {
                    error = response;
                    return false;
                }
                using (CloudTlsConnection tls = new CloudTlsConnection())
                {
                    string text = LicenseManager.GetCurrentLicenseText();
                    string licB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                    string le = (email ?? "").Trim().ToLowerInvariant();
                    string emailB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(le));
                    string passwordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(newPassword ?? ""));
                    tls.Connect(host, port);
                    tls.SendLine("V6|ACCOUNT_RESET|" + licB64 + "|1.7.1.16|" + emailB64 + "|" + passwordB64);
                    string a = tls.ReadLineWithTimeout(15000);
                    if (a != null && a.StartsWith("CHALLENGE|"))
                    {
                        string challenge = a.Substring("CHALLENGE|".Length);
                        string transcript = "VEHICLELINK-ACCOUNT-RESET-V6|" + license.LicenseId + "|" + le + "|" + challenge;
                        tls.SendLine("PROOF|" + VehicleLinkDeviceIdentity.SignProofBase64(transcript));
                        a = tls.ReadLineWithTimeout(15000);
                    }
                    if (a == "ACCOUNT_RESET_OK") return true;
                    if (a != null && a.StartsWith("ERROR|"))
                    {
                        string code = a.Substring(6);
                        if (code == "RESET_NOT_REQUESTED") error = "Für dieses Konto wurde kein Passwort-Reset angefordert.";
                        else if (code == "ACCOUNT_NOT_REGISTERED") error = "Das VehicleLink Konto ist nicht registriert.";
                        else if (code == "LOGIN_EMAIL") error = "Die registrierte E-Mail-Adresse stimmt nicht überein.";
                        else if (code == "ACCOUNT_REVOKED") error = "Dieses VehicleLink Benutzerkonto wurde gesperrt.";
                        else if (code == "LICENSE_REVOKED") error = "Diese VehicleLink Lizenz wurde gesperrt.";
                        else if (code == "LICENSE_EXPIRED") error = "Die VehicleLink Lizenz ist abgelaufen.";
                        else if (code == "DEVICE_PROOF") error = "Geräteprüfung fehlgeschlagen.";
                        else error = "VehicleLink Cloud: " + code;
                        return false;
                    }
                    error = "Passwort konnte nicht zurückgesetzt werden.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                error = "VehicleLink Cloud nicht erreichbar: " + ex.Message;
                return false;
            }
        }

        // Server-authoritativer Benutzeraccount-Proof: niemals lokal erraten.
        public static bool AccountAuthenticate(string host, int port, LicenseData license, string email, string password, out bool accountCreated, out string error)
        {
            // Defaults allowCreate to true, so callers of this overload send REGISTER rather than
            // LOGIN.
            return AccountAuthenticate(host, port, license, email, password, true, out accountCreated, out error);
        }
		
        public static bool AccountAuthenticate(string host, int port, LicenseData license, string email, string password, bool allowCreate, out bool accountCreated, out string error)
        {
            // Same handshake as the status call but with e-mail and password, and the last field
            // asks the server to REGISTER or only LOGIN. ACCOUNT_CREATED sets accountCreated and
            // ACCOUNT_OK does not; both return true.
            accountCreated = false; error = "";
            try
            {
                if (license == null || !license.Valid) { error = "VehicleLink Lizenz ungültig."; return false; }
                string response;
                if (!LicenseManager.ValidateAccountInput(email, password, out response)) { error = response; return false; }
                string text = LicenseManager.GetCurrentLicenseText();
                string licB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                string emailB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant()));
                string passwordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? ""));
                using (CloudTlsConnection tls = new CloudTlsConnection())
                {
                    tls.Connect(host, port);
                    tls.SendLine("V6|ACCOUNT|" + licB64 + "|1.7.1.16|" + emailB64 + "|" + passwordB64 + "|" + (allowCreate ? "REGISTER" : "LOGIN"));
                    string a = tls.ReadLineWithTimeout(15000);
                    if (a == null) { error = "VehicleLink Cloud hat nicht geantwortet."; return false; }
                    if (a.StartsWith("CHALLENGE|", StringComparison.Ordinal))
                    {
                        // 10 is the length of "CHALLENGE|"; the transcript repeats the normalized
                        // e-mail so the proof is bound to the account in the request.
                        string challenge = a.Substring(10);
                        string transcript = "VEHICLELINK-ACCOUNT-V6|" + license.LicenseId + "|" + (email ?? "").Trim().ToLowerInvariant() + "|" + challenge;
                        string proof = VehicleLinkDeviceIdentity.SignProofBase64(transcript);
                        tls.SendLine("PROOF|" + proof);
                        a = tls.ReadLineWithTimeout(15000);
                    }
                    if (a == "ACCOUNT_CREATED") { accountCreated = true; return true; }
                    if (a == "ACCOUNT_OK") return true;
                    if (a != null && a.StartsWith("ERROR|", StringComparison.Ordinal))
                    {
                        string code = a.Substring(6);
                        // LOGIN_EMAIL and LOGIN_PASSWORD share one message, so the text shown does
                        // not tell which of the two was wrong.
                        if (code == "LOGIN_EMAIL" || code == "LOGIN_PASSWORD") error = "E-Mail-Adresse oder Passwort ist falsch.";
                        else if (code == "ACCOUNT_REVOKED") error = "Dieses VehicleLink Benutzerkonto wurde gesperrt.";
                        else if (code == "LICENSE_REVOKED") error = "Diese VehicleLink Lizenz wurde gesperrt.";
                        else if (code == "LICENSE_EXPIRED") error = "Die VehicleLink Lizenz ist abgelaufen.";
                        else if (code == "DEVICE_PROOF") error = "Geräteprüfung fehlgeschlagen.";
                        else if (code == "UPGRADE_REQUIRED") error = "Bitte VehicleLink aktualisieren.";
						// Diese beiden Codes gibt der Aufrufer unverändert weiter und wertet sie selbst aus.
						else if (code == "PASSWORD_RESET_REQUIRED") error = "PASSWORD_RESET_REQUIRED";
						else if (code == "ACCOUNT_NOT_REGISTERED") error = "ACCOUNT_NOT_REGISTERED";
						else if (code == "SERVER_INTERNAL") error = "VehicleLink Server konnte die Registrierung nicht speichern. Bitte Serverstatus prüfen.";
                        else error = "VehicleLink Cloud: " + code;
                        return false;
                    }
                    error = "VehicleLink Cloud Login fehlgeschlagen."; return false;
                }
            }
            catch (Exception ex) { error = "VehicleLink Cloud nicht erreichbar: " + ex.Message; return false; }
        }

        /// <summary>
        /// Stale adapters are removed first, and the VIN or session, the license and the stored
        /// login are all checked before any network call. Listeners, captures, ControlLoop and
        /// timers start only after the full handshake succeeds, so a failure before then throws
        /// with only the control connection opened.
        /// </summary>
        public void Start()
        {
            VehicleLinkVirtualDcanAdapter.CleanupStale(log);
            VehicleLinkVirtualDcanAdapter.CleanupHuStale(log);
            bool secureVin = CloudConfig.IsValidVin(vehicleVin);
            if (!secureVin && !CloudConfig.IsValidSession(sessionId)) throw new Exception("Ungültige VIN/Session-ID.");
            CloudPortProxy.EnsureIpHelper();
            activeLicense = LicenseManager.ValidateCurrent();
            if (activeLicense == null || !activeLicense.Valid) throw new Exception("VehicleLink Lizenz ungültig: " + (activeLicense == null ? "unbekannt" : activeLicense.Error));
            if (!VehicleLinkLoginState.IsAuthenticated)
                throw new Exception("VehicleLink Login fehlt. Bitte die Anwendung neu starten.");
            string accountEmail = VehicleLinkLoginState.Email;
            string accountPassword = VehicleLinkLoginState.Password;
            string accountValidationError;
            if (!LicenseManager.ValidateAccountInput(accountEmail, accountPassword, out accountValidationError))
                throw new Exception(accountValidationError);
            string lic = LicenseManager.GetCurrentLicenseText();
            if (string.IsNullOrWhiteSpace(lic)) throw new Exception("Lizenzdatei nicht gefunden.");
            control = new CloudTlsConnection();
			log(secureVin ? "Verbinde sicher mit VIN " + vehicleVin + " ..." : "Verbinde Legacy-Session " + sessionId + " ...");
            control.Connect(host, cloudPort);
            string licB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(lic));
            string accountEmailB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(accountEmail));
            string accountPasswordB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(accountPassword));
            string a;
            // A VIN login gets an extra RESOLVED line carrying the internal session id, which
            // replaces sessionId before the transcript is built; a legacy login already has its id
            // and goes straight to the challenge.
            if (secureVin)
            {
                control.SendLine("V6|TECH_VIN|" + vehicleVin + "|" + licB64 + "|1.7.1.16|" + accountEmailB64 + "|" + accountPasswordB64);
                a = control.ReadLine();
                if (a == null || !a.StartsWith("RESOLVED|")) throw BuildAuthException(a);
                sessionId = CloudConfig.NormalizeSession(a.Substring("RESOLVED|".Length));
                if (!CloudConfig.IsValidSession(sessionId)) throw new Exception("Cloud hat keine gültige interne Session geliefert.");
            }
            else
            {
                control.SendLine("V6|TECH|" + sessionId + "|" + licB64 + "|1.7.1.16|" + accountEmailB64 + "|" + accountPasswordB64);
            }
            // Both paths then expect CHALLENGE, PROOF, AUTH_OK with token and expiry, and a final
            // line starting with OK; any other line or a closed connection becomes a mapped
            // exception from BuildAuthException.
            a = control.ReadLine();
            if (a == null || !a.StartsWith("CHALLENGE|"))
                throw BuildAuthException(a);
            string challenge = a.Substring("CHALLENGE|".Length);
            // The VIN variant signs VIN and session together; both variants lower-case the e-mail,
            // so the proof uses the same normalized form as the login request.
            string transcript = secureVin
                ? "VEHICLELINK-V6VIN|" + vehicleVin + "|" + sessionId + "|" + activeLicense.LicenseId + "|" + accountEmail.ToLowerInvariant() + "|" + challenge
                : "VEHICLELINK-V6|" + sessionId + "|" + activeLicense.LicenseId + "|" + accountEmail.ToLowerInvariant() + "|" + challenge;
            string proof = VehicleLinkDeviceIdentity.SignProofBase64(transcript);
            control.SendLine("PROOF|" + proof);
            a = control.ReadLine();
            if (a == null || !a.StartsWith("AUTH_OK|"))
                throw BuildAuthException(a);
            ApplyAuthToken(a);
            a = control.ReadLine();
            if (a == null || !a.StartsWith("OK"))
                throw BuildAuthException(a);
            VehicleLinkSessionCleanup.Begin(sessionId, log);
            log("Server-Login OK • " + accountEmail);
			log(secureVin ? "Techniker verbunden • VIN " + vehicleVin : "Techniker verbunden • Legacy Session " + sessionId);
            log("Interne Session: " + sessionId);
            log("Lokale ICOM-Adresse: " + localIp);
            // StartSlpCapture and StartUdpControlCapture may both need the raw fallback; it is
            // started only once because each checks rawSockets before starting it.
            StartLocalPorts();
            StartSlpCapture();
            StartUdpControlCapture();
            NetUtil.Forget(Task.Run(delegate { ControlLoop(); }));
            // Timer schedule: cloud PING every 5 s after 1 s, peer ping every 1 s after 0.5 s,
            // ICOM status every 1.8 s after 0.9 s, and token refresh every 10 minutes after 10
            // minutes. Each callback returns early once cts is cancelled or control is missing.
            cloudKeepAliveTimer = new Timer(delegate { SendCloudKeepAlive(); }, null, 1000, 5000);
            pingTimer = new Timer(delegate { SendPeerPing(); }, null, 500, 1000);
            icomStatusTimer = new Timer(delegate { PollIcomStatus(); }, null, 900, 1800);
            tokenRefreshTimer = new Timer(delegate { RequestTokenRefresh(); }, null, 600000, 600000);
            // The token is passed as a delegate rather than a value, so the pipe server sees
            // tokens renewed later by TOKEN lines.
            auxPipe = new VehicleLinkAuxPipeServer(true, host, cloudPort, sessionId,
                () => cloudAuthToken, log);
            auxPipe.Start();
        }

        /// <summary>
        /// Matches by substring in a fixed order and returns the first hit, so a line such as
        /// "ERROR|MAX_SESSIONS" maps to the session-limit message. Null means the cloud closed the
        /// connection, and unknown text is embedded verbatim.
        /// </summary>
        private Exception BuildAuthException(string answer)
        {
            if (answer == null) return new Exception("VehicleLink Cloud hat die Verbindung beendet.");
            if (answer.Contains("VIN_NOT_FOUND"))
                return new Exception("Diese VIN ist aktuell nicht online. Fahrzeug-App starten und Adapter verbinden.");
            if (answer.Contains("VIN_AMBIGUOUS"))
                return new Exception("Diese VIN ist mehrfach online. Bitte doppelte VehicleLink-Sitzung beenden.");
            if (answer.Contains("BAD_VIN"))
                return new Exception("Ungültige VIN. Es werden genau 17 Zeichen benötigt.");
            if (answer.Contains("SESSION_NOT_FOUND")) return new Exception("Interne VehicleLink-Sitzung wurde nicht gefunden.");
            if (answer.Contains("TECH_IN_USE")) return new Exception("Diese Session wird bereits von einem Techniker verwendet.");
            if (answer.Contains("LICENSE_REVOKED")) return new Exception("Diese VehicleLink Lizenz wurde serverseitig gesperrt.");
            if (answer.Contains("LICENSE_EXPIRED")) return new Exception("Diese VehicleLink Lizenz ist abgelaufen.");
            if (answer.Contains("MAX_SESSIONS")) return new Exception("Das gleichzeitige Session-Limit dieser Lizenz ist erreicht.");
            if (answer.Contains("LICENSE_V12_REQUIRED")) return new Exception("Für VehicleLink V1.3 ist eine aktuelle Lizenz erforderlich.");
            if (answer.Contains("LOGIN_EMAIL")) return new Exception("E-Mail-Adresse oder Passwort ist falsch.");
            if (answer.Contains("LOGIN_PASSWORD")) return new Exception("E-Mail-Adresse oder Passwort ist falsch.");
            if (answer.Contains("ACCOUNT_REVOKED")) return new Exception("Dieses VehicleLink Benutzerkonto wurde serverseitig gesperrt.");
            if (answer.Contains("PASSWORD_RESET_REQUIRED")) return new Exception("Das Passwort dieses VehicleLink Kontos muss neu vergeben werden. Bitte VehicleLink neu starten.");
            if (answer.Contains("ACCOUNT_CHANGED")) return new Exception("Die Serverberechtigung dieses VehicleLink Kontos wurde geändert. Bitte neu verbinden.");
            if (answer.Contains("ACCOUNT_NOT_REGISTERED")) return new Exception("Das VehicleLink Konto ist nicht mehr registriert. Bitte VehicleLink neu starten und das Konto erneut einrichten.");
            if (answer.Contains("UPGRADE_REQUIRED")) return new Exception("Diese VehicleLink Version wird vom Server nicht mehr akzeptiert.");
            if (answer.Contains("DEVICE_PROOF")) return new Exception("Geräteidentität konnte nicht bestätigt werden.");
            return new Exception("Techniker-Anmeldung abgelehnt: " + answer);
        }

        /// <summary>
        /// Expects "AUTH_OK|token|expiry" with a numeric expiry, for example "AUTH_OK|abc|42"
        /// stores token abc and expiry 42. With fewer than three fields or a non-numeric expiry it
        /// throws before anything is stored, so the previous token stays.
        /// </summary>
        private void ApplyAuthToken(string line)
        {
            string[] p = line.Split('|');
            if (p.Length < 3) throw new Exception("Ungültige Cloud-Token-Antwort.");
            long exp;
            if (!long.TryParse(p[2], out exp)) throw new Exception("Ungültige Cloud-Token-Gültigkeit.");
            cloudAuthToken = p[1];
            Interlocked.Exchange(ref cloudAuthExpiryUnix, exp);
        }

        /// <summary>
        /// Only asks for a refresh; the new token arrives later as a TOKEN line that ControlLoop
        /// passes through ApplyAuthToken. Send errors are ignored, and the next tick tries again.
        /// </summary>
        private void RequestTokenRefresh()
        {
            try
            {
                if (cts.IsCancellationRequested || control == null) return;
                control.SendLine("TOKEN_REFRESH");
            }
            catch { }
        }

        /// <summary>
        /// Trims the text, drops empty messages, cuts it to 1000 characters and sends it
        /// Base64-encoded, so a '|' in the text cannot split the protocol line.
        /// </summary>
        public void SendChat(string text)
        {
            string clean = (text ?? "").Trim();
            if (clean.Length == 0 || control == null) return;
            if (clean.Length > 1000) clean = clean.Substring(0, 1000);
            control.SendLine("CHAT|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(clean)));
        }

        private void SendCloudKeepAlive()
        {
            if (cts.IsCancellationRequested || control == null) return;
            try { control.SendLine("PING"); } catch { }
        }

        /// <summary>
        /// Stores a stopwatch under a random 12-character id, then sends the id with the UTC ticks;
        /// PEER_PONG with the same id stops it and reports the round trip. When more than 20 pings
        /// are outstanding one entry is dropped, which keeps the table bounded if pongs stop
        /// coming.
        /// </summary>
        private void SendPeerPing()
        {
            if (cts.IsCancellationRequested || control == null || !peerOnline) return;
            try
            {
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                Stopwatch sw = Stopwatch.StartNew();
                lock (pendingLock)
                {
                    pendingPing[id] = sw;
                    if (pendingPing.Count > 20)
                    {
                        string oldest = pendingPing.Keys.FirstOrDefault();
                        if (oldest != null) pendingPing.Remove(oldest);
                    }
                }
                control.SendLine("PEER_PING|" + id + "|" + DateTime.UtcNow.Ticks);
            }
            catch { }
        }

        /// <summary>
        /// Only sends the request; the answer arrives as ICOM_STATUS_REPLY and is raised through
        /// IcomStatusUpdated from ControlLoop.
        /// </summary>
        public void RefreshIcomStatus()
        {
            try
            {
                if (control != null && peerOnline && currentVehicleType == "ICOM")
                    control.SendLine("ICOM_STATUS_REQ");
            }
            catch { }
        }
        /// <summary>
        /// Reports failure synchronously through IcomActionCompleted when no ICOM peer is
        /// connected; otherwise the outcome arrives later as ICOM_RESERVE_REPLY. The owner name is
        /// Base64-encoded for the line protocol.
        /// </summary>
        public void ReserveIcom()
        {
            try
            {
                if (control == null || !peerOnline || currentVehicleType != "ICOM")
                {
                    if (IcomActionCompleted != null) IcomActionCompleted(false, "Keine aktive ICOM-Verbindung.");
                    return;
                }
                string owner = Convert.ToBase64String(Encoding.UTF8.GetBytes(IcomOwnerName));
                control.SendLine("ICOM_RESERVE_REQ|" + owner);
            }
            catch (Exception ex) { if (IcomActionCompleted != null) IcomActionCompleted(false, ex.Message); }
        }
        /// <summary>
        /// The reply ICOM_REBOOT_REPLY triggers a status refresh, and a detail saying the device is
        /// back online schedules a new reservation.
        /// </summary>
        public void RebootIcom()
        {
            try
            {
                if (control == null || !peerOnline || currentVehicleType != "ICOM")
                {
                    if (IcomActionCompleted != null) IcomActionCompleted(false, "Keine aktive ICOM-Verbindung.");
                    return;
                }
                log("ICOM Neustart wird an den Agent gesendet …");
                control.SendLine("ICOM_REBOOT_REQ");
            }
            catch (Exception ex) { if (IcomActionCompleted != null) IcomActionCompleted(false, ex.Message); }
        }
        public void ReleaseIcom()
        {
            try
            {
                if (control == null || !peerOnline || currentVehicleType != "ICOM")
                {
                    if (IcomActionCompleted != null)
                        IcomActionCompleted(false, "Keine aktive ICOM-Verbindung.");
                    return;
                }
                control.SendLine("ICOM_RELEASE_REQ");
            }
            catch (Exception ex)
            {
                if (IcomActionCompleted != null)
                    IcomActionCompleted(false, ex.Message);
            }
        }
        /// <summary>
        /// Runs on timer threads, which can overlap. The Interlocked flag lets only one call send
        /// at a time, and because the 150 ms pause happens before the flag is cleared, ticks
        /// arriving in that window are skipped as well.
        /// </summary>
        private void PollIcomStatus()
        {
            if (cts.IsCancellationRequested || control == null || !peerOnline || currentVehicleType != "ICOM") return;
            // Überlappende Abfragen werden übersprungen; nach jeder Abfrage 150 ms Pause.
            if (Interlocked.Exchange(ref icomStatusPollActive, 1) != 0) return;
            try { control.SendLine("ICOM_STATUS_REQ"); }
            catch { }
            finally { Thread.Sleep(150); Interlocked.Exchange(ref icomStatusPollActive, 0); }
        }

        /// <summary>
        /// Each port gets a range of alternate ports for when the original is taken: by default
        /// port+10000 to port+10020, capped at 65535, with fixed ranges for the listed ports. For
        /// example 8080 tries 18080 to 18100; a port above 55535 without a fixed range starts past
        /// the cap, so no alternate is tried.
        /// </summary>
        private void StartLocalPorts()
        {
            foreach (int port in ports)
            {
                int altStart = port + 10000, altEnd = Math.Min(65535, altStart + 20);
                if (port == 5302) { altStart = 15302; altEnd = 15320; }
                if (port == 6801) { altStart = 16801; altEnd = 16820; }
                if (port == 6802) { altStart = 16821; altEnd = 16840; }
                if (port == 13400) { altStart = 23400; altEnd = 23420; }
                if (port == 50160) { altStart = 55160; altEnd = 55179; }
                if (port == 50161) { altStart = 55180; altEnd = 55199; }
                if (port == 52410) { altStart = 62410; altEnd = 62420; }
                if (port == 52411) { altStart = 62421; altEnd = 62431; }
                if (port == 58000) { altStart = 58010; altEnd = 58030; }
                if (port == 60080) { altStart = 60100; altEnd = 60120; }
                StartLocalPort(port, altStart, altEnd);
            }
        }

        /// <summary>
        /// First binds the original port on the local address; only when that fails does it bind an
        /// alternate and add a port proxy from the original port to it. An alternate counts only
        /// when both steps succeed, and its record is kept so Dispose can delete exactly that rule.
        /// If every candidate fails, only a warning is logged and Start continues.
        /// </summary>
        private void StartLocalPort(int originalPort, int altStart, int altEnd)
        {
            SocketException err;
            CloudLocalListener direct = new CloudLocalListener(localIp, originalPort, originalPort, HandleLocalTcp, log);
            if (direct.TryStart(out err)) { listeners.Add(direct); return; }
            direct.Dispose();
            for (int alt = altStart; alt <= altEnd; alt++)
            {
                CloudLocalListener proxyPort = new CloudLocalListener(localIp, alt, originalPort, HandleLocalTcp, log);
                SocketException proxyError;
                if (!proxyPort.TryStart(out proxyError)) { proxyPort.Dispose(); continue; }
                VehicleLinkPortProxyRecord record;
                if (CloudPortProxy.AddOwned(localIp, originalPort, alt, log, out record)) { listeners.Add(proxyPort); createdPortProxy.Add(record);
                    return; }
                // Ohne registrierten portproxy ist der Listener unbenutzbar →
                // sauber entfernen und den nächsten Ersatzport probieren.
                proxyPort.Dispose();
            }
            log("WARNUNG: Port " + originalPort + " konnte nicht bereitgestellt werden.");
        }

        // Verbindet einen lokalen COM-Port mit dem virtuellen D-CAN-Endpunkt 192.168.4.1:23.
        public bool StartDcanWifiEdiabasBridge(string bridgePort, out string error)
        {
            // Trims and upper-cases the name and requires the form COMn, so " com7 " becomes COM7
            // and anything else is rejected before a running bridge is touched. A running bridge
            // of this kind is stopped first, so at most one runs, and the new loop gets a fresh
            // token source.
            error = "";
            string port = (bridgePort ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(port, @"^COM\d+$", RegexOptions.IgnoreCase))
            {
                error = "Ungültiger VehicleLink Bridge-COM-Port: " + bridgePort;
                return false;
            }
            StopDcanWifiEdiabasBridge();
            dcanWifiEdiabasBridgePort = port;
            dcanWifiEdiabasCts = new CancellationTokenSource();
            CancellationToken token = dcanWifiEdiabasCts.Token;
            NetUtil.Forget(Task.Run(() => DcanWifiEdiabasBridgeLoop(port, token)));
            log("D-CAN EDIABAS Bridge gestartet: " + port + " ↔ 192.168.4.1:23.");
            return true;
        }

        /// <summary>
        /// The loop keeps its own copy of the token, so cancelling still ends it after the field is
        /// cleared; with no bridge running, this only resets the fields.
        /// </summary>
        public void StopDcanWifiEdiabasBridge()
        {
            CancellationTokenSource bridgeCts = dcanWifiEdiabasCts;
            dcanWifiEdiabasCts = null;
            dcanWifiEdiabasBridgePort = "";
            try { if (bridgeCts != null) bridgeCts.Cancel(); } catch { }
            try { if (bridgeCts != null) bridgeCts.Dispose(); } catch { }
        }

        /// <summary>
        /// Reconnect loop: opens the COM port at 115200 baud, 8N1, DTR on, discards stale bytes,
        /// connects to port 23 on the virtual D-CAN address and pumps until either side ends. When
        /// the D-CAN endpoint is up, that connection lands on its local listener, so bytes reach
        /// the peer through the tunnel HandleLocalTcp opens. After any end or error it waits 750 ms
        /// and retries until either token is cancelled.
        /// </summary>
        private async Task DcanWifiEdiabasBridgeLoop(string bridgePort, CancellationToken token)
        {
            while (!token.IsCancellationRequested && !cts.IsCancellationRequested)
            {
                SerialPort serial = null;
                TcpClient extender = null;
                try
                {
                    serial = new SerialPort(bridgePort, 115200, Parity.None, 8, StopBits.One);
                    serial.Handshake = Handshake.None;
                    serial.ReadTimeout = 1000; serial.WriteTimeout = 1000;
                    serial.ReadBufferSize = 65536; serial.WriteBufferSize = 65536;
                    serial.DtrEnable = true; serial.RtsEnable = false;
                    serial.Open();
                    try { serial.DiscardInBuffer(); serial.DiscardOutBuffer(); } catch { }
                    extender = new TcpClient(AddressFamily.InterNetwork);
                    extender.NoDelay = true;
                    extender.ReceiveBufferSize = 65536; extender.SendBufferSize = 65536;
                    extender.Connect(dcanVirtualIp, 23);
                    log("EDIABAS D-CAN aktiv: " + bridgePort + " ↔ 192.168.4.1:23 ↔ VehicleLink Cloud ↔ THOR/MHD CAN.");
                    await PumpBoth(serial.BaseStream, extender.GetStream());
                }
                catch (Exception ex)
                {
                    // Errors after cancellation come from closing the port and the socket, so they
                    // are not logged.
                    if (!token.IsCancellationRequested && !cts.IsCancellationRequested)
                        log("D-CAN EDIABAS Bridge " + bridgePort + ": " + ex.Message);
                }
                finally
                {
                    try { if (serial != null && serial.IsOpen) serial.Close(); } catch { }
                    try { if (serial != null) serial.Dispose(); } catch { }
                    try { if (extender != null) extender.Close(); } catch { }
                }
                if (!token.IsCancellationRequested && !cts.IsCancellationRequested)
                {
                    // Task.Delay throws when the token is cancelled during the wait; the catch
                    // lets the while condition end the loop.
                    try { await Task.Delay(750, token); } catch { }
                }
            }
        }

        /// <summary>
        /// Same name check and single-instance rule as the EDIABAS bridge, but for the USB path.
        /// </summary>
        public bool StartDcanUsbBridge(string bridgePort, out string error)
        {
            error = "";
            string port = (bridgePort ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(port, @"^COM\d+$", RegexOptions.IgnoreCase))
            {
                error = "Ungültiger VehicleLink Bridge-COM-Port: " + bridgePort;
                return false;
            }
            StopDcanUsbBridge();
            dcanUsbBridgePort = port;
            dcanUsbCts = new CancellationTokenSource();
            CancellationToken token = dcanUsbCts.Token;
            NetUtil.Forget(Task.Run(() => DcanUsbBridgeLoop(port, token)));
            log("D-CAN USB Bridge gestartet: " + port + " ↔ VehicleLink Cloud.");
            return true;
        }

        public void StopDcanUsbBridge()
        {
            CancellationTokenSource bridgeCts = dcanUsbCts;
            dcanUsbCts = null;
            dcanUsbBridgePort = "";
            try { if (bridgeCts != null) bridgeCts.Cancel(); } catch { }
            try { if (bridgeCts != null) bridgeCts.Dispose(); } catch { }
        }

        /// <summary>
        /// Unlike the EDIABAS bridge, this loop tunnels the serial stream straight to the cloud:
        /// OPEN_SERIAL announces a new id and the baud rate on the control connection, then a data
        /// connection presents the same id with the current token and must receive OK before
        /// pumping. Each retry uses a new id.
        /// </summary>
        private async Task DcanUsbBridgeLoop(string bridgePort, CancellationToken token)
        {
            while (!token.IsCancellationRequested && !cts.IsCancellationRequested)
            {
                SerialPort serial = null;
                CloudTlsConnection tls = null;
                try
                {
                    serial = new SerialPort(bridgePort, 115200, Parity.None, 8, StopBits.One);
                    serial.Handshake = Handshake.None;
                    serial.ReadTimeout = 1000; serial.WriteTimeout = 1000;
                    serial.ReadBufferSize = 65536; serial.WriteBufferSize = 65536;
                    serial.DtrEnable = true; serial.RtsEnable = false;
                    serial.Open();
                    try { serial.DiscardInBuffer(); serial.DiscardOutBuffer(); } catch { }
                    string id = Guid.NewGuid().ToString("N");
                    control.SendLine("OPEN_SERIAL|" + id + "|115200");
                    tls = new CloudTlsConnection();
                    tls.Connect(host, cloudPort);
                    string authToken = cloudAuthToken;
                    if (string.IsNullOrWhiteSpace(authToken))
                        throw new Exception("Kein gültiger VehicleLink Cloud-Token.");
                    tls.SendLine("V6|TECH_DATA|" + sessionId + "|" + authToken + "|" + id);
                    string reply = tls.ReadLine();
                    if (reply != "OK") throw new Exception("D-CAN Datentunnel abgelehnt: " + reply);
                    log("Virtual D-CAN aktiv: " + bridgePort + " ↔ Kunde K+DCAN USB.");
                    await PumpBoth(serial.BaseStream, tls.Stream);
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested && !cts.IsCancellationRequested)
                        log("D-CAN USB Bridge " + bridgePort + ": " + ex.Message);
                }
                finally
                {
                    try { if (serial != null && serial.IsOpen) serial.Close(); } catch { }
                    try { if (serial != null) serial.Dispose(); } catch { }
                    try { if (tls != null) tls.Dispose(); } catch { }
                }
                if (!token.IsCancellationRequested && !cts.IsCancellationRequested)
                {
                    try { await Task.Delay(750, token); } catch { }
                }
            }
        }

        // Prüft, ob 192.168.4.0/24 bereits auf einem aktiven Adapter liegt.
        private bool HasDcanSubnetConflict()
        {
            // Only adapters that are up and their IPv4 addresses count. An error while enumerating
            // is treated as a conflict, so the D-CAN endpoint is not created in that case.
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter == null || adapter.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation u in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (u == null || u.Address == null || u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] b = u.Address.GetAddressBytes();
                        if (b.Length == 4 && b[0] == 192 && b[1] == 168 && b[2] == 4)
                        {
                            log("DCAN Bridge nicht aktiviert: lokales Netz 192.168.4.0/24 ist bereits auf " + adapter.Name + " aktiv (" + u.Address + ").");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log("DCAN Netzprüfung: " + ex.Message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns at once while dcanListener exists. Otherwise it clears stale adapters, refuses
        /// when the subnet is already in use and creates the temporary TAP adapter before binding.
        /// A direct bind failing with AddressNotAvailable is retried every 250 ms up to 20 times,
        /// about 5 s; any other error goes straight to the fallback.
        /// </summary>
        private bool EnsureDcanEndpoint()
        {
            if (dcanListener != null) return true;
            VehicleLinkVirtualDcanAdapter.CleanupStale(log);
            if (HasDcanSubnetConflict()) return false;
            string tapName;
            string tapError;
            if (!VehicleLinkVirtualDcanAdapter.EnsureTemporary(log, out tapName, out tapError))
            {
                log("DCAN Bridge konnte den temporären TAP-Windows6 Netzwerkadapter nicht erstellen: " + tapError);
                return false;
            }
            // Zuerst direkt 192.168.4.1:23 binden, sonst einen Ersatzport per portproxy auf 23 abbilden.
            SocketException lastBindError = null;
            CloudLocalListener directListener = null;
            for (int bindAttempt = 1; bindAttempt <= 20; bindAttempt++)
            {
                directListener = new CloudLocalListener(dcanVirtualIp, 23, 23, HandleLocalTcp, log);
                SocketException bindEx;
                if (directListener.TryStart(out bindEx)) { dcanListener = directListener; listeners.Add(directListener);
                log("DCAN Bridge bereit: 192.168.4.1:23 → VehicleLink Cloud → THOR/MHD CAN."); return true; }
                directListener.Dispose();
                directListener = null;
                lastBindError = bindEx;
                if (bindEx == null || bindEx.SocketErrorCode != SocketError.AddressNotAvailable) break;
                if (bindAttempt == 1) log("DCAN Bridge: 192.168.4.1 ist für Winsock noch nicht bindbar • warte auf Windows IP-Stack ...");
                Thread.Sleep(250);
            }
            if (lastBindError != null)
                log("DCAN Direkt-Bind fehlgeschlagen • SocketError=" + lastBindError.SocketErrorCode + " • NativeError=" + lastBindError.NativeErrorCode + " • " + lastBindError.Message);
            // Fallback: binds one of the 21 ports 12023 to 12043 on the virtual address and adds a
            // port proxy from port 23 to it; the record is kept in dcanPortProxy so
            // StopDcanEndpoint can remove that one rule.
            SocketException fallbackError = null;
            for (int proxyCandidate = 12023; proxyCandidate <= 12043; proxyCandidate++)
            {
                CloudLocalListener fallback = new CloudLocalListener(dcanVirtualIp, proxyCandidate, 23, HandleLocalTcp, log);
                SocketException proxyError;
                if (!fallback.TryStart(out proxyError))
                {
                    fallbackError = proxyError;
                    fallback.Dispose();
                    continue;
                }
                VehicleLinkPortProxyRecord proxyRecord;
                if (CloudPortProxy.AddOwned(dcanVirtualIp, 23, proxyCandidate, log, out proxyRecord))
                {
                    dcanListener = fallback;
                    dcanPortProxy = proxyRecord;
                    listeners.Add(fallback);
                    createdPortProxy.Add(proxyRecord);
                    log("DCAN Bridge bereit: 192.168.4.1:23 → lokaler Tunnelport " + proxyCandidate + ".");
                    return true;
                }
                fallback.Dispose();
            }
            if (fallbackError != null)
                log("DCAN Ersatz-Bind fehlgeschlagen • SocketError=" + fallbackError.SocketErrorCode + " • NativeError=" + fallbackError.NativeErrorCode + " • " + fallbackError.Message);
            // When neither path works, aliases and the owned adapter are removed again so no
            // half-built endpoint stays behind.
            log("DCAN Bridge konnte TCP 23 nicht lokal bereitstellen.");
            VehicleLinkSessionCleanup.CleanupVehicleAliases(log);
            VehicleLinkVirtualDcanAdapter.CleanupOwned(log);
            return false;
        }

        /// <summary>
        /// Also stops the EDIABAS bridge, which connects through this endpoint. The cleanup calls
        /// at the end run even when no listener or proxy exists, so this doubles as a general D-CAN
        /// teardown.
        /// </summary>
        private void StopDcanEndpoint()
        {
            StopDcanWifiEdiabasBridge();
            if (dcanListener != null)
            {
                try { dcanListener.Dispose(); } catch { }
                listeners.Remove(dcanListener);
                dcanListener = null;
            }
            if (dcanPortProxy != null)
            {
			    try { CloudPortProxy.DeleteIfOwned(dcanPortProxy, log); VehicleLinkSessionCleanup.UnregisterPortProxy(dcanPortProxy); } catch { }
                createdPortProxy.Remove(dcanPortProxy);
                dcanPortProxy = null;
            }
            VehicleLinkSessionCleanup.CleanupVehicleAliases(log);
            VehicleLinkVirtualDcanAdapter.CleanupOwned(log);
        }

        /// <summary>
        /// Serves one accepted local connection: sends OPEN with a new id and the port on the
        /// control connection, then opens a separate TLS data connection that presents the session,
        /// the current token and the same id. The logged time covers only the tunnel setup, and the
        /// local client is closed on every path.
        /// </summary>
        private async Task HandleLocalTcp(TcpClient local, int port)
        {
            try
            {
                string id = Guid.NewGuid().ToString("N");
                Stopwatch sw = Stopwatch.StartNew();
                control.SendLine("OPEN|" + id + "|" + port);
                using (CloudTlsConnection tls = new CloudTlsConnection())
                {
                    tls.Connect(host, cloudPort);
                    string authToken = cloudAuthToken;
                    if (string.IsNullOrWhiteSpace(authToken))
                        throw new Exception("Kein gültiger VehicleLink Cloud-Token.");
                    tls.SendLine("V6|TECH_DATA|" + sessionId + "|" + authToken + "|" + id);
                    string reply = tls.ReadLine();
                    if (reply != "OK") throw new Exception("Datentunnel abgelehnt: " + reply);
                    log("Diagnose TCP " + port + ": Tunnel nach " + sw.ElapsedMilliseconds + " ms bereit (Agent verbindet parallel zum ICOM).");
                    await PumpBoth(local.GetStream(), tls.Stream);
                }
            }
            catch (Exception ex) { log("Diagnose TCP " + port + ": " + ex.Message); }
            finally { try { local.Close(); } catch { } }
        }

        /// <summary>
        /// Binds UDP 427 on all addresses with address reuse and joins the multicast group on each
        /// adapter, ignoring adapters that refuse. AccessDenied switches SLP to the raw fallback
        /// with rawForSlp set; any other socket error is rethrown out of Start.
        /// </summary>
        private void StartSlpCapture()
        {
            try
            {
                slpRx = new UdpClient();
                slpRx.ExclusiveAddressUse = false;
                slpRx.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                slpRx.Client.Bind(new IPEndPoint(IPAddress.Any, 427));
                foreach (AdapterInfo a in NetUtil.GetAdapters())
                {
                    try { slpRx.JoinMulticastGroup(IPAddress.Parse("239.255.255.253"), a.Address); }
                    catch { }
                }
                NetUtil.Forget(Task.Run(() => SlpLoop()));
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode != SocketError.AccessDenied) throw;
                log("UDP 427 blockiert • RAW-Fallback aktiv.");
                rawForSlp = true;
                if (rawSockets.Count == 0) StartRawFallback();
            }
        }

        /// <summary>
        /// Only datagrams that NetUtil recognizes as SLP requests are forwarded; errors are logged
        /// and receiving continues until cancellation.
        /// </summary>
        private async Task SlpLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult r = await slpRx.ReceiveAsync();
                    if (!NetUtil.IsSlpRequest(r.Buffer)) continue;
                    ForwardSlp(r.Buffer, r.RemoteEndPoint);
                }
                catch (Exception ex) { if (!cts.IsCancellationRequested) log("SLP: " + ex.Message); }
            }
        }

        /// <summary>
        /// Binds each control port with broadcast and address reuse. On a socket error the port is
        /// handed to the raw fallback instead, which is started only if no raw socket exists yet; a
        /// raw start failure is logged rather than thrown.
        /// </summary>
        private void StartUdpControlCapture()
        {
            foreach (int controlPort in udpControlPorts)
            {
                UdpClient udp = null;
                try
                {
                    udp = new UdpClient();
                    udp.ExclusiveAddressUse = false;
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.EnableBroadcast = true;
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, controlPort));
                    udpListeners.Add(udp);
                    int capturedPort = controlPort;
                    NetUtil.Forget(Task.Run(() => UdpControlLoop(udp, capturedPort)));
                }
                catch (SocketException ex)
                {
                    if (udp != null) udp.Close();
                    rawUdpPorts.Add(controlPort);
                    bool rawStarted = rawSockets.Count > 0;
                    if (!rawStarted) { try { StartRawFallback(); rawStarted = true; } catch (Exception raw) { log("UDP " + controlPort + ": RAW-Fallback nicht möglich • " + raw.Message); } }
                    log("UDP " + controlPort + ": " + ex.SocketErrorCode + (rawStarted ? " • RAW-Erfassung übernimmt Port " + controlPort + "." : ""));
                }
            }
        }

        /// <summary>
        /// Errors are swallowed and receiving continues unless the engine is cancelled, so one bad
        /// receive does not end capture on that port.
        /// </summary>
        private async Task UdpControlLoop(UdpClient u, int port)
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult r = await u.ReceiveAsync();
                    ForwardUdpControl(r.Buffer, r.RemoteEndPoint, port);
                }
                catch
                {
                    if (cts.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// Stores the requester under a new id before sending, so the UDP_REPLY handler can find
        /// it. Requests from a headunit address go out only when the peer supports HU packet or HU
        /// UDP mode and HU is not disabled for the adapter; otherwise the stored entry is removed
        /// and a notice is logged once per peer session. Headunit requests also carry the requester
        /// address as an extra field.
        /// </summary>
        private void ForwardUdpControl(byte[] request, IPEndPoint requester, int port)
        {
            try
            {
                string id = Guid.NewGuid().ToString("N");
                lock (pendingLock) pendingUdp[id] = requester;

                string requesterIp = requester == null ? "" : requester.Address.ToString();
                bool fromHeadunit = IsHeadunitRequester(requesterIp);
                if (fromHeadunit)
                {
                    bool huPacketCapable = peerSupportsHuPacket && !huDisabledForAdapter;
                    bool huSocketCapable = peerSupportsHuUdp && !huDisabledForAdapter;
                    if (!huPacketCapable && !huSocketCapable)
                    {
                        lock (pendingLock) pendingUdp.Remove(id);
                        if (!huUdpDropLogged)
                        {
                            huUdpDropLogged = true;
                            log("HU-UDP " + port + " vom Headunit-TAP nicht weitergeleitet • Peer ohne Paket-Proxy (Android/MHD) • schützt die Fahrzeugsitzung.");
                        }
                        return;
                    }
                }

                string line = "UDP|" + id + "|" + port + "|" + Convert.ToBase64String(request);
                if (fromHeadunit) line += "|" + requesterIp;
                control.SendLine(line);
            }
            catch { }
        }

        /// <summary>
        /// Compares against three fixed headunit-side addresses; an empty or null address never
        /// counts.
        /// </summary>
        private static bool IsHeadunitRequester(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            return string.Equals(ip, "169.254.199.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ip, "169.254.199.99", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ip, "169.254.199.119", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens one raw IP socket per adapter address with header included and receive-all
        /// enabled, so RawLoop sees whole IPv4 packets including headers. Adapters that fail are
        /// skipped; if none succeeds it throws, which StartSlpCapture lets propagate and
        /// StartUdpControlCapture logs.
        /// </summary>
        private void StartRawFallback()
        {
            int started = 0;
            foreach (AdapterInfo adapter in NetUtil.GetAdapters())
            {
                Socket s = null;
                try
                {
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                    s.Bind(new IPEndPoint(adapter.Address, 0));
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
                    byte[] inValue = BitConverter.GetBytes(1);
                    byte[] outValue = new byte[4];
                    s.IOControl(IOControlCode.ReceiveAll, inValue, outValue);
                    rawSockets.Add(s);
                    started++;
                    NetUtil.Forget(Task.Run(delegate { RawLoop(s); }));
                }
                catch { if (s != null) s.Close(); }
            }
            if (started == 0) throw new Exception("RAW-SLP-Fallback konnte nicht gestartet werden.");
        }

        /// <summary>
        /// Parses raw IPv4 packets by hand: the header length is the low nibble of byte 0 times 4,
        /// byte 9 must be 17 (UDP), ports and UDP length follow the header, and the source address
        /// is bytes 12 to 15. For example first byte 0x45 with UDP length 40 in a 60-byte packet
        /// gives a 20-byte header and min(60−28, 40−8) = 32 payload bytes.
        /// </summary>
        private void RawLoop(Socket s)
        {
            byte[] buffer = new byte[65535];
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    int received = s.Receive(buffer);
                    // 28 bytes is the smallest IPv4 header plus the 8-byte UDP header.
                    if (received < 28) continue;
                    int ipHeaderLength = (buffer[0] & 15) * 4;
                    if (ipHeaderLength < 20 || received < ipHeaderLength + 8 || buffer[9] != 17) continue;
                    int srcPort = buffer[ipHeaderLength] << 8 | buffer[ipHeaderLength + 1];
                    int dstPort = buffer[ipHeaderLength + 2] << 8 | buffer[ipHeaderLength + 3];
                    // Only the three captured ports pass, and each only while its socket path is
                    // unavailable: 427 when rawForSlp is set, the control ports when listed in
                    // rawUdpPorts.
                    if (dstPort != 427 && dstPort != 6811 && dstPort != 13400) continue;
                    if (dstPort == 427 ? !rawForSlp : !rawUdpPorts.Contains(dstPort)) continue;
                    int udpLength = buffer[ipHeaderLength + 4] << 8 | buffer[ipHeaderLength + 5];
                    int payloadOffset = ipHeaderLength + 8;
                    int payloadLength = Math.Min(received - payloadOffset, udpLength - 8);
                    if (payloadLength <= 0) continue;
                    byte[] payload = new byte[payloadLength];
                    Buffer.BlockCopy(buffer, payloadOffset, payload, 0, payloadLength);
                    IPAddress source = new IPAddress(new byte[] { buffer[12], buffer[13], buffer[14], buffer[15] });
                    // Packets from the local address whose source and destination ports are equal
                    // are skipped.
                    if (source.Equals(localIp) && srcPort == dstPort) continue;
                    if (dstPort == 427)
                    {
                        // SLP payloads shorter than 16 bytes are dropped before the request check.
                        if (payloadLength < 16 || !NetUtil.IsSlpRequest(payload)) continue;
                        ForwardSlp(payload, new IPEndPoint(source, srcPort));
                    }
                    else
                    {
                        ForwardUdpControl(payload, new IPEndPoint(source, srcPort), dstPort);
                    }
                }
                catch
                {
                    if (cts.IsCancellationRequested) break;
                }
            }
        }

        /// <summary>
        /// Stores the requester under a new id and sends the raw request Base64-encoded; the
        /// SLP_REPLY line with that id sends the answer back to the stored endpoint.
        /// </summary>
        private void ForwardSlp(byte[] request, IPEndPoint requester)
        {
            try
            {
                string id = Guid.NewGuid().ToString("N");
                lock (pendingLock) pendingSlp[id] = requester;
                control.SendLine("SLP|" + id + "|" + Convert.ToBase64String(request));
            }
            catch { }
        }

        /// <summary>
        /// Reads control lines until cancelled and dispatches on the first field; splitting into at
        /// most 5 fields keeps any further '|' inside the last field. A null read means the cloud
        /// closed the connection and is thrown as IOException, which ends the loop, and only an end
        /// not caused by Dispose raises PeerStateChanged(false) and ConnectionLost.
        /// </summary>
        private void ControlLoop()
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    string line = control.ReadLine();
                    if (line == null) throw new IOException("Cloud-Verbindung getrennt.");
                    string[] p = line.Split(new[] { '|' }, 5);
                    if (p.Length == 0) continue;

                    // A new peer session clears the HU suppression flags, so a packet tunnel that
                    // failed in an earlier session may be tried again.
                    if (p[0] == "PEER_ONLINE")
                    {
                        peerOnline = true;
                        huPacketSuppressed = false;
                        huDisabledForAdapter = false;
                        huUdpDropLogged = false;
                        Action<bool> peerChanged = PeerStateChanged;
                        if (peerChanged != null) peerChanged(true);
                        continue;
                    }

                    // Capability tokens are searched in one upper-cased string; RPLUS wins over
                    // REMOTE when both appear, and a string with none of the three ICOM tokens
                    // leaves icomIfhCapability unchanged. The same line may also carry HULEASE,
                    // VOLT and DEVB values, parsed below independently.
                    if (p[0] == "AGENT_META" && p.Length >= 3 && string.Equals((p[1] ?? "").Trim(), "CAP", StringComparison.OrdinalIgnoreCase))
                    {
                        string caps = (p[2] ?? "").ToUpperInvariant();
                        if (caps.IndexOf("ICOM_RPLUS", StringComparison.Ordinal) >= 0)
                        {
                            icomIfhCapability = "RPLUS";
                            log("ICOM: Agent meldet RPLUS-Unterstützung per SLP.");
                        }
                        else if (caps.IndexOf("ICOM_REMOTE", StringComparison.Ordinal) >= 0)
                        {
                            icomIfhCapability = "REMOTE";
                            log("ICOM: Agent meldet Legacy REMOTE-Unterstützung per SLP.");
                        }
                        else if (caps.IndexOf("ICOM_UNKNOWN", StringComparison.Ordinal) >= 0)
                        {
                            icomIfhCapability = "UNKNOWN";
                        }
                        if (caps.IndexOf("HU_PACKET", StringComparison.OrdinalIgnoreCase) >= 0 && !peerSupportsHuPacket)
                        {
                            peerSupportsHuPacket = true;
                            log("Peer beherrscht den HU Packet-Proxy.");
                        }
                        if (caps.IndexOf("HU_UDP", StringComparison.OrdinalIgnoreCase) >= 0 && !peerSupportsHuUdp)
                        {
                            peerSupportsHuUdp = true;
                            log("Peer beantwortet HU-UDP (6811/13400) im Socket-Modus.");
                        }
                        int leaseIndex = caps.IndexOf("HULEASE", StringComparison.Ordinal);
                        // HULEASE is followed by eight hex digits, two per octet in order; the
                        // length check ensures all eight exist, and a value that does not parse
                        // yields null and is ignored.
                        if (leaseIndex >= 0 && caps.Length >= leaseIndex + 7 + 8)
                        {
                            IPAddress lease = DecodeHexIp(caps.Substring(leaseIndex + 7, 8));
                            if (lease != null && !lease.Equals(huPeerLease))
                            {
                                huPeerLease = lease;
                                log("Peer meldet Headunit-Adresse im Adapternetz: " + lease);
                                VehicleLinkHuTechnicianPacketProxy proxy = huPacketProxy;
                                if (proxy != null)
                                {
                                    try { proxy.SetHuLease(lease); } catch { }
                                }
                            }
                        }
                        // VOLT is followed by decimal millivolts, and only values from 1 to 59999
                        // are used. For example VOLT12345 gives 12345/1000 = 12 and 345/10 = 34,
                        // shown as "12,34 V"; VOLT12005 shows "12,00 V".
                        int voltIndex = caps.IndexOf("VOLT", StringComparison.Ordinal);
                        if (voltIndex >= 0)
                        {
                            int pos = voltIndex + 4;
                            int millivolts = 0;
                            bool hasDigits = false;
                            while (pos < caps.Length && caps[pos] >= '0' && caps[pos] <= '9')
                            {
                                millivolts = millivolts * 10 + (caps[pos] - '0');
                                pos++;
                                hasDigits = true;
                            }
                            if (hasDigits && millivolts > 0 && millivolts < 60000)
                            {
                                string voltage = (millivolts / 1000) + "," + (millivolts % 1000 / 10).ToString("00") + " V";
                                Action<string> voltageHandler = EnetVoltageUpdated;
                                if (voltageHandler != null) voltageHandler(voltage);
                                if (millivolts != lastVoltageMv)
                                {
                                    lastVoltageMv = millivolts;
                                    log("Bordspannung (ENET): " + voltage);
                                }
                            }
                        }
                        // The DEVB token must match at its start, for example DEVB85C1S67T2 gives
                        // battery 85, C flag true, signal 67 reported as −67 and type 2. A battery
                        // above 100 is passed as −1 and a signal of 999 or more as 0. The continue
                        // statements end AGENT_META handling, so the line never reaches the
                        // branches below.
                        int devIndex = caps.IndexOf("DEVB", StringComparison.Ordinal);
                        if (devIndex < 0) continue;
                        Match dev = Regex.Match(caps.Substring(devIndex), @"^DEVB(\d{1,3})C([01])S(\d{1,3})T(\d)");
                        if (!dev.Success) continue;
                        int battery = int.Parse(dev.Groups[1].Value);
                        int signal = int.Parse(dev.Groups[3].Value);
                        int deviceType = int.Parse(dev.Groups[4].Value);
                        Action<int, bool, int, int> deviceHandler = CustomerDeviceUpdated;
                        if (deviceHandler == null) continue;
                        deviceHandler(battery > 100 ? -1 : battery, dev.Groups[2].Value == "1", signal >= 999 ? 0 : -signal, deviceType);
                        continue;
                    }

                    // Resets every per-peer value, stops all three D-CAN paths and the HU
                    // bindings, and sends null to the voltage and ICOM status handlers.
                    // Outstanding pings are dropped, so later pongs from the old session find no
                    // stopwatch.
                    if (p[0] == "PEER_OFFLINE")
                    {
                        peerOnline = false;
                        peerSupportsHuPacket = false;
                        peerSupportsHuUdp = false;
                        huPeerLease = null;
                        lastVoltageMv = 0;
                        Action<string> voltageHandler = EnetVoltageUpdated;
                        if (voltageHandler != null) voltageHandler(null);
                        icomIfhCapability = "UNKNOWN";
                        huPacketSuppressed = false;
                        huDisabledForAdapter = false;
                        huUdpDropLogged = false;
                        StopDcanWifiEdiabasBridge();
                        StopDcanEndpoint();
                        StopDcanUsbBridge();
                        currentVehicleType = "";
                        ClearRemoteEndpointBindings();
                        Action<IcomLiveStatus> statusHandler = IcomStatusUpdated;
                        if (statusHandler != null) statusHandler(null);
                        lock (pendingLock)
                        {
                            foreach (Stopwatch sw in pendingPing.Values)
                            {
                                try { sw.Stop(); } catch { }
                            }
                            pendingPing.Clear();
                        }
                        Action<bool> peerChanged = PeerStateChanged;
                        if (peerChanged != null) peerChanged(false);
                    }
                    else if (p[0] == "PEER_ENDPOINTS")
                    {
                        // Field 1 is a comma-separated endpoint list, and fields from 2 on may
                        // hold ADAPTER=name. An adapter whose name starts with MHD disables HU for
                        // this peer session and removes any bindings; otherwise the list is
                        // applied unless HU is already disabled.
                        string adapter = "";
                        for (int i = 2; i < p.Length; i++)
                        {
                            string part = (p[i] ?? "").Trim();
                            if (part.StartsWith("ADAPTER=", StringComparison.OrdinalIgnoreCase))
                                adapter = part.Substring(8).Trim().ToUpperInvariant();
                        }
                        if (IsMhdAdapter(adapter))
                        {
                            if (!huDisabledForAdapter)
                            {
                                huDisabledForAdapter = true;
                                log("MHD ENET erkannt • HU-Funktion (Feature Installer .99/.119) für diese Verbindung deaktiviert.");
                            }
                            ClearRemoteEndpointBindings();
                        }
                        else if (!huDisabledForAdapter)
                        {
                            string list = p.Length < 2 ? "" : (p[1] ?? "");
                            ApplyRemoteEndpoints(list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                    }
                    else if (p[0] == "PEER_INFO" && p.Length >= 2)
                    {
                        // Unknown types are ignored entirely. Leaving DCAN stops the EDIABAS
                        // bridge and the endpoint, and leaving DCAN_USB stops the USB bridge;
                        // every accepted type, even a repeat of the current one, clears HU
                        // bindings before the handlers are told.
                        string type = (p[1] ?? "").Trim().ToUpperInvariant();
                        if (type == "ICOM" || type == "ENET" || type == "DOIP" || type == "DCAN" || type == "DCAN_USB")
                        {
                            if (string.Equals(currentVehicleType, "DCAN", StringComparison.OrdinalIgnoreCase) && !string.Equals(type, "DCAN", StringComparison.OrdinalIgnoreCase))
                            {
                                StopDcanWifiEdiabasBridge();
                                StopDcanEndpoint();
                            }
                            if (string.Equals(currentVehicleType, "DCAN_USB", StringComparison.OrdinalIgnoreCase) && !string.Equals(type, "DCAN_USB", StringComparison.OrdinalIgnoreCase))
                                StopDcanUsbBridge();
                            currentVehicleType = type;
                            log("Fahrzeug-Verbindungstyp: " + type);
                            ClearRemoteEndpointBindings();
                            if (type == "ENET")
                                log("ENET aktiv • HU-Bridge wartet auf explizite Agent-Endpunkte.");
                            if (type == "DCAN" && !EnsureDcanEndpoint())
                                log("WARNUNG: D-CAN erkannt, aber lokaler 192.168.4.1:23 Bridge-Endpunkt ist nicht verfügbar.");
                            Action<string> typeHandler = VehicleTypeChanged;
                            if (typeHandler != null) typeHandler(type);
                            if (type == "ICOM") RefreshIcomStatus();
                            else
                            {
                                Action<IcomLiveStatus> statusHandler = IcomStatusUpdated;
                                if (statusHandler != null) statusHandler(null);
                            }
                        }
                    }
                    else if (p[0] == "AGENT_TRACE" && p.Length >= 2)
                    {
                        // Decoded trace text gets an [AGENT] tag when it mentions the desktop
                        // agent, an agent route or an HU probe, and [ANDROID] otherwise. The entry
                        // is recorded here only when it is not internal, because internal entries
                        // already reach the trace through TechnicianLog.
                        try
                        {
                            string trace = Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
                            bool fromAgent = trace.IndexOf("Desktop Agent", StringComparison.OrdinalIgnoreCase) >= 0
                                || trace.IndexOf("[AGENT ROUTE]", StringComparison.OrdinalIgnoreCase) >= 0
                                || trace.IndexOf("[HU PROBE]", StringComparison.OrdinalIgnoreCase) >= 0;
                            string entry = (fromAgent ? "[AGENT] " : "[ANDROID] ") + trace;
                            log(entry);
                            VehicleLinkFeatureInstallerTrace fiTrace = featureInstallerTrace;
                            if (fiTrace != null && !IsTechnicianInternal(entry)) fiTrace.Record(entry);
                        }
                        catch { }
                    }
                    else if (p[0] == "CHAT" && p.Length >= 2)
                    {
                        try
                        {
                            string message = Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
                            Action<string> chatHandler = ChatReceived;
                            if (chatHandler != null) chatHandler(message);
                        }
                        catch { }
                    }
                    else if (p[0] == "PEER_PONG" && p.Length >= 3)
                    {
                        // Only a pong matching an outstanding id yields a value; the measured
                        // milliseconds are raised locally and echoed back as PING_VALUE.
                        Stopwatch sw = null;
                        lock (pendingLock)
                        {
                            if (pendingPing.ContainsKey(p[1]))
                            {
                                sw = pendingPing[p[1]];
                                pendingPing.Remove(p[1]);
                            }
                        }
                        if (sw != null)
                        {
                            sw.Stop();
                            int ms = (int)Math.Max(0d, Math.Round(sw.Elapsed.TotalMilliseconds));
                            Action<int> pingHandler = PingUpdated;
                            if (pingHandler != null) pingHandler(ms);
                            try { control.SendLine("PING_VALUE|" + ms); } catch { }
                        }
                    }
                    else if (p[0] == "ICOM_STATUS_REPLY" && p.Length >= 3)
                    {
                        // Replies other than OK are ignored, as is a status payload that fails to
                        // decode.
                        if (p[1] == "OK")
                        {
                            try
                            {
                                string attributes = Encoding.UTF8.GetString(Convert.FromBase64String(p[2]));
                                IcomLiveStatus status = IcomLiveStatus.FromAttributes(attributes);
                                Action<IcomLiveStatus> statusHandler = IcomStatusUpdated;
                                if (statusHandler != null) statusHandler(status);
                            }
                            catch { }
                        }
                    }
                    else if (p[0] == "ICOM_RESERVE_REPLY" && p.Length >= 2)
                    {
                        // The reason for a failed reservation is Base64 text in field 2; a
                        // successful one triggers a fresh status request.
                        bool ok = p[1] == "OK";
                        string message = ok ? "ICOM erfolgreich reserviert." : DecodeCloudMessage(p.Length >= 3 ? p[2] : "");
                        Action<bool, string> done = IcomActionCompleted;
                        if (done != null) done(ok, message);
                        if (ok) RefreshIcomStatus();
                    }
                    else if (p[0] == "ICOM_RELEASE_REPLY" && p.Length >= 2)
                    {
                        bool ok = p[1] == "OK";
                        string message = ok ? "ICOM erfolgreich freigegeben." : DecodeCloudMessage(p.Length >= 3 ? p[2] : "");
                        Action<bool, string> done = IcomActionCompleted;
                        if (done != null) done(ok, message);
                        if (ok) RefreshIcomStatus();
                    }
                    else if (p[0] == "ICOM_REBOOT_REPLY" && p.Length >= 2)
                    {
                        bool ok = p[1] == "OK";
                        string detail = DecodeCloudMessage(p.Length >= 3 ? p[2] : "");
                        string message = ok ? "ICOM Neustart: " + detail : "ICOM Neustart fehlgeschlagen: " + detail;
                        Action<bool, string> done = IcomActionCompleted;
                        if (done != null) done(ok, message);
                        RefreshIcomStatus();
                        // When the reboot detail reports the device back online, the reservation
                        // is re-sent after 1.5 s on a pool thread, so the wait does not hold up
                        // the control loop.
                        if (ok && detail.IndexOf("wieder online", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            log("ICOM nach Neustart wieder da → Reservierung wird erneuert.");
                            NetUtil.Forget(Task.Run(delegate { Thread.Sleep(1500); ReserveIcom(); }));
                        }
                    }
                    else if (p[0] == "SLP_REPLY" && p.Length >= 4)
                    {
                        // Field 2 is the address given in the peer's reply; the data is passed
                        // with it and the local address through NetUtil.RewriteSlpReply before
                        // being sent to the stored requester. Replies whose id is not stored are
                        // dropped.
                        string id = p[1];
                        string address = p[2];
                        byte[] data = Convert.FromBase64String(p[3]);
                        IPEndPoint target = null;
                        lock (pendingLock)
                        {
                            if (pendingSlp.ContainsKey(id))
                            {
                                target = pendingSlp[id];
                                pendingSlp.Remove(id);
                            }
                        }
                        if (target != null)
                        {
                            byte[] rewritten = NetUtil.RewriteSlpReply(data, address, localIp.ToString());
                            SendSlpReply(rewritten, target);
                        }
                    }
                    else if (p[0] == "UDP_REPLY" && p.Length >= 4)
                    {
                        // Field 2 is the port the reply should come from and the optional field 4
                        // a source address; a non-numeric port or an unknown id drops the reply.
                        string id = p[1];
                        int sourcePort;
                        if (int.TryParse(p[2], out sourcePort))
                        {
                            byte[] data = Convert.FromBase64String(p[3]);
                            string remoteSourceIp = p.Length < 5 ? "" : (p[4] ?? "");
                            IPEndPoint target = null;
                            lock (pendingLock)
                            {
                                if (pendingUdp.ContainsKey(id))
                                {
                                    target = pendingUdp[id];
                                    pendingUdp.Remove(id);
                                }
                            }
                            if (target != null) SendUdpControlReply(data, target, sourcePort, remoteSourceIp);
                        }
                    }
                    else if (p[0] == "TOKEN" && p.Length >= 3)
                    {
                        // The line is rebuilt into the AUTH_OK form so the same parser validates
                        // it; a malformed token is logged and the old token stays in use.
                        try
                        {
                            ApplyAuthToken("AUTH_OK|" + p[1] + "|" + p[2]);
                            log("Cloud-Sicherheitstoken erneuert.");
                        }
                        catch (Exception ex) { log("Token-Erneuerung: " + ex.Message); }
                    }
                    else if (p[0] == "ERROR")
                    {
                        log("Cloud: " + line);
                    }
                }
            }
            catch (Exception ex)
            {
                // peerOnline is cleared in both cases, so peer pings stop and the ICOM actions
                // refuse.
                bool unexpected = !cts.IsCancellationRequested;
                if (unexpected) log("Techniker-Verbindung beendet: " + ex.Message);
                peerOnline = false;
                if (unexpected)
                {
                    Action<bool> peerChanged = PeerStateChanged;
                    if (peerChanged != null) peerChanged(false);
                    Action lost = ConnectionLost;
                    if (lost != null) lost();
                }
            }
        }

        private static bool IsMhdAdapter(string adapter)
        {
            return !string.IsNullOrEmpty(adapter) && adapter.StartsWith("MHD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only the known headunit endpoints from the request, and an empty result tears down
        /// the HU bindings. Without HU packet support it switches to TCP socket mode; otherwise it
        /// creates the headunit TAP and trace once under remoteEndpointLock and starts the packet
        /// tunnel outside that lock.
        /// </summary>
        private void ApplyRemoteEndpoints(IEnumerable<string> endpoints)
        {
            if (huDisabledForAdapter)
            {
                ClearRemoteEndpointBindings();
                return;
            }
            HashSet<string> requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in endpoints ?? Enumerable.Empty<string>())
            {
                string ep = (raw ?? "").Trim();
                if (HeadunitEndpoints.Any(delegate(string x) { return string.Equals(x, ep, StringComparison.OrdinalIgnoreCase); })) requested.Add(ep);
            }
            if (requested.Count == 0) { ClearRemoteEndpointBindings(); return; }

            // Ohne Packet-Proxy-Unterstützung des Peers nur die TCP-Socket-Brücke.
            if (!peerSupportsHuPacket) { StartHuSocketBridge(requested); return; }
            lock (remoteEndpointLock)
            {
                if (!headunitTapReady)
                {
                    string name, err;
                    if (!VehicleLinkVirtualDcanAdapter.EnsureHuTemporary(log, out name, out err))
                    {
                        log("HU Packet-Proxy konnte nicht gestartet werden: " + err);
                        return;
                    }
                    headunitTapReady = true;
                    log("HU Packet-Proxy TAP isoliert aktiv • " + name + " • echter Windows-Adapter bleibt bei IP/DHCP/DNS/Gateway unverändert.");
                }
                if (featureInstallerTrace == null)
                    featureInstallerTrace = StartFeatureInstallerTrace();
            }
            EnsureHuPacketTunnel();
        }

        // HU-Fallback ohne Packet-Proxy: Die .99/.119-Ziele werden auf dem
        // VehicleLink-TAP gebunden und pro Verbindung über einen eigenen
        // OPEN_TARGET-Tunnel weitergereicht (nur TCP).
        private void StartHuSocketBridge(IEnumerable<string> endpoints)
        {
            // Holds remoteEndpointLock for the whole setup and returns at once if any endpoint is
            // already bound, so repeated calls do not bind twice. Each endpoint gets all ten
            // HeadunitTcpPorts; ports that fail are traced and skipped, and an endpoint is kept
            // only if at least one port bound.
            bool remoteBindingsHeld = false;
            try
            {
                Monitor.Enter(remoteEndpointLock, ref remoteBindingsHeld);
                if (remoteEndpointListeners.Count > 0) return;
                string tapName, tapError;
                if (!headunitTapReady)
                {
                    if (!VehicleLinkVirtualDcanAdapter.EnsureHuTemporary(log, out tapName, out tapError))
                    {
                        log("HU Socket-Brücke: TAP konnte nicht angelegt werden • " + tapError);
                        return;
                    }
                    headunitTapReady = true;
                }
                string addError;
                if (!VehicleLinkVirtualDcanAdapter.AddHuTargetIps(log, out addError))
                {
                    log("HU Socket-Brücke: " + addError);
                    return;
                }
                if (featureInstallerTrace == null) featureInstallerTrace = StartFeatureInstallerTrace();
                foreach (string ep in endpoints)
                {
                    IPAddress endpointIp;
                    if (!IPAddress.TryParse(ep, out endpointIp)) continue;
                    string endpointText = endpointIp.ToString();

                    // Der TAP-Endpunkt ist nicht immer sofort bindbar: bis zu 8 s warten.
                    if (!WaitUntilBindable(endpointIp))
                    {
                        FiTraceLog("[FI TRACE] HU-Adresse " + endpointText + " wurde nicht bindbar.");
                        continue;
                    }

                    List<CloudLocalListener> boundForEndpoint = new List<CloudLocalListener>();
                    foreach (int originalPort in HeadunitTcpPorts)
                    {
                        CloudLocalListener listener = new CloudLocalListener(endpointIp, originalPort, originalPort,
                            delegate(TcpClient client, int p) { return HandleTargetTcp(client, endpointText, p); }, log);
                        SocketException bindError;
                        if (listener.TryStart(out bindError)) boundForEndpoint.Add(listener);
                        else
                        {
                            listener.Dispose();
                            FiTraceLog("[FI TRACE] HU-Port " + endpointText + ":" + originalPort +
                                " nicht bindbar" + (bindError == null ? "" : " • " + bindError.SocketErrorCode));
                        }
                    }
                    if (boundForEndpoint.Count > 0)
                    { remoteEndpointListeners[endpointText] = boundForEndpoint; FiTraceLog("HU Ziel bereit: " + endpointText + " • " + boundForEndpoint.Count + " Ports (Socket-Modus)"); }
                }
                if (remoteEndpointListeners.Count == 0)
                {
                    log("HU Socket-Brücke: kein Port konnte gebunden werden.");
                    log("Headunit-Verbindung nicht verfügbar • Fahrzeugverbindung bleibt aktiv.");
                    return;
                }
                log("HU Socket-Modus aktiv • Peer ohne Paket-Proxy • Ports " +
                    string.Join(",", HeadunitTcpPorts.Select(delegate(int x) { return x.ToString(); }).ToArray()) +
                    " • UDP und ICMP sind in diesem Modus nicht verfügbar.");
                log("Headunit-Verbindung bereit (eingeschränkt: nur TCP).");
            }
            finally
            {
                if (remoteBindingsHeld) Monitor.Exit(remoteEndpointLock);
            }
        }

        /// <summary>
        /// Probes the address with a listener on port 0 every 250 ms for up to 8 s; a successful
        /// start means the address can now be bound.
        /// </summary>
        private static bool WaitUntilBindable(IPAddress address)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 8000)
            {
                TcpListener probe = new TcpListener(address, 0);
                try
                {
                    probe.Start();
                    probe.Stop();
                    return true;
                }
                catch (SocketException) { try { probe.Stop(); } catch { } Thread.Sleep(250); }
            }
            return false;
        }

        // Start (falls möglich) einer einzelnen optionalen IP-Paket-Brücke
        // auf 169.254.199.99/.119. Ihr Ausfall beendet die Fahrzeugverbindung nicht.
        private void EnsureHuPacketTunnel()
        {
            // Es darf immer nur ein Packet-Proxy gleichzeitig starten.
            bool held = false;
            // Claims the single proxy slot under huPacketLock and returns when a proxy runs or is
            // starting, or when the TAP, the peer or the suppression flag does not allow a start.
            // The tunnel is then built on a pool thread: OPEN_HU_PACKET announces a new sid on the
            // control connection, and a TECH_DATA connection joins with the same sid and the
            // current token.
            try
            {
                Monitor.Enter(huPacketLock, ref held);
                if (huPacketStarting || huPacketProxy != null) return;
                if (!headunitTapReady || !peerOnline || huPacketSuppressed) return;
                huPacketStarting = true;
            }
            finally { if (held) Monitor.Exit(huPacketLock); }
            NetUtil.Forget(Task.Run(async delegate
            {
                CloudTlsConnection localTunnel = null;
                VehicleLinkHuTechnicianPacketProxy localProxy = null;
                string localSid = Guid.NewGuid().ToString("N");
                try
                {
                    FiTraceLog("[HU PACKET] OPEN_HU_PACKET → Desktop Agent • sid=" + localSid);
                    control.SendLine("OPEN_HU_PACKET|" + localSid);

                    localTunnel = new CloudTlsConnection();
                    localTunnel.Connect(host, cloudPort);
                    string authToken = cloudAuthToken;
                    if (string.IsNullOrWhiteSpace(authToken))
                        throw new Exception("Kein gültiger VehicleLink Cloud-Token.");
                    localTunnel.SendLine("V6|TECH_DATA|" + sessionId + "|" + authToken + "|" + localSid);

                    string tunnelReply = localTunnel.ReadLine();
                    if (tunnelReply != "OK")
                        throw new Exception("HU Packet-Datentunnel abgelehnt: " + tunnelReply);

                    localTunnel.SetReadTimeout(0);
                    // The proxy needs the interface index of the owned headunit TAP; a negative
                    // value means that adapter is missing.
                    int tunnelIfIndex = VehicleLinkVirtualDcanAdapter.HuOwnedInterfaceIndex;
                    if (tunnelIfIndex < 0)
                        throw new Exception("HU Packet-TAP InterfaceIndex fehlt.");
                    localProxy = new VehicleLinkHuTechnicianPacketProxy(
                        tunnelIfIndex,
                        localTunnel.Stream,
                        FiTraceLog);
                    // A lease known at this moment is applied before the proxy is published; later
                    // HULEASE values reach it through SetHuLease from ControlLoop.
                    localProxy.IdentReplySourceIp = localIp;
                    IPAddress earlyLease = huPeerLease;
                    if (earlyLease != null) localProxy.SetHuLease(earlyLease);

                    bool assignmentHeld = false;
                    try
                    {
                        Monitor.Enter(huPacketLock, ref assignmentHeld);
                        huPacketTunnel = localTunnel;
                        huPacketProxy = localProxy;
                        huPacketSid = localSid;
                        huPacketStarting = false;
                    }
                    finally
                    {
                        if (assignmentHeld) Monitor.Exit(huPacketLock);
                    }

                    FiTraceLog("[HU PACKET] Ende-zu-Ende Packet-Tunnel aktiv • 169.254.199.99/.119 • keine TCP-Portliste mehr • sid=" + localSid);
                    log("Headunit-Verbindung bereit.");

                    await localProxy.RunAsync();
                }
                catch (Exception ex)
                {
                    // A failure suppresses further attempts until PEER_ONLINE or PEER_OFFLINE
                    // resets the flag, so a broken tunnel is not retried in a loop.
                    huPacketSuppressed = true;
                    FiTraceLog("[HU PACKET] Optionaler Technician Packet-Tunnel FEHLER • sid=" + localSid + " • " + ex.Message);
                    FiTraceLog("[HU PACKET] HU-Bridge für diese Peer-Session deaktiviert • Fahrzeug-/Cloud-Verbindung bleibt ONLINE.");
                    log("Headunit-Verbindung nicht verfügbar • Fahrzeugverbindung bleibt aktiv.");
                }
                finally
                {
                    string finalStats = localProxy == null ? "" : localProxy.Stats;

                    bool releaseSlotHeld = false;
                    try
                    {
                        Monitor.Enter(huPacketLock, ref releaseSlotHeld);
                        // The slot is cleared only if it still holds this attempt's objects, so a
                        // proxy published by a later attempt is not wiped.
                        if (ReferenceEquals(huPacketProxy, localProxy)) huPacketProxy = null;
                        if (ReferenceEquals(huPacketTunnel, localTunnel)) huPacketTunnel = null;
                        if (huPacketSid == localSid) huPacketSid = "";
                        huPacketStarting = false;
                    }
                    finally
                    {
                        if (releaseSlotHeld) Monitor.Exit(huPacketLock);
                    }
                    try { if (localProxy != null) localProxy.Dispose(); } catch { }
                    try { if (localTunnel != null) localTunnel.Dispose(); } catch { }

                    if (!String.IsNullOrEmpty(finalStats))
                        FiTraceLog("[HU PACKET] Technician Packet-Tunnel beendet • " + finalStats + " • sid=" + localSid);

                    // Tunnel nach kurzer Pause erneut aufbauen, solange der Peer online ist.
                    if (peerOnline && headunitTapReady &&
                        !cts.IsCancellationRequested && !huPacketSuppressed)
                    {
                        // The restart rechecks the same conditions after its delay;
                        // ClearRemoteEndpointBindings clears headunitTapReady, which keeps a
                        // torn-down tunnel from being rebuilt.
                        NetUtil.Forget(Task.Run(RestartHuPacketTunnelDelayed));
                    }
                }
            }));
        }

        /// <summary>
        /// Waits 1.2 s and then rechecks the conditions, since the peer, TAP or suppression state
        /// may have changed during the wait.
        /// </summary>
        private void RestartHuPacketTunnelDelayed()
        {
            Thread.Sleep(1200);
            if (peerOnline && headunitTapReady && !cts.IsCancellationRequested && !huPacketSuppressed)
                EnsureHuPacketTunnel();
        }

        /// <summary>
        /// Sends the message through TechnicianLog and, when a trace exists, also records
        /// non-internal messages; internal ones are recorded by TechnicianLog itself, so each
        /// message reaches the trace once.
        /// </summary>
        private void FiTraceLog(string message)
        {
            log(message);
            VehicleLinkFeatureInstallerTrace trace = featureInstallerTrace;
            if (trace != null && !IsTechnicianInternal(message)) trace.Record(message);
        }

        /// <summary>
        /// Non-internal messages go only to the visible log. Internal ones go to the trace or,
        /// before it exists, into a buffer capped at 300 entries, and entries beyond the cap are
        /// dropped.
        /// </summary>
        private void TechnicianLog(string message)
        {
            if (!IsTechnicianInternal(message)) { uiLog(message); return; }
            VehicleLinkFeatureInstallerTrace trace = featureInstallerTrace;
            if (trace != null) { trace.Record(message); return; }
            lock (hiddenBeforeTrace)
                if (hiddenBeforeTrace.Count < 300)
                    hiddenBeforeTrace.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message);
        }

        /// <summary>
        /// Replays and then clears the buffered internal messages into the new trace; the caller
        /// stores the returned trace in featureInstallerTrace.
        /// </summary>
        private VehicleLinkFeatureInstallerTrace StartFeatureInstallerTrace()
        {
            VehicleLinkFeatureInstallerTrace trace = new VehicleLinkFeatureInstallerTrace(log);
            trace.Start();
            lock (hiddenBeforeTrace)
            {
                foreach (string line in hiddenBeforeTrace) trace.Record(line);
                hiddenBeforeTrace.Clear();
            }
            return trace;
        }

        /// <summary>
        /// Messages without a [FI TRACE] or [SSH TRACE] prefix that mention a failure word stay
        /// visible even when they match an internal prefix. For example "[HU PACKET] ... FEHLER" is
        /// shown in the visible log, while "[FI TRACE] TCP FEHLER" is treated as internal.
        /// </summary>
        private static bool IsTechnicianInternal(string message)
        {
            if (String.IsNullOrEmpty(message)) return false;
            bool diagnostic = message.StartsWith("[FI TRACE]", StringComparison.Ordinal) || message.StartsWith("[SSH TRACE]", StringComparison.Ordinal);
            if (!diagnostic) {
                if (message.IndexOf("fehlgeschlagen", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("Fehler", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("konnte nicht", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            }
            foreach (string prefix in TechnicianInternalPrefixes)
                if (message.StartsWith(prefix, StringComparison.Ordinal)) return true;
            foreach (string text in TechnicianInternalTexts)
                if (message.IndexOf(text, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Tunnels one headunit connection: OPEN_TARGET names the id, target address and port for
        /// the peer, then a data connection joins with the same id. counts[0] collects bytes from
        /// the local client toward the cloud and counts[1] the reverse, and the final trace line
        /// reports both with the duration; port 22 adds SSH-tagged trace lines.
        /// </summary>
        private async Task HandleTargetTcp(TcpClient local, string targetIp, int port)
        {
            CloudTlsConnection tls = null;
            bool sshTrace = (port == 22);
            Stopwatch sw = Stopwatch.StartNew();
            string id = Guid.NewGuid().ToString("N");
            long[] counts = new long[2];
            try
            {
                FiTraceLog("[FI TRACE] TCP angenommen → " + targetIp + ":" + port + " • sid=" + id);
                if (sshTrace) FiTraceLog("[SSH TRACE] SSH-Verbindung angenommen → " + targetIp + ":22 • sid=" + id);
                FiTraceLog("[FI TRACE] OPEN_TARGET gesendet → " + targetIp + ":" + port + " • sid=" + id);
                control.SendLine("OPEN_TARGET|" + id + "|" + targetIp + "|" + port);
                tls = new CloudTlsConnection();
                tls.Connect(host, cloudPort);
                string authToken = cloudAuthToken;
                if (string.IsNullOrWhiteSpace(authToken))
                    throw new Exception("Kein gültiger VehicleLink Cloud-Token.");
                tls.SendLine("V6|TECH_DATA|" + sessionId + "|" + authToken + "|" + id);
                string reply = tls.ReadLine();
                if (reply != "OK") throw new Exception("Datentunnel abgelehnt: " + reply);
                FiTraceLog("[FI TRACE] Cloud-HU-Tunnel aktiv → " + targetIp + ":" + port + " • sid=" + id);
                if (sshTrace) FiTraceLog("[SSH TRACE] SSH Cloud-Tunnel aktiv → " + targetIp + ":22 • sid=" + id);
                await PumpBothCounted(local.GetStream(), tls.Stream, counts);
            }
            catch (Exception ex)
            {
                if (sshTrace) FiTraceLog("[SSH TRACE] SSH FEHLER → " + targetIp + ":22 • sid=" + id + " • " + ex.Message);
                FiTraceLog("[FI TRACE] TCP FEHLER → " + targetIp + ":" + port + " • sid=" + id + " • " + ex.Message);
                log("BMW Ziel " + targetIp + ":" + port + ": " + ex.Message);
            }
            finally
            {
                try { local.Close(); } catch { }
                try { if (tls != null) tls.Dispose(); } catch { }
                try { sw.Stop(); } catch { }
                FiTraceLog("[FI TRACE] TCP Ende → " + targetIp + ":" + port + " • FeatureInstaller→Cloud " + counts[0] + " B • Cloud→FeatureInstaller " + counts[1] + " B • Dauer=" + sw.ElapsedMilliseconds + " ms • sid=" + id);
                if (sshTrace) FiTraceLog("[SSH TRACE] SSH-Verbindung beendet → " + targetIp + ":22 • FeatureInstaller→Cloud " + counts[0] + " B • Cloud→FeatureInstaller " + counts[1] + " B • Dauer=" + sw.ElapsedMilliseconds + " ms • sid=" + id);
            }
        }

        /// <summary>
        /// Tears down both HU modes: the packet proxy and tunnel under huPacketLock, then every
        /// socket-mode listener, the trace (converted before disposal) and the owned headunit TAP
        /// under remoteEndpointLock. The two locks are taken one after the other, never nested.
        /// </summary>
        private void ClearRemoteEndpointBindings()
        {
            lock (huPacketLock)
            {
                try { if (huPacketProxy != null) huPacketProxy.Dispose(); } catch { }
                try { if (huPacketTunnel != null) huPacketTunnel.Dispose(); } catch { }
                huPacketProxy = null; huPacketTunnel = null;
                huPacketSid = "";
                huPacketStarting = false;
            }
            lock (remoteEndpointLock)
            {
                foreach (var kv in remoteEndpointListeners)
                    foreach (CloudLocalListener l in kv.Value) { try { l.Dispose(); } catch { } }
                remoteEndpointListeners.Clear();
                // Beim Endpunkt-Wechsel den Trace abschließen und den eigenen HU-TAP entfernen.
                if (featureInstallerTrace != null)
                {
                    try { featureInstallerTrace.StopAndConvert(); } catch { }
                    try { featureInstallerTrace.Dispose(); } catch { }
                    featureInstallerTrace = null;
                }
                if (headunitTapReady) { VehicleLinkVirtualDcanAdapter.CleanupHuOwned(log); headunitTapReady = false; }
            }
            VehicleLinkSessionCleanup.CleanupVehicleAliases(log);
        }

        /// <summary>
        /// An empty value gives a generic failure text, and a value that is not Base64 is returned
        /// unchanged.
        /// </summary>
        private static string DecodeCloudMessage(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "ICOM Aktion fehlgeschlagen.";
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
            catch { return value; }
        }

        /// <summary>
        /// Sends through the socket bound to 427 first, locked because SlpLoop uses the same
        /// client, so the reply leaves from that port. If that socket is missing or the send fails,
        /// a temporary socket on the local address and a free port is used.
        /// </summary>
        private void SendSlpReply(byte[] data, IPEndPoint target)
        {
            try { if (slpRx != null) { lock (slpRx) slpRx.Send(data, data.Length, target); return; } }
            catch { }
            try { using (UdpClient temp = new UdpClient(new IPEndPoint(localIp, 0))) temp.Send(data, data.Length, target); }
            catch { }
        }

        /// <summary>
        /// Reads four hex pairs into octets in order; any parse error, including a string shorter
        /// than eight characters, returns null.
        /// </summary>
        private static IPAddress DecodeHexIp(string hex8)
        {
            try
            {
                byte[] b = new byte[4];
                for (int i = 0; i < 4; i++) b[i] = Convert.ToByte(hex8.Substring(i * 2, 2), 16);
                return new IPAddress(b);
            }
            catch { return null; }
        }

        // Antwort möglichst vom ursprünglichen Zielport senden; bei Headunit-Zielen
        // zusätzlich von deren Adresse statt von der lokalen ICOM-Adresse.
        private void SendUdpControlReply(byte[] data, IPEndPoint target, int sourcePort, string remoteSourceIp)
        {
            // Uses a headunit address as source only when the reply names one of
            // HeadunitEndpoints, and the local address otherwise. It tries to bind the exact
            // source port with address reuse and falls back to a free port on the same address
            // when that bind fails; the socket is closed after one send.
            try
            {
                IPAddress sourceIp = localIp;
                IPAddress parsed;
                if (IPAddress.TryParse(remoteSourceIp, out parsed) && HeadunitEndpoints.Any(delegate(string x) { return string.Equals(x, parsed.ToString(), StringComparison.OrdinalIgnoreCase); }))
                    sourceIp = parsed;
                UdpClient udp = new UdpClient();
                udp.ExclusiveAddressUse = false; udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                try { udp.Client.Bind(new IPEndPoint(sourceIp, sourcePort)); }
                catch
                {
                    try { udp.Close(); } catch { }
                    udp = new UdpClient(new IPEndPoint(sourceIp, 0));
                }
                try
                {
                    udp.Send(data, data.Length, target);
                    if (!sourceIp.Equals(localIp) && featureInstallerTrace != null) FiTraceLog("[HU UDP] ENET 6811 Antwort lokal gespiegelt • Quelle " + sourceIp + ":" + sourcePort + " → " + target);
                }
                finally { udp.Close(); }
            }
            catch { }
        }

        /// <summary>
        /// Returns when either direction ends; the caller's finally then closes both streams.
        /// </summary>
        private static async Task PumpBothCounted(Stream a, Stream b, long[] counts)
        {
            Task t1 = PumpCounted(a, b, counts, 0);
            Task t2 = PumpCounted(b, a, counts, 1);
            await Task.WhenAny(t1, t2);
        }

        /// <summary>
        /// Copies until a read returns 0 or an error occurs, flushing after each write. Bytes are
        /// counted only after a chunk is written, with Interlocked because both directions share
        /// the array.
        /// </summary>
        private static async Task PumpCounted(Stream src, Stream dst, long[] counts, int index)
        {
            // 64 KiB je Zyklus.
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    int n = await src.ReadAsync(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    await dst.WriteAsync(buffer, 0, n);
                    await dst.FlushAsync();
                    if (counts != null && index >= 0 && index < counts.Length) Interlocked.Add(ref counts[index], n);
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as PumpBothCounted without byte counts; it returns when either direction stops.
        /// </summary>
        private static async Task PumpBoth(Stream a, Stream b)
        {
            Task t1 = Pump(a, b);
            Task t2 = Pump(b, a);
            await Task.WhenAny(t1, t2);
        }

        private static async Task Pump(Stream src, Stream dst)
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    int n = await src.ReadAsync(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    await dst.WriteAsync(buffer, 0, n);
                    await dst.FlushAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Cancels cts first so loops and ControlLoop treat the following errors as shutdown and
        /// ConnectionLost is not raised. D-CAN and HU teardown run before the sockets close, each
        /// step is caught on its own, and port proxies are deleted in reverse order of creation
        /// before the network session is ended.
        /// </summary>
        public void Dispose()
        {
            try { cts.Cancel(); } catch { }
            try { StopDcanEndpoint(); } catch { }
            try { StopDcanUsbBridge(); } catch { }
            try { ClearRemoteEndpointBindings(); } catch { }
            try { if (auxPipe != null) auxPipe.Dispose(); } catch { }
            try { if (pingTimer != null) pingTimer.Dispose(); } catch { }
            try { if (cloudKeepAliveTimer != null) cloudKeepAliveTimer.Dispose(); } catch { }
            try { if (tokenRefreshTimer != null) tokenRefreshTimer.Dispose(); } catch { }
            try { if (icomStatusTimer != null) icomStatusTimer.Dispose(); } catch { }
            currentVehicleType = "";
            cloudAuthToken = "";
            Interlocked.Exchange(ref cloudAuthExpiryUnix, 0);
            try { if (slpRx != null) slpRx.Close(); } catch { }
            try { if (control != null) control.Dispose(); } catch { }
            foreach (UdpClient u in udpListeners) { try { u.Close(); } catch { } }
            foreach (Socket s in rawSockets) { try { s.Close(); } catch { } }
            foreach (CloudLocalListener l in listeners) { try { l.Dispose(); } catch { } }
            // Eigene Portproxys rückwärts entfernen.
            for (int i = createdPortProxy.Count - 1; i >= 0; i--)
            { VehicleLinkPortProxyRecord rec = createdPortProxy[i]; try { CloudPortProxy.DeleteIfOwned(rec, log); VehicleLinkSessionCleanup.UnregisterPortProxy(rec); } catch { } }
            createdPortProxy.Clear();
            VehicleLinkSessionCleanup.EndNetworkSession(log);
        }
    }
}
