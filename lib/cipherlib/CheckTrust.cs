using System;
using System.IO;

namespace cipherlib
{
    public static class CheckTrust
    {
        /// <summary>
        /// True when the file beside this program carries a valid Authenticode signature whose
        /// chain the system trusts.
        /// </summary>
        public static bool IsDllSignedAndTrusted(string fileName)
        {
            string path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            return File.Exists(path) && WinTrust.VerifyFile(path);
        }
    }
}
