/*
 * Manages the secure folder's disk image at securefolder_vhdpath: it creates the image as a
 * dynamic VHD with one NTFS volume labelled "SecureFolder", attaches and detaches it through the
 * SecureDisk handle, and encrypts or decrypts the file in place with the key file at
 * securefolder_keypath. A file whose footer starts with the VHD signature counts as unencrypted.
 * So IsValidVhd decides whether MountVhd must decrypt first and whether UnMountVhd may re-encrypt
 * afterwards. Attachment state lives only in SecureDisk, which AttachDisk must open before
 * isAttached or DetachedDisk report anything. resetProtectionVars clears the protection settings
 * shared through SecureFolderData.
 */
using cipherlib;
using datalib;
using DiscUtils.Ntfs;
using DiscUtils.Vhd;
using DiscUtils;
using FileManager;
using logmanager;
using Microsoft.Win32;
using registrylib;
using System.Security.Cryptography;
using System.Text;
using System;
using static datalib.SecureFolderData;
using Disk = DiscUtils.Vhd.Disk;
using System.Windows.Forms;
using System.IO;
using DiscUtils.Partitions;
using System.Threading.Tasks;

namespace SecureFolder
{
    public static class SecureFolderCore
    {
        /// <summary>
        /// Handle for the image opened by this class; null until AttachDisk runs and again after
        /// DetachedDisk, so isAttached reports false while it is null even if the image is mounted
        /// some other way.
        /// </summary>
        private static VirtualDisk SecureDisk;

        public static bool CheckIfVHDExists()
        {
            if (!File.Exists(securefolder_vhdpath))
            {
                return false;
            }
            return true;
        }

