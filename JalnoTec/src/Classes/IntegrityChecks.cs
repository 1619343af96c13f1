using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace JalnoTec.Classes
{
    public static class IntegrityChecks
    {
        /// <summary>
        /// Returns false at the first listed DLL whose hash differs. Unlisted DLLs are only logged.
        /// Returns true if at least one DLL was read, so an empty folder or all-unreadable files
        /// give false.
        /// </summary>
        public static bool CheckIntegrity()
        {
            // Example: Check if key DLLs are present and haven’t been tampered with
            var dllFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll");

            // Dictionary of assembly names → expected SHA-256 “signature” or public key
            // You’d typically store these securely, not hard-code them.
            Dictionary<string, string> knownGoodHashes = new Dictionary<string, string>
            {
                { "example.dll", "3F6AD7C..." },
            };

            bool checkedAny = false;

            foreach (var dll in dllFiles)
            {
                try
                {
                    // 1) Check file hash
                    string fileName = Path.GetFileName(dll);
                    // The hash is computed for every DLL, including those not in the table.
                    string fileHash = ComputeSHA256(dll);

                    if (knownGoodHashes.TryGetValue(fileName, out string expectedHash))
                    {
                        // ComputeSHA256 returns uppercase hex without dashes. The case-insensitive
                        // comparison lets lowercase table entries match too.
                        if (!string.Equals(fileHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"Assembly {fileName} failed integrity check (tampered or modified).");
                            return false;
                        }
                    }
                    else
                    {
                        // Not in the known list; handle as unknown or skip
                        Console.WriteLine($"No precomputed hash found for {fileName}. Skipping check.");
                    }

                    // This is also set for unlisted DLLs, so a true result does not mean any hash
                    // was compared.
                    checkedAny = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error checking {Path.GetFileName(dll)}: {ex.Message}");
                }
            }

            return checkedAny;
        }


        /// <summary>
        /// Computes SHA-256 of the specified file.
        /// </summary>
        private static string ComputeSHA256(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(fs);
                return BitConverter.ToString(hashBytes).Replace("-", ""); // uppercase hex
            }
        }
    }
}
