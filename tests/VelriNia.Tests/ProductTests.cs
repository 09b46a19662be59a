/*
 * Starts a ProductServer process once for the whole class, fed from a temporary folder whose
 * plans.txt and update folder the tests rewrite, and checks how the activation window,
 * VehicleLinkSubscription and VehicleLinkUpdater handle its answers. Private parsers and checks
 * are reached by name through Ui.Static. Every test shares the one fixture, so any test that
 * changes the plans file, stops the server, moves the working folder or redirects XDG_CONFIG_HOME
 * restores it in a finally block. The constructor switches to English and Dispose back to German
 * around every test.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VelriNia.Tests
{
    /// <summary>
    /// The product stand-in (subscription API on 443, update server on 7444), serving plans.txt and
    /// an update folder from a temporary folder that the tests change.
    /// </summary>
    public sealed class ProductFixture : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps concurrent runs apart; Dispose removes the folder with
        /// everything written into it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vl-product-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Not readonly because a test stops the server and stores the one it starts in its place.
        /// </summary>
        public StandIn Server;

        public ProductFixture()
        {
            // CreateDirectory also creates Dir and updates, so the copy and the server both find
            // their folders.
            Directory.CreateDirectory(Updates);
            // The fixture's plans.txt starts as a copy of the file kept under StandIn.Root.
            File.Copy(Path.Combine(StandIn.Root, "stubs", "ProductServer", "plans.txt"), Plans);
            Server = Start();
        }

        public string Plans { get { return Path.Combine(Dir, "plans.txt"); } }
        public string Updates { get { return Path.Combine(Dir, "updates", "stable"); } }

        /// <summary>
        /// The server gets the updates folder, not updates/stable; manifests are written into the
        /// stable subfolder, matching CHANNEL=stable in the manifest below; both paths are quoted
        /// for spaces.
        /// </summary>
        public StandIn Start() { return StandIn.Start("ProductServer", "--plans \"" + Plans + "\" --updates \"" + Path.Combine(Dir, "updates") + "\""); }

        /// <summary>
        /// The server is stopped before its folder is deleted.
        /// </summary>
        public void Dispose() { Server.Dispose(); Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// The activation window, the subscription calls and the Agent's update check against the
    /// product stand-in, in English.
    /// </summary>
    public class ProductTests : IClassFixture<ProductFixture>, IDisposable
    {
        /// <summary>
        /// The SHA-256 value the manifests below declare; ReadComponent hands it back in lower
        /// case.
        /// </summary>
        private const string Hash = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
        private readonly ProductFixture fixture;

        /// <summary>
        /// xUnit passes the one shared fixture to every test instance.
        /// </summary>
        public ProductTests(ProductFixture fixture) { this.fixture = fixture; Lang.Current = "EN"; }

        public void Dispose() { Lang.Current = "DE"; }

        /// <summary>The activation window once its prices have loaded or failed.</summary>
        private static ActivationForm Shown()
        {
            var form = new ActivationForm();
            form.Show();
            // The window leaves the loading text once its price request has succeeded or failed,
            // so Ui.Until polls for that change.
            Ui.Until(() => Ui.Get<Label>(form, "subInfo").Text != "Loading prices …");
            return form;
        }

        /// <summary>
        /// The server is not restarted here, so it reads plans.txt on each request; the original
        /// text is put back even when action throws.
        /// </summary>
        private void WithPlans(string text, Action action)
        {
            string all = File.ReadAllText(fixture.Plans);
            File.WriteAllText(fixture.Plans, text);
            try { action(); } finally { File.WriteAllText(fixture.Plans, all); }
        }

        [Fact]
        public void ActivationWindowShowsTheServersPricesAndHidesAPlanItLacks()
        {
            using (var form = Shown())
            {
                // Each plan button shows its name, a line break, then PriceText.
                Assert.Equal("Monthly\n19,99 € / month plus VAT", Ui.Get<Button>(form, "subMonthly").Text);
                Assert.Equal("Yearly\n199,00 € / year plus VAT", Ui.Get<Button>(form, "subYearly").Text);
                // With the fixture's plans the info line starts with the trial text; with only a
                // monthly line and no TRIAL_DAYS below it starts with the renewal text.
                Assert.StartsWith("14-day free trial", Ui.Get<Label>(form, "subInfo").Text);
            }
            WithPlans("PLAN=monthly|1999|eur|month|exclusive\n", () =>
            {
                using (var form = Shown())
                {
                    Assert.True(Ui.Get<Button>(form, "subMonthly").Visible);
                    // A plan without a PLAN line keeps its button hidden.
                    Assert.False(Ui.Get<Button>(form, "subYearly").Visible);
                    Assert.StartsWith("Renews automatically.", Ui.Get<Label>(form, "subInfo").Text);
                }
            });
        }

        [Fact]
        public void WithTheServerDownTheWindowSaysItIsUnreachable()
        {
            // Stops the shared server; the finally block starts a new one and stores it, so later
            // tests and the fixture's Dispose use that one.
            fixture.Server.Dispose();
            try
            {
                using (var form = Shown())
                {
                    Assert.StartsWith("Error: VehicleLink subscription server unreachable.", Ui.Get<Label>(form, "subInfo").Text);
                    // Without prices the plan buttons stay disabled.
                    Assert.False(Ui.Get<Button>(form, "subMonthly").Enabled);
                }
            }
            finally { fixture.Server = fixture.Start(); }
        }

        [Fact]
        public void CheckoutGivesTheServersPageForAnOfferedPlanOnly()
        {
            // For an offered plan the checkout link is the page the server returns.
            Assert.Equal("https://product.example/stand-in/checkout?plan=monthly", VehicleLinkSubscription.StartCheckout("monthly"));
            // An unknown plan raises IOException with the server's error code after the
            // Subscription server prefix.
            Assert.Equal("Subscription server: UNKNOWN_PLAN", Assert.Throws<IOException>(() => VehicleLinkSubscription.StartCheckout("weekly")).Message);
        }

        [Fact]
        public void ManageSubscriptionOpensTheServersPortal()
        {
            // Mono's shell-execute of a URL runs a file of that name under the working folder and
            // never reaches xdg-open: a script there stands in for the browser and notes its path.
            string dir = Path.Combine(fixture.Dir, "browser"), seen = Path.Combine(dir, "seen");
            string page = Path.Combine(dir, "https:", "product.example", "stand-in", "portal");
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            // The script writes its own path ($0) into the seen file.
            File.WriteAllText(page, "#!/bin/sh\necho \"$0\" > '" + seen + "'\n");
            // Without the execute bit the script could not run.
            Process.Start("chmod", "+x \"" + page + "\"").WaitForExit();
            string cwd = Environment.CurrentDirectory;
            // The working folder belongs to the whole process, so it is changed only around
            // OpenPortal and restored at once.
            Environment.CurrentDirectory = dir;
            try { VehicleLinkSubscription.OpenPortal(); }
            finally { Environment.CurrentDirectory = cwd; }
            // The script runs in its own process, so the test polls until it has written its path.
            Ui.Until(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0);
            // $0 is the full path of the script, so only its end, the link, is compared, with the
            // newline echo adds.
            Assert.EndsWith("/https://product.example/stand-in/portal\n", File.ReadAllText(seen));
        }

        [Fact]
        public void NoValidLicenceComesFromTheServerSoNothingIsInstalled()
        {
            // The old value is kept, even null, so finally can restore it; SetEnvironmentVariable
            // with null removes the variable.
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(fixture.Dir, "config"));
            try
            {
                // As the activation window asks on opening and while it waits for a payment.
                var none = VehicleLinkSubscription.FetchStatus(8000);
                // Before any payment the server returns no licence text, and InstallIfNewer then
                // installs nothing and returns null.
                Assert.Equal("", none.LicenseText);
                Assert.Null(VehicleLinkSubscription.InstallIfNewer(none));
                // Paid: the stand-in hands out an unsigned text, which is not installed either.
                using (var web = new WebClient())
                    web.UploadValues("https://product.example/api/stand-in/paid", new NameValueCollection { { "machine", LicenseManager.GetMachineId() } });
                // The machine id was posted to the paid endpoint just before, so the server now
                // reports this PC as active.
                var paid = VehicleLinkSubscription.FetchStatus(8000);
                Assert.Equal("active", paid.Status);
                // The licence text handed out for an active subscription is unsigned, so
                // InstallIfNewer returns null and writes no licence file.
                Assert.Null(VehicleLinkSubscription.InstallIfNewer(paid));
                Assert.False(File.Exists(LicenseManager.LicensePath));

                // The Technician's six-hourly refresh asks the server again and refuses its unsigned
                // answer: the subscription licence stays as it is.
                string mine = "LICENSE_ID=L-1\nTYPE=SUBSCRIPTION\nEXPIRY=2000-01-01\nMACHINE=" + LicenseManager.GetMachineId() + "\nSIGNATURE=AAAA\n";
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseManager.LicensePath));
                File.WriteAllText(LicenseManager.LicensePath, mine);
                // Counts how often the server has printed this request line, so the check below
                // waits for exactly one more.
                const string asked = "POST product.example/api/license -> 200";
                int before = fixture.Server.Printed(asked);
                VehicleLinkSubscription.TryRefreshInstalled(15000);
                // The refresh can finish after TryRefreshInstalled returns, so the file is
                // compared only once the server has logged the new request.
                Ui.Until(() => fixture.Server.Printed(asked) == before + 1);
                Assert.Equal(mine, File.ReadAllText(LicenseManager.LicensePath));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
        }

        /// <summary>
        /// What the update dialog at the Agent's start runs; any exception leaves its result null,
        /// and the window opens.
        /// </summary>
        [Fact]
        public void UpdateCheckFindsNoManifestAndRefusesAnUnsignedNewerOne()
        {
            // A cancel check that never cancels; the two nulls fill the remaining parameters of
            // CheckAndDownload.
            Func<bool> notCancelled = () => false;
            // Without manifest.txt the server answers 404, and CheckAndDownload lets the
            // WebException through.
            var none = Assert.Throws<WebException>(() => Ui.Static(typeof(VehicleLinkUpdater), "CheckAndDownload", notCancelled, null, null));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)none.Response).StatusCode);

            string manifest = Path.Combine(fixture.Updates, "manifest.txt"), sig = Path.Combine(fixture.Updates, "manifest.sig");
            // A well-formed manifest for stable with a version above any installed one, so only
            // its signature can stop it.
            File.WriteAllText(manifest, "FORMAT=VL-UPDATE-1\nCHANNEL=stable\nAGENT.VERSION=9.9.9.9\nAGENT.FILE=VehicleLinkAgent.exe\nAGENT.SIZE=3\nAGENT.SHA256=" + Hash + "\n");
            // 384 zero bytes in Base64 as manifest.sig; the check refuses it with the German
            // message below.
            File.WriteAllText(sig, Convert.ToBase64String(new byte[384]));
            try
            {
                var refused = Assert.Throws<InvalidDataException>(() => Ui.Static(typeof(VehicleLinkUpdater), "CheckAndDownload", notCancelled, null, null));
                Assert.Equal("Update-Manifest: Signatur ungültig - Update wird ignoriert.", refused.Message);
            }
            finally { File.Delete(manifest); File.Delete(sig); }
        }

        [Fact]
        public void PlanLinesNeedFourFieldsAndANumericAmount()
        {
            // TRIAL_DAYS is not a number, so it reads as 0; yearly has the amount lots and is
            // dropped, weekly has four fields and is kept, daily has three and is dropped; monthly
            // and weekly keep their file order.
            WithPlans("TRIAL_DAYS=soon\nPLAN=monthly|1999|eur|month|exclusive\nPLAN=yearly|lots|eur|year|exclusive\nPLAN=weekly|500|usd|week\nPLAN=daily|100|eur\n", () =>
            {
                int trialDays;
                var plans = VehicleLinkSubscription.GetPlans(out trialDays);
                Assert.Equal(0, trialDays);
                Assert.Equal(new[] { "monthly", "weekly" }, plans.Select(p => p.Plan));
                // 500 cents gives 5,00, the currency code appears in upper case, and no tax text
                // follows when the fifth field is missing.
                Assert.Equal("5,00 USD / month", plans[1].PriceText);
            });
        }

        [Fact]
        public void PriceTextHasGermanNumbersTheEuroSignAndTheTax()
        {
            // 1999 cents gives 19,99, EUR becomes the euro sign, and inclusive becomes incl. VAT.
            var plan = new SubscriptionPlan { AmountCents = 1999, Currency = "EUR", Interval = "year", TaxBehavior = "inclusive" };
            Assert.Equal("19,99 € / year incl. VAT", plan.PriceText);
            // The same plan object is read again after the language changes, so PriceText builds
            // its words at each read; 123456 cents gives 1234,56 with no thousands separator.
            Lang.Current = "DE";
            plan.AmountCents = 123456; plan.Interval = "month"; plan.TaxBehavior = "exclusive";
            Assert.Equal("1234,56 € / Monat zzgl. MwSt.", plan.PriceText);
        }

        [Fact]
        public void AnswersKeepEveryPlanLineAndTheirErrorCodesBecomeMessages()
        {
            // CRLF and LF lines both parse; =y has no key and nothing has no equals sign, so both
            // are dropped; a value is split at its first equals sign only, so the URL keeps b=c;
            // the two PLAN lines are joined with a line feed.
            var d = (Dictionary<string, string>)Ui.Static(typeof(VehicleLinkSubscription), "ParseLines", "PLAN=a|1\r\nURL=x\n=y\nnothing\nURL=https://a/?b=c\nPLAN=b|2");
            Assert.Equal(new Dictionary<string, string> { { "PLAN", "a|1\nb|2" }, { "URL", "https://a/?b=c" } }, d);

            // Builds an answer holding only an ERROR entry with the given code.
            Func<string, string> text = code => (string)Ui.Static(typeof(VehicleLinkSubscription), "ErrorText", new Dictionary<string, string> { { "ERROR", code } });
            // An answer without ERROR gives an empty text.
            Assert.Equal("", (string)Ui.Static(typeof(VehicleLinkSubscription), "ErrorText", d));
            Assert.Equal("No subscription found for this PC.", text("NO_SUBSCRIPTION"));
            Assert.StartsWith("This PC already has a subscription.", text("ALREADY_ACTIVE"));
            Assert.StartsWith("Payment provider currently unavailable.", text("STRIPE"));
            // A code with no message of its own is shown after the Subscription server prefix.
            Assert.Equal("Subscription server: HTTP_503", text("HTTP_503"));
        }

        [Fact]
        public void ManifestEntriesAreCheckedBeforeAnyDownload()
        {
            // Notes travel Base64-encoded in the manifest and come back decoded in
            // UpdateInfo.Notes.
            string notes = Convert.ToBase64String(Encoding.UTF8.GetBytes("Neu"));
            // The comment line and no pair are skipped; the key agent.version with spaces around
            // the equals sign still counts, and the later AGENT.VERSION=2.1 wins over it.
            var m = (Dictionary<string, string>)Ui.Static(typeof(VehicleLinkUpdater), "ParseManifest", Encoding.UTF8.GetBytes(
                "# comment\r\nagent.version = 2.0\r\nAGENT.FILE=a.exe\nAGENT.SIZE=3\nAGENT.SHA256=" + Hash + "\nAGENT.MANDATORY=1\nAGENT.NOTES=" + notes + "\nno pair\nAGENT.VERSION=2.1\n"));
            var info = (VehicleLinkUpdater.UpdateInfo)Ui.Static(typeof(VehicleLinkUpdater), "ReadComponent", m, "AGENT");
            Assert.Equal(new Version(2, 1), info.Version);
            Assert.Equal(Hash.ToLowerInvariant(), info.Sha256);
            Assert.True(info.Mandatory);
            Assert.Equal("Neu", info.Notes);
            // The manifest has no TECHNICIAN entries, so that component reads as null.
            Assert.Null(Ui.Static(typeof(VehicleLinkUpdater), "ReadComponent", m, "TECHNICIAN"));
            // A file name with a parent-folder part, a name not ending in .exe, a three-character
            // hash and a size of zero: each alone must make ReadComponent throw.
            foreach (string bad in new[] { "AGENT.FILE=../a.exe", "AGENT.FILE=a.dll", "AGENT.SHA256=abc", "AGENT.SIZE=0" })
            {
                // Each case starts from a copy of the good manifest with one entry changed,
                // keeping its case-insensitive key comparison.
                var changed = new Dictionary<string, string>(m, StringComparer.OrdinalIgnoreCase);
                changed[bad.Split('=')[0]] = bad.Split('=')[1];
                Assert.Throws<InvalidDataException>(() => Ui.Static(typeof(VehicleLinkUpdater), "ReadComponent", changed, "AGENT"));
            }
            // 384 zero bytes do not pass as a signature over the manifest text.
            Assert.False((bool)Ui.Static(typeof(VehicleLinkUpdater), "VerifySignature", Encoding.UTF8.GetBytes("FORMAT=VL-UPDATE-1"), new byte[384]));
        }
    }
}
