/*
 * Checks NetUtil's SLP packet helpers, the window's attribute-reply parser and LicenseManager's
 * validation without any server. AttrReply builds an attribute reply that the rewrite and parse
 * tests then cut or alter byte by byte. The licence tests build licence texts with a zero-filled
 * signature, compare the German refusal messages, and save and restore the installed licence file
 * where they touch it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VelriNia.Tests
{
    public class SlpTests
    {
        [Fact]
        public void ServiceTypeRequestIsAMulticastSlpV2Request()
        {
            // The header is version 2 and function 9, the service type request.
            byte[] p = NetUtil.BuildServiceTypeRequest();
            Assert.Equal(new byte[] { 2, 9 }, p.Take(2));
            // Bytes 2 to 4 hold the total length as a 24-bit big-endian number.
            Assert.Equal(p.Length, (p[2] << 16) | NetUtil.U16(p, 3));
            // 0x2000 is the flag that marks the request as multicast.
            Assert.Equal(0x2000, NetUtil.U16(p, 5));
            // The language tag's length sits at offset 12 and the tag itself starts at 14.
            Assert.Equal("en", Encoding.ASCII.GetString(p, 14, NetUtil.U16(p, 12)));
            Assert.EndsWith("DEFAULT", Encoding.ASCII.GetString(p));
            Assert.True(NetUtil.IsSlpRequest(p));
        }

        [Fact]
        public void OnlyWholeSlpRequestsCountAsRequests()
        {
            // Null, a two-byte fragment, function 7 (a reply) and a whole request with its version
            // byte set to 1 are all refused.
            Assert.False(NetUtil.IsSlpRequest(null));
            Assert.False(NetUtil.IsSlpRequest(new byte[] { 2, 1 }));
            Assert.False(NetUtil.IsSlpRequest(NetUtil.BuildSlp(7, 1, "en", new byte[4])));
            Assert.False(NetUtil.IsSlpRequest(NetUtil.BuildSlp(1, 1, "en", new byte[4]).Select((b, i) => i == 0 ? (byte)1 : b).ToArray()));
        }

        /// <summary>
        /// Error code 0, the attribute list's length and text, then a trailing zero byte; function
        /// 7 makes it an attribute reply.
        /// </summary>
        private static byte[] AttrReply(string attrs)
        {
            var body = new List<byte>();
            byte[] a = Encoding.ASCII.GetBytes(attrs);
            // With the en tag the header is 16 bytes, so the error code sits at 16–17, the list
            // length at 18–19 and the text from 20, as the reads below use.
            NetUtil.PutU16(body, 0); NetUtil.PutU16(body, a.Length); body.AddRange(a); body.Add(0);
            return NetUtil.BuildSlp(7, 3, "en", body.ToArray());
        }

        [Fact]
        public void RewriteReplacesTheWholeAddressAndFixesTheLengths()
        {
            byte[] reply = AttrReply("(IP=10.0.0.2),(Other=10.0.0.23),(DevType=ICOM_NEXT)");
            byte[] done = NetUtil.RewriteSlpReply(reply, "10.0.0.2", "26.11.12.130");
            string attrs = Encoding.ASCII.GetString(done, 20, NetUtil.U16(done, 18));
            Assert.Equal("(IP=26.11.12.130),(Other=10.0.0.23),(DevType=ICOM_NEXT)", attrs);
            // The new address is four characters longer, so both the list length and the 24-bit
            // packet length must grow with it, and the trailing zero stays last.
            Assert.Equal(done.Length, (done[2] << 16) | NetUtil.U16(done, 3));
            Assert.Equal(0, done[done.Length - 1]);
        }

        [Fact]
        public void RewriteOfACutOrMissingReplyNeverThrows()
        {
            // Nineteen bytes end inside the list length field, so the rewrite returns the very
            // same array unchanged, and null for null.
            byte[] cut = AttrReply("(IP=10.0.0.2)").Take(19).ToArray();
            Assert.Same(cut, NetUtil.RewriteSlpReply(cut, "10.0.0.2", "127.0.0.9"));
            Assert.Null(NetUtil.RewriteSlpReply(null, "10.0.0.2", "127.0.0.9"));
        }

        [Fact]
        public void WindowReadsAttributesOnlyFromAGoodAttributeReply()
        {
            using (var form = new MainForm())
            {
                Assert.Equal("(DevType=ICOM_NEXT)", Ui.Call(form, "ParseSlpAttrReply", AttrReply("(DevType=ICOM_NEXT)")));
                byte[] failed = AttrReply("(DevType=ICOM_NEXT)");
                // Byte 17 is the low byte of the error code, so 5 marks the reply as failed and no
                // attributes are read.
                failed[17] = 5;
                Assert.Equal("", Ui.Call(form, "ParseSlpAttrReply", failed));
                // A three-byte packet is too short to hold any header and also gives an empty
                // string.
                Assert.Equal("", Ui.Call(form, "ParseSlpAttrReply", new byte[] { 2, 7, 0 }));
            }
        }
    }

    public class LicenseTests
    {
        /// <summary>
        /// A complete licence whose machine and expiry each test chooses; its signature is 384 zero
        /// bytes.
        /// </summary>
        private static string Text(string machine, string expiry) =>
            "CUSTOMER=Werkstatt\nLICENSE_ID=L-1\nMACHINE=" + machine + "\nEXPIRY=" + expiry + "\nTYPE=PERMANENT\nMAX_SESSIONS=1\nSIGNATURE=" + Convert.ToBase64String(new byte[384]) + "\n";

        [Fact]
        public void MissingLicenceFileIsInvalid()
        {
            // An installed licence is saved and deleted so the check sees none, then written back;
            // without one nothing is deleted.
            string saved = File.Exists(LicenseManager.LicensePath) ? File.ReadAllText(LicenseManager.LicensePath) : null;
            try
            {
                if (saved != null) File.Delete(LicenseManager.LicensePath);
                var d = LicenseManager.ValidateCurrent();
                Assert.False(d.Valid);
                Assert.Equal("Keine Lizenzdatei installiert.", d.Error);
            }
            finally { if (saved != null) File.WriteAllText(LicenseManager.LicensePath, saved); }
        }

        [Fact]
        public void EachRefusalNamesItsReason()
        {
            string me = LicenseManager.GetMachineId();
            // The machine check comes before the signature check, so a foreign machine is reported
            // even with a bad signature.
            Assert.Equal("Lizenz gehört zu einem anderen PC.", LicenseManager.ValidateText(Text("VL-0000-0000-0000-0000", "NEVER")).Error);
            // On this machine an expiry in the past is reported before the signature is checked.
            Assert.Equal("Lizenz abgelaufen am 2020-01-31.", LicenseManager.ValidateText(Text(me, "2020-01-31")).Error);
            // Only with this machine and NEVER, which is not treated as expired, does the
            // signature error show.
            Assert.Equal("Lizenzsignatur ungültig.", LicenseManager.ValidateText(Text(me, "NEVER")).Error);
            // A text without the other fields is reported as incomplete.
            Assert.Equal("Lizenzdatei ist unvollständig.", LicenseManager.ValidateText("CUSTOMER=x").Error);
        }

        [Fact]
        public void AnInvalidLicenceIsNotInstalled()
        {
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, Text(LicenseManager.GetMachineId(), "NEVER"));
                string before = File.Exists(LicenseManager.LicensePath) ? File.ReadAllText(LicenseManager.LicensePath) : null;
                // The licence fails only on its signature; Install returns that result and leaves
                // the installed file, or its absence, as it was.
                var d = LicenseManager.Install(file);
                Assert.False(d.Valid);
                Assert.Equal(before, File.Exists(LicenseManager.LicensePath) ? File.ReadAllText(LicenseManager.LicensePath) : null);
            }
            finally { File.Delete(file); }
        }
    }
}
