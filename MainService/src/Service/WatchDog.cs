/*
 * Makes sure a Windows scheduled task exists and is enabled to restart the service, and removes
 * two older ones. After a 5 second delay it queries and edits tasks through the helper; any error
 * is logged and swallowed.
 */
using System;
using System.Threading.Tasks;

namespace Service
{
    /// <summary>
    /// Keeps a single watchdog task. "JalnoTec Service Check" and "JalnoTec Service Check
    /// 2" are removed, and "JalnoTec Service Check 3" is created or re-enabled.
    /// </summary>
    internal static class WatchDog
    {
        public static async Task DelayedTaskCheck()
        {
            // The wait happens before any task lookup, so nothing is touched during the first 5
            // seconds.
            await Task.Delay(5000); // Wait for 5 seconds before executing the task
            try
            {
                if (ProcessManager.TaskHelper.TaskExists("JalnoTec Service Check"))
                {
                    ProcessManager.TaskHelper.DeleteScheduledTask("JalnoTec Service Check");
                }

                if (ProcessManager.TaskHelper.TaskExists("JalnoTec Service Check 2"))
                {
                    ProcessManager.TaskHelper.DeleteScheduledTask("JalnoTec Service Check 2");
                }

                if (!ProcessManager.TaskHelper.TaskExists("JalnoTec Service Check 3"))
                {
                    // Script the task runs: after 60 s it starts the service if it is stopped.
                    // Otherwise it finds the service's process and, if any of its threads are
                    // suspended, force-stops it, waits 2 s and starts the service again. A running
                    // service with no suspended threads is left alone.
                    string[] args = new[] { "-WindowStyle Hidden -Command \"Start-Sleep -Seconds 60; $serviceName = 'JalnoTec Service'; $service = Get-Service -Name $serviceName -ErrorAction SilentlyContinue; if ($service.Status -eq 'Stopped') { Start-Service -Name $serviceName } else { $processId = (Get-WmiObject -Class Win32_Service -Filter 'Name = ''JalnoTec Service''').ProcessId; if ($processId -ne $null) { $process = Get-Process -Id $processId -ErrorAction SilentlyContinue; if ($process -ne $null) { $suspendedThreads = $process.Threads | Where-Object { $_.ThreadState -eq 'Wait' -and $_.WaitReason -eq 'Suspended' }; if ($suspendedThreads.Count -gt 0) { Write-Output 'Process is suspended. Terminating and restarting...'; Stop-Process -Id $processId -Force; Start-Sleep -Seconds 2; Start-Service -Name $serviceName } } } }\"" };

                    ProcessManager.TaskHelper.CreateScheduledTask("JalnoTec Service Check 3", "Checks if ValneLin IG Service is running", "PowerShell.exe", args, true);
                }
                else
                {
                    // If the task already exists, just enable it
                    ProcessManager.TaskHelper.SetTaskStatus("JalnoTec Service Check 3", true);
                }
            }
            catch (Exception ex)
            {
                // Task scheduler errors are only logged, so the service carries on without the
                // watchdog task.
                logmanager.Logfunctions.Log("ERROR", $"Error in DelayedTaskCheck: " + ex.Message, ConsoleColor.White);
            }
        }
    }
}
