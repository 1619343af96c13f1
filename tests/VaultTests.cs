/*
 * Tests the secure folder and the password vault through MainCallBackObject, with signed-in PRO
 * access set for each test. The current folder is moved to a fresh temp folder, so the S: drive is
 * a folder below it. Both the constructor and Dispose detach and delete the disk, so no test
 * starts with a disk left by another. One test creates, mounts, protects, reopens and removes the
 * folder; the other stores, reads, edits and deletes vault entries while a local server on port
 * 4483 answers leak lookups from a small password list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using cipherlib;
using datalib;
using JalnoTec.Classes;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SecureFolder;
using SessionManager.enums;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The secure folder and the password vault inside it, called as the page calls MainCallback,
    /// behind the FREE gate (each test sets the signed-in access itself).
    /// </summary>
    [Collection("Session")]
    public class VaultTests : IDisposable
    {
        private readonly MainCallBackObject app = new MainCallBackObject(null);
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Taken when the instance is built, before the constructor moves the current folder, so
        /// Dispose can put it back.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;

        public VaultTests()
        {
            User.UserStatus.IsLoggedIn = true;
            User.UserStatus.Expired = false;
            User.UserDeviceLicenceInfo.Access = "PRO";
            // The attached drive S: stands in a folder below the current one.
            Environment.CurrentDirectory = root;
            SecureFolderCore.DetachedDisk();
            SecureFolderCore.DeleteVhd();
        }

        public void Dispose()
        {
            SecureFolderCore.DetachedDisk();
            SecureFolderCore.DeleteVhd();
            Environment.CurrentDirectory = oldDirectory;
            User.UserStatus.IsLoggedIn = false;
            User.UserDeviceLicenceInfo.Access = "FREE";
        }

        [Fact]
        public async Task SecureFolderKeepsItsFilesAndOpensOnlyWithItsPassword()
        {
            Assert.Equal(1, await app.enableSecureFolder(true));
            Assert.True(await app.checkSecureFolderExist());
            Assert.Equal(1, await app.mountSecureFolder(true));
            Assert.True(await app.checkIfSecureFolderMounted());
            // While the folder is mounted, files go into the S: folder below the root; after
            // unmounting, the file is no longer there.
            File.WriteAllText(Path.Combine(root, "S:", "note.txt"), "kept");
            Assert.Equal(1, await app.mountSecureFolder(false));
            Assert.False(await app.checkIfSecureFolderMounted());
            Assert.False(File.Exists(Path.Combine(root, "S:", "note.txt")));

            // What setSecureFolderPassword stores, its recovery-key save dialog aside.
            registrylib.Regfunctions.AddRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash", PasswordSecurity.EncryptPassword("Fold3r!pw", PasswordSecurity.EntropyOption.MachineSid));
            // The key file and the registry hash written above are what make
            // checkIfSecureFolderProtected return true.
            Assert.True(FileEncryptor.SaveKeyToFile(SecureFolderData.securefolder_keypath, FileEncryptor.GenerateStrongKey("random")));
            Assert.True(await app.checkIfSecureFolderProtected());
            // Once protected, the disk file is no longer a valid VHD.
            Assert.Equal(1, await app.protectSecureFolder(true));
            Assert.False(SecureFolderCore.IsValidVhd(), "the protected disk is encrypted");

            // With the password not remembered, each mount below must be given it. A wrong one
            // gives 0 and leaves the folder unmounted.
            SecureFolderData.rememberSecureFolderPassword = false;
            Assert.Equal(0, await app.mountSecureFolder(true, "wrong"));
            Assert.False(await app.checkIfSecureFolderMounted());
            Assert.Equal(1, await app.mountSecureFolder(true, "Fold3r!pw"));
            // The file written before protection is still there after the disk is opened with the
            // right password.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "S:", "note.txt")));
            Assert.Equal(1, await app.mountSecureFolder(false));
            Assert.False(SecureFolderCore.IsValidVhd(), "detaching a protected disk encrypts it again");

            // Removing the folder also needs the password, and it fails with the wrong one.
            Assert.Equal(0, await app.enableSecureFolder(false, "wrong"));
            Assert.Equal(1, await app.enableSecureFolder(false, "Fold3r!pw"));
            Assert.False(await app.checkSecureFolderExist());
        }

        [Fact]
        public async Task VaultEntriesAreStoredEncryptedAndFoundByTheirId()
        {
            string leaked = Path.Combine(root, "leaked.txt");
            // password123 is listed twice and letmein once, so the leak count later read for
            // password123 is 2.
            File.WriteAllText(leaked, "password123\npassword123\nletmein\n");
            var leaks = ApiServer.RangeServer.Start(4483, leaked);
            // Points leak lookups at the local server; the finally block stops it and restores the
            // setting even when an assertion fails.
            Config.ManageConfiguration.UpdateMainAppConfiguration("leakRangeUrl", "http://127.0.0.1:4483/range/");
            try
            {
                Assert.Equal(1, await app.enableSecureFolder(true));
                Assert.Equal(1, await app.mountSecureFolder(true));

                Assert.True(await app.addNewPassword("Mail", "me@mail.example", "password123", "mail.example", "work"));
                var entry = (JObject)JArray.Parse(await app.getPasswordManagerData()).Single();
                // The stored Password is encrypted text that getDecryptedPassword turns back into
                // the plain one. The stored hash is neither empty nor a plain SHA-256 of the
                // password.
                Assert.NotEqual("password123", (string)entry["Password"]);
                Assert.Equal("password123", await app.getDecryptedPassword((string)entry["Password"]));
                Assert.Equal("leaked", (string)entry["BreachStatus"]);
                Assert.NotEqual(Hash.ComputeSha256Hash("password123"), (string)entry["PasswordHash"]);
                Assert.NotEmpty((string)entry["PasswordHash"]);

                // An entry the list skips stays in the file when the entries read are written back.
                var stored = JArray.Parse(File.ReadAllText(PasswordManagerData.PasswordManagerFile));
                // The first entry's status is changed to "Leaked" and an entry with an empty Title
                // is added. The listing shows one entry, yet the file still holds two after it.
                stored[0]["BreachStatus"] = "Leaked";
                stored.Add(new JObject { ["ID"] = Guid.NewGuid(), ["Title"] = "", ["Password"] = "kept" });
                File.WriteAllText(PasswordManagerData.PasswordManagerFile, stored.ToString());
                Assert.Single(JArray.Parse(await app.getPasswordManagerData()));
                Assert.Equal(2, JArray.Parse(File.ReadAllText(PasswordManagerData.PasswordManagerFile)).Count);
                // The stored encrypted value is passed with true, and plain text with false. The
                // leaked password scores 0 for strength, while the long mixed one scores 5 and has
                // no leaks.
                Assert.Equal(2, await app.getLeakedAmount((string)entry["Password"], true));
                Assert.Equal(0, await app.getPasswordStrength((string)entry["Password"], true));
                Assert.Equal(5, await app.getPasswordStrength("Str0ng&Longer!", false));
                Assert.Equal(0, await app.getLeakedAmount("Str0ng&Longer!", false));

                string id = (string)entry["ID"];
                // Editing by ID to a password not in the list turns the entry's status to clean.
                Assert.True(await app.editPassword(id, "Mail", "me@mail.example", "N3w&Better!pw", "mail.example", ""));
                entry = (JObject)JArray.Parse(await app.getPasswordManagerData()).Single();
                Assert.Equal("N3w&Better!pw", await app.getDecryptedPassword((string)entry["Password"]));
                Assert.Equal("clean", (string)entry["BreachStatus"]);
                // Deleting the same ID a second time returns false.
                Assert.True(await app.deletePassword(id));
                Assert.False(await app.deletePassword(id));
            }
            finally
            {
                leaks.Stop();
                Config.ManageConfiguration.UpdateMainAppConfiguration("leakRangeUrl", "https://api.pwnedpasswords.com/range/");
            }
        }
    }
}