        public static bool CreateVhd()
        {
            try
            {
                // Create a new dynamic VHD
                using (FileStream vhdStream = File.Create(securefolder_vhdpath))
                {
                    // Initialize the dynamic VHD
                    var disk = Disk.InitializeDynamic(vhdStream, DiscUtils.Streams.Ownership.None, securefolder_size); // 500MB in bytes

                    // Initialize a partition on the VHD
                    DiscUtils.Partitions.BiosPartitionTable.Initialize(disk, DiscUtils.Partitions.WellKnownPartitionType.WindowsNtfs);

                    // Get the logical volumes of the disk
                    VolumeManager volumeManager = new VolumeManager(disk);
                    // A freshly initialised BIOS table with a single NTFS partition yields one
                    // logical volume, so index 0 is the partition just made; its "SecureFolder"
                    // label is what OpenMountedDrive searches for later.
                    var logicalVolume = volumeManager.GetLogicalVolumes()[0]; // First logical volume in the VHD

                    // Initialize file system on the VHD
                    NtfsFileSystem.Format(logicalVolume, "SecureFolder");
                }

                // Success is judged only by the file being present and non-empty once the stream
                // has closed.
                if (File.Exists(securefolder_vhdpath) && new FileInfo(securefolder_vhdpath).Length > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Failed to CreateVHD (SecureFolder) - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Removes the image and its key file, then clears the protection settings; an exception
        /// from either delete is logged and skips the steps after it, including
        /// resetProtectionVars.
        /// </summary>
        public static void DeleteVhd()
        {
            try
            {
                File.Delete(securefolder_vhdpath);
                File.Delete(securefolder_keypath);
                resetProtectionVars();
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Could not delete the secure folder VHD file: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes any previous handle before replacing it, so at most one handle is held at a time.
        /// </summary>
        private static void OpenDisk()
        {
            if (SecureDisk != null)
                SecureDisk.Close();

            SecureDisk = new VirtualDisk(securefolder_vhdpath);
            SecureDisk.Open();
        }

        private static void CloseDisk()
        {
            if (SecureDisk != null)
            {
                SecureDisk.Close();
                SecureDisk = null;
            }
        }

        /// <summary>
        /// Attaches with default options and confirms the result by asking the handle for its
        /// attached path.
        /// </summary>
        private static bool AttachDisk()
        {
            OpenDisk();

            if (SecureDisk == null)
                return false;

            SecureDisk.Attach(VirtualDiskAttachOptions.None);

            return isAttached();
        }

        /// <summary>
        /// With no handle it returns false without detaching; otherwise it detaches and CloseDisk
        /// clears SecureDisk, so the closing isAttached call also returns false, and callers read
        /// false as detached.
        /// </summary>
        public static bool DetachedDisk()
        {
            if (SecureDisk == null)
                return false;

            SecureDisk.Detach();
            CloseDisk();

            return isAttached();
        }

        public static bool isAttached()
        {
            if (SecureDisk == null)
                return false;

            try
            {
                // An open handle with an empty attached path is treated as not attached.
                if (string.IsNullOrEmpty(SecureDisk.GetAttachedPath()))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("INFO", $"Could not GetAttachedPath: {ex.Message}");
                return false;
            }
        }

        public static bool MountVhd()
        {
            if (CheckIfVHDExists())
            {
                if (!isAttached())
                {
                    // Decryption runs only when the file lacks the VHD signature, and the mount is
                    // abandoned if that decryption fails.
                    if (!IsValidVhd() && !DecryptVHD())
                    {
                        return false;
                    }

                    bool attach = AttachDisk();
                    if (attach == true)
                    {
                        return attach;
                    }
                    else
                    {
                        MessageBox.Show("There was an issue mounting the drive.",
                        "",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                        return attach;
                    }
                }
                else
                {
                    // An already attached image returns false, as does a missing one.
                    return false;
                }
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Re-encryption happens only after a detach, only when the file still reads as a plain
        /// VHD, and only while protectionEnabled is set; in any other case the file is left as it
        /// is.
        /// </summary>
        public static void UnMountVhd()
        {
            if (CheckIfVHDExists() && isAttached())
            {
                bool stillAttached = DetachedDisk();

                if (!stillAttached)
                {
                    if (IsValidVhd() && protectionEnabled)//if working dismounted VHD and protection is enabled
                    {
                        EncryptVHD();
                    }
                }
            }
        }

        public static bool IsValidVhd()
        {
            try
            {
                using (var stream = new FileStream(securefolder_vhdpath, FileMode.Open, FileAccess.Read))
                {
                    stream.Seek(-512, SeekOrigin.End); // VHD footer is the last 512 bytes
                    byte[] footer = new byte[8];
                    stream.Read(footer, 0, footer.Length);

                    // Check the VHD signature ("conectix")
                    string signature = Encoding.ASCII.GetString(footer);
                    // Any other leading bytes, such as those of an encrypted file, give false.
                    return signature == "conectix";
                }
            }
            catch (Exception ex)
            {
                // For this HResult the footer is never read and the file is reported as valid, so
                // callers treat it as an unencrypted VHD.
                if (ex.HResult == -2147024864)//in use by higher permission app
                {
                    Logfunctions.Log("DEBUG", "VHD in use by a higher permission");
                    return true;
                }
                else
                {
                    Logfunctions.Log("ERROR", $"Error checking VHD: {ex.Message} - {ex.HResult}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Encrypts the image in place, writing back to the same path, using the key file at
        /// securefolder_keypath.
        /// </summary>
        public static void EncryptVHD()
        {
            FileEncryptor.EncryptFile(securefolder_vhdpath,
                                      securefolder_vhdpath,
                                      "",
                                      securefolder_keypath);
        }

        /// <summary>
        /// Reverses EncryptVHD in place with the same key file; its result lets MountVhd and
        /// RemoveProtection stop when decryption fails.
        /// </summary>
        public static bool DecryptVHD()
        {
            return FileEncryptor.DecryptFile(securefolder_vhdpath,
                                     securefolder_vhdpath,
                                     "",
                                     securefolder_keypath);
        }

        public static void RemoveProtection()
        {
            // Because of short-circuit order, DecryptVHD runs only when the image is neither
            // attached nor already a plain VHD; if it fails, the key file and settings are kept.
            if (isAttached() || IsValidVhd() || DecryptVHD())
            {
                resetProtectionVars();
                return;
            }
        }

        /// <summary>
        /// Deletes the key file, clears the in-memory flags and password, removes the folderpwdhash
        /// registry value and deletes the config copy; once the value is gone, getPwdHash returns
        /// null and checkProtectionStatus reports no protection.
        /// </summary>
        public static void resetProtectionVars()
        {
            if (File.Exists(securefolder_keypath))
            {
                File.Delete(securefolder_keypath);
            }

            protectionEnabled = false;
            rememberSecureFolderPassword = false;
            SecureFolderPassword = "";

            registrylib.Regfunctions.DeleteRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash");
            if (File.Exists(securefolder_conf))
            {
                File.Delete(securefolder_conf);
            }
        }

        public static void OpenMountedDrive()
        {
            try
            {
                DriveInfo[] volumes = DriveInfo.GetDrives();

                foreach (var volume in volumes)
                {
                    // Matches the label given at format time in CreateVhd; the first ready fixed
                    // drive carrying it is opened in Explorer.
                    if (volume.IsReady && 
                        volume.DriveType == DriveType.Fixed &&
                        volume.VolumeLabel == "SecureFolder")
                    {
                        try
                        {
                            System.Diagnostics.Process.Start("explorer.exe", volume.Name);
                            return;
                        }
                        catch (Exception ex)
                        {
                            // After this error the loop keeps going, so the not-found message
                            // still follows unless another matching drive opens.
                            MessageBox.Show("Error opening secure folder.");
                            Logfunctions.Log("ERROR", $"Failed to open mounted VHD drive: {ex.Message}");
                        }
                    }
                }
                MessageBox.Show("Drive with volume label 'SecureFolder' not found.");
                Logfunctions.Log("ERROR", $"Drive with volume label 'SecureFolder' not found");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error accessing drives: " + ex.Message);
                Logfunctions.Log("ERROR", $"Error accessing drives: {ex.Message}");
            }
        }

        /// <summary>
        /// Encrypts only when the image exists, DetachedDisk returns false (which includes having
        /// no open handle), the file reads as a plain VHD and a password is stored; it contains no
        /// await, so it completes synchronously.
        /// </summary>
        public static async Task EncryptSecureFolderIfNeeded()
        {
            if (CheckIfVHDExists() &&
                !DetachedDisk() &&
                IsValidVhd() &&
                !string.IsNullOrEmpty(getPwdHash()))
            {
                EncryptVHD();
            }
        }

        /// <summary>
        /// Returns the encrypted password string stored in the current user's registry, or null
        /// when the value is absent.
        /// </summary>
        public static string getPwdHash()
        {
            if (Regfunctions.IsValueExisting(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash"))
            {
                return Regfunctions.GetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "folderpwdhash");
            }
            return null;
        }
    }
}
