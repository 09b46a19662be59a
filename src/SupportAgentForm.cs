/*
 * Runs the customer-side window of a remote vehicle diagnostic session: it finds a local vehicle
 * interface, shows the identity a technician needs (a VIN or a session code) and keeps a cloud
 * relay engine running for that interface. Control starts when the form is shown, goes through
 * BeginAutomaticSetup and Discover, which searches on a pool thread and returns to the UI thread,
 * and then reaches StartCloudAgent, which builds the engine and routes its events to the labels
 * through SafeUi. The engine, selectedIcom and identityUsesSessionCode fields are shared by these
 * steps and reset by StopSession. Background work reports through Log, which filters and masks
 * each line before it reaches the details box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Ports;
using System.Management;
using System.Security.Cryptography.X509Certificates;

namespace VelriNia
{
    public class SupportAgentForm : Form
{
    /// <summary>
    /// Relay endpoint. It is passed to the engine, and for USB cables it is also used to find which
    /// local adapter routes to the relay.
    /// </summary>
    private const string Host = "relay-cloud.example";
    private const int Port = 7443;

    private RoundedCard deviceCard;
    private RoundedCard sessionCard;
    private RoundedCard connectionCard;

    private Label deviceStatus;
    private Label deviceDetail;
    private Label sessionHead;
    private Label sessionValue;
    private Label sessionSub;
    private Label stateTitle;
    private Label stateDetail;
    private Label pingLabel;
    /// <summary>
    /// True when the technician must use a relay-assigned session code instead of the VIN. It
    /// decides what SessionAssigned shows and how CopyId normalizes the displayed text.
    /// </summary>
    private bool identityUsesSessionCode;
    /// <summary>
    /// Normalized VIN of the selected candidate, or empty between setups. It is shown and sent to
    /// the engine only when identityUsesSessionCode is false.
    /// </summary>
    private string activeVehicleVin = "";

    private RelayPathControl path;
    private Button copy;
    private Button restart;
    private Button stop;
    private Button details;
    private Button info;
    private Button test;
    private Label testResult;
    private TextBox logBox;

    /// <summary>
    /// One-shot retry timer, created on the first empty search and reused afterwards. Its Tick
    /// stops it before any new search, so only one retry is pending at a time.
    /// </summary>
    private Timer rescan;
    /// <summary>
    /// The current cloud session, or null when none runs. Only StopSession disposes and clears it.
    /// </summary>
    private SupportAgentCloudEngine engine;
    /// <summary>
    /// Candidate chosen by the last search. While it is set, the retry timer will not start a new
    /// search.
    /// </summary>
    private IcomCandidate selectedIcom;
    private bool detailsVisible;
    /// <summary>
    /// Guards RunVehicleTest against a second run until the pool-thread test has reported back.
    /// </summary>
    private bool testRunning;
    /// <summary>
    /// Last line written to the details box, kept so that identical consecutive lines appear only
    /// once.
    /// </summary>
    private string lastAgentVisibleLog = "";

    /// <summary>
    /// Builds the UI first, because every later handler writes to the labels and buttons that
    /// BuildUi assigns.
    /// </summary>
    public SupportAgentForm()
    {
        Text = VehicleLinkAgentInfo.WindowTitle;
        ClientSize = new Size(790, 676);
        MinimumSize = new Size(790, 676);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = VehicleLinkTheme.Bg;
        ForeColor = VehicleLinkTheme.Text;
        Font = new Font("Segoe UI", 9.5f);
        VehicleLinkBrand.ApplyFormIcon(this);

        BuildUi();

        // Setup waits for Shown so that the window handle exists; Discover returns its result with
        // BeginInvoke, which needs that handle.
        Shown += delegate
        {
            VehicleLinkFirewall.RepairAgent(Log);
            BeginAutomaticSetup();
        };

        // Closing the window disposes the running engine, which ends the session for the
        // technician.
        FormClosing += delegate { StopSession(); };
    }

    /// <summary>
    /// Lays out three cards on fixed pixel positions: device, identity and connection state. The
    /// action buttons sit below them, and the log box starts hidden at height 0 until ToggleDetails
    /// opens it.
    /// </summary>
    private void BuildUi()
    {
        var topLine = new Panel
        {
            BackColor = Color.FromArgb(22, 31, 44),
            Location = new Point(0, 72),
            Size = new Size(900, 1),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(topLine);

        VehicleLinkBrand.AddMark(this, new Point(24, 15), new Size(40, 40));

        var brand = VehicleLinkTheme.Label("VehicleLink", 22f, true, VehicleLinkTheme.Text);
        brand.Location = new Point(88, 18);
        Controls.Add(brand);

        var status = VehicleLinkTheme.Label("●  " + Lang.T("Sichere Cloud-Verbindung", "Secure cloud connection", "Güvenli bulut bağlantısı"), 9.5f, true, VehicleLinkTheme.Good);
        status.Location = new Point(430, 25);
        Controls.Add(status);

        VehicleLinkLanguageSelector.Add(this, new Point(642, 19));

        deviceCard = new RoundedCard
        {
            Location = new Point(30, 86),
            Size = new Size(730, 118),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(deviceCard);

        test = VehicleLinkTheme.Button(Lang.T("TESTEN", "TEST", "TEST ET"), 138, 34, false);
        test.Location = new Point(568, 30);
        test.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        test.Enabled = false;
        test.Click += delegate { RunVehicleTest(); };
        deviceCard.Controls.Add(test);

        testResult = VehicleLinkTheme.Label("", 9.5f, true, VehicleLinkTheme.Muted);
        testResult.Location = new Point(22, 88);
        testResult.AutoSize = true;
        deviceCard.Controls.Add(testResult);

        var deviceSmallTitle = VehicleLinkTheme.Label(Lang.T("FAHRZEUGVERBINDUNG", "VEHICLE CONNECTION", "ARAÇ BAĞLANTISI"), 8.5f, true, VehicleLinkTheme.Muted);
        deviceSmallTitle.Location = new Point(22, 14);
        deviceCard.Controls.Add(deviceSmallTitle);

        deviceStatus = VehicleLinkTheme.Label(Lang.T("Fahrzeug wird gesucht …", "Searching for vehicle …", "Araç aranıyor …"), 15f, true, VehicleLinkTheme.Text);
        deviceStatus.Location = new Point(22, 34);
        deviceCard.Controls.Add(deviceStatus);

        deviceDetail = VehicleLinkTheme.Label("", 9.5f, false, VehicleLinkTheme.Muted);
        deviceDetail.Location = new Point(22, 63);
        deviceCard.Controls.Add(deviceDetail);

        sessionCard = new RoundedCard
        {
            Location = new Point(30, 226),
            Size = new Size(730, 116),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(sessionCard);

        sessionHead = VehicleLinkTheme.Label(Lang.T("FAHRZEUG-ID / VIN", "VEHICLE ID / VIN", "ARAÇ ID / VIN"), 8.5f, true, VehicleLinkTheme.Muted);
        sessionHead.Location = new Point(22, 14);
        sessionCard.Controls.Add(sessionHead);

        sessionValue = VehicleLinkTheme.Label("—", 21f, true, VehicleLinkTheme.Text);
        sessionValue.Font = new Font("Consolas", 20f, FontStyle.Bold);
        sessionValue.Location = new Point(22, 36);
        sessionCard.Controls.Add(sessionValue);

        sessionSub = VehicleLinkTheme.Label(Lang.T("Der Techniker verbindet sich bevorzugt direkt über diese VIN.", "Send this number to your technician.", "Bu numarayı teknisyeninize gönderin."), 9.5f, false, VehicleLinkTheme.Muted);
        sessionSub.Location = new Point(22, 82);
        sessionCard.Controls.Add(sessionSub);

        copy = VehicleLinkTheme.Button(Lang.T("VIN KOPIEREN", "COPY VIN", "VIN KOPYALA"), 138, 34, true);
        copy.Location = new Point(568, 43);
        copy.Enabled = false;
        copy.Click += delegate { CopyId(); };
        sessionCard.Controls.Add(copy);

        connectionCard = new RoundedCard
        {
            Location = new Point(30, 354),
            Size = new Size(730, 168),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(connectionCard);

        stateTitle = VehicleLinkTheme.Label(Lang.T("Vorbereitung läuft …", "Preparing …", "Hazırlanıyor …"), 13f, true, VehicleLinkTheme.Text);
        stateTitle.Location = new Point(22, 14);
        connectionCard.Controls.Add(stateTitle);

        stateDetail = VehicleLinkTheme.Label(Lang.T("Fahrzeugverbindung und Cloud werden automatisch eingerichtet.", "Vehicle connection and cloud are configured automatically.", "Araç bağlantısı ve bulut otomatik hazırlanıyor."), 9.0f, false, VehicleLinkTheme.Muted);
        stateDetail.Location = new Point(22, 40);
        connectionCard.Controls.Add(stateDetail);

        pingLabel = VehicleLinkTheme.Label("Roundtrip: —", 9.5f, true, VehicleLinkTheme.Muted);
        pingLabel.Location = new Point(586, 16);
        connectionCard.Controls.Add(pingLabel);

        path = new RelayPathControl
        {
            Location = new Point(16, 62),
            Size = new Size(698, 88),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        connectionCard.Controls.Add(path);

        restart = VehicleLinkTheme.Button(Lang.T("NEUE SITZUNG", "NEW SESSION", "YENİ OTURUM"), 142, 34, false);
        restart.Location = new Point(30, 540);
        restart.Click += delegate { BeginAutomaticSetup(); };
        Controls.Add(restart);

        stop = VehicleLinkTheme.Button(Lang.T("BEENDEN", "END SESSION", "OTURUMU BİTİR"), 124, 34, false);
        stop.Location = new Point(184, 540);

        // The colour override applies only when the theme factory returns a VehicleLinkButton; any
        // other Button keeps its default colours.
        var stopButton = stop as VehicleLinkButton;
        if (stopButton != null)
        {
            stopButton.NormalBackColor = Color.FromArgb(67, 31, 39);
            stopButton.HoverBackColor = Color.FromArgb(88, 39, 49);
            stopButton.DownBackColor = Color.FromArgb(55, 26, 33);
            stopButton.NormalBorderColor = Color.FromArgb(128, 58, 70);
        }

        // Ending the session disposes the engine but keeps selectedIcom, so the retry timer stays
        // inert until NEW SESSION runs BeginAutomaticSetup.
        stop.Click += delegate
        {
            StopSession();
            stateTitle.Text = Lang.T("Sitzung beendet", "Session ended", "Oturum sona erdi");
            stateDetail.Text = Lang.T("Für eine neue Verbindung auf „Neue Sitzung“ klicken.", "Click “New session” to connect again.", "Yeni bağlantı için “Yeni oturum”a tıklayın.");
        };
        Controls.Add(stop);

        info = VehicleLinkTheme.Button("INFO", 88, 34, false);
        info.Location = new Point(572, 540);
        info.Click += delegate
        {
            using (VehicleLinkAboutForm about = new VehicleLinkAboutForm())
            {
                about.ShowDialog(this);
            }
        };
        Controls.Add(info);

        details = VehicleLinkTheme.Button(Lang.T("DETAILS", "DETAILS", "DETAYLAR"), 100, 34, false);
        details.Location = new Point(660, 540);
        details.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        details.Click += delegate { ToggleDetails(); };
        Controls.Add(details);

        // Read-only log view fed only by Log. WordWrap is off, so long lines scroll instead of
        // reflowing.
        logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Font = new Font("Consolas", 8.5f),
            BackColor = Color.FromArgb(8, 12, 18),
            ForeColor = Color.FromArgb(190, 205, 222),
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(30, 588),
            Size = new Size(730, 0),
            Visible = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(logBox);
    }

    /// <summary>
    /// Resets every identity, ping and device field to its searching state and then starts a fresh
    /// search. NEW SESSION also calls it, so it must tolerate a running engine and a pending retry.
    /// </summary>
    private void BeginAutomaticSetup()
    {
        // Ends any previous engine before selectedIcom is cleared. Otherwise the old session would
        // keep running while a new search could start a second engine.
        StopSession();
selectedIcom = null;
identityUsesSessionCode = false;
activeVehicleVin = "";
sessionHead.Text = Lang.T("FAHRZEUG-ID / VIN", "VEHICLE ID / VIN", "ARAÇ ID / VIN");
        sessionValue.Text = "—";
        sessionSub.Text = Lang.T("Fahrzeug-ID wird automatisch erkannt.", "Vehicle ID is detected automatically.", "Araç kimliği otomatik algılanır.");
        sessionSub.ForeColor = VehicleLinkTheme.Muted;
        copy.Text = Lang.T("VIN KOPIEREN", "COPY VIN", "VIN KOPYALA");
        copy.Enabled = false;

        path.PeerOnline = false;
        path.PingMs = -1;
        if (pingLabel != null)
        {
            pingLabel.Text = "Roundtrip: —";
            pingLabel.ForeColor = VehicleLinkTheme.Muted;
        }

        deviceStatus.Text = Lang.T("Fahrzeugverbindung wird automatisch gesucht …", "Vehicle connection is being detected automatically …", "Araç bağlantısı otomatik aranıyor …");
        deviceStatus.ForeColor = VehicleLinkTheme.Text;
        deviceDetail.Text = "";
        stateTitle.Text = Lang.T("Verbindung wird vorbereitet …", "Preparing connection …", "Bağlantı hazırlanıyor …");
        stateDetail.Text = Lang.T("ICOM, ENET, DoIP, THOR/MHD CAN und K+DCAN USB werden automatisch geprüft.", "ICOM, ENET, DoIP, THOR/MHD CAN and K+DCAN USB are checked automatically.", "ICOM, ENET, DoIP, THOR/MHD CAN ve K+DCAN USB otomatik kontrol edilir.");

        // Stops a pending retry; Discover below is the only search that should be in flight.
        if (rescan != null) rescan.Stop();
        test.Enabled = false;
        testResult.Text = "";
        Log("VehicleLink Auto-Discovery gestartet.");
        Discover();
    }

    /// <summary>
    /// Searches all interface types on a pool thread and hands the result list back to the UI
    /// thread. With no result it arms a 10-second retry. With one result it uses it directly, and
    /// with several it asks the user to choose.
    /// </summary>
    private void Discover()
    {
        NetUtil.Forget(Task.Run(delegate
        {
            List<IcomCandidate> found = VehicleLinkDiscovery.FindAll(Log);

            // Everything after this point touches controls, so it is queued onto the UI thread.
            BeginInvoke(new Action(delegate
{
            // An empty result sets selectedIcom to nothing, so the retry tick below can call
            // Discover again. The timer is created once and only restarted on later empty results.
            if (found.Count == 0)
            {
                if (rescan == null)
                {
                    rescan = new Timer { Interval = 10000 };
                    rescan.Tick += delegate
                    {
                        rescan.Stop();
                        if (engine == null && selectedIcom == null && !IsDisposed) Discover();
                    };
                }
                rescan.Start();

                deviceStatus.Text = Lang.T("Kein Fahrzeugzugang gefunden – Suche läuft weiter …", "No vehicle connection found – still searching …", "Araç bağlantısı bulunamadı – arama devam ediyor …");
                deviceStatus.ForeColor = VehicleLinkTheme.Warn;
                deviceDetail.Text = Lang.T("ICOM, ENET oder THOR/MHD WLAN anschließen und Zündung einschalten – das Fahrzeug erscheint hier automatisch.", "Connect ICOM, ENET or THOR/MHD WiFi and switch the ignition on – the vehicle appears here automatically.", "ICOM, ENET veya THOR/MHD WiFi bağlayıp kontağı açın – araç burada otomatik görünür.");
                stateTitle.Text = Lang.T("Warte auf Fahrzeug", "Waiting for vehicle", "Araç bekleniyor");
                return;
            }

            // With several candidates the first is only a default; the selection dialog replaces
            // it.
            IcomCandidate candidate = found[0];
            if (found.Count > 1)
            {
                using (IcomSelectionForm choose = new IcomSelectionForm(found))
                {
                    // Cancelling the choice returns with no engine and no retry armed, so
                    // searching stops until NEW SESSION is pressed.
                    if (choose.ShowDialog(this) != DialogResult.OK || choose.SelectedIcom == null) return;
                    candidate = choose.SelectedIcom;
                }
            }

            selectedIcom = candidate;
            if (rescan != null) rescan.Stop();

            // The connection test is offered for every type except a USB cable, whose details show
            // a serial port instead of an IP address.
            test.Enabled = !string.Equals(candidate.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase);
            testResult.Text = test.Enabled ? Lang.T("Verbindungstest: noch nicht durchgeführt – „Testen“ prüft Kabel, Zündung und Bordspannung.", "Connection test: not run yet – “Test” checks cable, ignition and battery voltage.", "Bağlantı testi: henüz yapılmadı – “Test et” kablo, kontak ve akü voltajını kontrol eder.") : "";
            testResult.ForeColor = VehicleLinkTheme.Muted;

            // Maps the connection type to its display label; any type not listed, including ICOM,
            // gets the last label.
            string typeText = candidate.ConnectionType == "ENET" ? "ENET / HSFZ"
                : candidate.ConnectionType == "DOIP" ? "ENET / DoIP"
                : candidate.ConnectionType == "DCAN" ? "THOR / MHD CAN"
                : candidate.ConnectionType == "DCAN_USB" ? "K+DCAN USB"
                : "BMW ICOM";

            deviceStatus.Text = "● " + typeText + " " + Lang.T("gefunden", "found", "bulundu");
            deviceStatus.ForeColor = VehicleLinkTheme.Good;
            if (string.Equals(candidate.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase))
            {
                deviceDetail.Text = candidate.SerialPortName + (!string.IsNullOrWhiteSpace(candidate.FriendlyName) ? "  •  " + candidate.FriendlyName : "");
            }
            else
            {
                deviceDetail.Text = candidate.Ip + (!string.IsNullOrWhiteSpace(candidate.Vin) ? "  •  VIN " + candidate.Vin : "") + (!string.IsNullOrWhiteSpace(candidate.Serial) ? "  •  SN " + candidate.Serial : "") + (!string.IsNullOrWhiteSpace(candidate.LocalAdapterName) ? "  •  " + candidate.LocalAdapterName + " [" + candidate.LocalAdapterIp + "]" : "");
            }

            // NormalizeVin is applied before validation, so the displayed, copied and sent VIN all
            // share one form.
            activeVehicleVin = CloudConfig.NormalizeVin(candidate.Vin);
            // ICOM always uses a session code; other types use one only when their VIN fails
            // validation. For example, an ENET interface with a valid VIN shows that VIN and
            // enables COPY at once, while an ICOM interface with the same VIN waits for a code.
            identityUsesSessionCode = string.Equals(candidate.ConnectionType, "ICOM", StringComparison.OrdinalIgnoreCase) || !CloudConfig.IsValidVin(activeVehicleVin);
            if (identityUsesSessionCode)
            {
                bool isDcan = string.Equals(candidate.ConnectionType, "DCAN", StringComparison.OrdinalIgnoreCase) || string.Equals(candidate.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase);
sessionHead.Text = isDcan ? Lang.T("D-CAN SITZUNG", "D-CAN SESSION", "D-CAN OTURUMU") : Lang.T("ICOM-SITZUNG", "ICOM SESSION", "ICOM OTURUMU");
                sessionValue.Text = "— — — — —";
                sessionSub.Text = Lang.T("Sitzungscode wird von VehicleLink erzeugt.", "VehicleLink is creating a session code.", "VehicleLink oturum kodu oluşturuyor.");
                copy.Text = Lang.T("CODE KOPIEREN", "COPY CODE", "KODU KOPYALA");
                copy.Enabled = false;
            }
            else
            {
                sessionHead.Text = Lang.T("FAHRZEUG-ID / VIN", "VEHICLE ID / VIN", "ARAÇ ID / VIN");
                sessionValue.Text = activeVehicleVin;
                sessionSub.Text = Lang.T("Der Techniker verbindet sich direkt über diese VIN.", "The technician connects directly using this VIN.", "Teknisyen doğrudan bu VIN ile bağlanır.");
                copy.Text = Lang.T("VIN KOPIEREN", "COPY VIN", "VIN KOPYALA");
                copy.Enabled = true;
            }

            StartCloudAgent(candidate);
            }));

        }));
    }

    /// <summary>
    /// Runs a one-off reachability and readiness check on the selected interface without blocking
    /// the UI. It reports one summary line with a colour.
    /// </summary>
    private void RunVehicleTest()
    {
        IcomCandidate it = selectedIcom;
        if (it == null || testRunning) return;
        // The test is refused while a technician is connected, so it cannot disturb the live
        // session.
        if (path != null && path.PeerOnline)
        {
            testResult.Text = Lang.T("Techniker ist verbunden – Test erst nach der Sitzung.",
                "Technician is connected – test after the session.", "Teknisyen bağlı – test oturumdan sonra.");
            testResult.ForeColor = VehicleLinkTheme.Warn;
            return;
        }

        testRunning = true;
        test.Enabled = false;
        testResult.Text = Lang.T("Verbindungstest läuft …", "Connection test running …", "Bağlantı testi çalışıyor …");
        testResult.ForeColor = VehicleLinkTheme.Muted;
        Log("Verbindungstest " + it.ConnectionType + " " + it.Ip + " …");

        NetUtil.Forget(Task.Run(delegate
        {
            VehicleLinkVehicleTest.Result r = VehicleLinkVehicleTest.Run(it, Log);
            SafeUi(delegate
{
            testRunning = false;
            test.Enabled = true;
            // A negative VoltageMv means no reading, so no voltage text is added.
            string volt = r.VoltageMv >= 0 ? r.VoltageText : "";
            // Below 12000 mV the battery counts as weak. For example, 11800 gives true, which adds
            // the charger hint and turns the colour to Warn.
            bool weakBattery = r.VoltageMv >= 0 && r.VoltageMv < 12000;

            string text;
            // Checks from worst to best: no TCP connection gives ✗ with any error text. Only ENET
            // additionally requires DiagOk, giving ⚠. Everything else counts as ready, and the
            // voltage is added when it was measured.
            if (!r.TcpOk)
                text = "✗  " + Lang.T("Diagnose-Port 6801 nicht erreichbar", "Diagnostic port 6801 not reachable", "Teşhis portu 6801 erişilemiyor")
                       + (r.Error.Length > 0 ? " (" + r.Error + ")" : "");
            else if (string.Equals(it.ConnectionType, "ENET", StringComparison.OrdinalIgnoreCase) && !r.DiagOk)
                text = "⚠  " + Lang.T("Kabel ok (" + r.LatencyMs + " ms), Fahrzeug antwortet nicht – Zündung einschalten",
                                      "Cable ok (" + r.LatencyMs + " ms), vehicle does not answer – switch ignition on",
                                      "Kablo tamam (" + r.LatencyMs + " ms), araç yanıt vermiyor – kontağı açın");
            else
                text = "✓  " + Lang.T("Fahrzeug bereit", "Vehicle ready", "Araç hazır") + " (" + r.LatencyMs + " ms)"
                       + (volt.Length > 0 ? "  •  " + Lang.T("Bordspannung", "Battery", "Akü") + " " + volt
                          + (weakBattery ? "  –  " + Lang.T("niedrig, Ladegerät anschließen", "low, connect a charger", "düşük, şarj cihazı bağlayın") : "") : "");

            testResult.Text = text;
            // The colour uses r.Ready rather than the branch taken, so a ✓ line can still show
            // Warn when Ready is false or the battery is weak.
            testResult.ForeColor = !r.TcpOk ? VehicleLinkTheme.Bad : (!r.Ready || weakBattery ? VehicleLinkTheme.Warn : VehicleLinkTheme.Good);
            });

        }));
    }

    /// <summary>
    /// Chooses the local address that the engine binds for the vehicle side, replaces any previous
    /// engine and wires its three events to the UI. The network start then runs on a pool thread.
    /// </summary>
    private void StartCloudAgent(IcomCandidate candidate)
    {
        IPAddress vehicleLocalIp;
        // A USB cable has no vehicle IP, so the adapter routing to the relay is used, falling back
        // to loopback when no route is found.
        if (string.Equals(candidate.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase))
        {
            AdapterInfo usbRoute = NetUtil.GetRouteAdapter(Host, Port);
            vehicleLocalIp = usbRoute == null ? IPAddress.Loopback : usbRoute.Address;
        }
        else if (!IPAddress.TryParse(candidate.LocalAdapterIp, out vehicleLocalIp))
        {
            // Without a usable local adapter IP from discovery, the adapter is looked up from the
            // vehicle IP. If neither works, the method stops with no engine and shows a red error.
            IPAddress vehicleIp;
            AdapterInfo adapter = IPAddress.TryParse(candidate.Ip, out vehicleIp) ? NetUtil.GetAdapterForIp(vehicleIp) : null;
            if (adapter == null)
            {
                stateTitle.Text = Lang.T("Netzwerk nicht gefunden", "Network not found", "Ağ bulunamadı");
                stateTitle.ForeColor = VehicleLinkTheme.Bad;
                return;
            }
            vehicleLocalIp = adapter.Address;
        }

        stateTitle.Text = Lang.T("VehicleLink Cloud wird verbunden …", "Connecting to VehicleLink Cloud …", "VehicleLink Cloud'a bağlanıyor …");
        stateTitle.ForeColor = VehicleLinkTheme.Text;

        string adapterText = string.Equals(candidate.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase) ? candidate.SerialPortName : candidate.Ip;
        // A search started before NEW may still end here after the newer one; its engine is
        // ended before the field takes the new one.
        StopSession();
        // Log is passed in so that engine messages go through the same filtering and
        // de-duplication as this form's own messages.
        engine = new SupportAgentCloudEngine(Host, Port, vehicleLocalIp, adapterText, candidate.ConnectionType, candidate.LocalAdapterName, Log);
        engine.SetIcomIfhAttributes(candidate.RawAttrs);
        // When a session code is the identity, an empty VIN is sent instead of the detected one.
        engine.SetVehicleVin(identityUsesSessionCode ? "" : activeVehicleVin);

        // The relay's session id reaches the UI through this event. Only here is COPY enabled in
        // session-code mode, because until then the value shows dashes.
        engine.SessionAssigned += delegate(string sid)
        {
            SafeUi(delegate
            {
                if (identityUsesSessionCode)
                {
                    sessionValue.Text = PrettySession(sid);
                    bool isDcan = selectedIcom != null && (string.Equals(selectedIcom.ConnectionType, "DCAN", StringComparison.OrdinalIgnoreCase) || string.Equals(selectedIcom.ConnectionType, "DCAN_USB", StringComparison.OrdinalIgnoreCase));
sessionHead.Text = isDcan ? Lang.T("D-CAN SITZUNG", "D-CAN SESSION", "D-CAN OTURUMU") : Lang.T("ICOM-SITZUNG", "ICOM SESSION", "ICOM OTURUMU");
                    copy.Text = Lang.T("CODE KOPIEREN", "COPY CODE", "KODU KOPYALA");
                    sessionSub.Text = Lang.T("Diesen Sitzungscode an den Techniker senden.", "Send this session code to the technician.", "Bu oturum kodunu teknisyene gönderin.");
                }
                else
                {
                    sessionValue.Text = activeVehicleVin;
                    sessionHead.Text = Lang.T("FAHRZEUG-ID / VIN", "VEHICLE ID / VIN", "ARAÇ ID / VIN");
                    copy.Text = Lang.T("VIN KOPIEREN", "COPY VIN", "VIN KOPYALA");
                    sessionSub.Text = Lang.T("Der Techniker verbindet sich direkt über diese VIN.", "The technician connects directly using this VIN.", "Teknisyen doğrudan bu VIN ile bağlanır.");
                }
                copy.Enabled = true;
                stateTitle.Text = Lang.T("● Bereit für Techniker", "● Ready for technician", "● Teknisyen için hazır");
                stateTitle.ForeColor = VehicleLinkTheme.Good;
                stateDetail.Text = identityUsesSessionCode
                    ? (selectedIcom != null && (selectedIcom.ConnectionType == "DCAN" || selectedIcom.ConnectionType == "DCAN_USB")
                        ? Lang.T("D-CAN Sitzungscode an den Techniker senden.", "Send the D-CAN session code to the technician.", "D-CAN oturum kodunu teknisyene gönderin.")
                        : Lang.T("ICOM-Sitzungscode an den Techniker senden.", "Send the ICOM session code to the technician.", "ICOM oturum kodunu teknisyene gönderin."))
                    : Lang.T("Techniker verbindet sich über die angezeigte VIN.", "The technician connects using the displayed VIN.", "Teknisyen gösterilen VIN ile bağlanır.");
            });
        };
        // Going offline also clears the ping display, so a stale roundtrip is not left on screen
        // after the technician disconnects.
        engine.TechnicianStateChanged += delegate(bool online)
        {
            SafeUi(delegate
            {
                path.PeerOnline = online;
                if (!online)
                {
                    path.PingMs = -1;
                    pingLabel.Text = "Roundtrip: —";
                    pingLabel.ForeColor = VehicleLinkTheme.Muted;
                }
                if (online)
                {
                    Log("Techniker verbunden.");
                    stateTitle.Text = Lang.T("● Techniker verbunden", "● Technician connected", "● Teknisyen bağlı");
                    stateTitle.ForeColor = VehicleLinkTheme.Good;
                    stateDetail.Text = Lang.T("Technikerzugriff ist aktiv.", "Technician connection is active.", "Teknisyen bağlantısı aktif.");
                }
                else
                {
                    if (engine != null && !string.IsNullOrWhiteSpace(engine.SessionId)) Log("Techniker getrennt.");
                    stateTitle.Text = Lang.T("● Warte auf Techniker", "● Waiting for technician", "● Teknisyen bekleniyor");
                    stateTitle.ForeColor = VehicleLinkTheme.Warn;
                    stateDetail.Text = Lang.T("Die Session bleibt aktiv, solange dieses Fenster geöffnet ist.", "The session stays active while this window remains open.", "Bu pencere açık kaldığı sürece oturum aktif kalır.");
                }
            });
        };
        // Roundtrip thresholds: below 80 ms is Good, 80 to 179 ms is Warn, and 180 ms or more is
        // Bad. For example, 120 gives Warn.
        engine.PingUpdated += delegate(int value)
        {
            SafeUi(delegate
            {
                path.PingMs = value;
                pingLabel.Text = "Roundtrip: " + value + " ms";
                if (value < 80) pingLabel.ForeColor = VehicleLinkTheme.Good;
                else if (value < 180) pingLabel.ForeColor = VehicleLinkTheme.Warn;
                else pingLabel.ForeColor = VehicleLinkTheme.Bad;
            });
        };

        // Start runs on a pool thread because it connects over the network. A failure is logged
        // and its message is shown in the connection card. It starts this engine, even if the
        // field has been cleared or replaced by then.
        SupportAgentCloudEngine starting = engine;
        NetUtil.Forget(Task.Run(delegate
        {
            try { starting.Start(); }
            catch (Exception ex)
            {
                Log("Cloud-Startfehler: " + ex.Message);
                SafeUi(delegate
                {
                    // An engine ended or replaced meanwhile is not the session on show.
                    if (!object.ReferenceEquals(engine, starting)) return;
                    stateTitle.Text = Lang.T("Cloud-Verbindung fehlgeschlagen", "Cloud connection failed", "Bulut bağlantısı başarısız");
                    stateTitle.ForeColor = VehicleLinkTheme.Bad;
                    stateDetail.Text = ex.Message;
                });
            }
        }));
    }

    /// <summary>
    /// Regroups a session id into blocks of four separated by hyphens. If normalization gives
    /// "ABCD-EFGH-IJ", removing hyphens leaves 10 characters, which become ABCD, EFGH and IJ, so
    /// the result is "ABCD-EFGH-IJ".
    /// </summary>
    private static string PrettySession(string id)
    {
        // Existing hyphens are removed first so that the grouping depends only on the characters.
        id = CloudConfig.NormalizeSession(id).Replace("-", "");
        // Ids of four characters or fewer are returned unchanged, without hyphens.
        if (id.Length <= 4) return id;
        List<string> p = new List<string>();
        // The last block takes whatever remains; Math.Min stops Substring from reading past the
        // end.
        for (int i = 0; i < id.Length; i += 4) p.Add(id.Substring(i, Math.Min(4, id.Length - i)));
        return string.Join("-", p.ToArray());
    }

    /// <summary>
    /// Copies the identity as normalized data rather than the raw label text, so display formatting
    /// is not pasted.
    /// </summary>
    private void CopyId()
    {
        // The same normalizer used to produce the value is applied, chosen by
        // identityUsesSessionCode.
        string value = identityUsesSessionCode ? CloudConfig.NormalizeSession(sessionValue.Text) : CloudConfig.NormalizeVin(sessionValue.Text);
if (string.IsNullOrWhiteSpace(value)) return;
// Clipboard access can fail while another process holds it. The failure is ignored and the
// "copied" confirmation is not shown.
try
        {
            Clipboard.SetText(value);
            sessionSub.Text = identityUsesSessionCode ? Lang.T("✓ Sitzungscode kopiert.", "✓ Session code copied.", "✓ Oturum kodu kopyalandı.") : Lang.T("✓ VIN kopiert.", "✓ VIN copied.", "✓ VIN kopyalandı.");
            sessionSub.ForeColor = VehicleLinkTheme.Good;
        }
        catch { }
    }

    /// <summary>
    /// Shows or hides the log box and resizes the window to make room. The log box height is set
    /// together with Size so that its anchors keep it filling the added space.
    /// </summary>
    private void ToggleDetails()
    {
        detailsVisible = !detailsVisible;
        logBox.Visible = detailsVisible;

        if (detailsVisible)
        {
            // Opening adds room below the buttons; the log box starts at y 588.
            Size = new Size(790, 850);
            logBox.Height = 240;
        }
        else
        {
            logBox.Height = 0;
            Size = new Size(790, 650);
        }
    }

    /// <summary>
    /// Ends the current engine, if any, and resets the relay path and ping display. It is safe to
    /// call repeatedly and with no engine.
    /// </summary>
    private void StopSession()
    {
        // Dispose errors are swallowed so that closing the window or starting a new session always
        // goes on to clear the field.
        try { if (engine != null) engine.Dispose(); } catch { }
        engine = null;
        path.PeerOnline = false;
        path.PingMs = -1;
        if (pingLabel != null)
        {
            pingLabel.Text = "Roundtrip: —";
            pingLabel.ForeColor = VehicleLinkTheme.Muted;
        }
    }

    /// <summary>
    /// Runs an action on the UI thread from any thread: it is queued with BeginInvoke when called
    /// off-thread and run inline otherwise. Anything after disposal, and any exception, is dropped.
    /// </summary>
    private void SafeUi(Action a)
    {
        try
        {
            if (IsDisposed) return;
            // BeginInvoke does not wait, so callers on pool threads never block on the UI.
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch { }
    }

    /// <summary>
    /// Decides which log lines the user sees and how. Known milestones map to fixed German
    /// sentences. Other lines pass only if they contain an error-like keyword, and then have IPv4
    /// addresses and VINs masked. Null means the line is hidden.
    /// </summary>
    private static string FormatAgentVisibleLog(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string t = text.Trim();
        string lower = t.ToLowerInvariant();
        // Milestones are matched on the lower-cased trimmed text, so case differences in the
        // source messages do not matter.
        if (lower.Contains("firewall: vehiclelink agent regeln aktiv")) return "Firewall-Regeln geprüft und aktiv.";
        if (lower.Contains("vehiclelink auto-discovery gestartet")) return "Fahrzeugerkennung gestartet.";
        if (lower.StartsWith("icom erkannt:")) return "Fahrzeugverbindung erkannt: ICOM.";
        if (lower.StartsWith("enet erkannt:")) return "Fahrzeugverbindung erkannt: ENET.";
        if (lower.StartsWith("doip erkannt:")) return "Fahrzeugverbindung erkannt: DoIP.";
        if (lower.Contains("verbinde sicher mit vehiclelink cloud")) return "VehicleLink Cloud wird verbunden …";
        if (lower.StartsWith("support-sitzung erstellt:")) return "VehicleLink Cloud verbunden. Support-Sitzung bereit.";
        if (lower == "techniker verbunden." || lower == "technician connected.") return "Techniker verbunden.";
        if (lower == "techniker getrennt." || lower == "technician disconnected.") return "Techniker getrennt.";
        // Keyword filter in German and English. Any line lacking every keyword is hidden.
        bool relevant = lower.Contains("fehler") || lower.Contains("error") || lower.Contains("warn") || lower.Contains("failed")
            || lower.Contains("fehlgeschlagen") || lower.Contains("abgelehnt") || lower.Contains("ungültig") || lower.Contains("invalid")
            || lower.Contains("nicht gefunden") || lower.Contains("not found") || lower.Contains("keine icom-antwort")
            || lower.Contains("keine antwort") || lower.Contains("no response") || lower.Contains("getrennt") || lower.Contains("disconnected")
            || lower.Contains("beendet") || lower.Contains("timeout") || lower.Contains("timed out") || lower.Contains("blockiert")
            || lower.Contains("denied") || lower.Contains("access");
        // Masking is applied only to lines that pass the filter; milestone texts above carry no
        // addresses.
        if (!relevant) return null;
        t = Regex.Replace(t, @"\b(?:\d{1,3}\.){3}\d{1,3}(?:/\d{1,2})?\b", "[IP]");
        // Masks "VIN" followed by 11 to 17 characters from the VIN alphabet, which excludes I, O
        // and Q, in any letter case.
        t = Regex.Replace(t, @"(?i)\bVIN\s+[A-HJ-NPR-Z0-9]{11,17}\b", "VIN [ausgeblendet]");
        return t;
    }

    /// <summary>
    /// Single log entry point handed to discovery, firewall, test and engine code, and so called
    /// from several threads. It filters, drops a repeat of the previous visible line and appends
    /// the rest with a local HH:mm:ss stamp.
    /// </summary>
    private void Log(string text)
    {
        string visible = FormatAgentVisibleLog(text);
        if (string.IsNullOrWhiteSpace(visible)) return;
        // Only consecutive duplicates are dropped; the same line appears again after any different
        // line.
        if (string.Equals(lastAgentVisibleLog, visible, StringComparison.Ordinal)) return;
        lastAgentVisibleLog = visible;
        // The append is marshalled through SafeUi because most callers run on pool threads.
        SafeUi(delegate { logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + visible + Environment.NewLine); });
    }
}

}
