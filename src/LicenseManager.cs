using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VelriNia
{
    public class LicenseData
    {
        public bool Valid;
        public string Error = "";
        public string Customer = "";
        public string LicenseId = "";
        /// <summary>
        /// "NEVER" for a lifetime licence, otherwise yyyy-MM-dd, which sorts by CompareOrdinal.
        /// </summary>
        public string Expiry = "";
        public bool IsSubscription;
        public int MaxSessions;
    }

    /// <summary>
    /// A licence is a text of KEY=VALUE lines (CUSTOMER, LICENSE_ID, MACHINE, EXPIRY, TYPE,
    /// MAX_SESSIONS) and a last line SIGNATURE=base64: RSA/SHA-256 over the lines before it,
    /// made by the maker's key VehicleLinkUpdateKey.PublicKeyXml. It is bound to GetMachineId().
    /// </summary>
    public static class LicenseManager
    {
        public static string LicensePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VehicleLink", "license.vlic"); }
        }

        public static string GetCurrentLicenseText()
        {
            try { return File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null; } catch { return null; }
        }

        public static LicenseData ValidateCurrent()
        {
            string text = GetCurrentLicenseText();
            if (string.IsNullOrWhiteSpace(text)) return new LicenseData { Error = "Keine Lizenzdatei installiert." };
            return ValidateText(text);
        }

        public static LicenseData ValidateText(string text)
        {
            var d = new LicenseData();
            var lines = (text ?? "").Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0) fields[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string value;
            d.Customer = fields.TryGetValue("CUSTOMER", out value) ? value : "";
            d.LicenseId = fields.TryGetValue("LICENSE_ID", out value) ? value : "";
            d.Expiry = fields.TryGetValue("EXPIRY", out value) ? value.ToUpperInvariant() : "";
            d.IsSubscription = fields.TryGetValue("TYPE", out value) && value.Equals("SUBSCRIPTION", StringComparison.OrdinalIgnoreCase);
            int.TryParse(fields.TryGetValue("MAX_SESSIONS", out value) ? value : "1", out d.MaxSessions);
            string signature = fields.TryGetValue("SIGNATURE", out value) ? value : "";
            if (d.LicenseId.Length == 0 || d.Expiry.Length == 0 || signature.Length == 0) { d.Error = "Lizenzdatei ist unvollständig."; return d; }
            if (!string.Equals(fields.TryGetValue("MACHINE", out value) ? value : "", GetMachineId(), StringComparison.OrdinalIgnoreCase)) { d.Error = "Lizenz gehört zu einem anderen PC."; return d; }
            DateTime expiry;
            if (d.Expiry != "NEVER")
            {
                if (!DateTime.TryParseExact(d.Expiry, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)) { d.Error = "Lizenzdatei ist unvollständig."; return d; }
                if (expiry.Date < DateTime.Today) { d.Error = "Lizenz abgelaufen am " + d.Expiry + "."; return d; }
            }
            string signed = string.Join("\n", lines.Where(l => !l.StartsWith("SIGNATURE=", StringComparison.OrdinalIgnoreCase)).Select(l => l.Trim()));
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(VehicleLinkUpdateKey.PublicKeyXml);
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature))) { d.Error = "Lizenzsignatur ungültig."; return d; }
                }
            }
            catch { d.Error = "Lizenzsignatur ungültig."; return d; }
            d.Valid = true;
            return d;
        }

        public static LicenseData Install(string filePath)
        {
            try { return InstallText(File.ReadAllText(filePath)); }
            catch (Exception ex) { return new LicenseData { Error = ex.Message }; }
        }

        /// <summary>
        /// Writes the licence only when it is valid for this PC.
        /// </summary>
        public static LicenseData InstallText(string text)
        {
            var d = ValidateText(text);
            if (!d.Valid) return d;
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
            File.WriteAllText(LicensePath, text);
            return d;
        }

        /// <summary>
        /// Groups of the SHA-256 of the Windows machine GUID, or where there is none the system's
        /// machine id, or else the computer name.
        /// </summary>
        public static string GetMachineId()
        {
            string source = null;
            try { source = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string; } catch { }
            try { if (string.IsNullOrWhiteSpace(source) && File.Exists("/etc/machine-id")) source = File.ReadAllText("/etc/machine-id").Trim(); } catch { }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("VehicleLink|" + source.Trim().ToUpperInvariant()))).Replace("-", "");
                return "VL-" + string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        public static bool ValidateAccountInput(string email, string password, out string error)
        {
            error = "";
            if (!Regex.IsMatch((email ?? "").Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) error = "Bitte eine gültige E-Mail-Adresse eingeben.";
            else if ((password ?? "").Length < 8) error = "Das Passwort muss mindestens 8 Zeichen lang sein.";
            return error.Length == 0;
        }
    }
}
