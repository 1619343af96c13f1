/*
 * Collects a hardware inventory of the local Windows machine through WMI and returns it as one
 * indented JSON document. GetAllHardwareInfo calls one collector per section in a fixed order.
 * Each collector runs its own ManagementObjectSearcher queries and projects the returned rows into
 * anonymous objects, turning raw codes or byte counts into labels and rounded units through small
 * translate helpers. Collectors catch their own exceptions and log them through LogError. Most
 * then return null, so a failing section becomes a JSON null while the others are still reported;
 * the battery collector returns a message object instead. No state is shared between calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace wmilb
{
    public static class HardwareInfo
    {
        public static string GetAllHardwareInfo()
        {
            // Each collector runs while this anonymous object is built, so the sections are
            // queried one after another in the listed order. The JSON property names are the
            // member names used here, such as ComputerSystem and CPU.
            var hardwareInfo = new
            {
                ComputerSystem = GetComputerSystemInfo(),
                CPU = GetCPUInfo(),
                RAM = GetRAMInfo(),
                Storage = GetStorageInfo(),
                NetworkAdapters = GetNetworkAdapterInfo(),
                Battery = GetBatteryInfo(),
                Graphics = GetGraphicsInfo(),
                Audio = GetAudioInfo(),
                BIOS = GetBIOSInfo()
            };

            logmanager.Logfunctions.Log("DEBUG", $"GetAllHardwareInfo finished collecting data.", ConsoleColor.White);

            return JsonConvert.SerializeObject(hardwareInfo, Formatting.Indented);
        }

        /// <summary>
        /// Reads only the first Win32_ComputerSystem row. If the query yields no row, obj is null
        /// and every property comes out null; the method itself returns null only when an exception
        /// is thrown. RamSize is the raw TotalPhysicalMemory value as a string and is not converted
        /// to gigabytes as GetRAMInfo does.
        /// </summary>
        public static object GetComputerSystemInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
                var obj = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

                return new
                {
                    Manufacturer = obj?["Manufacturer"]?.ToString(),
                    Model = obj?["Model"]?.ToString(),
                    RamSize = obj?["TotalPhysicalMemory"]?.ToString(),
                };
            }
            catch (Exception ex)
            {
                LogError(nameof(GetComputerSystemInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Returns one entry per Win32_Processor row, so a machine with several processor rows
        /// yields several entries, or null on error.
        /// </summary>
        public static IEnumerable<object> GetCPUInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT L2CacheSize, L3CacheSize, L2CacheSpeed, MaxClockSpeed, Name, ProcessorId, NumberOfCores, NumberOfEnabledCore, NumberOfLogicalProcessors, ThreadCount, VirtualizationFirmwareEnabled, Architecture, PowerManagementSupported FROM Win32_Processor");
                // ToList runs the projection while the searcher is still alive and inside this
                // try, so errors raised while reading rows are caught here rather than later,
                // outside this catch, during serialization. Values other than Name and ProcessorId
                // stay as raw boxed WMI values, and ProcessorId is published under the key
                // SocketId.
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(cpu => new
                    {
                        L2CacheSize = cpu["L2CacheSize"],
                        L3CacheSize = cpu["L3CacheSize"],
                        L2CacheSpeed = cpu["L2CacheSpeed"],
                        MaxClockSpeed = cpu["MaxClockSpeed"],
                        Name = cpu["Name"]?.ToString(),
                        SocketId = cpu["ProcessorId"]?.ToString(),
                        Cores = cpu["NumberOfCores"],
                        Threads = cpu["ThreadCount"],
                        LogicalProcessors = cpu["NumberOfLogicalProcessors"],
                        VirtualizationEnabled = cpu["VirtualizationFirmwareEnabled"],
                        Architecture = TranslateArchitecture(cpu["Architecture"]),
                        PowerManagementSupported = cpu["PowerManagementSupported"]
                    }).ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetCPUInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Only a boxed ushort is matched, which is the type System.Management uses for this uint16
        /// property. A value boxed as any other integer type falls through to the final Unknown
        /// even if its number is listed. Codes other than 0, 5 and 9 also give Unknown, and a null
        /// value is logged at DEBUG first.
        /// </summary>
        private static string TranslateArchitecture(object architectureValue)
        {
            if (architectureValue == null)
            {
                logmanager.Logfunctions.Log("DEBUG", "Architecture value is null.", ConsoleColor.White);
                return "Unknown";
            }

            if (architectureValue is ushort uintValue)
            {
                return uintValue switch
                {
                    0 => "x86",
                    9 => "x64",
                    5 => "ARM",
                    _ => "Unknown"
                };
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns one entry per Win32_PhysicalMemory row, or null on error.
        /// </summary>
        private static IEnumerable<object> GetRAMInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT BankLabel, Capacity, Speed, Manufacturer, FormFactor, PartNumber, MemoryType, ConfiguredClockSpeed, DataWidth, TotalWidth, SerialNumber FROM Win32_PhysicalMemory");
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(ram => new
                    {
                        BankLabel = ram["BankLabel"],
                        Capacity = Math.Round(Convert.ToDouble(ram["Capacity"]) / (1024 * 1024 * 1024), 2),
                        Speed = ram["Speed"],
                        Manufacturer = ram["Manufacturer"]?.ToString(),
                        FormFactor = ram["FormFactor"],
                        PartNumber = ram["PartNumber"]?.ToString(),
                        RamType = TranslateMemoryType(ram["MemoryType"]),
                        ConfiguredClockSpeed = ram["ConfiguredClockSpeed"],
                        DataWidth = ram["DataWidth"],
                        TotalWidth = ram["TotalWidth"],
                        SerialNumber = ram["SerialNumber"]?.ToString()
                    }).ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetRAMInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Follows the same pattern as TranslateArchitecture. Only a boxed ushort equal to 20, 21,
        /// 24 or 26 gets a DDR label. A null value (logged at DEBUG), any other code, or any
        /// non-ushort value gives Unknown.
        /// </summary>
        private static string TranslateMemoryType(object memoryTypeValue)
        {
            if (memoryTypeValue == null)
            {
                logmanager.Logfunctions.Log("DEBUG", "MemoryType value is null.", ConsoleColor.White);
                return "Unknown";
            }

            if (memoryTypeValue is ushort uintValue)
            {
                return uintValue switch
                {
                    20 => "DDR",
                    21 => "DDR2",
                    24 => "DDR3",
                    26 => "DDR4",
                    _ => "Unknown"
                };
            }

            return "Unknown";
        }

        private static IEnumerable<object> GetStorageInfo()
        {
            try
            {
                // The WHERE clause drops rows whose MediaType is exactly the string 'Removable
                // Media', so rows with other media types, including a null MediaType, pass
                // through.
                using var searcher = new ManagementObjectSearcher("SELECT Model, Size, InterfaceType, MediaType, SerialNumber, Partitions, BytesPerSector, FirmwareRevision, Status, Manufacturer FROM Win32_DiskDrive WHERE MediaType != 'Removable Media'");
                // Capacity uses the same byte-to-gigabyte rounding as RAM, so a Size of
                // 500107862016 gives 465.76, and a null Size gives 0. Type and IsM2 are both
                // derived from the InterfaceType, MediaType and Model strings by the helpers
                // below.
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(drive => new
                    {
                        Model = drive["Model"]?.ToString(),
                        Capacity = drive["Size"] != null ? Math.Round(Convert.ToDouble(drive["Size"]) / (1024 * 1024 * 1024), 2) : 0, // Convert to GB
                        InterfaceType = drive["InterfaceType"]?.ToString(),
                        Type = TranslateMediaType(drive["MediaType"]?.ToString(), drive["Model"]?.ToString()),
                        SerialNumber = drive["SerialNumber"]?.ToString(),
                        Partitions = drive["Partitions"],
                        BytesPerSector = drive["BytesPerSector"],
                        FirmwareRevision = drive["FirmwareRevision"]?.ToString(),
                        Status = drive["Status"]?.ToString(),
                        Manufacturer = drive["Manufacturer"]?.ToString(),
                        IsM2 = IsM2Drive(drive["InterfaceType"]?.ToString(), drive["Model"]?.ToString())
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetStorageInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true when InterfaceType equals 'PCIe' exactly (case-sensitive), or when Model
        /// contains NVMe, PCIe, Gen4 or M.2 in any letter case. For a null model each IndexOf
        /// yields a null int?, and null &gt;= 0 is false, so only the InterfaceType test can
        /// succeed. A model such as 'XYZ NVMe 1TB' gives true whatever the interface.
        /// </summary>
        private static bool IsM2Drive(string interfaceType, string model)
        {
            // Heuristic: Assume M.2 if interface type is PCIe or NVMe is mentioned in model
            if (interfaceType == "PCIe" || (model?.IndexOf("NVMe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            model?.IndexOf("PCIe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            model?.IndexOf("Gen4", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            model?.IndexOf("M.2", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// A MediaType containing 'Fixed hard disk' or 'Hard' (ordinal, case-sensitive) becomes SSD
        /// when Model contains 'SSD' or 'NVMe' with that exact casing, and HDD otherwise. Other
        /// non-null media strings pass through unchanged, and null gives Unknown. So a fixed disk
        /// whose model says 'nvme' in lower case is labelled HDD, while IsM2Drive, which ignores
        /// case, still flags it.
        /// </summary>
        private static string TranslateMediaType(string mediaType, string model)
        {
            if (mediaType == null) return "Unknown";
            if (mediaType.Contains("Fixed hard disk") || mediaType.Contains("Hard"))
            {
                if (model != null && (model.Contains("SSD") || model.Contains("NVMe")))
                    return "SSD";
                return "HDD";
            }

            return mediaType;
        }

        /// <summary>
        /// Only adapters whose NetConnectionStatus is 2 are returned, so ConnectionStatus holds
        /// that value in every entry. Adapters in any other state, or with no status, are left out
        /// rather than listed.
        /// </summary>
        private static IEnumerable<object> GetNetworkAdapterInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, MACAddress, Speed, NetConnectionStatus, Manufacturer, DeviceID, AdapterType, ProductName FROM Win32_NetworkAdapter WHERE NetConnectionStatus = 2");
                // Speed is in bits per second, so 1000000000 becomes 1000 Mbps. A missing Speed
                // gives 0.
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(adapter => new
                    {
                        Name = adapter["Name"]?.ToString(),
                        MACAddress = adapter["MACAddress"]?.ToString(),
                        Speed = adapter["Speed"] != null ? Math.Round(Convert.ToDouble(adapter["Speed"]) / 1000000, 2) : 0, // Convert to Mbps
                        ConnectionStatus = adapter["NetConnectionStatus"],
                        Manufacturer = adapter["Manufacturer"]?.ToString(),
                        DeviceId = adapter["DeviceID"]?.ToString(),
                        Type = adapter["AdapterType"]?.ToString(),
                        ProductName = adapter["ProductName"]?.ToString()
                    }).ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetNetworkAdapterInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Never returns null: every path yields either a battery object or an object with a single
        /// Message property, so the shape of the Battery JSON section depends on the path taken.
        /// The enclosure check runs first, so a system reporting chassis type 3 anywhere in its
        /// ChassisTypes array skips the Win32_Battery query entirely.
        /// </summary>
        private static object GetBatteryInfo()
        {
            try
            {
                using var chassisSearcher = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure");
                var chassisObj = chassisSearcher.Get().Cast<ManagementObject>().FirstOrDefault();

                if (chassisObj != null)
                {
                    // The as-cast yields null when ChassisTypes is missing or not a ushort array;
                    // in that case the battery query still runs.
                    var chassisTypes = chassisObj["ChassisTypes"] as ushort[];

                    // Check if the device is a Desktop (Type 3) to avoid unnecessary battery checks
                    if (chassisTypes != null && Array.Exists(chassisTypes, type => type == 3))
                    {
                        return new { Message = "No battery detected on this desktop system." };
                    }
                }

                using var searcher = new ManagementObjectSearcher("SELECT Status, BatteryStatus, EstimatedChargeRemaining, EstimatedRunTime, DesignCapacity, FullChargeCapacity, Voltage FROM Win32_Battery");
                var batteries = searcher.Get().Cast<ManagementObject>().ToList();

                if (batteries.Count == 0)
                    return new { Message = "No battery detected on this system." };

                // Only the first battery is reported when several exist. The list is known to be
                // non-empty here, so battery is not null at this point.
                var battery = batteries.FirstOrDefault();
                // ChargeLevel and RemainingTime are built by string concatenation, so a value of
                // 87 becomes '87 %' and a missing value becomes just ' %' or ' minutes'. The other
                // fields stay raw WMI values.
                return new
                {
                    CurrentState = battery?["Status"],
                    BatteryStatus = battery?["BatteryStatus"],
                    ChargeLevel = battery?["EstimatedChargeRemaining"]?.ToString() + " %",
                    RemainingTime = battery?["EstimatedRunTime"]?.ToString() + " minutes",
                    DesignCapacity = battery?["DesignCapacity"],
                    FullChargeCapacity = battery?["FullChargeCapacity"],
                    Voltage = battery?["Voltage"]
                };
            }
            catch (ManagementException ex)
            {
                // ManagementException is caught before the general handler, but both branches log
                // and return the same message, so the output does not distinguish a WMI failure
                // from any other error.
                LogError(nameof(GetBatteryInfo), ex);
                return new { Message = "Battery information is not available on this system." };
            }
            catch (Exception ex)
            {
                LogError(nameof(GetBatteryInfo), ex);
                return new { Message = "Battery information is not available on this system." };
            }
        }

        /// <summary>
        /// Returns one entry per Win32_VideoController row, or null on error.
        /// </summary>
        private static IEnumerable<object> GetGraphicsInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion, VideoProcessor, AdapterRAM, CurrentHorizontalResolution, CurrentVerticalResolution, DriverDate, Status, CurrentRefreshRate, CurrentBitsPerPixel, VideoModeDescription, Availability, InstalledDisplayDrivers, VideoArchitecture FROM Win32_VideoController");
                // VideoMemory is AdapterRAM divided by 1048576 and rounded, so 2147483648 bytes
                // gives 2048, and a null value gives 0. CurrentResolution formats the two raw
                // values and reads ' x ' when both are null. A VideoArchitecture value that
                // Convert.ToInt32 cannot convert throws inside ToList, which lands in the catch
                // and nulls the whole Graphics section.
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(gpu => new
                    {
                        Name = gpu["Name"]?.ToString(),
                        DriverVersion = gpu["DriverVersion"]?.ToString(),
                        VideoProcessorType = gpu["VideoProcessor"]?.ToString(),
                        VideoMemory = gpu["AdapterRAM"] != null ? Math.Round(Convert.ToDouble(gpu["AdapterRAM"]) / (1024 * 1024), 2) : 0, // Convert to MB
                        CurrentResolution = $"{gpu["CurrentHorizontalResolution"]} x {gpu["CurrentVerticalResolution"]}",
                        DriverDate = ParseDriverDate(gpu["DriverDate"]?.ToString()),
                        Status = gpu["Status"]?.ToString(),
                        CurrentRefreshRate = gpu["CurrentRefreshRate"],
                        CurrentBitsPerPixel = gpu["CurrentBitsPerPixel"],
                        VideoModeDescription = gpu["VideoModeDescription"]?.ToString(),
                        InstalledDisplayDrivers = gpu["InstalledDisplayDrivers"]?.ToString(),
                        Architecture = TranslateVideoArchitecture(gpu["VideoArchitecture"])
                    }).ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetGraphicsInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Tries the culture-aware DateTime.TryParse first. When that rejects the text, it reads
        /// the first eight characters as yyyyMMdd, which matches the start of the CIM datetime text
        /// (yyyyMMddHHmmss.ffffff plus offset) that WMI uses. Either way a parsed date is
        /// reformatted as yyyy-MM-dd, and anything neither parse accepts gives Unknown.
        /// </summary>
        private static string ParseDriverDate(string driverDate)
        {
            // If the driver date is null or empty, return "Unknown"
            if (string.IsNullOrEmpty(driverDate))
            {
                return "Unknown";
            }
    
            if (DateTime.TryParse(driverDate, out var parsedDate))
            {
                return parsedDate.ToString("yyyy-MM-dd");
            }
    
            // The length check keeps Substring from throwing on short input; the null provider
            // makes TryParseExact use the current culture.
            if (driverDate.Length >= 8 && 
                DateTime.TryParseExact(driverDate.Substring(0, 8), "yyyyMMdd", null, DateTimeStyles.None, out parsedDate))
            {
                return parsedDate.ToString("yyyy-MM-dd");
            }
            return "Unknown";
        }

        /// <summary>
        /// Converts through Convert.ToInt32, so unlike the other translators it accepts any boxed
        /// numeric type. Code 2 and every unlisted code both yield Unknown, and null returns
        /// Unknown without logging.
        /// </summary>
        private static string TranslateVideoArchitecture(object architecture)
        {
            if (architecture == null) return "Unknown";
            return Convert.ToInt32(architecture) switch
            {
                1 => "Other",
                2 => "Unknown",
                3 => "CGA",
                4 => "EGA",
                5 => "VGA",
                6 => "SVGA",
                7 => "MDA",
                8 => "HGC",
                9 => "MCGA",
                10 => "8514A",
                11 => "XGA",
                12 => "Linear Frame Buffer",
                160 => "PC-98",
                _ => "Unknown"
            };
        }
        /// <summary>
        /// Returns one entry per Win32_SoundDevice row with no values translated; ProductName is
        /// published under the key Type.
        /// </summary>
        private static IEnumerable<object> GetAudioInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, Manufacturer, Status, DeviceID, ProductName, PNPDeviceID FROM Win32_SoundDevice");
                return searcher.Get()
                    .Cast<ManagementObject>()
                    .Select(audio => new
                    {
                        Name = audio["Name"]?.ToString(),
                        Manufacturer = audio["Manufacturer"]?.ToString(),
                        DeviceId = audio["DeviceID"]?.ToString(),
                        Type = audio["ProductName"]?.ToString(),
                        PNPDeviceID = audio["PNPDeviceID"]?.ToString(),
                    }).ToList();
            }
            catch (Exception ex)
            {
                LogError(nameof(GetAudioInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Classifies a device ID by case-insensitive substring tests in a fixed order: USB before
        /// Virtual before HDAUDIO. So an ID containing both USB and HDAUDIO is labelled External
        /// USB. A null ID, or one with none of the three, gives Unknown.
        /// </summary>
        private static string DetermineAdapterType(string deviceId)
        {
            if (deviceId == null) return "Unknown";
            if (deviceId.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
                return "External USB";
            if (deviceId.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Virtual";
            if (deviceId.IndexOf("HDAUDIO", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Built-in";
            return "Unknown";
        }
        
        private static int GetAudioChannels(string deviceId) { return 2; }
        private static int GetBitsPerSample(string deviceId) { return 16; }
        private static int GetSampleRate(string deviceId) { return 44100; }

        public static object GetBIOSInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Name, BIOSVersion, SMBIOSBIOSVersion, Version, ReleaseDate, SerialNumber FROM Win32_BIOS");
                // Only the first Win32_BIOS row is read; with no row, every property below is
                // null, as in GetComputerSystemInfo.
                var bios = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

                // Format release date
                var releaseDate = bios?["ReleaseDate"]?.ToString();
                // The first eight characters are parsed as yyyyMMdd with no fallback, unlike
                // ParseDriverDate. A value shorter than eight characters, or not in that pattern,
                // throws, and the catch then returns null for the whole BIOS section.
                var formattedDate = releaseDate != null
                    ? DateTime.ParseExact(releaseDate.Substring(0, 8), "yyyyMMdd", null)
                    : (DateTime?)null;

                // BIOSVersion is a string array joined with ', ', so entries A and B become 'A,
                // B'. If the value is missing or not a string array, the property is null.
                return new
                {
                    Manufacturer = bios?["Manufacturer"],
                    Name = bios?["Name"],
                    BIOSVersion = (bios?["BIOSVersion"] as string[])?.Aggregate((a, b) => a + ", " + b),
                    SMBIOSBIOSVersion = bios?["SMBIOSBIOSVersion"],
                    Version = bios?["Version"],
                    ReleaseDate = formattedDate?.ToString("yyyy-MM-dd"),
                    SerialNumber = bios?["SerialNumber"],
                };
            }
            catch (Exception ex)
            {
                LogError(nameof(GetBIOSInfo), ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the message at ERROR and the stack trace at DEBUG. If there is an inner
        /// exception, its message and trace follow at DEBUG, for that single level only.
        /// </summary>
        private static void LogError(string functionName, Exception ex) {
            logmanager.Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}", ConsoleColor.White);
            logmanager.Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
            if (ex.InnerException != null) {
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
            }
        }
    }
}
