/*
 * Builds the single window of a relay tool that links a diagnostic interface device on a
 * vehicle-side PC with a remote PC, either through a cloud relay addressed by host, port and
 * session code, or directly over a VPN adapter. The constructor creates every control once, and
 * RefreshUi then decides which rows are visible and where they sit, based on the transport and
 * mode selections and the advanced checkbox. Device discovery uses SLP over UDP port 427: a
 * multicast service request goes out per LAN adapter, then unicast attribute requests go to each
 * responder. StartEngine validates the input, creates one of four engine types and stores it in
 * the engine field. It then locks the controls until StopEngine disposes that engine.
 */
namespace VelriNia
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Most state lives in the controls themselves. The selected indexes of transport and mode
    /// drive layout, validation and which engine starts, so any code reading them assumes the
    /// constructor has already given both an index.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Index 0 is the cloud relay and index 1 is the VPN path. IsCloudMode reads only this
        /// index.
        /// </summary>
        private ComboBox transport;
        /// <summary>
        /// Index 0 is the vehicle side with the device attached, and index 1 is the remote PC.
        /// Branches test SelectedIndex == 0 or == 1 directly rather than through a helper.
        /// </summary>
        private ComboBox mode;
        private ComboBox vpnAdapter;
        /// <summary>
        /// Adapter on the device's network. In cloud mode it is not shown, and
        /// UpdateAutoNetworkStatus and StartEngine select it from the device IP.
        /// </summary>
        private ComboBox lanAdapter;
        private TextBox serverIp;
        private TextBox icomIp;
        private TextBox ports;
        private TextBox logBox;
        private TextBox cloudHost;
        private TextBox cloudPort;
        /// <summary>
        /// Its text is kept normalized by its TextChanged handler, and StartEngine checks it with
        /// CloudConfig.IsValidSession before use.
        /// </summary>
        private TextBox sessionCode;
        private Label lanLabel;
        private Label serverLabel;
        private Label peerStatus;
        private Label licStatus;
        private Label adapterLabel;
        private Label cloudHostLabel;
        private Label cloudPortLabel;
        private Label sessionLabel;
        private Label icomLabel;
        private Label portsLabel;
        private Label portsHint;
        private Label autoNetworkStatus;
        private Label connectionSummary;
        private Label sessionHint;
        private Button discover;
        private Button detectPeer;
        private Button start;
        private Button stop;
        private Button refreshAdapters;
        private Button autoSetup;
        private Button newSession;
        private Button copySession;
        private CheckBox advanced;
        private Panel bodyPanel;
        /// <summary>
        /// Adapter through which the route to the cloud host leaves this PC, as set on the remote
        /// side by UpdateAutoNetworkStatus and StartEngine. It is null when no route was found or
        /// before any lookup.
        /// </summary>
        private AdapterInfo autoCloudAdapter;
        /// <summary>
        /// Holds whichever engine StartEngine created: cloud server, cloud client, VPN server or
        /// VPN client. Null means idle, and StartEngine refuses to start while it is non-null.
        /// StopEngine disposes it only if it implements IDisposable.
        /// </summary>
        private object engine;
        /// <summary>
        /// Snapshot from the last LoadAdapters call. SelectLanAdapterForCandidate looks addresses
        /// up here, so the list only changes when the network is detected again.
        /// </summary>
        private List<AdapterInfo> adapters = new List<AdapterInfo>();
        /// <summary>
        /// Dark palette shared by the constructor and the Btn helper. accent is the default button
        /// color.
        /// </summary>
        private Color bg = Color.FromArgb(20, 23, 28);
        private Color panel = Color.FromArgb(28, 32, 39);
        private Color accent = Color.FromArgb(0, 122, 204);
        private Color muted = Color.FromArgb(170, 178, 188);

        /// <summary>
        /// Controls are created in an order the event handlers depend on. transport and mode get
        /// their initial index before their handlers are attached, because those handlers touch
        /// sessionCode, which does not exist yet at that point.
        /// </summary>
        public MainForm()
        {
            Text = "TalmeNia • ICOM Remote Suite v12";
            Size = new Size(1050, 800);
            MinimumSize = new Size(950, 720);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            var header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(15, 18, 22) };
            Controls.Add(header);
            header.Controls.Add(new Label { Text = "VehicleLink", Font = new Font("Segoe UI Semibold", 23), ForeColor = Color.White, AutoSize = true, Location = new Point(24, 14) });
            // Lang.T takes the German, English and Turkish text in that order, as in every call
            // below.
            header.Controls.Add(new Label { Text = Lang.T("ICOM Remote Suite v12 • Multi-Session Cloud + VPN", "ICOM Remote Suite v12 • Multi-Session Cloud + VPN", "ICOM Remote Suite v12 • Multi-Session Cloud + VPN"), Font = new Font("Segoe UI", 10.5f), ForeColor = muted, AutoSize = true, Location = new Point(27, 55) });
            licStatus = new Label { AutoSize = true, Location = new Point(720, 34), ForeColor = Color.LightGreen };
            header.Controls.Add(licStatus);

            var language = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(565, 29),
                Size = new Size(125, 28),
                BackColor = Color.FromArgb(38, 43, 51),
                ForeColor = Color.White
            };
            language.Items.AddRange(new object[] { "Deutsch", "English", "Türkçe" });
            // Maps Lang.Current to a list position. Any value other than EN or TR falls back to
            // German at index 0.
            language.SelectedIndex = Lang.Current == "EN" ? 1 : Lang.Current == "TR" ? 2 : 0;
            // UI texts are fixed when the controls are built, so a language change saves the
            // choice and restarts the executable instead of relabeling controls. Re-selecting the
            // current language returns early. If starting the new process throws, the exception is
            // swallowed, Exit is skipped, and this window keeps its old texts.
            language.SelectedIndexChanged += delegate {
                string current = language.SelectedIndex == 1 ? "EN" : language.SelectedIndex == 2 ? "TR" : "DE";
                if (current == Lang.Current) return;
                Lang.Current = current;
                Lang.Save(Lang.Current);
                try { System.Diagnostics.Process.Start(Application.ExecutablePath); Application.Exit(); } catch { }
            };
            header.Controls.Add(language);

            // Rows inside this panel are placed by RefreshUi. Many controls below get a
            // placeholder position (25,185 or 0,0) that RefreshUi overwrites.
            bodyPanel = new Panel { Location = new Point(20, 108), Size = new Size(995, 635), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom, BackColor = panel };
            Controls.Add(bodyPanel);

            bodyPanel.Controls.Add(new Label { Text = Lang.T("1. Verbindung auswählen", "1. Choose connection", "1. Bağlantıyı seç"), Font = new Font("Segoe UI Semibold", 11), ForeColor = Color.White, AutoSize = true, Location = new Point(25, 20) });
            AddLabel(bodyPanel, Lang.T("Verbindung", "Connection", "Bağlantı"), 25, 59);
            transport = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(185, 54), Size = new Size(330, 29), BackColor = Color.FromArgb(38, 43, 51), ForeColor = Color.White };
            transport.Items.AddRange(new object[] { Lang.T("TalmeNia Cloud • ohne VPN", "TalmeNia Cloud • no VPN required", "TalmeNia Cloud • VPN gerekmez"), Lang.T("Radmin / TeamViewer VPN", "Radmin / TeamViewer VPN", "Radmin / TeamViewer VPN") });
            transport.SelectedIndex = 0;
            // In cloud mode, switching to the vehicle side makes a fresh code and switching to the
            // remote side clears it, because the remote side must type the code shown on the
            // vehicle PC. RefreshUi then rebuilds the layout.
            transport.SelectedIndexChanged += delegate { if (IsCloudMode()) { if (mode.SelectedIndex == 0) sessionCode.Text = GenerateSessionCode(); else sessionCode.Clear(); } RefreshUi(); };
            bodyPanel.Controls.Add(transport);
            AddLabel(bodyPanel, Lang.T("Dieser PC", "This PC", "Bu bilgisayar"), 545, 59);
            mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(650, 54), Size = new Size(310, 29), BackColor = Color.FromArgb(38, 43, 51), ForeColor = Color.White };
            mode.Items.AddRange(new object[] { Lang.T("Am Fahrzeug • ICOM angeschlossen", "At vehicle • ICOM connected", "Araç tarafı • ICOM bağlı"), Lang.T("Remote-PC • Diagnose bedienen", "Remote PC • run diagnostics", "Uzak PC • teşhis") });
            mode.SelectedIndex = 0;
            // Same rule as the transport handler, so a change to either selection keeps the
            // session code consistent with the side.
            mode.SelectedIndexChanged += delegate { if (IsCloudMode()) { if (mode.SelectedIndex == 0) sessionCode.Text = GenerateSessionCode(); else sessionCode.Clear(); } RefreshUi(); };
            bodyPanel.Controls.Add(mode);

            connectionSummary = new Label { AutoSize = false, Location = new Point(25, 96), Size = new Size(935, 42), Font = new Font("Segoe UI Semibold", 10), ForeColor = Color.LightSkyBlue };
            bodyPanel.Controls.Add(connectionSummary);

            bodyPanel.Controls.Add(new Label { Text = Lang.T("2. Einstellungen", "2. Settings", "2. Ayarlar"), Font = new Font("Segoe UI Semibold", 11), ForeColor = Color.White, AutoSize = true, Location = new Point(25, 145) });

            adapterLabel = AddLabel(bodyPanel, Lang.T("VPN-Adapter", "VPN adapter", "VPN adaptörü"), 25, 185);
            vpnAdapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(740, 29), BackColor = Color.FromArgb(38, 43, 51), ForeColor = Color.White };
            // VpnChanged refills serverIp. LoadAdapters also fires this handler when it sets
            // SelectedIndex.
            vpnAdapter.SelectedIndexChanged += delegate { VpnChanged(); };
            bodyPanel.Controls.Add(vpnAdapter);

            lanLabel = AddLabel(bodyPanel, Lang.T("ICOM Netzwerk", "ICOM network", "ICOM ağı"), 25, 185);
            lanAdapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(740, 29), BackColor = Color.FromArgb(38, 43, 51), ForeColor = Color.White };
            bodyPanel.Controls.Add(lanAdapter);

            serverLabel = AddLabel(bodyPanel, Lang.T("Server-IP", "Server IP", "Server IP"), 25, 185);
            serverIp = new TextBox { Size = new Size(210, 27) };
            // Only a change made while the box has focus counts as manual input, so text written
            // by DetectPeer, VpnChanged or RefreshUi does not flip the status label.
            serverIp.TextChanged += delegate { if (mode.SelectedIndex == 1 && serverIp.Focused) { peerStatus.Text = Lang.T("Manuell eingetragen", "Entered manually", "Manuel girildi"); peerStatus.ForeColor = Color.LightSkyBlue; } };
            bodyPanel.Controls.Add(serverIp);
            detectPeer = Btn(Lang.T("Teilnehmer automatisch finden", "Detect peer automatically", "Katılımcıyı otomatik bul"), 0, 0, 230, 32);
            detectPeer.Click += delegate { DetectPeer(true); };
            bodyPanel.Controls.Add(detectPeer);
            peerStatus = new Label { AutoSize = true, ForeColor = muted };
            bodyPanel.Controls.Add(peerStatus);

            autoNetworkStatus = new Label { AutoSize = false, Size = new Size(900, 42), Font = new Font("Segoe UI", 10), ForeColor = Color.LightGreen };
            bodyPanel.Controls.Add(autoNetworkStatus);
            sessionLabel = AddLabel(bodyPanel, Lang.T("Session-Code", "Session code", "Oturum kodu"), 25, 185);
            sessionCode = new TextBox { Size = new Size(285, 30), Font = new Font("Consolas", 12, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper, MaxLength = 24 };
            // Normalizes on every edit and restores the caret, clamped to the new length. For
            // example, with the caret at 8 and normalization shortening the text to 6 characters,
            // the caret lands at 6.
            sessionCode.TextChanged += delegate {
                string normalized = CloudConfig.NormalizeSession(sessionCode.Text);
                if (sessionCode.Text != normalized) { int selStart = sessionCode.SelectionStart; sessionCode.Text = normalized; sessionCode.SelectionStart = Math.Min(selStart, sessionCode.Text.Length); }
            };
            bodyPanel.Controls.Add(sessionCode);
            newSession = Btn(Lang.T("NEU", "NEW", "YENİ"), 0, 0, 82, 31);
            // NEW both replaces the code and copies it, so the vehicle side can pass it on to the
            // remote PC right away.
            newSession.Click += delegate { sessionCode.Text = GenerateSessionCode(); CopySessionCode(); };
            bodyPanel.Controls.Add(newSession);
            copySession = Btn(Lang.T("KOPIEREN", "COPY", "KOPYALA"), 0, 0, 105, 31);
            copySession.Click += delegate { CopySessionCode(); };
            bodyPanel.Controls.Add(copySession);
            sessionHint = new Label { AutoSize = true, ForeColor = muted };
            bodyPanel.Controls.Add(sessionHint);

            icomLabel = AddLabel(bodyPanel, Lang.T("ICOM", "ICOM", "ICOM"), 25, 185);
            icomIp = new TextBox { Size = new Size(210, 27) };
            bodyPanel.Controls.Add(icomIp);
            discover = Btn(Lang.T("ICOM suchen", "Find ICOM", "ICOM bul"), 0, 0, 170, 32);
            discover.Click += delegate { DiscoverIcom(); };
            bodyPanel.Controls.Add(discover);

            cloudHostLabel = AddLabel(bodyPanel, Lang.T("Cloud-Host", "Cloud host", "Cloud sunucusu"), 25, 185);
            // Each keystroke in host or port re-runs the route lookup through
            // UpdateAutoNetworkStatus.
            cloudHost = new TextBox { Text = "relay-cloud.example", Size = new Size(280, 27) };
            cloudHost.TextChanged += delegate { UpdateAutoNetworkStatus(); };
            bodyPanel.Controls.Add(cloudHost);
            cloudPortLabel = AddLabel(bodyPanel, Lang.T("Cloud-Port", "Cloud port", "Cloud portu"), 25, 185);
            cloudPort = new TextBox { Text = "7443", Size = new Size(90, 27) };
            cloudPort.TextChanged += delegate { UpdateAutoNetworkStatus(); };
            bodyPanel.Controls.Add(cloudPort);

            portsLabel = AddLabel(bodyPanel, Lang.T("ICOM-Ports", "ICOM ports", "ICOM portları"), 25, 185);
            // ParsePorts reads this list but always adds the same default ports back, so deleting
            // one here does not exclude it.
            ports = new TextBox { Text = "5302,6801,6802,13400,50160,50161,52410,52411,58000", Size = new Size(430, 27) };
            bodyPanel.Controls.Add(ports);
            portsHint = new Label { Text = "5302 • 6801 • 6802 • 13400 • 50160 • 50161 • 52410 • 52411 • 58000", AutoSize = true, ForeColor = muted };
            bodyPanel.Controls.Add(portsHint);

            advanced = new CheckBox { Text = Lang.T("Erweiterte Einstellungen", "Advanced settings", "Gelişmiş ayarlar"), AutoSize = true, ForeColor = muted };
            // The checkbox only changes which rows RefreshUi shows, not any stored setting.
            advanced.CheckedChanged += delegate { RefreshUi(); };
            bodyPanel.Controls.Add(advanced);

            bodyPanel.Controls.Add(new Label { Text = Lang.T("3. Verbindung starten", "3. Start connection", "3. Bağlantıyı başlat"), Font = new Font("Segoe UI Semibold", 11), ForeColor = Color.White, AutoSize = true, Location = new Point(25, 400) });
            start = Btn(Lang.T("VERBINDUNG STARTEN", "START CONNECTION", "BAĞLANTIYI BAŞLAT"), 25, 435, 235, 44);
            start.Font = new Font("Segoe UI Semibold", 10.5f);
            start.Click += delegate { StartEngine(); };
            bodyPanel.Controls.Add(start);
            stop = Btn(Lang.T("STOPPEN", "STOP", "DURDUR"), 275, 435, 115, 44);
            // Stop starts disabled. StartEngine and StopEngine toggle start and stop as a pair.
            stop.Enabled = false; stop.BackColor = Color.FromArgb(65, 70, 78);
            stop.Click += delegate { StopEngine(); };
            bodyPanel.Controls.Add(stop);
            refreshAdapters = Btn(Lang.T("Netzwerk neu erkennen", "Detect network again", "Ağı yeniden algıla"), 405, 435, 185, 44);
            refreshAdapters.Click += delegate { LoadAdapters(); };
            bodyPanel.Controls.Add(refreshAdapters);
            autoSetup = Btn(Lang.T("AUTO EINRICHTEN", "AUTO SETUP", "OTOMATİK KURULUM"), 605, 435, 175, 44);
            autoSetup.Click += delegate { AutoSetup(); };
            bodyPanel.Controls.Add(autoSetup);

            logBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = false,
                Font = new Font("Consolas", 9),
                Location = new Point(25, 500),
                Size = new Size(935, 105),
                BackColor = Color.FromArgb(13, 16, 20),
                ForeColor = Color.FromArgb(210, 220, 230),
                BorderStyle = BorderStyle.FixedSingle,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            bodyPanel.Controls.Add(logBox);

            // Closing the window disposes any running engine. With no engine, StopEngine only
            // resets the controls and logs.
            FormClosing += (s, e) => StopEngine();
            // LoadAdapters must run after every control exists, because selecting an adapter fires
            // VpnChanged and UpdateAutoNetworkStatus reads mode, icomIp, cloudHost and the status
            // label.
            LoadAdapters();
            RefreshUi();
            RefreshLicenseLabel();
        }

        /// <summary>
        /// Places a label with the shared label color and returns it, so RefreshUi can later move
        /// or hide it.
        /// </summary>
        private Label AddLabel(Control c, string t, int x, int y)
        {
            var l = new Label { Text = t, AutoSize = true, Location = new Point(x, y), ForeColor = Color.Gainsboro };
            c.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Flat button in the accent color with no border. Callers add it to a container
        /// themselves.
        /// </summary>
        private Button Btn(string t, int x, int y, int w, int h)
        {
            var b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.White };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Reads the license state once. An Expiry equal to NEVER is shown as unlimited, and any
        /// other value is shown as an end date. Only the constructor calls this, so the label does
        /// not change while the window is open.
        /// </summary>
        private void RefreshLicenseLabel()
        {
            var lic = LicenseManager.ValidateCurrent();
            licStatus.Text = lic.Valid ? Lang.T("Lizenz: ", "License: ", "Lisans: ") + lic.Customer + " • " + (lic.Expiry == "NEVER" ? Lang.T("Unbegrenzt", "Lifetime", "Süresiz") : Lang.T("bis ", "until ", "bitiş ") + lic.Expiry) : Lang.T("Lizenz ungültig", "Invalid license", "Geçersiz lisans");
            licStatus.ForeColor = lic.Valid ? Color.LightGreen : Color.OrangeRed;
        }

        private void Log(string s)
        {
            // Log is passed to the engines as a callback, so it can arrive off the UI thread. In
            // that case it re-posts itself with BeginInvoke and returns without touching logBox.
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
            string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + s;
            logBox.AppendText(line + Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest line visible.
            logBox.SelectionStart = logBox.TextLength; logBox.ScrollToCaret();
            // Each line is also appended to Logs\VelriNia.log beside the executable. Any directory
            // or file error is ignored, so logging does not interrupt the caller.
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "VelriNia.log"), line + Environment.NewLine);
            }
            catch { }
        }

        private void LoadAdapters()
        {
            adapters = NetUtil.GetAdapters();
            vpnAdapter.Items.Clear(); lanAdapter.Items.Clear();
            // The VPN list holds every adapter with VPN-flagged ones first. The LAN list holds
            // only non-VPN adapters and falls back to all adapters when there are none.
            foreach (var a in adapters.OrderByDescending(x => x.IsVpn)) vpnAdapter.Items.Add(a);
            foreach (var a in adapters.Where(x => !x.IsVpn)) lanAdapter.Items.Add(a);
            if (lanAdapter.Items.Count == 0) foreach (var a in adapters) lanAdapter.Items.Add(a);
            if (vpnAdapter.Items.Count > 0)
            {
                // Picks the first VPN-flagged entry, or else index 0. Setting SelectedIndex fires
                // VpnChanged.
                int i = -1;
                for (int q = 0; q < vpnAdapter.Items.Count; q++)
                {
                    var a = vpnAdapter.Items[q] as AdapterInfo;
                    if (a != null && a.IsVpn) { i = q; break; }
                }
                vpnAdapter.SelectedIndex = i >= 0 ? i : 0;
            }
            if (lanAdapter.Items.Count > 0) lanAdapter.SelectedIndex = 0;
            // Refreshes the cloud status line, since a reload can change which adapter reaches the
            // device or the cloud host.
            UpdateAutoNetworkStatus();
            Log("Netzwerkadapter aktualisiert.");
        }

        private void VpnChanged()
        {
            // Cloud mode does not use the VPN adapter. On the vehicle side, serverIp mirrors this
            // machine's own VPN address. On the remote side, an empty serverIp triggers a silent
            // peer search.
            if (IsCloudMode()) return;
            if (mode.SelectedIndex == 0)
            {
                var a = vpnAdapter.SelectedItem as AdapterInfo;
                if (a != null) serverIp.Text = a.Address.ToString();
            }
            else if (string.IsNullOrWhiteSpace(serverIp.Text)) DetectPeer(false);
        }

        private bool IsCloudMode() { return transport.SelectedIndex == 0; }

        /// <summary>
        /// The fallback 7443 applies only when the text is not an integer: "abc" gives 7443, but
        /// "0" gives 0. This is used for the route lookup only; StartEngine checks the range
        /// 1..65535 on its own.
        /// </summary>
        private int GetCloudPort()
        {
            int p;
            return int.TryParse(cloudPort.Text.Trim(), out p) ? p : 7443;
        }

        /// <summary>
        /// Builds a code from cryptographically random bytes rather than System.Random.
        /// </summary>
        private string GenerateSessionCode()
        {
            byte[] bytes = new byte[10];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            // The alphabet has 32 symbols (no I, O, 0 or 1), and 256 is a multiple of 32, so byte
            // % 32 picks each symbol equally often. For example, a byte of 200 gives 200 % 32 = 8,
            // and alphabet[8] is 'J'. The result is MC- plus 10 symbols, 13 characters, within the
            // box's MaxLength of 24.
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var sb = new StringBuilder("MC-");
            for (int i = 0; i < bytes.Length; i++) sb.Append(alphabet[bytes[i] % alphabet.Length]);
            return sb.ToString();
        }

        private void CopySessionCode()
        {
            // Copies the normalized text, not the raw box content. An empty code is skipped, and a
            // clipboard failure is ignored without a log line.
            string code = CloudConfig.NormalizeSession(sessionCode.Text);
            if (string.IsNullOrWhiteSpace(code)) return;
            try { Clipboard.SetText(code); Log("Session-Code kopiert: " + code); }
            catch { }
        }

        private void UpdateAutoNetworkStatus()
        {
            // Only cloud mode shows this status line; VPN mode blanks it.
            if (!IsCloudMode()) { autoNetworkStatus.Text = ""; return; }
            bool vehicleSide = mode.SelectedIndex == 0;
            if (vehicleSide)
            {
                var manualSelected = lanAdapter.SelectedItem as AdapterInfo;
                IPAddress requested;
                // A typed device IP that parses moves the LAN selection to the adapter that
                // reaches it. Otherwise the current LAN selection is reported unchanged.
                if (!string.IsNullOrWhiteSpace(icomIp.Text) && IPAddress.TryParse(icomIp.Text.Trim(), out requested))
                {
                    var wanted = NetUtil.GetAdapterForIp(requested);
                    if (wanted != null) { SelectLanAdapter(wanted); manualSelected = wanted; }
                }
                autoNetworkStatus.Text = manualSelected == null
                    ? Lang.T("✓ Das ICOM-Netzwerk wird bei der Suche automatisch erkannt.", "✓ The ICOM network will be detected automatically during search.", "✓ ICOM ağı arama sırasında otomatik algılanacak.")
                    : Lang.T("✓ ICOM-Netz automatisch: " + manualSelected.Name + " • " + manualSelected.Address, "✓ ICOM network automatic: " + manualSelected.Name + " • " + manualSelected.Address, "✓ ICOM ağı otomatik: " + manualSelected.Name + " • " + manualSelected.Address);
                return;
            }
            // The remote side only needs the adapter this PC routes to the cloud host through. The
            // result is cached in autoCloudAdapter.
            autoCloudAdapter = NetUtil.GetRouteAdapter(cloudHost.Text.Trim(), GetCloudPort());
            autoNetworkStatus.Text = autoCloudAdapter == null
                ? Lang.T("⚠ Netzwerk wird beim Start automatisch ermittelt.", "⚠ Network will be detected automatically when starting.", "⚠ Ağ, başlatılırken otomatik olarak algılanacak.")
                : Lang.T("✓ Netzwerk automatisch erkannt: " + autoCloudAdapter.Name + " • " + autoCloudAdapter.Address, "✓ Network detected automatically: " + autoCloudAdapter.Name + " • " + autoCloudAdapter.Address, "✓ Ağ otomatik algılandı: " + autoCloudAdapter.Name + " • " + autoCloudAdapter.Address);
        }

        private void SelectLanAdapter(AdapterInfo wanted)
        {
            // Matches by Address rather than by reference, so an AdapterInfo from a separate
            // NetUtil lookup still finds its entry in the list. With no match, the selection stays
            // as it was.
            if (wanted == null) return;
            for (int i = 0; i < lanAdapter.Items.Count; i++)
            {
                var a = lanAdapter.Items[i] as AdapterInfo;
                if (a != null && a.Address.Equals(wanted.Address)) { lanAdapter.SelectedIndex = i; return; }
            }
        }

        private void SelectLanAdapterForCandidate(IcomCandidate candidate)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.LocalAdapterIp)) return;
            IPAddress ip;
            if (!IPAddress.TryParse(candidate.LocalAdapterIp, out ip)) return;
            // Looks in the cached adapters list. An adapter added since the last LoadAdapters is
            // not found, and the selection then stays unchanged.
            var wanted = adapters.FirstOrDefault(x => x.Address.Equals(ip));
            if (wanted != null) SelectLanAdapter(wanted);
        }

        private void PutRow(Control label, Control input, int y)
        {
            // The label sits 5 px lower than the input so their text lines up. Inputs always start
            // at x = 185.
            if (label != null) label.Location = new Point(25, y + 5);
            if (input != null) input.Location = new Point(185, y);
        }

        /// <summary>
        /// Hides every optional row, then re-shows and stacks the ones needed by the current
        /// transport, side and advanced flag, starting at y = 185. Trace for cloud vehicle side
        /// without advanced: the status line sits at 185, the session row at 233 and the device row
        /// at 277. y ends at 321, so the checkbox goes to max(326, 330) = 330.
        /// </summary>
        private void RefreshUi()
        {
            bool vehicleSide = mode.SelectedIndex == 0;
            bool cloud = IsCloudMode();
            bool adv = advanced.Checked;
            connectionSummary.Text = cloud ? (vehicleSide ? Lang.T("☁ Fahrzeugseite: ICOM suchen, Session-Code an den Remote-PC geben und starten.", "☁ Vehicle side: Find the ICOM, give the session code to the remote PC and start.", "☁ Araç tarafı: ICOM'u bulun, oturum kodunu uzak bilgisayara verin ve başlatın.") : Lang.T("☁ Remote-PC: Session-Code von der Fahrzeugseite eingeben. Kein VPN und keine Adapterauswahl nötig.", "☁ Remote PC: Enter the session code from the vehicle side. No VPN or adapter selection required.", "☁ Uzak PC: Araç tarafındaki oturum kodunu girin. VPN veya adaptör seçimi gerekmez.")) : (vehicleSide ? Lang.T("VPN-Modus: VPN-Adapter auswählen, ICOM suchen und Relay starten.", "VPN mode: Select VPN adapter, find ICOM and start relay.", "VPN modu: VPN adaptörünü seçin, ICOM'u bulun ve relay'i başlatın.") : Lang.T("VPN-Modus: VPN-Adapter und Teilnehmer-IP verwenden.", "VPN mode: Use VPN adapter and peer IP.", "VPN modu: VPN adaptörü ve katılımcı IP kullanılır."));

            Control[] rows = { adapterLabel, vpnAdapter, lanLabel, lanAdapter, serverLabel, serverIp, detectPeer, peerStatus, autoNetworkStatus, sessionLabel, sessionCode, newSession, copySession, sessionHint, icomLabel, icomIp, discover, cloudHostLabel, cloudHost, cloudPortLabel, cloudPort, portsLabel, ports, portsHint };
            foreach (var c in rows) c.Visible = false;

            int y = 185;
            if (cloud)
            {
                autoNetworkStatus.Visible = true; autoNetworkStatus.Location = new Point(25, y); y += 48;
                sessionLabel.Visible = true; sessionCode.Visible = true;
                PutRow(sessionLabel, sessionCode, y);
                // The vehicle side always has a code to share, so an empty box gets a new one
                // here.
                if (vehicleSide && string.IsNullOrWhiteSpace(sessionCode.Text)) sessionCode.Text = GenerateSessionCode();
                newSession.Visible = vehicleSide; copySession.Visible = vehicleSide;
                newSession.Location = new Point(485, y - 1); copySession.Location = new Point(575, y - 1);
                sessionHint.Visible = true; sessionHint.Text = vehicleSide ? Lang.T("Diesen Code dem Remote-PC geben.", "Give this code to the remote PC.", "Bu kodu uzak bilgisayara verin.") : Lang.T("Code von der Fahrzeugseite eingeben.", "Enter the code shown on the vehicle PC.", "Araç tarafındaki kodu girin.");
                sessionHint.Location = new Point(695, y + 5); y += 44;
                if (vehicleSide)
                {
                    icomLabel.Visible = true; icomIp.Visible = true; discover.Visible = true;
                    PutRow(icomLabel, icomIp, y); discover.Location = new Point(415, y - 2); y += 44;
                }
                if (adv)
                {
                    cloudHostLabel.Visible = true; cloudHost.Visible = true; PutRow(cloudHostLabel, cloudHost, y);
                    // Cloud port shares the host row at fixed x positions, so only one 44 px step
                    // is taken for both.
                    cloudPortLabel.Visible = true; cloudPort.Visible = true; cloudPortLabel.Location = new Point(500, y + 5); cloudPort.Location = new Point(590, y); y += 44;
                    // The ports row uses a shorter 34 px step because the hint label below it
                    // belongs to the same block.
                    portsLabel.Visible = true; ports.Visible = true; PutRow(portsLabel, ports, y); y += 34;
                    portsHint.Visible = true; portsHint.Location = new Point(185, y); y += 32;
                }
                // Adapter refresh is hidden in cloud mode because adapters are chosen
                // automatically there. On the vehicle side, the auto button becomes a device
                // search.
                refreshAdapters.Visible = false; autoSetup.Visible = vehicleSide;
                autoSetup.Text = Lang.T("ICOM AUTOMATISCH SUCHEN", "FIND ICOM AUTOMATICALLY", "ICOM OTOMATİK BUL");
            }
            else
            {
                adapterLabel.Visible = true; vpnAdapter.Visible = true; adapterLabel.Text = Lang.T("VPN-Adapter", "VPN adapter", "VPN adaptörü");
                PutRow(adapterLabel, vpnAdapter, y); y += 44;
                if (vehicleSide)
                {
                    lanLabel.Visible = true; lanAdapter.Visible = true; PutRow(lanLabel, lanAdapter, y); y += 44;
                    icomLabel.Visible = true; icomIp.Visible = true; discover.Visible = true;
                    PutRow(icomLabel, icomIp, y); discover.Location = new Point(415, y - 2); y += 44;
                }
                else
                {
                    serverLabel.Visible = true; serverIp.Visible = true; detectPeer.Visible = true; peerStatus.Visible = true;
                    PutRow(serverLabel, serverIp, y); detectPeer.Location = new Point(415, y - 2); peerStatus.Location = new Point(660, y + 5); y += 44;
                }
                if (adv)
                {
                    portsLabel.Visible = true; ports.Visible = true; PutRow(portsLabel, ports, y); y += 34;
                    portsHint.Visible = true; portsHint.Location = new Point(185, y); y += 32;
                }
                refreshAdapters.Visible = true; autoSetup.Visible = true;
                autoSetup.Text = Lang.T("AUTO EINRICHTEN", "AUTO SETUP", "OTOMATİK KURULUM");
            }

            // The checkbox and the buttons have floors of 330 and 390, so short layouts keep the
            // buttons in a fixed area. buttonY moves 35 px below the checkbox only when that is
            // lower.
            advanced.Location = new Point(25, Math.Max(y + 5, 330));
            int buttonY = Math.Max(advanced.Bottom + 35, 390);
            start.Location = new Point(25, buttonY); stop.Location = new Point(275, buttonY);
            if (refreshAdapters.Visible) refreshAdapters.Location = new Point(405, buttonY);
            // Auto setup takes the refresh button's slot at x = 405 when refresh is hidden.
            if (autoSetup.Visible) autoSetup.Location = new Point(refreshAdapters.Visible ? 605 : 405, buttonY);
            int logY = buttonY + 62;
            logBox.Location = new Point(25, logY);
            // The log box takes the remaining panel height, at least 95 px, and the panel width
            // minus 50, at least 500 px.
            logBox.Size = new Size(Math.Max(500, bodyPanel.ClientSize.Width - 50), Math.Max(95, bodyPanel.ClientSize.Height - logY - 25));
            UpdateAutoNetworkStatus();
            // Repeats VpnChanged's rule, because a mode or transport switch does not change
            // vpnAdapter's index and so would not fire VpnChanged.
            if (!cloud && vehicleSide)
            {
                var a = vpnAdapter.SelectedItem as AdapterInfo;
                if (a != null) serverIp.Text = a.Address.ToString();
            }
            else if (!cloud && !vehicleSide && string.IsNullOrWhiteSpace(serverIp.Text)) DetectPeer(false);
        }

        /// <summary>
        /// show = true is an explicit user request that overwrites serverIp and opens dialogs. show
        /// = false only fills an empty box and stays quiet apart from the status label and log.
        /// </summary>
        private void DetectPeer(bool show)
        {
            if (IsCloudMode()) return;
            if (mode.SelectedIndex != 1) return;
            var us = vpnAdapter.SelectedItem as AdapterInfo;
            if (us == null) return;
            // Neighbor addresses seen on the VPN adapter, minus this machine's own address.
            var peers = NetUtil.GetNeighborIps(us).Where(x => !x.Equals(us.Address)).ToList();
            if (peers.Count == 1)
            {
                if (show || string.IsNullOrWhiteSpace(serverIp.Text)) serverIp.Text = peers[0].ToString();
                peerStatus.Text = Lang.T("✓ Teilnehmer erkannt", "✓ Peer detected", "✓ Katılımcı algılandı"); peerStatus.ForeColor = Color.LightGreen;
                Log("Server/Teilnehmer erkannt: " + peers[0] + " | eigene IP: " + us.Address + (show ? " | übernommen" : " | manuelle Eingabe bleibt erhalten"));
            }
            else if (peers.Count > 1)
            {
                // With several peers, the first one in NetUtil's order is taken and the status
                // turns gold.
                if (show || string.IsNullOrWhiteSpace(serverIp.Text)) serverIp.Text = peers[0].ToString();
                peerStatus.Text = Lang.T("Mehrere Teilnehmer gefunden", "Multiple peers found", "Birden fazla katılımcı bulundu"); peerStatus.ForeColor = Color.Gold;
                Log("Teilnehmer: " + string.Join(", ", peers) + (show ? " | erste IP übernommen" : " | manuelle Eingabe bleibt erhalten"));
                if (show) MessageBox.Show(Lang.T("Mehrere VPN-Teilnehmer gefunden:\r\n\r\n", "Multiple VPN peers found:\r\n\r\n", "Birden fazla VPN katılımcısı bulundu:\r\n\r\n") + string.Join("\r\n", peers));
            }
            else
            {
                peerStatus.Text = Lang.T("Teilnehmer nicht erkannt", "Peer not detected", "Katılımcı algılanmadı"); peerStatus.ForeColor = Color.OrangeRed;
                if (show) MessageBox.Show("Kein anderer VPN-Teilnehmer erkannt. Server-IP kann manuell eingetragen werden.");
            }
        }

        /// <summary>
        /// Runs on the calling thread. Cloud mode searches every adapter NetUtil offers for the
        /// device search, while VPN mode searches only the LAN adapter the user selected. Errors,
        /// including having no adapter, end in the catch and are only logged, so callers must check
        /// icomIp afterwards, as StartEngine does.
        /// </summary>
        private void DiscoverIcom()
        {
            bool cloudDiscovery = IsCloudMode();
            discover.Enabled = false;
            try
            {
                // Keyed by device IP, so a device answering on two adapters appears once. The last
                // adapter searched wins and provides LocalAdapterIp and LocalAdapterName.
                var found = new Dictionary<string, IcomCandidate>();
                List<AdapterInfo> lans;
                if (cloudDiscovery)
                {
                    lans = NetUtil.GetIcomSearchAdapters();
                }
                else
                {
                    var manualLan = lanAdapter.SelectedItem as AdapterInfo;
                    lans = manualLan == null ? new List<AdapterInfo>() : new List<AdapterInfo> { manualLan };
                }
                if (lans.Count == 0) throw new Exception(Lang.T("Kein geeignetes LAN für die ICOM-Suche gefunden.", "No suitable LAN adapter found for ICOM search.", "ICOM araması için uygun LAN adaptörü bulunamadı."));
                foreach (var lan in lans)
                {
                    Log("ICOM-Suche auf " + lan.Name + " / " + lan.Address + " ...");
                    foreach (var r in SearchRealIcoms(lan)) { r.LocalAdapterIp = lan.Address.ToString(); r.LocalAdapterName = lan.Name; found[r.Ip] = r; }
                }
                var list = found.Values.OrderBy(x => x.Ip).ToList();
                if (list.Count == 0)
                {
                    Log("Kein echtes BMW ICOM gefunden.");
                    MessageBox.Show(Lang.T("Kein BMW ICOM gefunden.\r\nDas Tool hat alle aktiven LAN-Adapter automatisch geprüft.", "No BMW ICOM found.\r\nThe tool automatically checked all active LAN adapters.", "BMW ICOM bulunamadı.\r\nProgram tüm aktif LAN adaptörlerini otomatik kontrol etti."), "TalmeNia ICOM Remote Suite");
                    return;
                }
                IcomCandidate selected = null;
                // A single result is taken without asking. Several results open a picker, and
                // cancelling it leaves icomIp as it was.
                if (list.Count == 1) selected = list[0];
                else
                {
                    Log(list.Count + " echte BMW ICOMs gefunden.");
                    using (var selectionForm = new IcomSelectionForm(list))
                        if (selectionForm.ShowDialog(this) == DialogResult.OK) selected = selectionForm.SelectedIcom;
                }
                if (selected != null)
                {
                    icomIp.Text = selected.Ip;
                    // Moves the LAN selection to the adapter the device answered on, then
                    // refreshes the status line to match.
                    SelectLanAdapterForCandidate(selected);
                    UpdateAutoNetworkStatus();
                    Log("ICOM fest gewählt: " + selected + " • Netzwerk " + selected.LocalAdapterName + " / " + selected.LocalAdapterIp);
                }
            }
            catch (Exception ex) { Log("ICOM-Suche: " + ex.Message); }
            finally { discover.Enabled = true; }
        }

        private List<IcomCandidate> SearchRealIcoms(AdapterInfo lan)
        {
            var result = new Dictionary<string, IcomCandidate>();
            byte[] slp = NetUtil.BuildServiceTypeRequest();
            // The socket is bound to this adapter's address on a free port, so replies to the
            // multicast come back to the socket for this adapter.
            using (var udp = new UdpClient(new IPEndPoint(lan.Address, 0)))
            {
                udp.Client.ReceiveTimeout = 250;
                udp.Send(slp, slp.Length, new IPEndPoint(IPAddress.Parse("239.255.255.253"), 427));
                // The listen window is 1800 ms. The 250 ms receive timeout returns control to the
                // deadline check; timeouts are swallowed, and any other socket error escapes to
                // DiscoverIcom. Each responder that passes the text filter can cost up to 2 × 700
                // ms more in ProbeIcomAttributes, so one search can run well past 1.8 s.
                DateTime end = DateTime.Now.AddMilliseconds(1800);
                while (DateTime.Now < end)
                {
                    try
                    {
                        var any = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref any);
                        string ip = any.Address.ToString();
                        string txt = Encoding.ASCII.GetString(data);
                        // A reply must name one of the two service types before a unicast
                        // attribute check is spent on it.
                        if (!(txt.Contains("service:bmw-vci") || txt.Contains("service:ivm.connector"))) { Log("Verworfen: " + ip + " • kein BMW-ICOM-Service"); continue; }
                        var ic = ProbeIcomAttributes(lan.Address, any.Address);
                        if (ic == null) { Log("Verworfen: " + ip + " • BMW-ICOM-Merkmale fehlen"); continue; }
                        // A responder that replies more than once overwrites its own entry.
                        result[ip] = ic;
                        Log("BMW ICOM Treffer: " + ic);
                    }
                    catch (SocketException ex) { if (ex.SocketErrorCode == SocketError.TimedOut) continue; throw; }
                }
            }
            return result.Values.OrderBy(x => x.Ip).ToList();
        }

        /// <summary>
        /// Asks the responder directly for the attributes of each service type, using a new socket
        /// and waiting for one reply per type, and joins what came back with newline separators.
        /// Any of four attribute markers, compared case-insensitively, accepts the responder.
        /// Otherwise, or when no attributes arrived, the result is null.
        /// </summary>
        private IcomCandidate ProbeIcomAttributes(IPAddress localIp, IPAddress remoteIp)
        {
            string[] serviceTypes = new[] { "service:bmw-vci", "service:ivm.connector" };
            string attrs = "";
            foreach (string serviceType in serviceTypes)
            {
                byte[] request = BuildSlpAttrRequest(serviceType);
                using (var udp = new UdpClient(new IPEndPoint(localIp, 0)))
                {
                    udp.Client.ReceiveTimeout = 700;
                    udp.Send(request, request.Length, new IPEndPoint(remoteIp, 427));
                    // Timeouts and any other receive error are ignored, so a service type that
                    // gets no answer adds nothing.
                    try
                    {
                        var any = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref any);
                        // A datagram from another host is dropped and the next service type is
                        // tried. continue leaves the using block, so the socket is still disposed.
                        if (!any.Address.Equals(remoteIp)) continue;
                        string parsed = ParseSlpAttrReply(data);
                        if (!string.IsNullOrWhiteSpace(parsed)) attrs += "\n" + parsed;
                    }
                    catch { }
                }
            }
            if (string.IsNullOrWhiteSpace(attrs)) return null;
            bool looksLikeIcom = attrs.IndexOf("DevClass=BMW-VCI", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("DevType=ICOM", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("IfhProtocol=RPlus", StringComparison.OrdinalIgnoreCase) >= 0 || attrs.IndexOf("Service=ivm-connector", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!looksLikeIcom) return null;
            // Missing attributes come back from ExtractAttr as empty strings. DiscoverIcom fills
            // in LocalAdapterName afterwards.
            return new IcomCandidate { Ip = remoteIp.ToString(), DevType = ExtractAttr(attrs, "DevType"), Serial = ExtractAttr(attrs, "Serial"), DevId = ExtractAttr(attrs, "DevId"), Mac = ExtractAttr(attrs, "MacAddress"), RawAttrs = attrs, LocalAdapterIp = localIp.ToString() };
        }

        /// <summary>
        /// Body of an SLP attribute request: an empty previous-responder list, the URL, the scope
        /// list DEFAULT, an empty tag list asking for all attributes and an empty SPI list, each
        /// prefixed by a 16-bit length from NetUtil.PutU16. NetUtil.BuildSlp adds the header with
        /// function 6 and language tag en.
        /// </summary>
        private byte[] BuildSlpAttrRequest(string serviceUrl)
        {
            byte[] url = Encoding.ASCII.GetBytes(serviceUrl);
            byte[] scope = Encoding.ASCII.GetBytes("DEFAULT");
            byte[] tag = new byte[0];
            byte[] spi = new byte[0];
            var body = new List<byte>();
            NetUtil.PutU16(body, 0);
            NetUtil.PutU16(body, url.Length); body.AddRange(url);
            NetUtil.PutU16(body, scope.Length); body.AddRange(scope);
            NetUtil.PutU16(body, tag.Length); body.AddRange(tag);
            NetUtil.PutU16(body, spi.Length); body.AddRange(spi);
            // Transaction ID drawn from 1..65534, since Random.Next excludes its upper bound.
            ushort xid = (ushort)new Random().Next(1, 65535);
            return NetUtil.BuildSlp(6, xid, "en", body.ToArray()); // SrvAttrRqst
        }

        /// <summary>
        /// Accepts only SLP version 2, function 7 (attribute reply). The header is 14 bytes plus a
        /// language tag whose length sits at offset 12, followed by a 16-bit error code and a
        /// 16-bit attribute list length. With an empty tag, the smallest valid reply is 14 + 2 + 2
        /// = 18 bytes. A bad length or a non-zero error returns an empty string instead of
        /// throwing.
        /// </summary>
        private string ParseSlpAttrReply(byte[] packet)
        {
            try
            {
                if (packet == null || packet.Length < 18 || packet[0] != 2 || packet[1] != 7) return "";
                int langLen = NetUtil.U16(packet, 12);
                int offset = 14 + langLen;
                if (offset + 4 > packet.Length) return "";
                ushort error = NetUtil.U16(packet, offset); offset += 2;
                if (error != 0) return "";
                int attrLen = NetUtil.U16(packet, offset); offset += 2;
                // The bounds check keeps GetString inside the packet when the declared length is
                // larger than what arrived.
                if (attrLen < 0 || offset + attrLen > packet.Length) return "";
                return Encoding.ASCII.GetString(packet, offset, attrLen);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Finds the first (Name=value) pair, ignoring case, and trims the value. In
        /// "(Serial=AB12),(DevType=X)", the name Serial gives "AB12". A value stops at the first
        /// ')', and no match gives an empty string.
        /// </summary>
        private string ExtractAttr(string attrs, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(attrs, "\\(" + System.Text.RegularExpressions.Regex.Escape(name) + "=([^\\)]*)\\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        /// <summary>
        /// Non-numeric entries and those outside 1..65535 are dropped silently, then each of the
        /// nine default ports is appended if missing. For example, "13400, 99999, abc, 6000" gives
        /// 13400, 6000, then 5302, 6801, 6802, 50160, 50161, 52410, 52411, 58000. Distinct removes
        /// ports typed twice and is deferred, so each enumeration re-runs it.
        /// </summary>
        private IEnumerable<int> ParsePorts()
        {
            var result = new List<int>();
            foreach (var p in ports.Text.Split(','))
            {
                int v; if (int.TryParse(p.Trim(), out v) && v > 0 && v <= 65535) result.Add(v);
            }
            foreach (int p in new[] { 5302, 6801, 6802, 13400, 50160, 50161, 52410, 52411, 58000 }) if (!result.Contains(p)) result.Add(p);
            return result.Distinct();
        }

        /// <summary>
        /// The success line is logged after the step returns whatever the outcome, because
        /// DiscoverIcom and DetectPeer report their own failures.
        /// </summary>
        private void AutoSetup()
        {
            bool cloud = IsCloudMode();
            bool vehicleSide = mode.SelectedIndex == 0;
            if (cloud)
            {
                if (vehicleSide) { DiscoverIcom(); Log("Cloud-Fahrzeugseite automatisch eingerichtet."); }
                else { UpdateAutoNetworkStatus(); Log("Cloud-Remote-PC ist automatisch eingerichtet."); }
                return;
            }
            // The VPN path reloads adapters first, so a VPN connected after start-up is picked up
            // before the search.
            LoadAdapters();
            if (vehicleSide) { DiscoverIcom(); Log("VPN-Server automatisch eingerichtet."); }
            else { DetectPeer(true); Log("VPN-Client automatisch eingerichtet."); }
        }

        /// <summary>
        /// Runs netsh without a window, waits at most 2.5 s, and ignores every exception and the
        /// exit code.
        /// </summary>
        private void RunNetsh(string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false };
                var p = System.Diagnostics.Process.Start(psi);
                try { p.WaitForExit(2500); } finally { if (p != null) p.Dispose(); }
            }
            catch { }
        }

        /// <summary>
        /// The vehicle side opens UDP 427 and 7427 plus one inbound TCP rule per relay port, each
        /// named with its port. The remote side opens only UDP 427.
        /// </summary>
        private void AddFirewall(bool server)
        {
            if (server)
            {
                RunNetsh("advfirewall firewall add rule name=\"TalmeNia ICOM Relay UDP\" dir=in action=allow protocol=UDP localport=427,7427");
                foreach (int p in ParsePorts()) RunNetsh("advfirewall firewall add rule name=\"TalmeNia ICOM Relay TCP " + p + "\" dir=in action=allow protocol=TCP localport=" + p);
            }
            else RunNetsh("advfirewall firewall add rule name=\"TalmeNia ICOM Relay Client\" dir=in action=allow protocol=UDP localport=427");
        }

        /// <summary>
        /// The license check comes first, then the engine guard, so a second click while running
        /// does nothing. Input problems are raised as exceptions inside the try and shown in a
        /// dialog and the log. The controls are locked only after an engine has started.
        /// </summary>
        private void StartEngine()
        {
            var lic = LicenseManager.ValidateCurrent();
            if (!lic.Valid) { MessageBox.Show(Lang.T("Keine gültige VehicleLink Lizenz.\r\n", "No valid VehicleLink license.\r\n", "Geçerli VehicleLink lisansı yok.\r\n") + lic.Error); return; }
            if (engine != null) return;
            bool cloud = IsCloudMode();
            bool vehicleSide = mode.SelectedIndex == 0;
            try
            {
                if (cloud)
                {
                    string host = cloudHost.Text.Trim();
                    string session = CloudConfig.NormalizeSession(sessionCode.Text);
                    int cloudPortNumber;
                    if (string.IsNullOrWhiteSpace(host)) throw new Exception("Cloud-Host fehlt.");
                    // Unlike GetCloudPort, an invalid or out-of-range port stops the start instead
                    // of falling back to 7443.
                    if (!int.TryParse(cloudPort.Text.Trim(), out cloudPortNumber) || cloudPortNumber < 1 || cloudPortNumber > 65535) throw new Exception("Cloud-Port ist ungültig.");
                    if (!CloudConfig.IsValidSession(session)) throw new Exception(Lang.T("Bitte einen gültigen Session-Code eingeben.", "Please enter a valid session code.", "Lütfen geçerli bir oturum kodu girin."));
                    // Writes the normalized code back, so the box and the summary show exactly the
                    // code the engine uses.
                    sessionCode.Text = session;
                    if (vehicleSide)
                    {
                        // An empty device IP triggers a search. DiscoverIcom only logs its errors,
                        // so the parse below is what reports a failed search.
                        if (string.IsNullOrWhiteSpace(icomIp.Text)) DiscoverIcom();
                        IPAddress icom;
                        if (!IPAddress.TryParse(icomIp.Text.Trim(), out icom)) throw new Exception(Lang.T("Bitte zuerst das ICOM suchen.", "Please find the ICOM first.", "Lütfen önce ICOM'u bulun."));
                        // The adapter reaching the device IP wins, and the LAN combo's selection
                        // is only the fallback.
                        var localLan = NetUtil.GetAdapterForIp(icom) ?? lanAdapter.SelectedItem as AdapterInfo;
                        if (localLan == null) throw new Exception(Lang.T("Das Netzwerk zum ICOM konnte nicht automatisch ermittelt werden.", "The network adapter to the ICOM could not be detected automatically.", "ICOM ağ adaptörü otomatik olarak algılanamadı."));
                        SelectLanAdapter(localLan);
                        var ce = new CloudServerEngine(host, cloudPortNumber, session, localLan.Address, icomIp.Text.Trim(), Log);
                        ce.Start(); engine = ce;
                        Log("CLOUD FAHRZEUGSEITE aktiv • Session " + session + " • " + host + ":" + cloudPortNumber + " • ICOM " + icomIp.Text.Trim() + " • LAN " + localLan.Name + " / " + localLan.Address);
                    }
                    else
                    {
                        // The remote side looks up the adapter routing to the cloud host fresh at
                        // start rather than trusting the cached autoCloudAdapter.
                        var cloudAdapter = NetUtil.GetRouteAdapter(host, cloudPortNumber);
                        if (cloudAdapter == null) throw new Exception(Lang.T("Kein aktiver Internetadapter wurde gefunden.", "No active internet adapter was found.", "Aktif internet adaptörü bulunamadı."));
                        autoCloudAdapter = cloudAdapter;
                        UpdateAutoNetworkStatus();
                        var cc = new CloudClientEngine(host, cloudPortNumber, session, cloudAdapter.Address, ParsePorts(), Log);
                        cc.Start(); engine = cc;
                        Log("CLOUD REMOTE aktiv • Session " + session + " • Netzwerk automatisch: " + cloudAdapter.Name + " / " + cloudAdapter.Address + " • Hetzner " + host + ":" + cloudPortNumber);
                    }
                }
                else
                {
                    var vpn = vpnAdapter.SelectedItem as AdapterInfo;
                    if (vpn == null) throw new Exception("VPN-Adapter fehlt.");
                    if (vehicleSide)
                    {
                        var lan = lanAdapter.SelectedItem as AdapterInfo;
                        if (lan == null) throw new Exception("ICOM-Netzwerkadapter fehlt.");
                        // As in cloud mode, a failed search here surfaces only through the IP
                        // parse that follows.
                        if (string.IsNullOrWhiteSpace(icomIp.Text)) DiscoverIcom();
                        IPAddress icom; if (!IPAddress.TryParse(icomIp.Text.Trim(), out icom)) throw new Exception("ICOM-IP fehlt.");
                        AddFirewall(true);
                        var se = new ServerEngine(vpn.Address, lan.Address, icomIp.Text.Trim(), ParsePorts(), Log); se.Start(); engine = se;
                        Log("VPN FAHRZEUGSEITE aktiv • " + vpn.Address + " • ICOM " + icomIp.Text.Trim());
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(serverIp.Text)) DetectPeer(false);
                        IPAddress server; if (!IPAddress.TryParse(serverIp.Text.Trim(), out server)) throw new Exception("Server/Teilnehmer-IP fehlt oder ist ungültig.");
                        // Pointing the client at its own VPN address is rejected.
                        if (server.Equals(vpn.Address)) throw new Exception("Server-IP darf nicht die eigene VPN-IP sein.");
                        AddFirewall(false);
                        var ce = new ClientEngine(vpn.Address, server, Log); ce.Start(); engine = ce;
                        Log("VPN REMOTE aktiv • eigene IP " + vpn.Address + " • Gegenstelle " + server);
                    }
                }
                // Locks every input that shapes the running engine. StopEngine unlocks the same
                // set.
                start.Enabled = false; stop.Enabled = true; transport.Enabled = false; mode.Enabled = false; vpnAdapter.Enabled = false; lanAdapter.Enabled = false; cloudHost.Enabled = false; cloudPort.Enabled = false; sessionCode.Enabled = false; newSession.Enabled = false; copySession.Enabled = false; advanced.Enabled = false; discover.Enabled = false; autoSetup.Enabled = false; refreshAdapters.Enabled = false;
                connectionSummary.ForeColor = Color.LightGreen;
                connectionSummary.Text = cloud ? Lang.T("● TalmeNia Cloud Relay verbunden • Session " + sessionCode.Text, "● TalmeNia Cloud Relay connected • Session " + sessionCode.Text, "● TalmeNia Cloud Relay bağlı • Oturum " + sessionCode.Text) : Lang.T("● VPN Relay ist aktiv.", "● VPN relay is active.", "● VPN Relay aktif.");
            }
            catch (Exception ex)
            {
                var sock = ex as SocketException;
                // Socket errors show the numeric Winsock code, for example "Winsock 10061: ..."
                // for a refused connection.
                string msg = sock == null ? ex.Message : "Winsock " + (int)sock.SocketErrorCode + ": " + sock.Message;
                MessageBox.Show(msg, "TalmeNia ICOM Remote Suite"); Log("Startfehler: " + msg);
                connectionSummary.ForeColor = Color.OrangeRed; connectionSummary.Text = Lang.T("● Verbindung konnte nicht gestartet werden: ", "● Connection could not be started: ", "● Bağlantı başlatılamadı: ") + msg;
            }
        }

        /// <summary>
        /// Dispose errors are swallowed, so the UI always returns to idle. RefreshUi then
        /// re-applies the layout and may generate a new session code if the vehicle-side box is
        /// empty.
        /// </summary>
        private void StopEngine()
        {
            try { var d = engine as IDisposable; if (d != null) d.Dispose(); }
            catch { }
            engine = null;
            start.Enabled = true; stop.Enabled = false; transport.Enabled = true; mode.Enabled = true; vpnAdapter.Enabled = true; lanAdapter.Enabled = true; cloudHost.Enabled = true; cloudPort.Enabled = true; sessionCode.Enabled = true; newSession.Enabled = true; copySession.Enabled = true; advanced.Enabled = true; discover.Enabled = true; autoSetup.Enabled = true; refreshAdapters.Enabled = true;
            connectionSummary.ForeColor = Color.LightSkyBlue;
            Log("Relay gestoppt.");
            RefreshUi();
        }
    }
}
