/*
 * Central names and paths for the client: a per-user roaming folder for settings, a machine-wide
 * folder for JSON snapshots of hardware, network, accounts, updates and services, temp-folder log
 * files, service and helper process names, and runtime flags. The readonly paths are computed once
 * when the class is first used, and the settable members start empty or false.
 */
using System;
using System.IO;

namespace datalib {
    public static class JalnoTecData {
        public static string IGversion { get; set; } = "";
        /// <summary>
        /// Static initializers run in declaration order, so this and the two folders below must
        /// stay above every field that combines with them; otherwise those fields would see null
        /// and Path.Combine would throw during type initialization.
        /// </summary>
        public static readonly string tempPath = Path.GetTempPath();

        public static readonly string IGDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValneLin JalnoTec");
        public static readonly string IGCommonDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValneLin JalnoTec");

        public static readonly string IGErrorLogFile = Path.Combine(tempPath, "IG-Errors.log");
        public static readonly string IGUpdaterLogFile = Path.Combine(tempPath, "IG-Updater.log");
        public static readonly string IGServiceLogFile = Path.Combine(tempPath, "IG-Service.log");

        public static readonly string IGMemoryLogFile = Path.Combine(tempPath, "IG-Memory.log");
        public static readonly string DNSServiceLogFile = Path.Combine(tempPath, "DNS-Service.log");

        /// <summary>
        /// Per-user, unlike the JSON files below, which live in the machine-wide common folder
        /// shared by all accounts.
        /// </summary>
        public static readonly string settingsFilePath = Path.Combine(IGDataFolder, "settings.json");
        public static readonly string hardwareInfoPath = Path.Combine(IGCommonDataFolder, "hardware.json");
        public static readonly string networkInfoPath = Path.Combine(IGCommonDataFolder, "network.json");
        public static readonly string operatingSystemInfo = Path.Combine(IGCommonDataFolder, "os.json");
        public static readonly string accountInfoPath = Path.Combine(IGCommonDataFolder, "useraccounts.json");
        public static readonly string UserAccountSecurityInfo = Path.Combine(IGCommonDataFolder, "useraccountsecurity.json");
        public static readonly string WindowsUpdateInfo = Path.Combine(IGCommonDataFolder, "windowsupdates.json");
        public static readonly string SystemEventsInfo = Path.Combine(IGCommonDataFolder, "systempowerevents.json");
        public static readonly string LoggedOnUsersInfo = Path.Combine(IGCommonDataFolder, "loggedonusers.json");
        public static readonly string SoftwareSecurityInfo = Path.Combine(IGCommonDataFolder, "softwaresecurity.json");
        public static readonly string ServicesInfo = Path.Combine(IGCommonDataFolder, "services.json");

        public static readonly string ServiceName = "JalnoTec Service";

        public static string verificationcode { get; set; } = "";
        public static string resetemail { get; set; } = "";

        public static string CEFDirectory { get; set; } = "CEF";
        public static readonly string CEFBrowserProcess = "CefSharp.BrowserSubprocess.exe";

        /// <summary>
        /// Element 0 of the command-line arguments is the program name as launched, which can
        /// differ from the base directory read on the next line.
        /// </summary>
        public static readonly string IGExePath = Environment.GetCommandLineArgs()[0];
        public static readonly string IGexeDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static bool useNetworkTimestamp { get; set; } = false;
        public static bool resetPerformanceTried { get; set; } = false;
        public static bool stopServiceOnExit { get; set; } = false;
        public static bool isExitFromTray { get; set; } = false;
    }
}
