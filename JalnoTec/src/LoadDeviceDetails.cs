/*
 * Builds a JSON object of labelled device facts by running a fixed sequence of collectors on a
 * thread-pool task, each of which appends label/value pairs to one shared list. Most values come
 * from ComputerData, and the collectors also write uptime and the pending update count back into
 * it. The Windows Update search result is kept in two static fields and reused for two minutes.
 * Each collector catches its own errors, so a failing one only drops its own pairs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using logmanager;
using datalib;
using registrylib;
using wmilb;
using Newtonsoft.Json;
using SecureFolder;
using System.Management;
using CommonLib;
using WUApiLib;
using FileManager;

namespace JalnoTec
{
    public static class LoadDeviceDetails
    {
        /// <summary>
        /// Time of the last successful update search, in UTC; it stays MinValue until a search
        /// succeeds.
        /// </summary>
        private static DateTime _lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Pair last produced by AddWindowsUpdateData, holding either the success text or the
        /// failure text; it is null until the first call. The same array instance is added to every
        /// result list that reuses it.
        /// </summary>
        private static string[] _windowsUpdateCache = null;

        public static async Task<string> LoadDeviceDetailsAsync()
        {
            try
            {
                var resultItems = await GetData();
                Dictionary<string, string> resultsDict = new Dictionary<string, string>();
                // The pairs become the keys and values of one dictionary, so a repeated label
                // keeps its last value. A failure anywhere here yields null rather than partial
                // JSON.
                foreach (var item in resultItems)
                {
                    resultsDict[item[0]] = item[1];
                }
                return JsonConvert.SerializeObject(resultsDict, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error while getting DeviceDetails: " + ex.Message);
                return null;
            }
        }

        private static async Task<List<string[]>> GetData()
        {
            // The collectors run on one thread-pool thread in the order below. The inner catch
            // only sees errors that the collectors do not catch themselves, such as one from
            // AddWindowsUpdateData's cache check, and the pairs added before that failure are
            // still returned.
            return await Task.Run(() =>
            {
                List<string[]> resultItems = new List<string[]>();
                try
                {
                    AddOperatingSystemData(resultItems);
                    AddBaseBoardData(resultItems);
                    AddProcessorData(resultItems);
                    AddWindowsUpdateData(resultItems);
                    AddRestartData(resultItems);
                    AddAntivirusData(resultItems);                    
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in GetDataAsync: " + ex.Message);
                }
                return resultItems;
            });
        }

        private static void AddOperatingSystemData(List<string[]> resultItems)
        {
            try
            {
                string computerName = Environment.MachineName + "\\" + Environment.UserName;
                string osName = ComputerData.CurrentOSWithVersion;

                resultItems.Add(new string[] { "Computer Name", computerName });
                resultItems.Add(new string[] { "Operating System", osName });

                // Uptime is fetched fresh through WMI on every call and is also stored in
                // ComputerData.systemUptime.
                ComputerData.systemUptime = WMIFunctions.GetUptime();
                resultItems.Add(new string[] { "Uptime", ComputerData.systemUptime });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in AddOperatingSystemData: " + ex.Message);
            }
        }

        private static void AddBaseBoardData(List<string[]> resultItems)
        {
            try
            {
                string manufacturer = ComputerData.systemManifacturer;
                string product = ComputerData.systemModel;

                resultItems.Add(new string[] { "Motherboard Manufacturer",  manufacturer});
                resultItems.Add(new string[] { "Motherboard Product", product });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in AddBaseBoardData: " + ex.Message);
            }
        }

        private static void AddProcessorData(List<string[]> resultItems)
        {
            try
            {
                resultItems.Add(new string[] { "CPU", ComputerData.systemCPU});
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in AddProcessorData: " + ex.Message);
            }
        }

        private static void AddAntivirusData(List<string[]> resultItems)
        {
            try
            {
                string antivirusName = ComputerData.InstalledAntivirus;
                resultItems.Add(new string[] { "Antivirus Name", antivirusName });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in AddAntivirusData: " + ex.Message);
            }
        }

        private static void AddWindowsUpdateData(List<string[]> resultItems)
        {
            // A cached pair is reused only while it is under two minutes old. For example, a
            // success at time zero is reused at 1 min 59 s and replaced by a new search at 2 min.
            if (_windowsUpdateCache != null)
            {
                if ((DateTime.UtcNow - _lastUpdateCheck).TotalMinutes < 2)
                {
                    resultItems.Add(_windowsUpdateCache);
                    return;
                }
            }
            try
            {
                var updateSession = new UpdateSession();
                var updateSearcher = updateSession.CreateUpdateSearcher();
                // Asks the Windows Update Agent for updates that are not installed, are of the
                // software type and are not hidden; the search runs synchronously on this thread.
                var searchResult = updateSearcher.Search("IsInstalled=0 and Type='Software' and IsHidden=0");

                ComputerData.Pending_Windows_Updates = searchResult.Updates.Count;
                _windowsUpdateCache = new string[] { "Windows Updates pending", $"There are {searchResult.Updates.Count} updates pending." };
                resultItems.Add(_windowsUpdateCache);
                // The timestamp is set only on success, and only after the pair has been stored.
                _lastUpdateCheck = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // A failure replaces the cache with a fixed message but leaves the timestamp
                // alone. That message is therefore reused only while the last successful search is
                // under two minutes old; otherwise the next call searches again.
                _windowsUpdateCache = new string[] { "Windows Updates pending", "Unable to determine at this time." };
                resultItems.Add(_windowsUpdateCache);
                Logfunctions.Log("INFO", "Unable to get Windows Updates: " + ex.Message);
            }
        }

        private static void AddRestartData(List<string[]> resultItems)
        {
            try
            {
                string restartRequired = IsRestartPending() ? "Yes" : "No";
                resultItems.Add(new string[] { "Pending Restart", restartRequired });
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in AddRestartData: " + ex.Message);
            }
        }

        private static bool IsRestartPending()
        {
            try
            {
                // Any one of three markers makes the result true: either of two registry keys
                // existing, or a PendingFileRenameOperations value under Session Manager. A
                // failure while reading them counts as no restart pending.
                return Regfunctions.IsKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
                       Regfunctions.IsKeyExisting(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") ||
                       Regfunctions.IsValueExisting(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", @"PendingFileRenameOperations");
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in IsRestartPending: " + ex.Message);
                return false;
            }
        }
    }
}
