using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using logmanager;

namespace ProcessManager
{
    public static class ProcessUtil
    {
        /// <summary>
        /// Starts a program. Returns its exit code when waitForExit is set, else its process ID;
        /// -100 when the user cancels the elevation prompt and -1 when the start fails.
        /// </summary>
        public static int ExecuteProcess(string fileName, string arguments, bool waitForExit, bool useShellExecute, bool runAsAdmin)
        {
            try
            {
                var info = new ProcessStartInfo(fileName, arguments ?? "") { UseShellExecute = useShellExecute || runAsAdmin };
                if (runAsAdmin)
                    info.Verb = "runas";
                using (var process = Process.Start(info))
                {
                    if (process == null)
                        return 0;
                    if (!waitForExit)
                        return process.Id;
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return -100;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "ExecuteProcess failed for " + fileName + ": " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Starts a program without blocking and returns its exit code, or its process ID when
        /// waitForExit is false; -1 when the start fails.
        /// </summary>
        public static async Task<int> ExecuteProcessAsync(string fileName, string arguments, bool showWindow = false, bool waitForExit = true)
        {
            try
            {
                var info = new ProcessStartInfo(fileName, arguments ?? "")
                {
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow,
                    WindowStyle = showWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                };
                using (var process = Process.Start(info))
                {
                    if (!waitForExit)
                        return process.Id;
                    await WaitForExitAsync(process);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "ExecuteProcessAsync failed for " + fileName + ": " + ex.Message);
                return -1;
            }
        }

        public static Task WaitForExitAsync(Process process)
        {
            return Task.Run(() => process.WaitForExit());
        }

        public static bool TerminateProcessID(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                {
                    process.Kill();
                    return process.WaitForExit(10000);
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "TerminateProcessID failed for " + processId + ": " + ex.Message);
                return false;
            }
        }

        public static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// The ID of a running ScreenConnect client, or -1 when none runs.
        /// </summary>
        public static int IsSCProcessRunning()
        {
            var process = Process.GetProcessesByName("ScreenConnect.WindowsClient").FirstOrDefault();
            return process?.Id ?? -1;
        }

        public static string GetCommandLineOfProcess(int processId)
        {
            return wmilb.WmiManager.WmiGetProcessCommandLine(processId);
        }

        /// <summary>
        /// True while the Windows installer runs, which is how an upgrade stops the service.
        /// </summary>
        public static bool IsStoppedByInstaller()
        {
            return IsProcessRunning("msiexec");
        }
    }

    /// <summary>
    /// Listed among the pipe's searchable types; it has no members of its own yet.
    /// </summary>
    public static class ProcessExtensions
    {
    }
}
