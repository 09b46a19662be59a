/*
 * Tests the technician side: switching and restoring EDIABAS configuration on a throwaway folder,
 * the head-unit packet codec, and the technician window. EdiabasFolder writes CRLF INI files and
 * placeholder DLLs into a fresh BIN folder, points EDIABAS_CONFIG_DIR at it and snapshots every
 * file's bytes, so each profile test can apply, restore and compare. The codec tests reach public
 * static members by reflection, hand-build raw frames and check the checksums with their own ones'
 * complement sum. The window tests switch the language to English, show a TechnicianForm, attach
 * an engine and fire its event delegates directly, then read private labels through Ui.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// A temporary EDIABAS BIN folder with CRLF files, made the one EdiabasConfigManager finds
    /// (EDIABAS_CONFIG_DIR). The state folders of EdiabasConfigManager and VehicleLinkEdiabasLibDcan
    /// under CommonApplicationData are removed again when these tests made them.
    /// </summary>
    internal sealed class EdiabasFolder : IDisposable
    {
        /// <summary>
        /// Bin sits one level inside a unique temp folder. Dispose deletes that parent, so the
        /// whole temporary tree goes, not just BIN.
        /// </summary>
        public readonly string Bin = Path.Combine(Path.GetTempPath(), "vl-ediabas-" + Guid.NewGuid().ToString("N"), "BIN");
        public static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VehicleLink");
        /// <summary>
        /// Field initializers run before the constructor body. This list therefore names only the
        /// state folders missing when the fixture is made, and Dispose deletes just those, leaving
        /// folders that existed before.
        /// </summary>
        private readonly string[] newState = new[] { "EDIABAS", "EDIABASLIB" }.Select(d => Path.Combine(State, d)).Where(d => !Directory.Exists(d)).ToArray();
        /// <summary>
        /// File name to bytes, taken at the end of the constructor and compared by AssertRestored.
        /// </summary>
        private readonly Dictionary<string, byte[]> before;

        public EdiabasFolder()
        {
            Directory.CreateDirectory(Bin);
            // Line ends are written as explicit \r\n. The Interface line here is what the profile
            // tests look for after an apply.
            Write("EDIABAS.INI", "[Configuration]\r\nInterface = STD:OBD\r\nLoadWin64 = 0\r\n\r\n[XEthernet]\r\nRemoteHost = 192.168.68.40\r\n");
            Write("Rplus.ini", "[Common]\r\nRemoteHost = 0.0.0.0\r\n[ICOM_P]\r\nREMOTEHOST = 169.254.1.1\r\nPort = 6801\r\n");
            Write("REMOTE.INI", "[OBD_ab625]\r\nRemoteHost = 169.254.1.1\r\nPort = 6801\r\n");
            Write("OBD.INI", "[OBD]\r\nPort = COM1\r\nHardware = USB\r\n");
            // The DLLs are small placeholder files. AssertCrlf skips them by extension, and
            // AssertRestored still compares them byte for byte.
            File.WriteAllBytes(Path.Combine(Bin, "XRemot32.dll"), Encoding.ASCII.GetBytes("MZ" + new string('\0', 0x50)));
            File.WriteAllBytes(Path.Combine(Bin, "api32.dll"), Encoding.ASCII.GetBytes("MZ original EDIABAS api32"));
            // The variable is set for the whole process and cleared to null again in Dispose.
            Environment.SetEnvironmentVariable("EDIABAS_CONFIG_DIR", Bin);
            // Taken last, so it holds every file written above.
            before = Snapshot();
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte order mark, so the file bytes are just the text's
        /// characters.
        /// </summary>
        private void Write(string name, string text) { File.WriteAllText(Path.Combine(Bin, name), text, new UTF8Encoding(false)); }

        public string Text(string name) { return File.ReadAllText(Path.Combine(Bin, name)); }

        /// <summary>
        /// Covers only top-level files of BIN, keyed by bare file name. Subfolders are not
        /// compared.
        /// </summary>
        private Dictionary<string, byte[]> Snapshot() { return Directory.GetFiles(Bin).ToDictionary(Path.GetFileName, File.ReadAllBytes); }

        /// <summary>Every text file keeps CRLF: no line ends in a bare LF.</summary>
        public void AssertCrlf()
        {
            // The pattern matches an LF preceded by any character but CR. An LF as the very first
            // character of a file would not be caught.
            foreach (string ini in Directory.GetFiles(Bin).Where(f => !f.EndsWith(".dll")))
                Assert.DoesNotMatch("[^\r]\n", File.ReadAllText(ini));
        }

        /// <summary>Same files, byte for byte, as before the apply.</summary>
        public void AssertRestored()
        {
            var now = Snapshot();
            // The sorted name lists are compared first, so an added or deleted file fails before
            // the byte comparison runs.
            Assert.Equal(before.Keys.OrderBy(k => k), now.Keys.OrderBy(k => k));
            foreach (var file in before) Assert.Equal(file.Value, now[file.Key]);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EDIABAS_CONFIG_DIR", null);
            Directory.Delete(Path.GetDirectoryName(Bin), true);
            // Only the state folders this fixture found missing are deleted.
            foreach (string dir in newState) if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// EDIABAS switched to the vehicle type the agent reports and put back, as the technician's
    /// window does it, on a temporary EDIABAS folder.
    /// </summary>
    public class EdiabasProfileTests
    {
        /// <summary>
        /// Each case gives the vehicle type, the ICOM interface handling, the Interface value
        /// expected in EDIABAS.INI, and the file whose host line must then name the loopback
        /// address.
        /// </summary>
        [Theory]
        [InlineData("ICOM", "RPLUS", "RPLUS:ICOM_P", "Rplus.ini")]
        [InlineData("ICOM", "REMOTE", "REMOTE:OBD_ab625", "REMOTE.INI")]
        [InlineData("ENET", "UNKNOWN", "ENET", "EDIABAS.INI")]
        public void ProfilePointsEdiabasAtTheTechnicianAndRestoreGivesTheFilesBack(string type, string icomIfh, string iface, string hostFile)
        {
            using (var folder = new EdiabasFolder())
            {
                string status;
                // status is passed as the assertion message, so a failed apply shows the manager's
                // own text.
                Assert.True(EdiabasConfigManager.ApplyProfile(type, IPAddress.Loopback, icomIfh, null, out status), status);
                Assert.Contains("Interface = " + iface + "\r\n", folder.Text("EDIABAS.INI"));
                Assert.Contains(" = 127.0.0.1\r\n", folder.Text(hostFile));
                folder.AssertCrlf();
                Assert.True(EdiabasConfigManager.Restore(null, out status), status);
                folder.AssertRestored();
            }
        }

        [Fact]
        public void DcanUsbProfileSetsTheComPortAndRestoreGivesTheFilesBack()
        {
            using (var folder = new EdiabasFolder())
            {
                string status;
                // The port is given in lower case and expected upper-cased in OBD.INI. Hardware
                // changes from USB to OBD while Interface stays STD:OBD.
                Assert.True(EdiabasConfigManager.ApplyDcanProfile("com7", null, out status), status);
                Assert.Contains("Interface = STD:OBD\r\n", folder.Text("EDIABAS.INI"));
                Assert.Contains("Port = COM7\r\nHardware = OBD\r\n", folder.Text("OBD.INI"));
                // The Windows OBD.INI must exist after the apply and be gone after the restore
                // below.
                Assert.True(File.Exists(EdiabasConfigManager.WindowsObdIniPath));
                // Again before any restore: the Windows OBD.INI is then the program's own copy.
                Assert.True(EdiabasConfigManager.ApplyDcanProfile("com8", null, out status), status);
                folder.AssertCrlf();
                Assert.True(EdiabasConfigManager.Restore(null, out status), status);
                folder.AssertRestored();
                Assert.False(File.Exists(EdiabasConfigManager.WindowsObdIniPath));
            }
        }

        [Fact]
        public void DcanWlanTakesNoEdiabasLibThatItDidNotUnpackFromTheCheckedPackage()
        {
            using (var folder = new EdiabasFolder())
            {
                // An unpacked release in the shared cache folder that this process did not unpack,
                // as anyone could have put it there. The checked package can't be had here.
                string payload = Path.Combine(EdiabasFolder.State, "EDIABASLIB", "binaries_20260607", "Api32");
                // The files are written only when the folder is absent. The EDIABASLIB state
                // folder is removed in Dispose only if EdiabasFolder found it missing.
                if (!Directory.Exists(payload))
                {
                    Directory.CreateDirectory(payload);
                    File.WriteAllText(Path.Combine(payload, "api32.dll"), "MZ placed api32");
                    File.WriteAllText(Path.Combine(payload, "EdiabasLib.config"), "<configuration/>");
                }
                string status;
                // The apply must fail with the download message, and the BIN folder must be left
                // exactly as snapshotted.
                Assert.False(VehicleLinkEdiabasLibDcan.Apply(null, out status));
                Assert.Contains("Offizieller EdiabasLib Download fehlgeschlagen", status);
                folder.AssertRestored();
            }
        }
    }

    /// <summary>
    /// The head-unit packet proxy's frames: ARP for the head unit, IPv4/UDP replies and what counts
    /// as TCP set-up or tear-down.
    /// </summary>
    public class HuPacketCodecTests
    {
        /// <summary>
        /// Looked up by name in the assembly of TechnicianCloudEngine. Call and Field use GetMethod
        /// and GetField without binding flags, so they reach public members only. Exceptions come
        /// out wrapped in TargetInvocationException.
        /// </summary>
        private static readonly Type Codec = typeof(TechnicianCloudEngine).Assembly.GetType("VelriNia.VehicleLinkHuPacketCodec");
        private static readonly byte[] AskerMac = { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55 };
        private static readonly byte[] AskerIp = { 169, 254, 199, 1 };

        private static object Call(string name, params object[] args) { return Codec.GetMethod(name).Invoke(null, args); }

        private static T Field<T>(string name) { return (T)Codec.GetField(name).GetValue(null); }

        /// <summary>Ones' complement sum of 16-bit words, folded; 0xFFFF over a part with a valid checksum.</summary>
        private static int Sum(byte[] b, int offset, int count, int start)
        {
            long s = start;
            // Words are big-endian, and an odd count pads the last byte with zero. For bytes 12 34
            // 56 with count 3, the sum is 0x1234 + 0x5600.
            for (int i = 0; i < count; i += 2) s += (b[offset + i] << 8) | (i + 1 < count ? b[offset + i + 1] : 0);
            while ((s >> 16) != 0) s = (s & 0xFFFF) + (s >> 16);
            return (int)s;
        }

        [Fact]
        public void ArpRequestForTheHeadUnitIsAnsweredToTheAskerWithTheProxyMac()
        {
            // 42 bytes is the 14-byte Ethernet header plus the 28-byte ARP body. The destination
            // is broadcast, the ethertype 0x0806, the opcode 1 (request), with sender MAC at 22,
            // sender IP at 28 and target IP at 38.
            var request = new byte[42];
            for (int i = 0; i < 6; i++) request[i] = 0xFF;
            AskerMac.CopyTo(request, 6);
            new byte[] { 0x08, 0x06, 0, 1, 0x08, 0, 6, 4, 0, 1 }.CopyTo(request, 12);
            AskerMac.CopyTo(request, 22);
            AskerIp.CopyTo(request, 28);
            new byte[] { 169, 254, 199, 99 }.CopyTo(request, 38);
            // Only the address in Hu99 matches, so it must equal the target IP written at offset
            // 38.
            Assert.True((bool)Call("IsArpRequestFor", request, 42, Field<IPAddress>("Hu99")));
            Assert.False((bool)Call("IsArpRequestFor", request, 42, Field<IPAddress>("Hu119")));

            byte[] proxyMac = Field<byte[]>("ProxyMac");
            var reply = (byte[])Call("BuildArpReply", request, 42, Field<IPAddress>("Hu99"), proxyMac);
            // 60 is the minimum Ethernet frame without FCS, so the 42-byte reply is padded.
            Assert.Equal(60, reply.Length);
            Assert.Equal(AskerMac, reply.Take(6));
            Assert.Equal(proxyMac, reply.Skip(6).Take(6));
            // ARP opcode 2 marks a reply.
            Assert.Equal(new byte[] { 0, 2 }, reply.Skip(20).Take(2));
            // The sender is the proxy MAC with the asked address, and the target is the asker's
            // MAC and IP.
            Assert.Equal(proxyMac.Concat(new byte[] { 169, 254, 199, 99 }).Concat(AskerMac).Concat(AskerIp), reply.Skip(22).Take(20));
        }

        [Fact]
        public void UdpReplyHasValidChecksumsAndComesBackWithoutEthernetPadding()
        {
            byte[] payload = Encoding.ASCII.GetBytes("HSFZ!");
            var ip = (byte[])Call("BuildUdpReply", "169.254.199.99", 6811, "169.254.199.1", 50000, payload);
            // The 20-byte IPv4 header has no options. A correct header checksum makes its folded
            // sum 0xFFFF.
            Assert.Equal(0xFFFF, Sum(ip, 0, 20, 0));
            // The pseudo header is the two addresses at offset 12, plus protocol 17 (UDP) and the
            // UDP length. With the 5-byte payload the seed is 17 + 13 = 30.
            int pseudo = Sum(ip, 12, 8, 17 + 8 + payload.Length);
            Assert.Equal(0xFFFF, Sum(ip, 20, 8 + payload.Length, pseudo));

            // WrapIpv4 adds a 14-byte Ethernet header, giving 14 + 20 + 8 + 5 = 47 bytes. 13 zero
            // bytes pad it to 60, so ExtractIpv4 must cut by the IPv4 total length, not the frame
            // length.
            var frame = ((byte[])Call("WrapIpv4", ip, AskerMac, Field<byte[]>("ProxyMac"))).Concat(new byte[13]).ToArray();
            Assert.Equal(60, frame.Length);
            Assert.Equal(ip, (byte[])Call("ExtractIpv4", frame, frame.Length));
        }

        [Fact]
        public void OnlySynFinAndRstAreTcpControl()
        {
            // 0x45 is IPv4 with a 20-byte header and protocol 6 is TCP, so offset 33 is the TCP
            // flags byte.
            Func<byte, bool> tcp = flags =>
            {
                var p = new byte[40];
                p[0] = 0x45; p[9] = 6; p[33] = flags;
                return (bool)Call("IsTcpControl", p);
            };
            // The flags tested are SYN, FIN+ACK and RST+ACK.
            Assert.True(tcp(0x02));
            Assert.True(tcp(0x11));
            Assert.True(tcp(0x14));
            // The flags tested are plain ACK, then PSH+ACK.
            Assert.False(tcp(0x10));
            Assert.False(tcp(0x18));
            // A UDP packet is never TCP control, even with a payload long enough to reach offset
            // 33.
            Assert.False((bool)Call("IsTcpControl", Call("BuildUdpReply", "169.254.199.99", 6811, "169.254.199.1", 50000, new byte[20])));
        }
    }

    /// <summary>
    /// The technician's window in English: its refusals behind the licence, and how it shows the
    /// events of the engine it holds.
    /// </summary>
    public class TechnicianFormTests : IDisposable
    {
        /// <summary>
        /// Used both as the session ID typed into the window and as the engine's VIN.
        /// </summary>
        private const string Vin = "WBA3A5C53CF256985";
        private readonly TechnicianForm form;

        public TechnicianFormTests()
        {
            // Set before the form is built so its texts are English. Dispose sets DE again. Some
            // texts asserted below are still German.
            Lang.Current = "EN";
            form = new TechnicianForm();
            form.Show();
        }

        public void Dispose() { form.Close(); form.Dispose(); Lang.Current = "DE"; }

        private string Shown(string label) { return Ui.Get<Label>(form, label).Text; }

        private string LogText { get { return Ui.Get<TextBox>(form, "logBox").Text; } }

        /// <summary>An engine as the window makes it, held by the window.</summary>
        private TechnicianCloudEngine Attached()
        {
            // The engine is handed to the window through its private Attach and never started. Its
            // events are raised by the tests themselves.
            var engine = new TechnicianCloudEngine(VehicleLinkProduct.CloudHost, VehicleLinkProduct.CloudPort, Vin, IPAddress.Loopback, "lo", new[] { 6801 }, null);
            Ui.Call(form, "Attach", engine, IPAddress.Loopback);
            return engine;
        }

        /// <summary>
        /// Reads the event's backing field, so invoking it runs the handlers the window subscribed
        /// in Attach. Without Attach the field would be null.
        /// </summary>
        private static T Event<T>(TechnicianCloudEngine engine, string name) { return Ui.Get<T>(engine, name); }

        [Fact]
        public void ConnectAsksForAValidIdAndAGoodOneMeetsTheLicence()
        {
            var box = Ui.Get<TextBox>(form, "sessionBox");
            // Empty and malformed IDs are refused before any engine exists.
            foreach (string bad in new[] { "", "abc" })
            {
                box.Text = bad;
                Ui.Get<Button>(form, "connect").PerformClick();
                Assert.Equal("Please enter a valid session ID.", Shown("stateDetail"));
                Assert.Null(Ui.Get<object>(form, "engine"));
            }

            box.Text = Vin;
            Ui.Get<Button>(form, "connect").PerformClick();
            Assert.Equal("Automatic: lo • 127.0.0.1", Shown("adapterLabel"));
            // The connection result arrives while Until keeps the window's messages going.
            Ui.Until(() => Shown("stateTitle") == "Connection failed");
            // This passes only while the current licence fails validation, and its error text is
            // shown inside the German message.
            Assert.Equal("VehicleLink Lizenz ungültig: " + LicenseManager.ValidateCurrent().Error, Shown("stateDetail"));
            Assert.Null(Ui.Get<object>(form, "engine"));
        }

        [Fact]
        public void LoginAnswersWithTheLicenceRefusal()
        {
            Assert.Equal("License invalid: " + LicenseManager.ValidateCurrent().Error, Shown("licenseLabel"));
            Ui.Get<TextBox>(form, "emailBox").Text = "tech@example.com";
            Ui.Get<TextBox>(form, "passwordBox").Text = "secret123";
            Ui.Get<Button>(form, "login").PerformClick();
            // Waits until the login status leaves its in-progress text.
            Ui.Until(() => Shown("loginStatus") != "Logging in …");
            Assert.Equal("VehicleLink Lizenz ungültig.", Shown("loginStatus"));
            Assert.False(VehicleLinkLoginState.IsAuthenticated);
        }

        [Fact]
        public void VehicleLabelShowsTheSwitchAndALostConnectionPutsEdiabasBack()
        {
            // The folder makes the vehicle-type switch act on the temporary EDIABAS files.
            using (var folder = new EdiabasFolder())
            {
                var engine = Attached();
                Event<Action<string>>(engine, "EnetVoltageUpdated")("12,34 V");
                Event<Action<string>>(engine, "VehicleTypeChanged")("ENET");
                // The label joins the type, the voltage text exactly as raised, and the EDIABAS
                // target.
                Assert.Equal("Vehicle: ENET • 12,34 V • EDIABAS: ENET → 127.0.0.1", Shown("vehicleLabel"));

                // A lost connection drops the engine, resets the state and vehicle labels, and
                // restores the EDIABAS files.
                Event<Action>(engine, "ConnectionLost")();
                Assert.Null(Ui.Get<object>(form, "engine"));
                Assert.Equal("Connection failed", Shown("stateTitle"));
                Assert.Equal("", Shown("vehicleLabel"));
                folder.AssertRestored();
            }
        }

        [Fact]
        public void PeerPingIcomAndChatAreShown()
        {
            var engine = Attached();
            var path = Ui.Get<RelayPathControl>(form, "path");
            Event<Action<bool>>(engine, "PeerStateChanged")(true);
            Event<Action<int>>(engine, "PingUpdated")(42);
            Assert.True(path.PeerOnline);
            Assert.Equal(42, path.PingMs);
            Assert.Equal("● Vehicle connected", Shown("stateTitle"));
            Assert.Equal("Roundtrip: 42 ms", Shown("pingLabel"));

            // An empty Owner attribute is shown as free. Only the start of the KL30 text is
            // checked.
            Event<Action<IcomLiveStatus>>(engine, "IcomStatusUpdated")(IcomLiveStatus.FromAttributes("(DevId=ICOM_NEXT_1)(Owner=)(Kl30Voltage=12400)"));
            Event<Action<bool, string>>(engine, "IcomActionCompleted")(true, "ICOM erfolgreich reserviert.");
            Event<Action<string>>(engine, "ChatReceived")("Zündung ist an");
            Assert.StartsWith("ICOM ICOM_NEXT_1 • free • KL30 12", Shown("icomStatus"));
            Assert.Equal("ICOM erfolgreich reserviert.", Shown("icomAction"));
            Assert.Contains("Chat (Kunde): Zündung ist an", LogText);

            Event<Action<bool>>(engine, "PeerStateChanged")(false);
            Assert.False(path.PeerOnline);
            // The ping is reset to -1 once the peer goes offline.
            Assert.Equal(-1, path.PingMs);
            Assert.Equal("● Waiting for vehicle", Shown("stateTitle"));
        }
    }
}
