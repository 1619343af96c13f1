/*
 * Keeps process-wide status about an external client service as static, settable properties, with
 * its process name and identifier as constants; each property starts false or empty until other
 * code sets it.
 */
using System.Security.Cryptography;
using Microsoft.Win32;


namespace datalib {
    public class ScreenConnectData {
        public const string SCREENCONNECT_INDENTIFIER = "ScreenConnect";

        public const string SCREENCONNECT_PROCNAME = "ScreenConnect.ClientService";

        /// <summary>
        /// Static, so one value is shared by all callers, and nothing locks access to it.
        /// </summary>
        public static bool IsScreenConnectRunning { get; set; } = false;

        public static bool ScreenConnectWasRunLocally { get; set; } = false;

        public static bool ShowAsConnected { get; set; } = false;
        
        public static string lastCode { get; set; } = "";

        public static string LastCheckedSessionId { get; set; } = "";


        public static string LastConnectedAgents { get; set; } = "";
    }
}
