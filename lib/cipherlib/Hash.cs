using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace cipherlib
{
    public static class Hash
    {
        /// <summary>
        /// A random 128-bit value as a GUID string, used as a unique ID.
        /// </summary>
        public static string GenerateNonce()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text.
        /// </summary>
        public static string ComputeSha256Hash(string text)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Upper-case hex SHA-1 of the UTF-8 text, the form the leaked-password range API uses.
        /// </summary>
        public static string ComputeSha1Hash(string text)
        {
            using (var sha = SHA1.Create())
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).ToUpperInvariant();
        }

        internal static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
