/*
 * Holds the registry key path and the value names under it for login, device, secure folder and
 * chat settings, as shared string constants with no state or methods.
 */
using static Microsoft.Win32.Registry;

namespace datalib {
    public static class RegistryData {
        /// <summary>
        /// Subkey path only; the hive is chosen by the code that opens it.
        /// </summary>
        public const string ATCIGRegPath            = @"SOFTWARE\ValneLin JalnoTec";
        
        public const string autologin               = "autologin";
        public const string remember_login          = "remember_login";
        public const string loggedout               = "loggedout";
        public const string username                = "username";
        public const string const_password          = "password";
        public const string DeviceID                = "DeviceID";

        public const string folderpwdhash           = "folderpwdhash";
        public const string sfremember              = "sfremember";

        public const string chatid                  = "chatid";
    }
}
