using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelriNia
{
    /// <summary>
    /// This device's own RSA key pair, made once and kept in the user's application data. The
    /// maker binds a licence to the machine id and this public key; proofs are signed with it.
    /// </summary>
    public static class VehicleLinkDeviceIdentity
    {
        private static readonly object sync = new object();

        private static string KeyPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VehicleLink", "device-key.xml"); }
        }

        private static RSACryptoServiceProvider LoadKey()
        {
            lock (sync)
            {
                var rsa = new RSACryptoServiceProvider(2048);
                if (File.Exists(KeyPath)) rsa.FromXmlString(File.ReadAllText(KeyPath));
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
                    File.WriteAllText(KeyPath, rsa.ToXmlString(true));
                }
                return rsa;
            }
        }

        /// <summary>
        /// "VLA1-" and the base64 of "machine id|public key XML".
        /// </summary>
        public static string GetActivationRequest()
        {
            using (var rsa = LoadKey())
                return "VLA1-" + Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseManager.GetMachineId() + "|" + rsa.ToXmlString(false)));
        }

        public static string SignProofBase64(string text)
        {
            using (var rsa = LoadKey())
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text ?? ""), CryptoConfig.MapNameToOID("SHA256")));
        }
    }
}
