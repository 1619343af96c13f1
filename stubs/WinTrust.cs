// Stand-in for Windows' WinVerifyTrust (wintrust.dll), which this machine lacks: built in place
// of lib/cipherlib/WinTrust.cs off Windows. It trusts only a file whose SHA-256 is listed in
// trusted.sha256 beside the program (written by the stubs build for the stand-in libraries).
using System;
using System.IO;
using System.Linq;

namespace cipherlib
{
    internal static class WinTrust
    {
        public static bool VerifyFile(string path)
        {
            string list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trusted.sha256");
            if (!File.Exists(list))
                return false;
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(path))
                hash = Hash.ToHex(sha.ComputeHash(stream));
            return File.ReadAllLines(list).Any(line => line.Split(' ')[0].Equals(hash, StringComparison.OrdinalIgnoreCase));
        }
    }
}
