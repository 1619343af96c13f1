using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using logmanager;

namespace cipherlib
{
    /// <summary>
    /// Passwords kept on this machine, protected with the Windows data protection API for the
    /// current user.
    /// </summary>
    public static class PasswordSecurity
    {
        public enum EntropyOption { Shared, MachineSid, DisableEntropy }

        private static byte[] Entropy(EntropyOption option)
        {
            switch (option)
            {
                case EntropyOption.DisableEntropy:
                    return null;
                case EntropyOption.MachineSid:
                    string sid;
                    try
                    {
                        sid = WindowsIdentity.GetCurrent().User?.AccountDomainSid?.Value ?? Environment.MachineName;
                    }
                    catch
                    {
                        sid = Environment.MachineName;
                    }
                    return Encoding.UTF8.GetBytes(sid);
                default:
                    return Encoding.UTF8.GetBytes("ValneLin JalnoTec");
            }
        }

        public static string EncryptPassword(string password, EntropyOption option = EntropyOption.Shared)
        {
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy(option), DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "EncryptPassword failed: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The plain password, or "" when the text was not protected here with this option.
        /// </summary>
        public static string DecryptPassword(string encryptedPassword, EntropyOption option = EntropyOption.Shared)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedPassword), Entropy(option), DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "DecryptPassword failed: " + ex.Message);
                return "";
            }
        }

        public const int HashIterations = 10000;

        /// <summary>
        /// A salted PBKDF2-SHA256 hash as "iterations.salt.hash" (Base64), for the server to
        /// keep in place of the password; "" on failure.
        /// </summary>
        public static string HashPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return "";
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterations, HashAlgorithmName.SHA256))
                return $"{HashIterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(pbkdf2.GetBytes(32))}";
        }

        /// <summary>
        /// A PBKDF2-SHA256 hash (Base64) salted with this machine's entropy, so that equal
        /// passwords on one machine still hash alike for the advisor's reuse check; "" when empty.
        /// </summary>
        public static string HashPasswordForMachine(string password)
        {
            if (string.IsNullOrEmpty(password))
                return "";
            byte[] salt = Encoding.UTF8.GetBytes("ValneLin JalnoTec ").Concat(Entropy(EntropyOption.MachineSid)).ToArray();
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterations, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }
    }
}
