using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using logmanager;
using JalnoTec.Uninstaller;
using Microsoft.Win32;

namespace ProcessManager
{
    public static class ServiceUtil
    {
        public enum ServiceAction { Start, Stop, Restart }

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// 1 when the service runs, the ID of its left-over process when it does not, -1 when
        /// there is neither.
        /// </summary>
        public static int IsServiceActive(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                        return 1;
                }
                string imagePath = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName)?.GetValue("ImagePath")?.ToString();
                if (!string.IsNullOrEmpty(imagePath))
                {
                    string name = Path.GetFileNameWithoutExtension(imagePath.Trim('"'));
                    var process = Process.GetProcessesByName(name).FirstOrDefault();
                    if (process != null)
                        return process.Id;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "IsServiceActive failed for " + serviceName + ": " + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Starts, stops or restarts the service through the uninstaller's ServiceManager.
        /// </summary>
        public static async Task<bool> ManageService(string serviceName, ServiceAction action, ILogger logger)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (action != ServiceAction.Start)
                        ServiceManager.EnsureStopped(serviceName, Timeout);
                    if (action != ServiceAction.Stop)
                        ServiceManager.EnsureStarted(serviceName, Timeout);
                });
                logger.Log("INFO", $"Service {serviceName}: {action} done");
                return true;
            }
            catch (Exception ex)
            {
                logger.Log("ERROR", $"Service {serviceName}: {action} failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stops and deletes every service whose name starts with partialServiceName, e.g. the
        /// "ScreenConnect Client (id)" services. False when none was found or one failed.
        /// </summary>
        public static async Task<bool> StopAndUninstallService(string partialServiceName, ILogger logger)
        {
            try
            {
                var names = ServiceController.GetServices().Select(s => s.ServiceName).Where(n => n.StartsWith(partialServiceName, StringComparison.OrdinalIgnoreCase)).ToList();
                await Task.Run(() => names.ForEach(name => ServiceManager.DeleteService(name, Timeout)));
                return names.Count > 0;
            }
            catch (Exception ex)
            {
                logger.Log("ERROR", "StopAndUninstallService failed for " + partialServiceName + ": " + ex.Message);
                return false;
            }
        }

        public static Task<bool> SendCustomMessage(string serviceName, int command)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var service = new ServiceController(serviceName))
                        service.ExecuteCommand(command);
                    return true;
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", $"SendCustomMessage {command} to {serviceName} failed: {ex.Message}");
                    return false;
                }
            });
        }
    }

    public static class ServiceInfo
    {
        /// <summary>
        /// Every installed service with its state and start mode, as JSON.
        /// </summary>
        public static string GetAllServices()
        {
            var services = ServiceController.GetServices().Select(s => new
            {
                s.ServiceName,
                s.DisplayName,
                Status = s.Status.ToString(),
                StartType = s.StartType.ToString()
            });
            return Newtonsoft.Json.JsonConvert.SerializeObject(services);
        }
    }
}
