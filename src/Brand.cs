/*
 * Holds compile-time product constants and an RSA public key in XML form; no code runs here, and
 * because these are const fields their values are copied into every caller when it is compiled.
 */
using System;
using System.Security.Cryptography;

namespace VelriNia
{
    public static class VehicleLinkProduct
    {
        public const string Name = "VehicleLink";
        public const string FullName = "VehicleLink";
        public const string Version = "1.7.1.16";
        /// <summary>
        /// VersionLabel repeats Version with a leading V, and neither is computed from the other,
        /// so a version change has to edit both.
        /// </summary>
        public const string VersionLabel = "V1.7.1.16";
        public const string Company = "TalmeNia";
        public const string Email = "info@product.example";
        public const string Website = "https://product.example";
        /// <summary>
        /// The subscription client in this program builds its URLs from its own ApiBases list
        /// rather than from these host and port constants, so changing them here does not move
        /// those calls.
        /// </summary>
        public const string CloudHost = "product.example";
        public const string CloudHostFallback = "fallback.example";
        public const int CloudPort = 7443;
    }

    /// <summary>
    /// Öffentlicher RSA-Signaturschlüssel für VehicleLink-Releases.
    /// </summary>
    public static class VehicleLinkUpdateKey
    {
        /// <summary>
        /// XML key format with base64 Modulus and Exponent elements only and no private parts, so
        /// this key can verify signatures but cannot create them.
        /// </summary>
        public const string PublicKeyXml = @"<RSAKeyValue><Modulus>t8xMQKZrtsOtdCLcPUWjhDA52ixfS9hkgBR05R+rGypcfppS3fyUgukDeX6BvNlxhvTJwrkLy7pbok3Zb+kSn/woJtLEWho6HM6/20MIYKzoXDFfjO7Thbqn813aySbFeANJ38MQxiFWtlEb6yxv5i0BG0xup4L5b1PLYM71IRmqaKD4+RjXBQH02o4ivRSulfOC8UML8FG+0WKTrLW4nPGYNh3nzDvJ7qUrolt4BywOjRcfOLon9FH0wKwbVwpLF7OYuCjC+JjCXtCS91R3TFlHgKPurLEzkOJbqh4ItLQAFPIsRQt5fbPGklzlqwxIIjMU7NU2dYjt3cpzkgZZrgxu13wK0vpBio8fRFQzdGKAtdfIn3rxO1twsrJxHCUFp0jLcpBx3gjuEkQkvNRhisLnCS+qLQ9htwE2js9lgdf6ozxIKWYmHyU7qeo5Wl4CixHyBpia5ucZ/D9Djx5jacq5yTxwtsq7zd7EkUHHxdCZBE0LKhlPtpV+eVF7Ti5h</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Nothing in this file derives the fingerprint from the key, so the two must be replaced
        /// together.
        /// </summary>
        public const string Fingerprint = "7546eec49cede7d62182e764ae4c4ad4";
    }
}
