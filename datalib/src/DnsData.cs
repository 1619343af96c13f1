using System.IO;

namespace datalib {
    public static class DnsData {
        /// <summary>
        /// Reading this loads JalnoTecData, so the filter file sits in the per-user roaming
        /// data folder.
        /// </summary>
        public static readonly string DnsFilterFile = Path.Combine(JalnoTecData.IGDataFolder, "filter.json");
        public static string PrimaryDNSServer { get; set; } = "";
        public static string SecondaryDNSServer { get; set; } = "";
        public static string lastAddedDomain { get; set; } = "";
        public static bool serverEnabled { get; set; } = false;
        public static readonly string DNSServiceName = "JalnoTec DNS Service";
    }
}
