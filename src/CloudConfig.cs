using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriNia
{
    /// <summary>
    /// Session codes and VINs as every side of the relay writes them. The relay derives the same
    /// token from a session, so SessionToken must not change.
    /// </summary>
    public static class CloudConfig
    {
        /// <summary>
        /// Upper case, only A–Z, 0–9 and dashes. The agent shows its code in blocks of four
        /// ("ABCD-EFGH-JK"); those grouping dashes are dropped, other dashes ("MC-…") stay.
        /// </summary>
        public static string NormalizeSession(string value)
        {
            string s = new string((value ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-').ToArray());
            return Regex.IsMatch(s, "^([A-Z0-9]{4}-)+[A-Z0-9]{1,4}$") ? s.Replace("-", "") : s;
        }

        public static bool IsValidSession(string session)
        {
            return Regex.IsMatch(session ?? "", "^[A-Z0-9][A-Z0-9-]{4,22}[A-Z0-9]$");
        }

        public static string SessionToken(string session)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("VELRINIA-SESSION|" + NormalizeSession(session)));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string NormalizeVin(string vin)
        {
            return new string((vin ?? "").ToUpperInvariant().Where(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')).ToArray());
        }

        /// <summary>
        /// 17 characters; I, O and Q never occur in a VIN.
        /// </summary>
        public static bool IsValidVin(string vin)
        {
            return Regex.IsMatch(vin ?? "", "^[A-HJ-NPR-Z0-9]{17}$");
        }
    }
}
