using System.Linq;
using cipherlib;
using datalib;

namespace JalnoTec.Classes
{
    public static class PasswordVulnerabilities
    {
        /// <summary>
        /// 0 for an empty or common password, else one point for each of: 8 characters, 12
        /// characters, upper and lower case, a digit, another character (at most 5). A vault
        /// password is decrypted first.
        /// </summary>
        public static int CheckPasswordStrength(string pwd, bool needdecrypting)
        {
            string password = needdecrypting ? PasswordSecurity.DecryptPassword(pwd, PasswordSecurity.EntropyOption.Shared) : pwd;
            if (string.IsNullOrEmpty(password) || PasswordManagerData.CommonPasswords.Contains(password))
                return 0;
            int score = 0;
            if (password.Length >= 8) score++;
            if (password.Length >= 12) score++;
            if (password.Any(char.IsUpper) && password.Any(char.IsLower)) score++;
            if (password.Any(char.IsDigit)) score++;
            if (password.Any(c => !char.IsLetterOrDigit(c))) score++;
            return score;
        }

        /// <summary>
        /// How often the password appears in known leaks (the vault's range query); -1 when that
        /// cannot be told.
        /// </summary>
        public static int GetPasswordLeakCount(string pwd, bool needdecrypting)
        {
            string password = needdecrypting ? PasswordSecurity.DecryptPassword(pwd, PasswordSecurity.EntropyOption.Shared) : pwd;
            try
            {
                return httplib.PasswordManager.GetPasswordLeakCountAsync(password).GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                logmanager.Logfunctions.Log("WARN", "Leak check failed: " + ex.Message);
                return -1;
            }
        }
    }
}
