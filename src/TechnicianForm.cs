using System;
using System.Drawing;
using System.IO.Ports;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelriNia
{
    /// <summary>
    /// The VehicleLink Technician's window: licence and account, the session with the customer's
    /// vehicle agent over the cloud relay, and the EDIABAS profile for the vehicle type the agent
    /// reports, put back when the session ends.
    /// </summary>
    public class TechnicianForm : Form
    {
        private const string Host = VehicleLinkProduct.CloudHost;
        private const int Port = VehicleLinkProduct.CloudPort;
        // The same ports as the ICOM Remote Suite relays (MainForm.ParsePorts).
        private static readonly int[] IcomPorts = { 5302, 6801, 6802, 13400, 50160, 50161, 52410, 52411, 58000 };

        private Label licenseLabel;
        private TextBox emailBox;
        private TextBox passwordBox;
        private Button login;
        private Label loginStatus;

        private TextBox sessionBox;
        private Button connect;
        private Button disconnect;
        private Label adapterLabel;
        private ComboBox bridgePort;
        private ComboBox ediabasPort;

        private Label stateTitle;
        private Label stateDetail;
        private Label pingLabel;
        private RelayPathControl path;
        private Label vehicleLabel;
        private Label icomStatus;
        private Label icomAction;
        private Button reserve;
        private Button reboot;
        private Button release;

        private TextBox chatBox;
        private TextBox logBox;
        private bool detailsVisible;

        private volatile TechnicianCloudEngine engine;
        private IPAddress localIp;
        private string dcanBridgePort = "";
        private string dcanEdiabasPort = "";
        private string vehicleType = "";
        private string voltage = "";
        private string ediabasStatus = "";

        // Apply and restore of the EDIABAS profile never interleave; appliedType is what the
        // session end has to put back.
        private readonly object ediabasLock = new object();
        private string appliedType = "";

        public TechnicianForm()
        {
            Text = VehicleLinkProduct.Name + " " + VehicleLinkProduct.VersionLabel + " • " + Lang.T("Techniker • Fahrzeug-Ferndiagnose", "Technician • Remote Vehicle Diagnostics", "Teknisyen • Uzaktan Araç Teşhisi");
            ClientSize = new Size(790, 646);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = VehicleLinkTheme.Bg;
            ForeColor = VehicleLinkTheme.Text;
            Font = new Font("Segoe UI", 9.5f);
            VehicleLinkBrand.ApplyFormIcon(this);

            BuildUi();
            RefreshLicense();
            FormClosing += delegate { StopSession(); };
        }

        private void BuildUi()
        {
            Controls.Add(new Panel { BackColor = Color.FromArgb(22, 31, 44), Location = new Point(0, 72), Size = new Size(900, 1), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            VehicleLinkBrand.AddMark(this, new Point(24, 15), new Size(40, 40));
            var brand = VehicleLinkTheme.Label("VehicleLink", 22f, true, VehicleLinkTheme.Text);
            brand.Location = new Point(88, 18);
            Controls.Add(brand);
            var subtitle = VehicleLinkTheme.Label(Lang.T("Techniker • Fahrzeug-Ferndiagnose", "Technician • Remote Vehicle Diagnostics", "Teknisyen • Uzaktan Araç Teşhisi"), 9.5f, true, VehicleLinkTheme.Muted);
            subtitle.Location = new Point(300, 27);
            Controls.Add(subtitle);
            VehicleLinkLanguageSelector.Add(this, new Point(642, 19));

            // Licence and account
            var accountCard = new RoundedCard { Location = new Point(30, 86), Size = new Size(730, 112) };
            Controls.Add(accountCard);
            licenseLabel = VehicleLinkTheme.Label("", 9.5f, true, VehicleLinkTheme.Muted);
            licenseLabel.Location = new Point(22, 14);
            accountCard.Controls.Add(licenseLabel);
            var license = VehicleLinkTheme.Button(Lang.T("LIZENZ", "LICENSE", "LİSANS"), 138, 30, false);
            license.Location = new Point(568, 10);
            license.Click += delegate
            {
                using (var activation = new ActivationForm()) activation.ShowDialog(this);
                RefreshLicense();
            };
            accountCard.Controls.Add(license);
            var emailHead = VehicleLinkTheme.Label("E-Mail", 8.5f, true, VehicleLinkTheme.Muted);
            emailHead.Location = new Point(22, 38);
            accountCard.Controls.Add(emailHead);
            emailBox = new TextBox { Location = new Point(22, 56), Size = new Size(250, 27), Text = VehicleLinkLoginState.Email ?? "" };
            accountCard.Controls.Add(emailBox);
            var passwordHead = VehicleLinkTheme.Label(Lang.T("Passwort", "Password", "Şifre"), 8.5f, true, VehicleLinkTheme.Muted);
            passwordHead.Location = new Point(284, 38);
            accountCard.Controls.Add(passwordHead);
            passwordBox = new TextBox { Location = new Point(284, 56), Size = new Size(170, 27), UseSystemPasswordChar = true };
            accountCard.Controls.Add(passwordBox);
            login = VehicleLinkTheme.Button(Lang.T("ANMELDEN", "LOG IN", "GİRİŞ YAP"), 138, 34, true);
            login.Location = new Point(568, 52);
            login.Click += delegate { Login(); };
            accountCard.Controls.Add(login);
            loginStatus = VehicleLinkTheme.Label("", 9f, false, VehicleLinkTheme.Muted);
            loginStatus.Location = new Point(22, 88);
            accountCard.Controls.Add(loginStatus);

            // Session
            var sessionCard = new RoundedCard { Location = new Point(30, 210), Size = new Size(730, 132) };
            Controls.Add(sessionCard);
            var sessionHead = VehicleLinkTheme.Label(Lang.T("SITZUNG VERBINDEN", "CONNECT SESSION", "OTURUMA BAĞLAN"), 8.5f, true, VehicleLinkTheme.Muted);
            sessionHead.Location = new Point(22, 14);
            sessionCard.Controls.Add(sessionHead);
            sessionBox = new TextBox { Location = new Point(22, 36), Size = new Size(370, 34), Font = new Font("Consolas", 16f, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper };
            sessionBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Connect(); } };
            sessionCard.Controls.Add(sessionBox);
            connect = VehicleLinkTheme.Button(Lang.T("VERBINDEN", "CONNECT", "BAĞLAN"), 138, 34, true);
            connect.Location = new Point(420, 36);
            connect.Click += delegate { Connect(); };
            sessionCard.Controls.Add(connect);
            disconnect = VehicleLinkTheme.Button(Lang.T("TRENNEN", "DISCONNECT", "BAĞLANTIYI KES"), 138, 34, false);
            disconnect.Location = new Point(568, 36);
            disconnect.Enabled = false;
            disconnect.Click += delegate
            {
                StopSession();
                SetState(Lang.T("Nicht verbunden", "Not connected", "Bağlı değil"), VehicleLinkTheme.Text, Lang.T("Sitzungs-ID eingeben und verbinden.", "Enter a session ID and connect.", "Oturum kimliğini girin ve bağlanın."));
            };
            sessionCard.Controls.Add(disconnect);
            var hint = VehicleLinkTheme.Label(Lang.T("Die im Fahrzeug-Agent des Kunden angezeigte Sitzungs-ID eingeben.", "Enter the session ID shown in the customer's vehicle agent.", "Müşterinin araç ajanında gösterilen oturum kimliğini girin."), 9f, false, VehicleLinkTheme.Muted);
            hint.Location = new Point(22, 78);
            sessionCard.Controls.Add(hint);
            adapterLabel = VehicleLinkTheme.Label("", 9f, false, VehicleLinkTheme.Muted);
            adapterLabel.Location = new Point(22, 102);
            sessionCard.Controls.Add(adapterLabel);
            // K+DCAN USB at the customer: the engine's bridge opens one end of a virtual COM pair,
            // EDIABAS (OBD.INI) uses the other.
            var comHead = VehicleLinkTheme.Label("K+DCAN USB  Bridge ↔ EDIABAS", 8.5f, true, VehicleLinkTheme.Muted);
            comHead.Location = new Point(300, 102);
            sessionCard.Controls.Add(comHead);
            bridgePort = new ComboBox { Location = new Point(510, 98), Size = new Size(94, 24) };
            ediabasPort = new ComboBox { Location = new Point(612, 98), Size = new Size(94, 24) };
            try { foreach (string p in SerialPort.GetPortNames()) { bridgePort.Items.Add(p); ediabasPort.Items.Add(p); } } catch { }
            sessionCard.Controls.Add(bridgePort);
            sessionCard.Controls.Add(ediabasPort);

            // Connection
            var connectionCard = new RoundedCard { Location = new Point(30, 354), Size = new Size(730, 232) };
            Controls.Add(connectionCard);
            stateTitle = VehicleLinkTheme.Label(Lang.T("Nicht verbunden", "Not connected", "Bağlı değil"), 13f, true, VehicleLinkTheme.Text);
            stateTitle.Location = new Point(22, 14);
            connectionCard.Controls.Add(stateTitle);
            stateDetail = VehicleLinkTheme.Label(Lang.T("Sitzungs-ID eingeben und verbinden.", "Enter a session ID and connect.", "Oturum kimliğini girin ve bağlanın."), 9.0f, false, VehicleLinkTheme.Muted);
            stateDetail.Location = new Point(22, 40);
            connectionCard.Controls.Add(stateDetail);
            pingLabel = VehicleLinkTheme.Label("Roundtrip: —", 9.5f, true, VehicleLinkTheme.Muted);
            pingLabel.Location = new Point(586, 16);
            connectionCard.Controls.Add(pingLabel);
            path = new RelayPathControl { Location = new Point(16, 62), Size = new Size(698, 88) };
            connectionCard.Controls.Add(path);
            vehicleLabel = VehicleLinkTheme.Label("", 9.5f, true, VehicleLinkTheme.Text);
            vehicleLabel.Location = new Point(22, 152);
            connectionCard.Controls.Add(vehicleLabel);
            icomStatus = VehicleLinkTheme.Label("", 9f, false, VehicleLinkTheme.Muted);
            icomStatus.Location = new Point(22, 174);
            connectionCard.Controls.Add(icomStatus);
            reserve = VehicleLinkTheme.Button(Lang.T("RESERVIEREN", "RESERVE", "REZERVE ET"), 130, 28, false);
            reserve.Location = new Point(22, 196);
            reserve.Click += delegate { if (engine != null) engine.ReserveIcom(); };
            connectionCard.Controls.Add(reserve);
            reboot = VehicleLinkTheme.Button(Lang.T("NEUSTART", "REBOOT", "YENİDEN BAŞLAT"), 130, 28, false);
            reboot.Location = new Point(160, 196);
            reboot.Click += delegate { if (engine != null) engine.RebootIcom(); };
            connectionCard.Controls.Add(reboot);
            release = VehicleLinkTheme.Button(Lang.T("FREIGEBEN", "RELEASE", "SERBEST BIRAK"), 130, 28, false);
            release.Location = new Point(298, 196);
            release.Click += delegate { if (engine != null) engine.ReleaseIcom(); };
            connectionCard.Controls.Add(release);
            icomAction = VehicleLinkTheme.Label("", 9f, true, VehicleLinkTheme.Muted);
            icomAction.Location = new Point(440, 202);
            connectionCard.Controls.Add(icomAction);
            UpdateIcomButtons();

            // Chat, info and the log
            chatBox = new TextBox { Location = new Point(30, 602), Size = new Size(330, 27) };
            chatBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SendChat(); } };
            Controls.Add(chatBox);
            var send = VehicleLinkTheme.Button(Lang.T("SENDEN", "SEND", "GÖNDER"), 100, 34, false);
            send.Location = new Point(370, 598);
            send.Click += delegate { SendChat(); };
            Controls.Add(send);
            var info = VehicleLinkTheme.Button("INFO", 88, 34, false);
            info.Location = new Point(482, 598);
            info.Click += delegate
            {
                using (var about = new VehicleLinkAboutForm()) about.ShowDialog(this);
            };
            Controls.Add(info);
            var details = VehicleLinkTheme.Button(Lang.T("TECHNISCHE DETAILS", "TECHNICAL DETAILS", "TEKNİK DETAYLAR"), 180, 34, false);
            details.Location = new Point(580, 598);
            details.Click += delegate
            {
                detailsVisible = !detailsVisible;
                logBox.Visible = detailsVisible;
                ClientSize = new Size(790, detailsVisible ? 856 : 646);
            };
            Controls.Add(details);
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
                Location = new Point(30, 644),
                Size = new Size(730, 200),
                Visible = false
            };
            Controls.Add(logBox);
        }

        private void RefreshLicense()
        {
            LicenseData lic = LicenseManager.ValidateCurrent();
            licenseLabel.Text = lic.Valid
                ? "✓ " + Lang.T("Lizenz aktiv", "License active", "Lisans aktif") + " • " + lic.Customer + " • " + lic.Expiry
                : Lang.T("Lizenz ungültig: ", "License invalid: ", "Lisans geçersiz: ") + lic.Error;
            licenseLabel.ForeColor = lic.Valid ? VehicleLinkTheme.Good : VehicleLinkTheme.Bad;
        }

        /// <summary>
        /// The relay's account state decides the call: an unregistered account is created, a
        /// reset one gets the typed password as its new one, a registered one logs in.
        /// </summary>
        private void Login()
        {
            string email = emailBox.Text.Trim();
            string password = passwordBox.Text;
            login.Enabled = false;
            loginStatus.Text = Lang.T("Anmeldung läuft …", "Logging in …", "Giriş yapılıyor …");
            loginStatus.ForeColor = VehicleLinkTheme.Muted;
            NetUtil.Forget(Task.Run(delegate
            {
                LicenseData lic = LicenseManager.ValidateCurrent();
                string state, registeredEmail, error;
                bool created = false;
                bool ok = TechnicianCloudEngine.AccountGetStatus(Host, Port, lic, out state, out registeredEmail, out error);
                if (ok && email.Length == 0) email = registeredEmail;
                if (ok && state == "RESET_REQUIRED") ok = TechnicianCloudEngine.AccountResetPassword(Host, Port, lic, email, password, out error);
                if (ok) ok = TechnicianCloudEngine.AccountAuthenticate(Host, Port, lic, email, password, state == "UNREGISTERED", out created, out error);
                // These two codes mean the account changed since the status was read; the next
                // attempt reads it again.
                if (error == "PASSWORD_RESET_REQUIRED" || error == "ACCOUNT_NOT_REGISTERED")
                    error = Lang.T("Kontostatus hat sich geändert – bitte erneut anmelden.", "Account state changed – please log in again.", "Hesap durumu değişti – lütfen tekrar giriş yapın.");
                if (ok)
                {
                    VehicleLinkLoginState.Email = email;
                    VehicleLinkLoginState.Password = password;
                    VehicleLinkLoginState.IsAuthenticated = true;
                }
                Log(ok ? "Anmeldung OK • " + email : "Anmeldung fehlgeschlagen: " + error);
                SafeUi(delegate
                {
                    login.Enabled = true;
                    loginStatus.Text = ok
                        ? (created ? Lang.T("✓ Konto erstellt: ", "✓ Account created: ", "✓ Hesap oluşturuldu: ") : Lang.T("✓ Angemeldet: ", "✓ Logged in: ", "✓ Giriş yapıldı: ")) + email
                        : error;
                    loginStatus.ForeColor = ok ? VehicleLinkTheme.Good : VehicleLinkTheme.Bad;
                });
            }));
        }

        private void Connect()
        {
            if (engine != null) return;
            // The engine takes a VIN (17 characters) or a legacy session ID in the same text.
            string id = CloudConfig.NormalizeVin(sessionBox.Text);
            if (id.Length == 17 ? !CloudConfig.IsValidVin(id) : !CloudConfig.IsValidSession(id))
            {
                SetState(Lang.T("Nicht verbunden", "Not connected", "Bağlı değil"), VehicleLinkTheme.Warn, Lang.T("Bitte eine gültige Sitzungs-ID eingeben.", "Please enter a valid session ID.", "Lütfen geçerli bir oturum kimliği girin."));
                return;
            }
            AdapterInfo adapter = NetUtil.GetRouteAdapter(Host, Port);
            if (adapter == null)
            {
                adapterLabel.Text = "";
                SetState(Lang.T("Verbindung fehlgeschlagen", "Connection failed", "Bağlantı başarısız"), VehicleLinkTheme.Bad, Lang.T("Kein aktiver Internetadapter gefunden.", "No active internet adapter found.", "Aktif internet adaptörü bulunamadı."));
                return;
            }
            adapterLabel.Text = Lang.T("Automatisch: ", "Automatic: ", "Otomatik: ") + adapter;
            dcanBridgePort = bridgePort.Text.Trim();
            dcanEdiabasPort = ediabasPort.Text.Trim();

            var e = new TechnicianCloudEngine(Host, Port, sessionBox.Text, adapter.Address, adapter.Name, IcomPorts, Log);
            Attach(e, adapter.Address);
            connect.Enabled = false;
            disconnect.Enabled = true;
            sessionBox.Enabled = false;
            SetState(Lang.T("Verbinde …", "Connecting …", "Bağlanıyor …"), VehicleLinkTheme.Text, "");

            // Start connects and logs in over the network, so it runs on a pool thread; a failure
            // ends the session and shows the engine's reason.
            NetUtil.Forget(Task.Run(delegate
            {
                try
                {
                    e.Start();
                    SafeUi(delegate
                    {
                        if (engine == e && !path.PeerOnline)
                            SetState(Lang.T("● Cloud verbunden", "● Cloud connected", "● Bulut bağlı"), VehicleLinkTheme.Good, Lang.T("Warte auf den Fahrzeug-Agent.", "Waiting for the vehicle agent.", "Araç ajanı bekleniyor."));
                    });
                }
                catch (Exception ex)
                {
                    Log("Verbindungsfehler: " + ex.Message);
                    SafeUi(delegate
                    {
                        if (engine != e) return;
                        StopSession();
                        SetState(Lang.T("Verbindung fehlgeschlagen", "Connection failed", "Bağlantı başarısız"), VehicleLinkTheme.Bad, ex.Message);
                    });
                }
            }));
        }

        /// <summary>
        /// Makes the engine, with the local address its ports listen on, the window's session and
        /// shows its events. Every handler first checks that the engine is still the current one,
        /// so late events of an ended session change nothing.
        /// </summary>
        private void Attach(TechnicianCloudEngine e, IPAddress ip)
        {
            engine = e;
            localIp = ip;
            e.PeerStateChanged += delegate(bool online)
            {
                SafeUi(delegate
                {
                    if (engine != e) return;
                    path.PeerOnline = online;
                    if (online)
                        SetState(Lang.T("● Fahrzeug verbunden", "● Vehicle connected", "● Araç bağlı"), VehicleLinkTheme.Good, Lang.T("VehicleLink-Tunnel ist bereit. BMW-Software kann jetzt verwendet werden.", "VehicleLink tunnel is ready. BMW software can now be used.", "VehicleLink tüneli hazır. BMW yazılımı artık kullanılabilir."));
                    else
                    {
                        path.PingMs = -1;
                        pingLabel.Text = "Roundtrip: —";
                        pingLabel.ForeColor = VehicleLinkTheme.Muted;
                        SetState(Lang.T("● Warte auf Fahrzeug", "● Waiting for vehicle", "● Araç bekleniyor"), VehicleLinkTheme.Warn, Lang.T("Der Kunden-Agent muss mit dieser Sitzung aktiv sein.", "The customer agent must be active with this session.", "Müşteri ajanı bu oturumla aktif olmalıdır."));
                    }
                    UpdateIcomButtons();
                });
            };
            e.PingUpdated += delegate(int ms)
            {
                SafeUi(delegate
                {
                    if (engine != e) return;
                    path.PingMs = ms;
                    pingLabel.Text = "Roundtrip: " + ms + " ms";
                    pingLabel.ForeColor = ms < 80 ? VehicleLinkTheme.Good : (ms < 180 ? VehicleLinkTheme.Warn : VehicleLinkTheme.Bad);
                });
            };
            e.VehicleTypeChanged += delegate(string type) { ApplyEdiabas(e, type); };
            e.EnetVoltageUpdated += delegate(string volts)
            {
                SafeUi(delegate
                {
                    if (engine != e) return;
                    voltage = volts ?? "";
                    ShowVehicle();
                });
            };
            e.IcomStatusUpdated += delegate(IcomLiveStatus s)
            {
                SafeUi(delegate
                {
                    if (engine != e) return;
                    icomStatus.Text = s == null || !s.Available ? "" : "ICOM " + s.DeviceId + " • "
                        + (s.IsFree ? Lang.T("frei", "free", "boşta") : Lang.T("reserviert: ", "reserved: ", "rezerve: ") + s.Owner)
                        + (s.Kl30Volts.HasValue ? " • KL30 " + s.Kl30Volts.Value.ToString("0.0") + " V" : "");
                    UpdateIcomButtons();
                });
            };
            e.IcomActionCompleted += delegate(bool ok, string message)
            {
                Log(message);
                SafeUi(delegate
                {
                    if (engine != e) return;
                    icomAction.Text = message;
                    icomAction.ForeColor = ok ? VehicleLinkTheme.Good : VehicleLinkTheme.Bad;
                });
            };
            e.ChatReceived += delegate(string message) { Log("Chat (Kunde): " + message); };
            e.ConnectionLost += delegate
            {
                SafeUi(delegate
                {
                    if (engine != e) return;
                    StopSession();
                    SetState(Lang.T("Verbindung fehlgeschlagen", "Connection failed", "Bağlantı başarısız"), VehicleLinkTheme.Bad, Lang.T("Sitzungs-ID eingeben und verbinden.", "Enter a session ID and connect.", "Oturum kimliğini girin ve bağlanın."));
                });
            };
        }

        /// <summary>
        /// Runs on the engine's thread when the agent reports the vehicle type. The profile of the
        /// previous type is put back first; the same type again changes nothing.
        /// </summary>
        private void ApplyEdiabas(TechnicianCloudEngine e, string type)
        {
            string status = "";
            lock (ediabasLock)
            {
                if (engine != e || type == appliedType) return;
                RestoreEdiabas();
                if (type == "DCAN")
                    VehicleLinkEdiabasLibDcan.Apply(Log, out status);
                else if (type == "DCAN_USB")
                {
                    if (!e.StartDcanUsbBridge(dcanBridgePort, out status)) Log(status);
                    else EdiabasConfigManager.ApplyDcanProfile(dcanEdiabasPort, Log, out status);
                }
                else
                    EdiabasConfigManager.ApplyProfile(type, localIp, e.IcomIfhCapability, Log, out status);
                // Also after a failed apply: the restore undoes whatever it changed before failing.
                appliedType = type;
            }
            SafeUi(delegate
            {
                if (engine != e) return;
                vehicleType = type;
                ediabasStatus = status;
                ShowVehicle();
                UpdateIcomButtons();
            });
        }

        private void RestoreEdiabas()
        {
            if (appliedType.Length == 0) return;
            string status;
            if (appliedType == "DCAN") VehicleLinkEdiabasLibDcan.Restore(Log, out status);
            else EdiabasConfigManager.Restore(Log, out status);
            appliedType = "";
        }

        private void ShowVehicle()
        {
            vehicleLabel.Text = vehicleType.Length == 0 ? "" : Lang.T("Fahrzeug: ", "Vehicle: ", "Araç: ") + vehicleType
                + (voltage.Length > 0 ? " • " + voltage : "") + (ediabasStatus.Length > 0 ? " • " + ediabasStatus : "");
        }

        private void UpdateIcomButtons()
        {
            bool ready = engine != null && engine.IcomControlReady;
            reserve.Enabled = reboot.Enabled = release.Enabled = ready;
        }

        private void SendChat()
        {
            string text = chatBox.Text.Trim();
            if (text.Length == 0 || engine == null) return;
            try { engine.SendChat(text); }
            catch (Exception ex) { Log("Chat nicht gesendet: " + ex.Message); return; }
            Log("Chat (Techniker): " + text);
            chatBox.Clear();
        }

        /// <summary>
        /// Ends the session: the engine is disposed and the EDIABAS profile it caused is put back.
        /// Safe to call without a session.
        /// </summary>
        private void StopSession()
        {
            TechnicianCloudEngine e = engine;
            engine = null;
            try { if (e != null) e.Dispose(); } catch { }
            lock (ediabasLock) RestoreEdiabas();
            path.PeerOnline = false;
            path.PingMs = -1;
            pingLabel.Text = "Roundtrip: —";
            pingLabel.ForeColor = VehicleLinkTheme.Muted;
            vehicleType = voltage = ediabasStatus = "";
            ShowVehicle();
            icomStatus.Text = "";
            icomAction.Text = "";
            UpdateIcomButtons();
            connect.Enabled = true;
            disconnect.Enabled = false;
            sessionBox.Enabled = true;
        }

        private void SetState(string title, Color color, string detail)
        {
            stateTitle.Text = title;
            stateTitle.ForeColor = color;
            stateDetail.Text = detail;
        }

        /// <summary>
        /// Marshals UI work from background threads; after the form is disposed the work is
        /// skipped.
        /// </summary>
        private void SafeUi(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        private void Log(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            SafeUi(delegate { logBox.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine); });
        }
    }
}
