/*
 * Talks to the subscription server with GET or form-POST requests whose replies are KEY=VALUE
 * lines, parsed into a dictionary. Call tries each API base in turn and moves to the next only on
 * a network-level failure; an HTTP error status with a body is parsed and returned like a success,
 * carrying an ERROR key. The public operations (plans, checkout, status, portal) all go through
 * Call and turn ERROR codes into localized text with ErrorText. FetchStatus feeds InstallIfNewer,
 * and a six-hour timer drives that pair through TryRefreshInstalled to replace an installed
 * subscription license with a newer one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VelriNia
{
    /// <summary>
    /// One price row, filled by GetPlans from a pipe-separated PLAN line.
    /// </summary>
    public sealed class SubscriptionPlan
    {
        public long AmountCents;
        public string Plan = "";
        public string Currency = "eur";
        public string Interval = "";
        public string TaxBehavior = "";

        /// <summary>
        /// Example: AmountCents 1990, Currency "eur", Interval "month", TaxBehavior "exclusive"
        /// gives "19,90 € / Monat zzgl. MwSt." in German. Decimal division keeps cents exact, and
        /// the de-DE culture is used whatever language Lang.T picks, so the comma separator also
        /// appears in English.
        /// </summary>
        public string PriceText
        {
            get
            {
                // Only EUR gets a symbol; any other currency shows its uppercased code, e.g. "usd"
                // becomes "USD".
                string symbol = Currency.ToUpperInvariant() == "EUR" ? "€" : Currency.ToUpperInvariant();
                decimal amount = (decimal)AmountCents / 100m;
                string price = amount.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
                // Any interval other than "year", including an empty one, is labelled as a month.
                string per = Interval == "year" ? Lang.T("Jahr", "year", "yıl") : Lang.T("Monat", "month", "ay");
                // Tax values other than "exclusive" or "inclusive" add no suffix.
                string tax = TaxBehavior == "exclusive" ? Lang.T(" zzgl. MwSt.", " plus VAT", " + KDV")
                    : TaxBehavior == "inclusive" ? Lang.T(" inkl. MwSt.", " incl. VAT", " KDV dahil") : "";
                return price + " " + symbol + " / " + per + tax;
            }
        }
    }

    /// <summary>
    /// Server reply for one machine; every field keeps its default when the server omits the
    /// matching key.
    /// </summary>
    public sealed class SubscriptionStatus
    {
        public bool CancelAtPeriodEnd;
        public string Status = "";
        public string Expiry = "";
        public string Email = "";
        public string LicenseText = "";
    }

    /// <summary>
    /// Abo über die App: Preise, Starten/Verwalten, Status prüfen —
    /// alles läuft über den Abo-Server (api/).
    /// </summary>
    public static class VehicleLinkSubscription
    {
        /// <summary>
        /// Tried in this order by Call; the second entry is used only when the first fails without
        /// any HTTP response.
        /// </summary>
        static readonly string[] ApiBases = new string[] {
            "https://product.example/api/",
            "https://fallback.example:7444/api/"
        };
        /// <summary>
        /// Kept in a static field so the timer is not garbage-collected; a non-null value also
        /// tells StartBackgroundRefresh it has already run.
        /// </summary>
        static Timer refreshTimer;

        static Dictionary<string, string> Call(string path, Dictionary<string, string> form, int timeoutMs)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others; a
            // platform that rejects the value is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            Exception last = null;
            foreach (string b in ApiBases)
            {
                try { return CallOnce(b + path, form, timeoutMs); }
                catch (WebException wex)
                {
                    // A server that answered with an error status still sent a body, so that reply
                    // is returned at once instead of trying the next base. Only failures such as
                    // timeouts, DNS errors or refused connections fall through to the next base.
                    if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                        return ReadErrorResponse(wex);
                    last = wex;
                }
            }
            // Reached only when every base failed without an HTTP response; the last failure's
            // message is appended in parentheses.
            throw new IOException(Lang.T("VehicleLink Abo-Server nicht erreichbar.", "VehicleLink subscription server unreachable.", "VehicleLink abonelik sunucusuna ulaşılamıyor.") + (last != null ? " (" + last.Message + ")" : ""));
        }

        /// <summary>
        /// A null form means GET; otherwise the pairs are sent as a url-encoded POST body.
        /// Redirects are not followed.
        /// </summary>
        static Dictionary<string, string> CallOnce(string url, Dictionary<string, string> form, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Timeout limits waiting for the response, ReadWriteTimeout each stream read or write;
            // both use the caller's value.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.AllowAutoRedirect = false;
            req.UserAgent = "VehicleLink/" + VehicleLinkProduct.Version + " (Technician)";
            if (form == null)
            {
                req.Method = "GET";
            }
            else
            {
                StringBuilder fb = new StringBuilder();
                foreach (KeyValuePair<string, string> fkv in form)
                {
                    if (fb.Length > 0) fb.Append('&');
                    // Keys and values are percent-encoded, so "a b" is sent as "a%20b"; a null
                    // value is sent as an empty string.
                    fb.Append(Uri.EscapeDataString(fkv.Key)).Append('=')
                      .Append(Uri.EscapeDataString(fkv.Value ?? ""));
                }
                byte[] data = Encoding.UTF8.GetBytes(fb.ToString());
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                return ParseLines(ReadAll(res));
        }

        /// <summary>
        /// Turns an HTTP error reply into the usual dictionary; when the body has no ERROR line,
        /// one such as "HTTP_503" is added so callers still see a failure. The response is disposed
        /// here.
        /// </summary>
        static Dictionary<string, string> ReadErrorResponse(WebException ex)
        {
            using (HttpWebResponse res = (HttpWebResponse)ex.Response)
            {
                Dictionary<string, string> d = ParseLines(ReadAll(res));
                if (!d.ContainsKey("ERROR")) d["ERROR"] = "HTTP_" + (int)res.StatusCode;
                return d;
            }
        }

        /// <summary>
        /// A single ReadBlock keeps reading until the buffer is full or the stream ends, so a reply
        /// is limited to its first 65536 characters.
        /// </summary>
        static string ReadAll(HttpWebResponse res)
        {
            using (Stream s = res.GetResponseStream())
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
            {
                char[] buf = new char[65536];
                int n = r.ReadBlock(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }

        /// <summary>
        /// Removing '\r' first makes CRLF and LF replies parse alike. Each line splits at its first
        /// '=', so "A=b=c" gives key "A" and value "b=c"; lines without '=' or starting with '='
        /// are skipped. A repeated key keeps its last value, except PLAN, whose values are joined
        /// with '\n' in order.
        /// </summary>
        static Dictionary<string, string> ParseLines(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> plans = new List<string>();
            string t = (text ?? "").Replace("\r", "");
            foreach (string line in t.Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i <= 0) continue;
                string k = line.Substring(0, i), v = line.Substring(i + 1);
                if (k == "PLAN") plans.Add(v);          // mehrere PLAN-Zeilen erlaubt
                else d[k] = v;
            }
            if (plans.Count > 0) d["PLAN"] = string.Join("\n", plans.ToArray());
            return d;
        }

        /// <summary>
        /// Returns "" when there is no ERROR key, which callers read as no error; unknown codes are
        /// shown raw after a prefix.
        /// </summary>
        static string ErrorText(Dictionary<string, string> d)
        {
            string e;
            if (!d.TryGetValue("ERROR", out e)) return "";
            switch (e)
            {
                case "ALREADY_ACTIVE": return Lang.T("Für diesen PC läuft bereits ein Abo. Über \"Abo verwalten\" können Sie es ändern.", "This PC already has a subscription. Use \"Manage subscription\" to change it.", "Bu bilgisayarda zaten bir abonelik var. Değiştirmek için \"Aboneliği yönet\".");
                case "NO_SUBSCRIPTION": return Lang.T("Für diesen PC wurde kein Abo gefunden.", "No subscription found for this PC.", "Bu bilgisayar için abonelik bulunamadı.");
                case "STRIPE": return Lang.T("Zahlungsanbieter momentan nicht erreichbar. Bitte später erneut versuchen.", "Payment provider currently unavailable. Please try again later.", "Ödeme sağlayıcısına şu anda ulaşılamıyor. Lütfen daha sonra tekrar deneyin.");
                default: return Lang.T("Abo-Server meldet: ", "Subscription server: ", "Abonelik sunucusu: ") + e;
            }
        }

        /// <summary>Preise + Testtage vom Server.</summary>
        public static List<SubscriptionPlan> GetPlans(out int trialDays)
        {
            Dictionary<string, string> d = Call("plans.txt", null, 8000);
            trialDays = 0;
            string td;
            // A missing or non-numeric TRIAL_DAYS leaves trialDays at 0, since TryParse writes 0
            // on failure.
            if (d.TryGetValue("TRIAL_DAYS", out td)) int.TryParse(td, out trialDays);
            List<SubscriptionPlan> list = new List<SubscriptionPlan>();
            string lines;
            if (d.TryGetValue("PLAN", out lines))
            {
                foreach (string line in lines.Split('\n'))
                {
                    string[] f = line.Split('|');
                    // Format: plan|amountCents|currency|interval|taxBehavior
                    long amt;
                    // Lines with fewer than four fields or a non-numeric amount are skipped;
                    // "pro|1990|eur|month" yields a plan with an empty TaxBehavior.
                    if (f.Length >= 4 && long.TryParse(f[1], out amt))
                        list.Add(new SubscriptionPlan { Plan = f[0], AmountCents = amt, Currency = f[2],
                            Interval = f[3], TaxBehavior = f.Length > 4 ? f[4] : "" });
                }
            }
            string why = ErrorText(d);
            // Throws only when no plan was parsed and an ERROR is present; a reply with no plans
            // and no ERROR returns an empty list.
            if (list.Count == 0 && why != "") throw new IOException(why);
            return list;
        }

        public static string StartCheckout(string plan)
        {
            // Posts this device's activation request and the chosen plan with a 20 s timeout.
            Dictionary<string, string> d = Call("checkout", new Dictionary<string, string> {
                { "activation", VehicleLinkDeviceIdentity.GetActivationRequest() },
                { "plan", plan }
            }, 20000);
            string url;
            if (d.TryGetValue("URL", out url) && url.StartsWith("https://", StringComparison.Ordinal)) return url;
            string why = ErrorText(d);
            throw new IOException(why != "" ? why : "Checkout fehlgeschlagen.");
        }

        public static SubscriptionStatus FetchStatus(int timeoutMs)
        {
            // The lookup is keyed by machine id alone; keys missing from the reply leave the
            // SubscriptionStatus defaults.
            Dictionary<string, string> d = Call("license", new Dictionary<string, string> {
                { "machine", LicenseManager.GetMachineId() }
            }, timeoutMs);
            SubscriptionStatus st = new SubscriptionStatus();
            string v;
            if (d.TryGetValue("STATUS", out v)) st.Status = v;
            if (d.TryGetValue("EXPIRY", out v)) st.Expiry = v;
            // Only the exact value "1" counts as true.
            if (d.TryGetValue("CANCEL_AT_PERIOD_END", out v)) st.CancelAtPeriodEnd = v == "1";
            if (d.TryGetValue("EMAIL", out v)) st.Email = (v ?? "").Trim().ToLowerInvariant();
            if (d.TryGetValue("LICENSE64", out v))
            {
                // Invalid base64 leaves LicenseText empty, which InstallIfNewer treats as nothing
                // to install.
                try { st.LicenseText = Encoding.UTF8.GetString(Convert.FromBase64String(v)); }
                catch { st.LicenseText = ""; }
            }
            return st;
        }

        /// <summary>Neue Lizenzdatei speichern, falls frischer als die installierte.</summary>
        public static LicenseData InstallIfNewer(SubscriptionStatus st)
        {
            // Every "nothing installed" case returns null; a non-null result means a file was
            // written and validated.
            if (st == null || string.IsNullOrEmpty(st.LicenseText)) return null;
            LicenseData fresh = LicenseManager.ValidateText(st.LicenseText);
            if (!fresh.Valid || !fresh.IsSubscription) return null;
            LicenseData cur = LicenseManager.ValidateCurrent();
            if (cur.Valid && !cur.IsSubscription) return null;   // Abo überschreibt niemals einen Permanent-Kauf
            // Skipped only when the installed license is valid, has the same LicenseId, and its
            // Expiry sorts at or after the new one. The ordinal text comparison follows date order
            // only when both use the same fixed-width, year-first format. A different LicenseId is
            // installed even if its expiry is earlier.
            if (cur.Valid
                && string.CompareOrdinal(cur.Expiry, fresh.Expiry) >= 0
                && cur.LicenseId == fresh.LicenseId)
                return null;   // nichts Neues
            LicenseData installed = LicenseManager.InstallText(st.LicenseText);
            return installed.Valid ? installed : null;
        }

        static bool InstalledIsSubscriptionOrMissing()
        {
            // A missing file counts as true; otherwise only IsSubscription decides, not validity.
            if (!File.Exists(LicenseManager.LicensePath)) return true;
            LicenseData cur = LicenseManager.ValidateCurrent();
            return cur.IsSubscription;   // selbst abgelaufen bleibt ein Abo → Nachwachsen erlaubt
        }

        /// <summary>Abo + lokale Lizenz vorhanden → im Hintergrund aktualisieren.</summary>
        public static void TryRefreshInstalled(int timeoutMs)
        {
            // Every exception is swallowed, because this also runs on a timer thread, where an
            // unhandled exception would end the process.
            try
            {
                // Without a local file nothing is fetched, so this path only updates an existing
                // license and never installs the first one.
                if (!File.Exists(LicenseManager.LicensePath)) return;
                if (!InstalledIsSubscriptionOrMissing()) return;
                InstallIfNewer(FetchStatus(timeoutMs));
            }
            catch { }
        }

        public static void StartBackgroundRefresh()
        {
            // A second call returns early. The first refresh runs six hours after this call and
            // then every six hours, each with a 15 s timeout.
            if (refreshTimer != null) return;
            refreshTimer = new Timer(delegate(object _)
            {
                TryRefreshInstalled(15000);
            }, null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        }

        /// <summary>Kundenportal-Link vom Server holen und im Browser öffnen.</summary>
        public static void OpenPortal()
        {
            string m = LicenseManager.GetMachineId();
            // Whole seconds since 1970 UTC, formatted with the invariant culture so no
            // culture-specific characters appear.
            string ts = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            // The signed text joins a fixed prefix, the machine id and the timestamp with '|'; the
            // same machine and ts values are sent beside the signature, so the signed string can
            // be rebuilt from the form.
            string proof = VehicleLinkDeviceIdentity.SignProofBase64("VEHICLELINK-PORTAL-V1|" + m + "|" + ts);
            Dictionary<string, string> d = Call("portal", new Dictionary<string, string> {
                { "machine", m }, { "ts", ts }, { "sig", proof }
            }, 20000);
            string url;
            // Only an https link is opened; any other reply raises the server's error text or a
            // fallback message.
            if (d.TryGetValue("URL", out url) && url.StartsWith("https://", StringComparison.Ordinal))
            { OpenBrowser(url); return; }
            string why = ErrorText(d);
            throw new IOException(why != "" ? why : "Kundenportal nicht verfügbar.");
        }

        public static void OpenBrowser(string url)
        {
            // UseShellExecute makes the operating system open the URL with its default handler
            // instead of starting it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
