/*
 * Gathers facts about the local machine through WMI and helper libraries and stores them in the
 * static ComputerData fields. SetComputerData is the entry point: it fills manufacturer, model and
 * memory, then calls GetOS, GetAntivirusName and GetCPU in that order, each writing its own field.
 * Failures are mostly logged rather than thrown, so a field that cannot be read may keep its
 * previous value.
 */
using System;
using System.Linq;
using datalib;
using logmanager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace wmilb
{
    public static class WMIFunctions
    {
        public static string GetUptime()
        {
            TimeSpan Uptime;
            var lastBootUpTimeQuery = WmiManager.ExecuteWmiQuery(@"\\.\root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem");
            // ExecuteWmiQuery returns an empty sequence when the query fails, so this branch also
            // covers WMI errors; both fallbacks use Environment.TickCount, the milliseconds since
            // system start.
            if (lastBootUpTimeQuery.Any())
            {
                string lastBootUpTime = lastBootUpTimeQuery.First()["LastBootUpTime"]?.ToString();
                if (lastBootUpTime != null)
                {
                    // LastBootUpTime arrives as a DMTF datetime string, which the converter turns
                    // into a local DateTime that can be subtracted from DateTime.Now.
                    DateTime bootUpTime = System.Management.ManagementDateTimeConverter.ToDateTime(lastBootUpTime);
                    Uptime = DateTime.Now - bootUpTime;
                }
                else
                {
                    Uptime = TimeSpan.FromMilliseconds(Environment.TickCount);
                }
            }
            else
            {
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount);
            }

            // Hours are the whole total hours, not the Hours component, so days fold into them;
            // 49.5 hours of uptime gives "49 h 30 m".
            return $"{Math.Floor(Uptime.TotalHours)} h {Uptime.Minutes} m";
        }

        public static string GetAntivirusName()
        {
            string antivirusStatusJson = wmilib.SecurityInfo.GetAntivirusStatus();
            // No data clears the stored name, while an unparsable array is only logged and leaves
            // the previous name in place; only the first entry's DisplayName is kept.
            if (string.IsNullOrWhiteSpace(antivirusStatusJson))
            {
                ComputerData.InstalledAntivirus = string.Empty;
                return string.Empty;
            }

            try
            {
                var antivirusStatus = JArray.Parse(antivirusStatusJson);
                if (antivirusStatus.Count > 0)
                {
                    ComputerData.InstalledAntivirus = antivirusStatus[0]["DisplayName"]?.ToString() ?? string.Empty;
                }
            }
            catch (JsonReaderException ex)
            {
                Logfunctions.Log("ERROR", $"Error parsing antivirus JSON data: {ex.Message}", ConsoleColor.White);
            }

            return string.Empty;
        }

        private static void GetOS()
        {
            try
            {
                string OSInfo = OperatingSystemInfo.GetOperatingSystemInfo();
                if (!string.IsNullOrEmpty(OSInfo))
                {
                    var OS = JArray.Parse(OSInfo);
                    if (OS.Count > 0)
                    {
                        ComputerData.CurrentOSWithVersion = OS[0] is JToken os ? $"{os["Caption"]} ({os["Version"]})" : string.Empty;
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                Logfunctions.Log("ERROR", $"Error parsing OS JSON data: {ex.Message}", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error in GetOS: {ex.Message}", ConsoleColor.White);
            }
        }

        private static void GetCPU()
        {
            try
            {
                var cpuInfo = HardwareInfo.GetCPUInfo();
                if (cpuInfo != null && cpuInfo.Any())
                {
                    var processor = cpuInfo.First();
                    // The CPU entry's type is not known here, so Name is read by reflection; a
                    // missing or null Name falls back to "Unknown Processor".
                    ComputerData.systemCPU = processor.GetType().GetProperty("Name")?.GetValue(processor)?.ToString() ?? "Unknown Processor";
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error in AddProcessorData: {ex.Message}", ConsoleColor.White);
            }
        }

        public static void SetComputerData()
        {
            try
            {
                // The system info object is round-tripped through JSON so its properties can be
                // read by name with JObject.
                string json = JsonConvert.SerializeObject(HardwareInfo.GetComputerSystemInfo(), Formatting.Indented);
                if (!string.IsNullOrEmpty(json))
                {
                    var baseobject = JObject.Parse(json);
                    ComputerData.systemManifacturer = baseobject["Manufacturer"]?.ToString() ?? string.Empty;
                    ComputerData.systemModel = baseobject["Model"]?.ToString() ?? string.Empty;
                    ComputerData.systemMemory = baseobject["RamSize"]?.ToObject<long>() ?? 0;
                    // RamSize is treated as bytes: 17045651456 / 1024^3 = 15.875, rounded to
                    // 15.88, then the ceiling gives "16".
                    ComputerData.systemMemoryGB = Math.Ceiling(Math.Round(ComputerData.systemMemory / (Math.Pow(1024, 3)), 2)).ToString();
                }

                // These run only if the steps above did not throw; GetAntivirusName catches only
                // JSON errors, so its other failures land in the catch blocks below.
                GetOS();
                GetAntivirusName();
                GetCPU();
            }
            catch (JsonReaderException ex)
            {
                Logfunctions.Log("ERROR", $"Error parsing BIOS JSON data: {ex.Message}", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error setting SetMbData: {ex.Message}", ConsoleColor.White);
            }
        }
    }
}
