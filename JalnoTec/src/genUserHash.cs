/*
 * Computes an HMAC-SHA256 of the input's ASCII bytes under a key fixed in the code and returns it
 * as 64 lowercase hex digits; non-ASCII characters become '?' before hashing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JalnoTec
{
    class genUserHash
    {
        public static string CreateHash(string input)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] key = encoding.GetBytes("HMAC_KEY_PLACEHOLDER");
            byte[] messageBytes = encoding.GetBytes(input);

            using (var hmacSHA256 = new HMACSHA256(key))
            {
                byte[] hashBytes = hmacSHA256.ComputeHash(messageBytes);
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }
    }
}
