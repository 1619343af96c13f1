/*
 * Reads Win32_OperatingSystem through WMI and returns an indented JSON array with one record for
 * each returned instance. Each record holds the raw properties plus derived values: boot and
 * install times in local and UTC form, uptime in days, memory load percent, a server flag from
 * ProductType, and a pending-reboot flag from the registry. WMI datetimes go through
 * ParseWmiDateTimeToLocal, which falls back to a fixed 14-digit parse and yields null on failure.
 * Null dates are shown as "Unknown" locally and "" in UTC. An exception during the query is
 * logged, and the list built so far is still serialized.
 */
using Newtonsoft.Json;
using logmanager;
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using System.Management;


namespace wmilb
{
    // https://learn.microsoft.com/en-us/windows/win32/cimwin32a/win32-operatingsystem //
    public static class OperatingSystemInfo
    {
        /// <summary>
        /// Returns "[]" when the query fails before producing a record.
        /// </summary>
        public static string GetOperatingSystemInfo()
        {
            List<object> osInfoList = new List<object>();
            try
            {
                var query = @"SELECT Caption, Version, OSArchitecture, BuildNumber, SerialNumber, LastBootUpTime, InstallDate, Manufacturer, 
                                     RegisteredUser, SystemDrive, ProductType, CSName, Locale, MUILanguages, FreePhysicalMemory, TotalVisibleMemorySize
                              FROM Win32_OperatingSystem";
                // Both the searcher and its result collection are disposed once enumeration ends.
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject obj in results)
                    {
                        DateTime? lastBootLocal = ParseWmiDateTimeToLocal(obj["LastBootUpTime"]?.ToString());
                        DateTime? installLocal = ParseWmiDateTimeToLocal(obj["InstallDate"]?.ToString());

                        // The current time is read once for each record, and with no parsable boot
                        // time the uptime is 0. A boot 2.5 days before now gives 2.5.
                        DateTime now = DateTime.Now;
                        double uptimeDays = lastBootLocal.HasValue
                            ? Math.Round((now - lastBootLocal.Value).TotalDays, 2)
                            : 0;

                        // Both memory values are in kilobytes, and a missing value becomes 0.
                        double totalMemoryKb = obj["TotalVisibleMemorySize"] != null
                            ? Convert.ToDouble(obj["TotalVisibleMemorySize"], CultureInfo.InvariantCulture)
                            : 0;
                        double freeMemoryKb = obj["FreePhysicalMemory"] != null
                            ? Convert.ToDouble(obj["FreePhysicalMemory"], CultureInfo.InvariantCulture)
                            : 0;
                        // Used memory over total, as a percent: a total of 16000000 KB with
                        // 4000000 KB free gives 75. A zero total gives 0 and avoids dividing by
                        // zero.
                        double memoryLoadPercent = totalMemoryKb > 0
                            ? Math.Round(((totalMemoryKb - freeMemoryKb) / totalMemoryKb) * 100.0, 2)
                            : 0;

                        // Null string properties become "". The local times use "yyyy-MM-dd
                        // HH:mm:ss", and the UTC times use the round-trip "o" format.
                        osInfoList.Add(new
                        {
                            // Operating_System
                            Caption = obj["Caption"] == null ? "" : obj["Caption"]?.ToString(),
                            Version = obj["Version"] == null ? "" : obj["Version"]?.ToString(),
                            OSArchitecture = obj["OSArchitecture"] == null ? "" : obj["OSArchitecture"].ToString(),
                            BuildNumber = obj["BuildNumber"] == null ? "" : obj["BuildNumber"].ToString(),
                            SerialNumber = obj["SerialNumber"] == null ? "" : obj["SerialNumber"].ToString(),
                            LastBootTimeLocal = lastBootLocal.HasValue ? lastBootLocal.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "Unknown",
                            LastBootTimeUtc = lastBootLocal.HasValue ? lastBootLocal.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : "",
                            InstallDateLocal = installLocal.HasValue ? installLocal.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "Unknown",
                            InstallDateUtc = installLocal.HasValue ? installLocal.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : "",
                            Manufacturer = obj["Manufacturer"] == null ? "" : obj["Manufacturer"].ToString(),
                            RegisteredUser = obj["RegisteredUser"] == null ? "" : obj["RegisteredUser"].ToString(),
                            ComputerName = obj["CSName"] == null ? "" : obj["CSName"].ToString(),
                            SystemDrive = obj["SystemDrive"] == null ? "" : obj["SystemDrive"].ToString(),
                            PrimaryLanguage = obj["Locale"] == null ? "" : obj["Locale"].ToString(),
                            IsServer = IsServer(obj["ProductType"]),
                            IsRebootPending = IsRebootPending(),
                            UptimeDays = uptimeDays,
                            FreeMemoryKb = freeMemoryKb,
                            TotalMemoryKb = totalMemoryKb,
                            MemoryLoadPercent = memoryLoadPercent,
                            OperatingSystemInfoVersion = "v2",
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GetOperatingSystemInfo", ex);
            }

            Logfunctions.Log("DEBUG", "GetOperatingSystemInfo finished collecting data.", ConsoleColor.White);
            return JsonConvert.SerializeObject(osInfoList, Formatting.Indented);
        }

        /// <summary>
        /// Returns null for input shorter than the 14-character yyyyMMddHHmmss prefix.
        /// ManagementDateTimeConverter applies the DMTF UTC offset and returns local time.
        /// </summary>
        private static DateTime? ParseWmiDateTimeToLocal(string wmiDate)
        {
            if (string.IsNullOrWhiteSpace(wmiDate) || wmiDate.Length < 14)
            {
                return null;
            }

            try
            {
                return ManagementDateTimeConverter.ToDateTime(wmiDate);
            }
            catch
            {
                // The fallback reads only the first 14 digits and ignores the fraction and offset.
                // Its result has Kind Unspecified, which ToUniversalTime later treats as local.
                if (DateTime.TryParseExact(
                        wmiDate.Substring(0, 14),
                        "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime fallback))
                {
                    return fallback;
                }

                return null;
            }
        }

        /// <summary>
        /// Only a boxed uint is checked, so any other type, null, or a value other than 2 or 3
        /// returns false.
        /// </summary>
        private static bool IsServer(object productType)
        {
            if (productType is uint productTypeValue)
            {
                // 2 = Domain Controller, 3 = Server.
                return productTypeValue == 2 || productTypeValue == 3;
            }

            return false;
        }

        /// <summary>
        /// The key's existence alone signals a pending reboot, because its values are never read.
        /// Any exception while opening it gives false.
        /// </summary>
        private static bool IsRebootPending()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the message at ERROR level, then the stack trace and a single level of inner
        /// exception at DEBUG level.
        /// </summary>
        private static void LogError(string functionName, Exception ex)
        {
            Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}", ConsoleColor.White);
            Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
            if (ex.InnerException != null)
            {
                Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
            }
        }
    }
}
