using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using logmanager;

namespace cipherlib
{
    /// <summary>
    /// AES-256 file encryption. The key is the password's PBKDF2 key, or with an empty password
    /// the key kept in the key file. An encrypted file starts with a marker and its IV.
    /// </summary>
    public static class FileEncryptor
    {
        private static readonly byte[] Marker = Encoding.ASCII.GetBytes("JTENC1");
        private static readonly byte[] KeyFileEntropy = Encoding.UTF8.GetBytes("ValneLin JalnoTec key");

        /// <summary>
        /// A 256-bit key derived from the random text with a random salt.
        /// </summary>
        public static byte[] GenerateStrongKey(string random)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(random, salt, 100000, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Writes the key protected for this machine, so the file is of no use elsewhere.
        /// </summary>
        public static bool SaveKeyToFile(string path, byte[] key)
        {
            try
            {
                File.WriteAllBytes(path, ProtectedData.Protect(key, KeyFileEntropy, DataProtectionScope.LocalMachine));
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "SaveKeyToFile failed: " + ex.Message);
                return false;
            }
        }

        private static byte[] GetKey(string password, string keyPath)
        {
            if (!string.IsNullOrEmpty(password))
            {
                using (var pbkdf2 = new Rfc2898DeriveBytes(password, KeyFileEntropy, 100000, HashAlgorithmName.SHA256))
                    return pbkdf2.GetBytes(32);
            }
            return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), KeyFileEntropy, DataProtectionScope.LocalMachine);
        }

        private static bool HasMarker(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                byte[] head = new byte[Marker.Length];
                return stream.Read(head, 0, head.Length) == head.Length && Convert.ToBase64String(head) == Convert.ToBase64String(Marker);
            }
        }

        /// <summary>
        /// Encrypts inputPath into outputPath, which may be the same file. An already encrypted
        /// file is left as it is.
        /// </summary>
        public static bool EncryptFile(string inputPath, string outputPath, string password, string keyPath)
        {
            string tempPath = outputPath + ".tmp";
            try
            {
                if (HasMarker(inputPath))
                    return false;
                using (var aes = Aes.Create())
                {
                    aes.Key = GetKey(password, keyPath);
                    aes.GenerateIV();
                    using (var input = File.OpenRead(inputPath))
                    using (var output = File.Create(tempPath))
                    {
                        output.Write(Marker, 0, Marker.Length);
                        output.Write(aes.IV, 0, aes.IV.Length);
                        using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            input.CopyTo(crypto);
                    }
                }
                Replace(tempPath, outputPath);
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "EncryptFile failed: " + ex.Message);
                File.Delete(tempPath);
                return false;
            }
        }

        /// <summary>
        /// Decrypts inputPath into outputPath, which may be the same file. False when the file is
        /// not encrypted or the key is wrong; the file is then left as it was.
        /// </summary>
        public static bool DecryptFile(string inputPath, string outputPath, string password, string keyPath)
        {
            string tempPath = outputPath + ".tmp";
            try
            {
                if (!HasMarker(inputPath))
                    return false;
                using (var aes = Aes.Create())
                {
                    aes.Key = GetKey(password, keyPath);
                    using (var input = File.OpenRead(inputPath))
                    {
                        input.Position = Marker.Length;
                        byte[] iv = new byte[aes.BlockSize / 8];
                        input.Read(iv, 0, iv.Length);
                        aes.IV = iv;
                        using (var output = File.Create(tempPath))
                        using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                            crypto.CopyTo(output);
                    }
                }
                Replace(tempPath, outputPath);
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "DecryptFile failed: " + ex.Message);
                File.Delete(tempPath);
                return false;
            }
        }

        private static void Replace(string tempPath, string outputPath)
        {
            File.Delete(outputPath);
            File.Move(tempPath, outputPath);
        }
    }
}
