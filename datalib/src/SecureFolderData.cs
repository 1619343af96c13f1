/*
 * Gathers the fixed settings of a secure folder kept as a virtual disk file, namely its size,
 * volume label, signature text and file paths, along with process-wide flags and a password.
 */
using Microsoft.Win32;
using System.IO;

namespace datalib {
    public static class SecureFolderData {
        public const string securefolder_volumelabel = "SecureFolder";
        /// <summary>
        /// Size in bytes: 524288000 = 500 × 1024 × 1024, that is 500 MiB.
        /// </summary>
        public const long securefolder_size = 524288000;
        public const string securefolder_VhdSignature = "conectix";

        /// <summary>
        /// Built once when the class is first used, from JalnoTecData.IGCommonDataFolder, so these
        /// paths do not follow any later change to that folder.
        /// </summary>
        public static readonly string securefolder_vhdpath = Path.Combine(JalnoTecData.IGCommonDataFolder, "_ELDENOR.dll");
        public static readonly string securefolder_keypath = Path.Combine(JalnoTecData.IGCommonDataFolder, "extra.ext");
        public static readonly string securefolder_conf = Path.Combine(JalnoTecData.IGCommonDataFolder, "sf.conf");
        public static readonly byte[] securefolder_recoverykeybytes = null;
        public static bool folderEnabled { get; set; } = false;
        public static bool folderMounted { get; set; } = false;
        public static bool protectionEnabled { get; set; } = false;

        public static bool rememberSecureFolderPassword { get; set; } = false;
        public static string SecureFolderPassword { get; set; } = "";
    }
}
