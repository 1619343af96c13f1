/*
 * Shared window and notification state held in static members: tray and minimize status, toast,
 * popup, sound and snooze toggles, the admin-rights flag, and the last ping and scan log.
 */
using System.IO;
using System;
using System.Windows.Forms;

namespace datalib {
    public static class InitializedForms {
        public static bool infallbackHtml { get; set; } = true;
        public static Form TestFrm { get; set; }
        public static bool isTrayIconInit { get; set; } = false;
        /// <summary>
        /// Kept as text, with "0" as its starting value rather than an empty string.
        /// </summary>
        public static string fallbackError { get; set; } = "0";
        public static bool frmMainMinimized { get; set; } = false;
        public static bool disableToastNotifications { get; set; } = false;
        public static bool disablePopups { get; set; } = false;
        public static bool lastSoundSetting { get; set; } = false;
        public static bool disableSound { get; set; } = false;
        public static bool hasAdminRights { get; set; } = false;
        public static bool snoozeMessages { get; set; } = false;
        public static long lastPing { get; set; } = 0;
        public static string lastSystemScanLog = "";
        /// <summary>
        /// Resolved once, on first use of the class, to a file directly in the user's roaming
        /// application data folder, outside any program subfolder.
        /// </summary>
        public static string backupEmailFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "client_email.txt");
        public static bool useBackEmailFile = false;
    }
}
