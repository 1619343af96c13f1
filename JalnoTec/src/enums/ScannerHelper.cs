/*
 * Holds a plain data class describing one scheduled system scan task: every schedule setting is
 * kept as a string, and only lastPerformed is typed, as a DateTime.
 */
using System;

namespace JalnoTec.enums
{
    public static class ScannerHelper
    {
        public class SystemScanTask
        {
            public int Id { get; set; }
            #region Database Table Relations
            public string SystemscanTaskFrecuency { get; set; }
            public string SystemscanTaskOnday { get; set; }
            public string SystemscanTaskTime { get; set; }
            public string SystemscanTaskCleantype { get; set; }
            public string SystemscanTaskAutoclean { get; set; }
            public DateTime lastPerformed { get; set; }
            #endregion
        }
    }
}
