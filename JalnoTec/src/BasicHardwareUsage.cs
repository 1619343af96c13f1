/*
 * Reports CPU, memory and drive C usage as whole percentages for polling callers, and computes
 * each one on a thread-pool task. Any failure is logged and returned as 0, so 0 also stands for a
 * failed reading. The CPU path makes one attempt to repair the performance counters when their
 * registry data is rejected, and records that attempt in JalnoTecData.resetPerformanceTried.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using datalib;
using logmanager;
using ProcessManager;
using PipeComunicator;

namespace JalnoTec
{
    public static class BasicHardwareUsage
    {
        private const int MB_DIVISOR = 1048576; // Convert bytes to MB
        private const int GB_DIVISOR = 1073741824; // Convert bytes to GB

        public static async Task<int> GetCPULoad()
        {
            try
            {

                return await Task.Run(() =>
                {                    
                    // Ceiling rounds any fractional load up, so a load of 0.2 reads as 1 and only
                    // an exact 0 reads as 0.
                    return (int)Math.Ceiling(Classes.SystemPerformanceCounters.Instance.CpuCounter.NextValue());
                });
            }
            catch (Exception ex)
            {
                // Only the registry-read error message starts the repair, and only while the
                // shared flag is still false.
                if (!JalnoTecData.resetPerformanceTried && ex.Message.Contains("was read from the registry"))
                {
                    // The repair is tried once; later polls only return 0.
                    JalnoTecData.resetPerformanceTried = true;
                    string psScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Helpers", "repairPerfCounters.ps1");
                    // Without admin rights, the script path is sent over the named pipe for the
                    // listening side to run; with them, the script is run directly through
                    // PowerShellHelper.
                    if (!ProcessManager.ElevatedPrivileges.IsUserAdmin())
                    {
                        await PipeClient.SendFunctionToPipe("RunPowerShellScript", new string[] { psScriptPath }, "JalnoTecServicePipe");
                        return 0;
                    }
                    else
                    {
                        PowerShellHelper.RunPowerShellScript(psScriptPath);
                        return 0;
                    }
                }

                Logfunctions.Log("ERROR", "UpdateCPUUsageDisplay Error: " + ex.Message);
                return 0;
            }
        }

        public static async Task<int> GetRAMLoad()
        {
            try
            {

                return await Task.Run(() =>
                {
                    // The available-memory counter is read as megabytes, so systemMemory is
                    // divided down to megabytes to match it.
                    long totalPhysicalMemory = ComputerData.systemMemory / MB_DIVISOR;

                    float currentAvailableMemory = Classes.SystemPerformanceCounters.Instance.AvailableMemoryCounter.NextValue();
                    float currentAvailablePercentage = currentAvailableMemory / totalPhysicalMemory * 100;
                    // For example, 16384 MB total and 4096 MB available give 25% available and a
                    // load of 75.
                    return (int)Math.Round(100f - currentAvailablePercentage);
                });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "UpdateRAMUsageDisplay Error: " + ex.Message);
                return 0;
            }
        }

        public static async Task<int> GetDiskLoad()
        {
            try
            {

                return await Task.Run(() =>
                {
                    DriveInfo driveInfo = new DriveInfo("C");
                    long totalSize = driveInfo.TotalSize / GB_DIVISOR;
                    long freeSpace = driveInfo.TotalFreeSpace / GB_DIVISOR;
                    // Both sizes are truncated to whole gigabytes before the ratio is taken; for
                    // example, 476 GB total and 190 GB free give (476-190)/476*100 = 60.08, which
                    // rounds to 60.
                    return (int)Math.Round((((float)totalSize - freeSpace) / totalSize) * 100);
                });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "UpdateDISKUsageDisplay Error: " + ex.Message);
                return 0;
            }
        }
    }
}
