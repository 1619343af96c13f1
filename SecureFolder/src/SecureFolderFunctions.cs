/*
 * Implements the user-facing secure folder actions on top of SecureFolderCore: creating or
 * deleting the image, mounting and unmounting it, and switching password protection on or off.
 * Integer-returning methods give 1 for success, 0 for a rejected password and -1 when the action
 * cannot proceed. The password is kept encrypted by PasswordSecurity in the folderpwdhash registry
 * value, with a copy in securefolder_conf for recovery. validateProtectionPassword decrypts that
 * value to compare it. Protection is set up in two steps: setProtectionPassword creates the
 * recovery and working key files and stores the password, then protectSecureFolder(true) encrypts
 * the image with that key file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using cipherlib;
using datalib;
using FileManager;
using logmanager;
using registrylib;
using SessionManager;
using static datalib.SecureFolderData;

namespace SecureFolder
{
    public static class SecureFolderFunctions
    {
        //enabling - when true the operation is creating or mounting the VHD
        //       - when false the operation is unmounting the VHD and deleting
        public static async Task<int> enableSecureFolder(bool enable,string password = "")
        {
            // Creating treats an existing image as success and only sets folderEnabled; CreateVhd
            // runs only when no file exists yet.
            if (enable)
            {
                if (!SecureFolderCore.CheckIfVHDExists())
                {
                    if (SecureFolderCore.CreateVhd())
                    {
                        Logfunctions.Log("DEBUG", "Secure folder Created");
                        folderEnabled = true;
                        return 1;
                    }
                    else
                    {
                        Logfunctions.Log("ERROR", "Secure folder could not be created");
                        folderEnabled = false;
                        return -1;
                    }
                }
                else
                {
                    folderEnabled = true;
                    return 1;
                }
            }
            else
            {
                if (SecureFolderCore.CheckIfVHDExists())
                {
                    // When the folder is protected, deleting it needs the correct password; a
                    // mismatch returns 0 before anything changes.
                    if (protectionEnabled)
                    {
                        if (!await validateProtectionPassword(password))
                        {
                            return 0;
                        }
                    }

                    // The image is detached before deletion; with protection on, UnMountVhd
                    // re-encrypts it just before it is deleted.
                    if (SecureFolderCore.isAttached())
                    {
                        Logfunctions.Log("DEBUG", "Secure folder is attached, cannot be deleted while mounted, we are unmounting");
                        SecureFolderCore.UnMountVhd();
                    }

                    // DeleteVhd also removes the key file and every protection setting, so success
                    // is judged only by the image file being gone.
                    SecureFolderCore.DeleteVhd();

                    if (!SecureFolderCore.CheckIfVHDExists())
                    {
                        folderEnabled = false;
                        Logfunctions.Log("DEBUG", "Secure Folder deleted");
                        return 1;
                    }
                    else
                    {
                        Logfunctions.Log("ERROR", "Secure folder could not be deleted");
                        return -1;
                    }
                }
                else
                {
                    //we cannot delete a folder that doesnt exist!
                    return -1;
                }
            }
        }

        /// <summary>
        /// Returns -1 when no image exists, 0 on a wrong password and 1 otherwise; a protected
        /// mount needs a correct password unless an earlier validation set
        /// rememberSecureFolderPassword, and it needs SecureFolderPassword as filled by
        /// checkProtectionPassword, checkProtectionStatus or setProtectionPassword.
        /// </summary>
        public static async Task<int> mountSecureFolder(bool mount, string password = "", bool remember = false)
        {
            if (!SecureFolderCore.CheckIfVHDExists())
            {
                Logfunctions.Log("WARN", "Secure folder cannot be mounted, as it does not exist");
                return -1;
            }

            if (mount)
            {
                if (protectionEnabled)
                {
                    //check if the remember password option is selected
                    if (!rememberSecureFolderPassword)
                    {
                        // remember is stored only after the password matches.
                        if (!await validateProtectionPassword(password, remember))
                        {
                            return 0;
                        }
                    }

                    if (string.IsNullOrEmpty(SecureFolderData.SecureFolderPassword))
                    {
                        Logfunctions.Log("WARN", "Secure folder cannot be mounted, as protection is enabled but decryption password cannot be found");
                        return -1;
                    }


                    // MountVhd decrypts the image first when it does not read as a plain VHD.
                    SecureFolderCore.MountVhd();

                    folderMounted = true;
                    return 1;
                }
                else
                {
                    SecureFolderCore.MountVhd();

                    folderMounted = true;
                    return 1;
                }
            }
            else
            {
                // Unmounting returns 1 even when nothing was attached; only a disk attached
                // through SecureFolderCore is detached.
                if (SecureFolderCore.isAttached())
                {
                    SecureFolderCore.UnMountVhd();
                }
                folderMounted = false;
                return 1;
            }
        }

        /// <summary>
        /// Loads the stored encrypted password into SecureFolderPassword. If the registry value is
        /// missing while protection is on, the copy in securefolder_conf is written back to the
        /// registry and used. It returns false when neither source gives a value or the registry
        /// write fails.
        /// </summary>
        public static async Task<bool> checkProtectionPassword()
        {
            //get the protection password for the secure folder (from registry or appdata)
            string SecureFolderhash = SecureFolderCore.getPwdHash();

            if (!string.IsNullOrEmpty(SecureFolderhash))
            {
                SecureFolderData.SecureFolderPassword = SecureFolderhash;
                return true;
            }
            else
            {
                if (protectionEnabled)
                {
                    Logfunctions.Log("ERROR", "Protection enabled but folderpwdhash not found in registry, trying to recover from appdata");
                    //if not found, try recovering the data stored in appdata for the folder
                    Logfunctions.Log("DEBUG", "Trying to recover folderpwdhash from appdata");
                    string hashfromfile = FileWriteRead.ReadFromFile(securefolder_conf);

                    if (!string.IsNullOrEmpty(hashfromfile) && registrylib.Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash", hashfromfile))
                    {
                        SecureFolderData.SecureFolderPassword = hashfromfile;
                        return true;
                    }

                    return false;
                }

                return false;
            }
        }

        /// <summary>
        /// Stores the password, encrypted with machine-SID entropy, in securefolder_conf and the
        /// registry after a recovery key has been saved. It neither encrypts the image nor sets
        /// protectionEnabled; protectSecureFolder(true) needs the key file created here.
        /// </summary>
        public static async Task<bool> setProtectionPassword(string password)
        {
            // Encrypt the secure folder password with the machine account added encryption
            string encryptedFolderPassword = PasswordSecurity.EncryptPassword(password, PasswordSecurity.EntropyOption.MachineSid);

            if (string.IsNullOrEmpty(encryptedFolderPassword))
            {
                return false;
            }

            // The recovery key is made first, so a cancelled key save stores no password.
            if (!GenerateSecureFolderKey())
            {
                return false;
            }

            // The file copy is written before the registry value, so checkProtectionPassword can
            // recover from it even when the registry write below fails.
            FileWriteRead.WriteToFile(securefolder_conf, encryptedFolderPassword);

            if (registrylib.Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash", encryptedFolderPassword))
            {
                SecureFolderData.SecureFolderPassword = encryptedFolderPassword;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decrypts the stored value and compares it with the given text by exact, case-sensitive
        /// string equality; with no stored value, every password is rejected.
        /// </summary>
        public static async Task<bool> validateProtectionPassword(string password, bool remember = false)
        {
            //check the hash and password
            string hash = SecureFolderCore.getPwdHash();

            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }

            var pwd = PasswordSecurity.DecryptPassword(hash, PasswordSecurity.EntropyOption.MachineSid);

            if (password != pwd)
            {
                Logfunctions.Log("DEBUG", "An Incorrect password was presented for the Secure Folder action");
                return false;
            }

            // Only a successful match updates the remember flag, which then lets mountSecureFolder
            // and protectSecureFolder skip the password check.
            rememberSecureFolderPassword = remember;

            return true;
        }

        /// <summary>
        /// Reports protection as on when both the image and a stored password exist, and sets
        /// protectionEnabled and SecureFolderPassword; it never clears protectionEnabled, so a
        /// false result leaves any earlier value in place.
        /// </summary>
        public static async Task<bool> checkProtectionStatus()
        {
            var pwdHash = SecureFolderCore.getPwdHash();

            if (SecureFolderCore.CheckIfVHDExists() && !string.IsNullOrEmpty(pwdHash))
            {
                protectionEnabled = true;

                if (!string.IsNullOrEmpty(pwdHash))
                {
                    SecureFolderPassword = pwdHash;
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 1 on success, 0 for a wrong password when unprotecting and -1 otherwise.
        /// </summary>
        public static async Task<int> protectSecureFolder(bool protect, string password = "")
        {
            if (!SecureFolderCore.CheckIfVHDExists())
            {
                Logfunctions.Log("WARN", "Secure folder cannot be protected, as it does not exist");
                return -1;
            }

            if (protect)
            {
                if (!File.Exists(securefolder_keypath))
                {
                    Logfunctions.Log("WARN", "Secure folder cannot be protected, as keyfile does not exist");
                    return -1;
                }

                // Encryption happens only on a detached image that still reads as a plain VHD; an
                // attached or already encrypted image falls through to -1.
                if (!SecureFolderCore.isAttached() && SecureFolderCore.IsValidVhd())
                {
                    SecureFolderCore.EncryptVHD();
                    protectionEnabled = true;

                    Logfunctions.Log("DEBUG", "Secure folder protected");
                    return 1;
                }
            }
            else
            {
                // The password check is skipped when an earlier validation asked for the password
                // to be remembered.
                if (!rememberSecureFolderPassword)
                {
                    if (!await validateProtectionPassword(password))
                    {
                        return 0;
                    }
                }

                // RemoveProtection decrypts with this key file, so without it -1 is returned and
                // nothing changes.
                if (!File.Exists(securefolder_keypath))
                {
                    Logfunctions.Log("WARN", "Secure folder cannot be unprotected, as password was not presented");
                    return -1;
                }

                // RemoveProtection decrypts when needed before clearing the settings; 1 is
                // returned even when it changed nothing because decryption failed.
                SecureFolderCore.RemoveProtection();
                
                Logfunctions.Log("DEBUG", "Secure folder unprotected");
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Builds one key from 32 random bytes, Base64-encoded into 44 characters and passed to
        /// GenerateStrongKey. The user is then asked where to save a recovery copy, and only after
        /// that copy is saved is the same key written to securefolder_keypath. A cancelled dialog,
        /// a failed save or any exception returns false.
        /// </summary>
        public static bool GenerateSecureFolderKey()
        {
            try
            {
                byte[] randomBytes = new byte[32];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    rng.GetBytes(randomBytes);
                }

                // Convert to a string
                string random = Convert.ToBase64String(randomBytes);

                byte[] keybytes = cipherlib.FileEncryptor.GenerateStrongKey(random);

                //run the dialog on its own STA thread
                bool success = false;

                // SaveFileDialog needs a single-threaded apartment, so it runs on a dedicated STA
                // thread; the lambda sets success, which is read after Join blocks the caller
                // until the dialog closes.
                Thread dialogThread = new Thread(() =>
                {
                    using (var fileDialog = new System.Windows.Forms.SaveFileDialog())
                    {
                        string today = DateTime.Now.ToString("yyyyMMdd");
                        fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        fileDialog.Filter = "Key Files (*.key)|*.key|All Files (*.*)|*.*";
                        // The suggested name is today's date as yyyyMMdd followed by
                        // "_recovery.key", placed in the user's Documents folder.
                        fileDialog.FileName = today + "_recovery.key";

                        if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            success = FileEncryptor.SaveKeyToFile(fileDialog.FileName, keybytes);
                        }
                        else
                        {
                            success = false;
                            Logfunctions.Log("ERROR", "User closed recovery file dialog window without saving, operation cancelled for safety");
                        }
                    }
                });
                dialogThread.SetApartmentState(ApartmentState.STA);
                dialogThread.Start();
                dialogThread.Join();

                if (!success)
                {
                    return false;
                }

                if (FileEncryptor.SaveKeyToFile(securefolder_keypath, keybytes))
                {
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in GenerateSecureFolderKey: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Both branches call OpenMountedDrive, which finds the drive by volume label rather than
        /// through the SecureDisk handle, so a drive mounted outside this process is opened as
        /// well.
        /// </summary>
        public static void openSecureFolder()
        {
            if (SecureFolderCore.isAttached())
            {
                SecureFolderCore.OpenMountedDrive();
            }
            else
            {
                SecureFolderCore.OpenMountedDrive();
            }
        }
    }
}
