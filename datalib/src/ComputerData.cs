/*
 * Process-wide, mutable facts about the local machine, held as static properties that other code
 * sets and reads; all start empty or zero except the machine name, which is read from
 * Environment.MachineName once, on first use of the class.
 */
using System;
using System.Windows.Forms;

namespace datalib {
    public static class ComputerData {
        public static string CurrentOS { get; set; } = "";
        public static string CurrentOSWithVersion { get; set; } = "";
        public static string ComputerName { get; set; } = Environment.MachineName;
        public static string InstalledAntivirus { get; set; } = "";

        public static int Pending_Windows_Updates { get; set; } = 0;

        public static int Pending_Software_Updates { get; set; } = 0;
        public static string deviceLanguage { get; set; } = "";
        public static string connectedADDomain { get; set; } = "";
        public static string systemUptime { get; set; } = "";
        public static string systemCPU { get; set; } = "";
        /// <summary>
        /// The string two lines below is set separately rather than derived from this value, so
        /// code changing one must change both to keep them in step.
        /// </summary>
        public static long systemMemory { get; set; } = 0;
        public static string systemMemoryGB { get; set; } = "";
        public static string systemManifacturer { get; set; } = "";
        public static string systemModel { get; set; } = "";
    }
}
