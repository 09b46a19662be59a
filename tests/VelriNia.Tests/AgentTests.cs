using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// The VehicleLink Agent against the device stand-ins and the relay stand-in: its discovery,
    /// vehicle test and window in English, and its cloud engine served by a relay that plays the
    /// technician.
    /// </summary>
    [Collection("stand-ins")]
    public class AgentTests : IDisposable
    {
        private readonly List<string> log = new List<string>();
        private readonly SupportAgentForm form;

        /// <summary>
        /// The window's texts are asserted in English, while log lines stay German whatever the
        /// language. Dispose sets German back for the other tests.
        /// </summary>
        public AgentTests()
        {
            Lang.Current = "EN";
            form = new SupportAgentForm();
        }

        public void Dispose() { form.Close(); form.Dispose(); Lang.Current = "DE"; }

        /// <summary>
        /// Locked because discovery and the engine call it from other threads.
        /// </summary>
        private void Log(string s) { lock (log) log.Add(s); }

        [Fact]
        public void DiscoveryFindsTheIcomAndBothCarsWithWhatTheyAnnounce()
        {
            List<IcomCandidate> found = VehicleLinkDiscovery.FindAll(Log);
            IcomCandidate icom = found.Single(c => c.Ip == "127.0.0.2");
            // LocalAdapterIp is the local address the ICOM was found through.
            Assert.Equal(("ICOM", "ICOM_NEXT", "IC2400123", "001A37123456", "127.0.0.1"), (icom.ConnectionType, icom.DevType, icom.Serial, icom.Mac, icom.LocalAdapterIp));
            Assert.Contains("(IfhProtocol=RPlus)", icom.RawAttrs);
            Assert.Equal(("ENET", "WBA3A5C53CF256985"), found.Where(c => c.Ip == "127.0.0.3").Select(c => (c.ConnectionType, c.Vin)).Single());
            Assert.Equal(("DOIP", "WBA5R1C00LFH12345"), found.Where(c => c.Ip == "127.0.0.4").Select(c => (c.ConnectionType, c.Vin)).Single());
            foreach (string line in new[] { "ICOM erkannt: ", "ENET erkannt: ", "DoIP erkannt: " }) Assert.Contains(log, l => l.StartsWith(line));
        }

        [Fact]
        public void VehicleTestTellsReadyFromSilentFromUnreachable()
        {
            var ready = VehicleLinkVehicleTest.Run(new IcomCandidate { Ip = "127.0.0.3", ConnectionType = "ENET" }, Log);
            Assert.True(ready.Ready);
            // The voltage is formatted with a decimal comma.
            Assert.Equal("12,60 V", ready.VoltageText);

            // A gateway that takes the connection and hangs up without a word.
            var silent = new TcpListener(IPAddress.Parse("127.0.0.8"), 6801);
            silent.Start();
            // Only the first connection is accepted, and it is closed at once. TCP succeeds while
            // diagnosis gets no answer, and VoltageMv stays -1 when no voltage was read.
            NetUtil.Forget(silent.AcceptTcpClientAsync().ContinueWith(t => t.Result.Close()));
            try
            {
                var mute = VehicleLinkVehicleTest.Run(new IcomCandidate { Ip = "127.0.0.8", ConnectionType = "ENET" }, Log);
                Assert.Equal((true, false, false, -1), (mute.TcpOk, mute.DiagOk, mute.Ready, mute.VoltageMv));
            }
            finally { silent.Stop(); }

            // Nothing listens here. The failure text must not be empty, and it is appended to the
            // log line.
            var none = VehicleLinkVehicleTest.Run(new IcomCandidate { Ip = "127.0.0.9", ConnectionType = "ENET" }, Log);
            Assert.False(none.TcpOk);
            Assert.Contains(log, l => l.StartsWith("[TEST] 127.0.0.9: Port 6801 nicht erreichbar " + none.Error) && none.Error.Length > 0);
        }

        [Fact]
        public void EnetChosenShowsItsVinTestsTheCarAndShowsInfoAndDetails()
        {
            // Set up before Show, because the selection dialog may open modally while the window
            // loads; the timer waits for it.
            Answer<IcomSelectionForm>(Pick("ENET"));
            form.Show();
            Ui.Until(() => Shown("stateTitle") == "● Ready for technician");
            Assert.Equal("● ENET / HSFZ found", Shown("deviceStatus"));
            Assert.StartsWith("127.0.0.3  •  VIN WBA3A5C53CF256985", Shown("deviceDetail"));
            Assert.Equal("WBA3A5C53CF256985", Shown("sessionValue"));
            // For ENET the copied text is the VIN; for ICOM it is the session code without dashes.
            Click("copy");
            Assert.Equal("WBA3A5C53CF256985", Clipboard.GetText());

            Click("test");
            Ui.Until(() => Shown("testResult").StartsWith("✓"));
            Assert.Matches(@"^✓  Vehicle ready \(\d+ ms\)  •  Battery 12,60 V$", Shown("testResult"));

            var about = new List<string>();
            // Closing the dialog inside Answer lets the modal info call return. Its texts are
            // collected first, child controls included.
            Answer<VehicleLinkAboutForm>(f => { about.AddRange(Texts(f)); f.Close(); });
            Click("info");
            Assert.Contains("Version 1.7.1.16", about);
            Assert.DoesNotContain("LICENSE INFORMATION", about);

            // The log box appears only on details and holds the filtered German line, not the raw
            // one.
            Click("details");
            var logBox = Ui.Get<TextBox>(form, "logBox");
            Assert.True(logBox.Visible);
            Assert.Contains("Fahrzeugverbindung erkannt: ENET.", logBox.Text);
        }

        [Fact]
        public void IcomChosenGetsASessionCodeInBlocksOfFourAndEndAndNewSessionWork()
        {
            Answer<IcomSelectionForm>(Pick("ICOM"));
            form.Show();
            Ui.Until(() => Shown("stateTitle") == "● Ready for technician");
            Assert.Equal("● BMW ICOM found", Shown("deviceStatus"));
            string session = Ui.Get<SupportAgentCloudEngine>(form, "engine").SessionId;
            // Ten characters without I, O, 0 and 1, shown as 4-4-2: ABCDEFGHJK becomes
            // ABCD-EFGH-JK.
            Assert.Matches("^[A-HJ-NP-Z2-9]{10}$", session);
            Assert.Equal(session.Substring(0, 4) + "-" + session.Substring(4, 4) + "-" + session.Substring(8), Shown("sessionValue"));
            Click("copy");
            Assert.Equal(session, Clipboard.GetText());

            Click("stop");
            // Stop drops the engine altogether.
            Assert.Null(Ui.Get<SupportAgentCloudEngine>(form, "engine"));
            Assert.Equal("Session ended", Shown("stateTitle"));

            // Restart searches and asks again, so a new answer is needed.
            Answer<IcomSelectionForm>(Pick("ICOM"));
            Click("restart");
            Ui.Until(() => Shown("stateTitle") == "● Ready for technician");
            Assert.NotEqual(session, Ui.Get<SupportAgentCloudEngine>(form, "engine").SessionId);
        }

        [Fact]
        public void EngineAnswersTheTechniciansLinesTowardsTheIcom()
        {
            // Read straight from the ICOM first, to compare with what the engine relays on the
            // status request.
            string attrs = IcomControlProtocol.QueryStatus(IPAddress.Loopback, "127.0.0.2", Log).RawAttrs;
            using (var relay = new TechnicianRelay(17443))
            {
                // As SupportAgentForm.StartCloudAgent builds it for the ICOM, towards this relay.
                var engine = new SupportAgentCloudEngine("localhost", 17443, IPAddress.Loopback, "127.0.0.2", "ICOM", "lo", Log);
                engine.SetIcomIfhAttributes(attrs);
                // An empty VIN goes out as "-" in the login line.
                engine.SetVehicleVin("");
                string assigned = null;
                bool? technician = null;
                int ping = -1;
                engine.SessionAssigned += s => assigned = s;
                engine.TechnicianStateChanged += on => technician = on;
                engine.PingUpdated += ms => ping = ms;
                Peer control;
                try
                {
                    // On its own task so this thread can answer the login; it is expected to
                    // finish once SESSION has arrived.
                    Task start = Task.Run(() => engine.Start());
                    control = relay.Next("V6|AGENT|");
                    Assert.Equal("V6|AGENT|-|1.7.1.16|ICOM", control.First);
                    control.Send("SESSION|ABCDEFGHJK|token1");
                    Assert.True(SpinWait.SpinUntil(() => start.IsCompleted, 10000));
                    Assert.Null(start.Exception);
                    Assert.Equal("ABCDEFGHJK", assigned);

                    control.Send("PEER_ONLINE");
                    // PEER_ONLINE makes the engine announce its capability, taken from
                    // IfhProtocol=RPlus, and then the connection type.
                    Assert.Equal("AGENT_META|CAP|ICOM_RPLUS", control.Expect("AGENT_META|"));
                    Assert.Equal("PEER_INFO|ICOM", control.ReadLine());
                    Assert.True(technician);
                    control.Send("PING_VALUE|42");
                    // The ping id and value come back unchanged; PING_VALUE only reaches
                    // PingUpdated.
                    control.Send("PEER_PING|p1|638000000000000000");
                    Assert.Equal("PEER_PONG|p1|638000000000000000", control.Expect("PEER_PONG|"));
                    Assert.Equal(42, ping);

                    // Each OPEN gets its own data connection, whose login carries session, token
                    // and tunnel id. After OK, lines pass through to port 6801 and back.
                    control.Send("OPEN|t1|6801");
                    using (Peer data = relay.Next("V6|AGENT_DATA|"))
                    {
                        Assert.Equal("V6|AGENT_DATA|ABCDEFGHJK|token1|t1", data.First);
                        data.Send("OK");
                        data.Send("diagnose");
                        Assert.Equal("diagnose", data.ReadLine());
                    }

                    control.Send("SLP|s1|" + Convert.ToBase64String(EngineTests.SlpRequest(6)));
                    // The reply names the ICOM's address and carries the answer in Base64.
                    Assert.Contains("DevType=ICOM_NEXT", Decode(control.Expect("SLP_REPLY|s1|127.0.0.2|")));
                    control.Send("ICOM_STATUS_REQ");
                    Assert.Equal(attrs, Decode(control.Expect("ICOM_STATUS_REPLY|")));
                    control.Send("ICOM_RESERVE_REQ|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Techniker")));
                    Assert.StartsWith("ICOM_RESERVE_REPLY|OK|", control.Expect("ICOM_RESERVE_REPLY|"));
                    // Release takes the handle that the reservation kept.
                    control.Send("ICOM_RELEASE_REQ");
                    Assert.StartsWith("ICOM_RELEASE_REPLY|OK|", control.Expect("ICOM_RELEASE_REPLY|"));
                    // A reboot is answered at once, and again once the ICOM has been away and is back.
                    control.Send("ICOM_REBOOT_REQ");
                    Assert.Equal("nVm nvmRebootDevice akzeptiert", Decode(control.Expect("ICOM_REBOOT_REPLY|OK|")));
                    // This query must fall between the two replies, while the ICOM is away.
                    Assert.False(IcomControlProtocol.QueryStatus(IPAddress.Loopback, "127.0.0.2", Log).Available);
                    Assert.Equal("ICOM ist wieder online.", Decode(control.Expect("ICOM_REBOOT_REPLY|OK|")));
                    Assert.True(IcomControlProtocol.QueryStatus(IPAddress.Loopback, "127.0.0.2", Log).Available);
                }
                finally { engine.Dispose(); }
                // Disposing the engine must close its control connection.
                Assert.True(control.Ends());
            }
        }

        private static string Decode(string line)
        {
            // Decodes the Base64 after the last '|': "X|OK|TWF4" gives "Max". A null line, as from
            // a closed connection, stays null.
            return line == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(line.LastIndexOf('|') + 1)));
        }

        private string Shown(string label) { return Ui.Get<Label>(form, label).Text; }

        private void Click(string button) { Ui.Get<Button>(form, button).PerformClick(); }

        /// <summary>
        /// Chooses the first candidate of the type and clicks the first button in Controls order,
        /// taken as the confirming one.
        /// </summary>
        internal static Action<IcomSelectionForm> Pick(string type)
        {
            return f =>
            {
                var list = Ui.Get<ListBox>(f, "list");
                list.SelectedItem = list.Items.Cast<IcomCandidate>().First(c => c.ConnectionType == type);
                f.Controls.OfType<Button>().First().PerformClick();
            };
        }

        /// <summary>
        /// Acts on the next dialog of type T once it is open; a timer, because a modal dialog runs
        /// its own message loop.
        /// </summary>
        private static void Answer<T>(Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // Visible skips a form that is already open but not yet shown.
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Disposed before act runs, so that a tick inside a modal loop opened by act
                // cannot act a second time.
                timer.Dispose();
                act(f);
            };
            timer.Start();
        }

        private static IEnumerable<string> Texts(Control c)
        {
            return new[] { c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texts));
        }

        /// <summary>
        /// A relay that plays the technician: TLS with the stand-ins' certificate on 127.0.0.1;
        /// each connection is handed out with its first line.
        /// </summary>
        internal sealed class TechnicianRelay : IDisposable
        {
            private readonly TcpListener listener;
            private readonly X509Certificate2 cert = new X509Certificate2(Path.Combine(StandIn.Root, "stubs", "certs", "server.pfx"), "");
            private readonly BlockingCollection<Peer> logins = new BlockingCollection<Peer>();

            public TechnicianRelay(int port)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // Each TLS handshake and first-line read runs on its own task, so a slow client
                // does not hold up the next accept.
                NetUtil.Forget(Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient tcp = await listener.AcceptTcpClientAsync();
                        NetUtil.Forget(Task.Run(() => logins.Add(new Peer(tcp, cert))));
                    }
                }));
            }

            /// <summary>The next connection whose first line starts so; others are passed over.</summary>
            public Peer Next(string prefix)
            {
                Peer p;
                while (logins.TryTake(out p, 10000)) if (p.First.StartsWith(prefix)) return p;
                throw new TimeoutException(prefix);
            }

            public void Dispose() { listener.Stop(); }
        }

        internal sealed class Peer : IDisposable
        {
            private readonly SslStream ssl;
            public readonly string First;

            public Peer(TcpClient tcp, X509Certificate2 cert)
            {
                ssl = new SslStream(tcp.GetStream());
                ssl.AuthenticateAsServer(cert);
                // The timeout holds for every later read, so ReadLine, Expect and Ends give up
                // after ten seconds of silence.
                ssl.ReadTimeout = 10000;
                // An empty First means the connection closed before its first line.
                First = ReadLine() ?? "";
            }

            /// <summary>The next line; null at the end of the connection.</summary>
            public string ReadLine()
            {
                var bytes = new List<byte>();
                int b;
                // Read byte by byte so nothing after the newline is taken from the stream. The
                // line is decoded whole so multi-byte characters are not split, and a trailing CR
                // is dropped.
                while ((b = ssl.ReadByte()) != '\n')
                {
                    if (b < 0) return null;
                    bytes.Add((byte)b);
                }
                return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            }

            public string Expect(string prefix)
            {
                // Lines with other prefixes, such as pings or info, are skipped; returns null when
                // the connection ends first.
                string line;
                while ((line = ReadLine()) != null) if (line.StartsWith(prefix)) return line;
                return null;
            }

            /// <summary>True when the other side closes the connection within ten seconds.</summary>
            public bool Ends()
            {
                // A read timeout throws, which counts as not ended.
                try { while (ReadLine() != null) { } return true; }
                catch (Exception) { return false; }
            }

            public void Send(string line)
            {
                // Lines end with a bare LF.
                byte[] b = Encoding.UTF8.GetBytes(line + "\n");
                ssl.Write(b, 0, b.Length);
            }

            public void Dispose() { ssl.Dispose(); }
        }
    }

    /// <summary>
    /// The Agent's window without the shared stand-ins: its language, its search while no car is
    /// there, a relay that cannot be reached, and a technician played on the relay's own port.
    /// And the rules its jobs rest on.
    /// </summary>
    public class AgentAloneTests : IDisposable
    {
        private SupportAgentForm form;

        public AgentAloneTests() { Lang.Current = "EN"; }

        public void Dispose() { if (form != null) { form.Close(); form.Dispose(); } Lang.Current = "DE"; }

        private string Shown(string label) { return Ui.Get<Label>(form, label).Text; }

        [Fact]
        public void LanguageChosenInTheDropDownIsWhatTheNextStartShows()
        {
            // The chosen language is saved to this file. The finally restores it, or deletes it if
            // it was absent before.
            string file = Path.Combine(Lang.ConfigDirectory(), "language.txt");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                using (var first = new SupportAgentForm())
                    first.Controls.OfType<ComboBox>().Single().SelectedItem = "Türkçe";
                // German is set back and the file reloaded, so the Turkish caption on the next
                // window can only come from the file.
                Lang.Current = "DE";
                Lang.LoadOrDetect();
                using (var next = new SupportAgentForm())
                    Assert.Equal("TEST ET", Ui.Get<Button>(next, "test").Text);
            }
            finally { if (before == null) File.Delete(file); else File.WriteAllText(file, before); }
        }

        [Fact]
        public void WithoutCarItSearchesAgainAndWithoutRelayTheCloudFails()
        {
            form = new SupportAgentForm();
            form.Show();
            // With no device present, the window keeps searching.
            Ui.Until(() => Shown("deviceStatus") == "No vehicle connection found – still searching …");
            using (StandIn.Start("Devices", "enet"))
            {
                // Found only by the search that the window starts again after ten seconds.
                Ui.Until(() => Shown("stateTitle") == "Cloud connection failed", 30000);
                // No relay listens in this test, so the cloud fails after the car is found. The
                // detail text is German.
                Assert.Equal("● ENET / HSFZ found", Shown("deviceStatus"));
                Assert.StartsWith("VehicleLink Cloud nicht erreichbar: ", Shown("stateDetail"));
            }
        }

        [Fact]
        public void TechnicianOnlineTurnsThePathGreenAndEndingOrClosingEndsTheSession()
        {
            using (StandIn.Start("Devices", "enet"))
            using (var relay = new AgentTests.TechnicianRelay(7443))
            {
                // The window's engine is expected to log in on 7443, where this relay listens.
                form = new SupportAgentForm();
                form.Show();
                AgentTests.Peer control = null;
                // Next blocks, so it waits on a task while this thread keeps the window running.
                Task.Run(() => control = relay.Next("V6|AGENT|"));
                Ui.Until(() => control != null);
                // With a car found, the login carries its VIN in place of "-".
                Assert.Equal("V6|AGENT|WBA3A5C53CF256985|1.7.1.16|ENET", control.First);
                control.Send("SESSION|ABCDEFGHJK|token1");
                control.Send("PEER_ONLINE");
                control.Send("PING_VALUE|42");
                Ui.Until(() => Ui.Get<Label>(form, "pingLabel").Text == "Roundtrip: 42 ms");
                Assert.True(Ui.Get<RelayPathControl>(form, "path").PeerOnline);
                Assert.Equal("● Technician connected", Shown("stateTitle"));
                Assert.Contains("Techniker verbunden.", Ui.Get<TextBox>(form, "logBox").Text);

                Ui.Get<Button>(form, "stop").PerformClick();
                // Stop must close the control connection.
                Assert.True(control.Ends());
                // NEW, and NEW again while that search runs, with a DoIP car beside: each search
                // asks which car and may start a session; only the newest session stays.
                using (StandIn.Start("Devices", "doip"))
                using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // Every open dialog is answered by a message of its own, again on each tick while
                    // it stays open: a second dialog may open over the first, which then can't take
                    // the click until the second has closed.
                    var asked = new HashSet<IcomSelectionForm>();
                    answer.Tick += delegate
                    {
                        // Picked later via BeginInvoke, not inside the tick; the Visible check
                        // skips a dialog that has closed meanwhile.
                        foreach (IcomSelectionForm choose in Application.OpenForms.OfType<IcomSelectionForm>().Where(f => f.Visible).ToList())
                        {
                            asked.Add(choose);
                            form.BeginInvoke(new Action(() => { if (choose.Visible) AgentTests.Pick("ENET")(choose); }));
                        }
                    };
                    answer.Start();
                    var logins = new List<(AgentTests.Peer Peer, string Session)>();
                    Task.Run(() =>
                    {
                        for (int i = 0; ; i++)
                        {
                            // The i-th login gets ABCDEFGHJ plus the i-th of KLMNPQRSTU: i=0 gives
                            // ABCDEFGHJK, i=1 gives ABCDEFGHJL. At most ten logins fit.
                            var login = (Peer: relay.Next("V6|AGENT|"), Session: "ABCDEFGHJ" + "KLMNPQRSTU"[i]);
                            lock (logins) logins.Add(login);
                            login.Peer.Send("SESSION|" + login.Session + "|token" + i);
                        }
                    });
                    Ui.Get<Button>(form, "restart").PerformClick();
                    Ui.Get<Button>(form, "restart").PerformClick();
                    // Both searches have asked, and both dialogs are closed.
                    Ui.Until(() => asked.Count == 2 && asked.All(f => !f.Visible));
                    Ui.Until(() => Ui.Get<SupportAgentCloudEngine>(form, "engine").SessionId.Length > 0);
                    string live = Ui.Get<SupportAgentCloudEngine>(form, "engine").SessionId;
                    // Every login but the live one must already be closed; closing the window then
                    // ends the live one.
                    lock (logins) Assert.All(logins.Where(l => l.Session != live), l => Assert.True(l.Peer.Ends()));
                    form.Close();
                    lock (logins) Assert.True(logins.Single(l => l.Session == live).Peer.Ends());
                }
            }
        }

        [Fact]
        public void LogFilterShowsMilestonesAndMasksAddressesAndVins()
        {
            // Discovery lines become milestones, addresses turn into [IP] and VINs into "VIN
            // [ausgeblendet]". The adapter search line is not shown at all, which gives null.
            Assert.Equal("Fahrzeugverbindung erkannt: ENET.", Ui.Static(typeof(SupportAgentForm), "FormatAgentVisibleLog", "ENET erkannt: 127.0.0.3 • VIN WBA3A5C53CF256985"));
            Assert.Equal("Datentunnel [IP]:6801 fehlgeschlagen: VIN [ausgeblendet]", Ui.Static(typeof(SupportAgentForm), "FormatAgentVisibleLog", "Datentunnel 127.0.0.3:6801 fehlgeschlagen: VIN WBA3A5C53CF256985"));
            Assert.Null(Ui.Static(typeof(SupportAgentForm), "FormatAgentVisibleLog", "Fahrzeugsuche auf lo / 127.0.0.1 …"));
            // Upper-cased, dashes dropped and regrouped 4-4-2.
            Assert.Equal("ABCD-EFGH-JK", Ui.Static(typeof(SupportAgentForm), "PrettySession", "abcd-efghjk"));
        }

        [Fact]
        public void IdentificationAnswersGiveTheVin()
        {
            byte[] payload = Encoding.ASCII.GetBytes("DIAGADR10BMWMAC001A37AABBCCBMWVINWBA3A5C53CF256985");
            // A four-byte big-endian length, here 50, then type 0x0011, with the VIN following
            // BMWVIN. Only the low length byte is set, so the payload must stay below 256 bytes.
            byte[] hsfz = new byte[] { 0, 0, 0, (byte)payload.Length, 0x00, 0x11 }.Concat(payload).ToArray();
            Assert.Equal("WBA3A5C53CF256985", VehicleLinkDiscovery.ParseHsfzVin(hsfz));
            // A frame with a payload but no VIN gives an empty string; an empty payload gives
            // null.
            Assert.Equal("", VehicleLinkDiscovery.ParseHsfzVin(new byte[] { 0, 0, 0, 5, 0x00, 0x11, 0x44, 0x49, 0x41, 0x47, 0x41 }));
            Assert.Null(VehicleLinkDiscovery.ParseHsfzVin(new byte[] { 0, 0, 0, 0, 0x00, 0x11 }));

            // VIN, logical address, EID, GID, further action, sync status.
            byte[] body = Encoding.ASCII.GetBytes("WBA5R1C00LFH12345").Concat(new byte[16]).ToArray();
            // Header: version 0x02 and its inverse 0xFD, type 0x0004, and length 33, which is 17
            // VIN bytes plus 16.
            byte[] doip = new byte[] { 0x02, 0xFD, 0x00, 0x04, 0, 0, 0, (byte)body.Length }.Concat(body).ToArray();
            Assert.Equal("WBA5R1C00LFH12345", VehicleLinkDiscovery.ParseDoipVin(doip));
            byte[] unset = (byte[])doip.Clone();
            // Bytes 8 to 24 are the VIN. All 0xFF reads as no VIN, which gives an empty string.
            for (int i = 8; i < 25; i++) unset[i] = 0xFF;
            Assert.Equal("", VehicleLinkDiscovery.ParseDoipVin(unset));
            // Byte 3 is the low byte of the payload type; type 0x0001 is not parsed and gives
            // null.
            doip[3] = 0x01;
            Assert.Null(VehicleLinkDiscovery.ParseDoipVin(doip));
        }

        [Fact]
        public void CapabilityComesFromTheIfhProtocolAttribute()
        {
            // The IfhProtocol value is trimmed and matched ignoring case. Any other value, or
            // none, gives ICOM_UNKNOWN.
            Assert.Equal("ICOM_RPLUS", SupportAgentCloudEngine.IcomCapability("(DevType=ICOM_NEXT),(IfhProtocol=RPlus)"));
            Assert.Equal("ICOM_REMOTE", SupportAgentCloudEngine.IcomCapability("(IfhProtocol= remote )"));
            Assert.Equal("ICOM_UNKNOWN", SupportAgentCloudEngine.IcomCapability("(IfhProtocol=Other)"));
            Assert.Equal("ICOM_UNKNOWN", SupportAgentCloudEngine.IcomCapability(""));
        }

        [Fact]
        public void EachTechnicianRequestIsParsedAndBrokenOnesAreRefused()
        {
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Max"));
            var r = SupportAgentCloudEngine.ParseRequest("OPEN|id1|6801");
            Assert.Equal(("OPEN", "id1", 6801), (r.Kind, r.Id, r.Number));
            r = SupportAgentCloudEngine.ParseRequest("OPEN_TARGET|id2|169.254.199.99|6801");
            Assert.Equal(("id2", "169.254.199.99", 6801), (r.Id, r.Ip, r.Number));
            // The range check depends on the kind: 115200 passes as a serial rate, while 70000
            // fails as a port.
            Assert.Equal(115200, SupportAgentCloudEngine.ParseRequest("OPEN_SERIAL|id3|115200").Number);
            r = SupportAgentCloudEngine.ParseRequest("UDP|id4|6811|AAE=|127.0.0.3");
            // AAE= is the two bytes 0 and 1.
            Assert.Equal(("id4", 6811, "127.0.0.3", 2), (r.Id, r.Number, r.Ip, r.Data.Length));
            Assert.Equal(new byte[] { 0, 1 }, SupportAgentCloudEngine.ParseRequest("SLP|id5|AAE=").Data);
            r = SupportAgentCloudEngine.ParseRequest("PEER_PING|id6|12345");
            Assert.Equal(("id6", "12345"), (r.Id, r.Text));
            Assert.Equal(42, SupportAgentCloudEngine.ParseRequest("PING_VALUE|42").Number);
            Assert.Equal("Max", SupportAgentCloudEngine.ParseRequest("ICOM_RESERVE_REQ|" + b64).Text);
            Assert.Equal("Max", SupportAgentCloudEngine.ParseRequest("CHAT|" + b64).Text);
            Assert.Equal("ICOM_STATUS_REQ", SupportAgentCloudEngine.ParseRequest("ICOM_STATUS_REQ").Kind);
            // Refused: a missing field, an empty id, port 70000 or 0, a target without IP, invalid
            // Base64 and a non-numeric ping.
            foreach (string broken in new[] { "OPEN|id1", "OPEN||6801", "OPEN|id1|70000", "OPEN_TARGET|id2|6801", "UDP|id4|0|AAE=", "SLP|id5|%%", "PING_VALUE|x" })
                Assert.Null(SupportAgentCloudEngine.ParseRequest(broken));
        }
    }
}
