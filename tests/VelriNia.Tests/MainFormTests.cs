/*
 * Opens a real MainForm in English for each test, finds its controls by name through Ui.Get, runs
 * its private handlers through Ui.Call, and reads back labels, text boxes and the log box. Message
 * boxes raised during a call are collected as text by Ui.Dialogs, so tests can check them without
 * a user. Each test ends with the form disposed and Lang.Current back at DE; tests that change the
 * language file or the host's network devices undo that in finally blocks. The xUnit collection
 * attribute keeps them from running in parallel with EngineTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// The ICOM Remote Suite's window, driven through its own handlers in English.
    /// </summary>
    [Collection("stand-ins")]
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh form.
        /// </summary>
        private readonly MainForm form;

        /// <summary>
        /// Lang.Current is set before the form is built, so every text the tests compare comes out
        /// in English.
        /// </summary>
        public MainFormTests()
        {
            Lang.Current = "EN";
            form = new MainForm();
            form.Show();
        }

        /// <summary>
        /// German is put back because the licence tests compare German messages without setting a
        /// language themselves.
        /// </summary>
        public void Dispose() { form.Dispose(); Lang.Current = "DE"; }

        private string LogText { get { return Ui.Get<TextBox>(form, "logBox").Text; } }

        private void VpnVehicleSideOnLoopback()
        {
            Ui.Get<ComboBox>(form, "transport").SelectedIndex = 1;
            Ui.Get<ComboBox>(form, "mode").SelectedIndex = 0;
            var lan = Ui.Get<ComboBox>(form, "lanAdapter");
            // First throws if the adapter list holds no loopback entry, failing the calling test
            // early.
            lan.SelectedItem = lan.Items.Cast<AdapterInfo>().First(a => IPAddress.IsLoopback(a.Address));
        }

        [Fact]
        public void ChosenLanguageIsWhatTheNextWindowShows()
        {
            // The saved language choice is read first, so the finally block can put it back or
            // delete a file this test created.
            string file = Path.Combine(Lang.ConfigDirectory(), "language.txt");
            string before = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // In the header: the window saves the choice, then starts itself again and closes.
                using (var first = new MainForm())
                    first.Controls[0].Controls.OfType<ComboBox>().Single().SelectedItem = "Türkçe";
                // Resetting to DE makes LoadOrDetect take Turkish from the saved file rather than
                // from a leftover static value.
                Lang.Current = "DE";
                Lang.LoadOrDetect();
                using (var restarted = new MainForm())
                    Assert.Equal("BAĞLANTIYI BAŞLAT", Ui.Get<Button>(restarted, "start").Text);
            }
            finally { if (before == null) File.Delete(file); else File.WriteAllText(file, before); }
        }

        [Fact]
        public void FindIcomTakesTheIcomThatAnswersAndItsAttributes()
        {
            // The handler puts the answering device's address into icomIp and writes its
            // attributes to the log.
            VpnVehicleSideOnLoopback();
            Ui.Call(form, "DiscoverIcom");
            Assert.Equal("127.0.0.2", Ui.Get<TextBox>(form, "icomIp").Text);
            Assert.Contains("ICOM_NEXT", LogText);
        }

        [Fact]
        public void FindIcomWithoutAdapterSaysSo()
        {
            VpnVehicleSideOnLoopback();
            // Index -1 clears the selection, so the search has no adapter to send from.
            Ui.Get<ComboBox>(form, "lanAdapter").SelectedIndex = -1;
            Ui.Call(form, "DiscoverIcom");
            Assert.Contains("No suitable LAN adapter found for ICOM search.", LogText);
        }

        [Fact]
        public void DetectPeerFindsTheNeighbourOfTheVpnAdapterOrSaysNone()
        {
            Ui.Get<ComboBox>(form, "transport").SelectedIndex = 1;
            Ui.Get<ComboBox>(form, "mode").SelectedIndex = 1;
            var vpn = Ui.Get<ComboBox>(form, "vpnAdapter");
            vpn.SelectedItem = vpn.Items.Cast<AdapterInfo>().First(a => IPAddress.IsLoopback(a.Address));
            // With loopback as the VPN adapter there is no neighbour, so a dialog appears;
            // DetectPeer gets true as its only argument.
            var dialogs = Ui.Dialogs(() => Ui.Call(form, "DetectPeer", true));
            Assert.Equal("Peer not detected", Ui.Get<Label>(form, "peerStatus").Text);
            // The dialog text checked here is German although the window is in English.
            Assert.Contains(dialogs, d => d.StartsWith("Kein anderer VPN-Teilnehmer erkannt."));

            // A VPN adapter with one neighbour entry; nothing is sent to it.
            Sh("ip tuntap add dev vltest0 mode tap && ip addr add 198.18.0.1/24 dev vltest0 && ip link set vltest0 up && ip neigh replace 198.18.0.2 lladdr 02:00:00:00:00:02 dev vltest0 nud permanent");
            try
            {
                // The adapter list was filled when the form was built, before vltest0 existed, so
                // the new device is added by hand; setting up the device needs rights to create
                // network interfaces.
                vpn.Items.Add(new AdapterInfo { Name = "vltest0", Address = IPAddress.Parse("198.18.0.1"), Mask = IPAddress.Parse("255.255.255.0"), IsVpn = true });
                vpn.SelectedIndex = vpn.Items.Count - 1;
                Ui.Call(form, "DetectPeer", true);
                // The neighbour entry's address is taken as the peer and written into serverIp.
                Assert.Equal("198.18.0.2", Ui.Get<TextBox>(form, "serverIp").Text);
                Assert.Equal("✓ Peer detected", Ui.Get<Label>(form, "peerStatus").Text);
            }
            finally { Sh("ip link del vltest0"); }
        }

        /// <summary>
        /// The command is wrapped in double quotes for sh -c, so it must contain none itself; the
        /// exit code is not read, so a failed setup shows up only in later assertions.
        /// </summary>
        private static void Sh(string command)
        {
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        [Fact]
        public void DetectNetworkAgainAndAutoSetupFillTheLists()
        {
            // Refreshing the adapters must list the loopback adapter again.
            Ui.Get<Button>(form, "refreshAdapters").PerformClick();
            Assert.Contains(Ui.Get<ComboBox>(form, "lanAdapter").Items.Cast<AdapterInfo>(), a => IPAddress.IsLoopback(a.Address));
            Ui.Get<ComboBox>(form, "transport").SelectedIndex = 1;
            Ui.Get<ComboBox>(form, "mode").SelectedIndex = 1;
            // The dialogs are caught and ignored; the log line expected afterwards is German even
            // in the English window.
            Ui.Dialogs(() => Ui.Get<Button>(form, "autoSetup").PerformClick());
            Assert.Contains("VPN-Client automatisch eingerichtet.", LogText);
        }

        [Fact]
        public void NewSessionCodeIsCopied()
        {
            // The first transport and first mode show the session-code controls.
            Ui.Get<ComboBox>(form, "transport").SelectedIndex = 0;
            Ui.Get<ComboBox>(form, "mode").SelectedIndex = 0;
            Ui.Get<Button>(form, "newSession").PerformClick();
            string code = Ui.Get<TextBox>(form, "sessionCode").Text;
            Assert.Matches("^MC-[A-HJ-NP-Z2-9]{10}$", code);
            Assert.Contains("Session-Code kopiert: " + code, LogText);
            Assert.Equal(code, Clipboard.GetText());
        }

        [Fact]
        public void InvalidLicenceIsShownAndStartRefuses()
        {
            Assert.Equal("Invalid license", Ui.Get<Label>(form, "licStatus").Text);
            var dialogs = Ui.Dialogs(() => Ui.Get<Button>(form, "start").PerformClick());
            // Exactly one dialog must appear: a fixed line, then CRLF, then the same error
            // ValidateCurrent gives.
            Assert.Equal("No valid VehicleLink license.\r\n" + LicenseManager.ValidateCurrent().Error, Assert.Single(dialogs));
            // The private engine field stays null, so no engine was built or started.
            Assert.Null(Ui.Get<object>(form, "engine"));
        }
    }
}
