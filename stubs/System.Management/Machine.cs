// Part of the System.Management stand-in: this machine's data as WMI classes (see System.Management.cs).
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace System.Management
{
    internal static class Machine
    {
        private static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); } catch { return null; }
        }

        private static Dictionary<string, string> KeyValues(string path, char separator)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in (Read(path) ?? "").Split('\n'))
            {
                int at = line.IndexOf(separator);
                if (at > 0 && !values.ContainsKey(line.Substring(0, at).Trim()))
                    values[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim().Trim('"');
            }
            return values;
        }

        private static long MemInfoKb(string key)
        {
            return long.TryParse((KeyValues("/proc/meminfo", ':').TryGetValue(key, out var v) ? v : "0").Split(' ')[0], out long kb) ? kb : 0;
        }

        /// <summary>"" where the machine does not tell, as WMI gives an empty text.</summary>
        private static string Dmi(string name) => Read("/sys/class/dmi/id/" + name) ?? "";

        private static DateTime BootTime => DateTime.Now - TimeSpan.FromSeconds(double.Parse(Read("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture));

        private static string DnsFile => Path.Combine(Path.GetTempPath(), "wmi-dns.json");

        public static void SetDnsServers(int index, string[] servers)
        {
            var all = StoredDns();
            all[index] = servers;
            File.WriteAllLines(DnsFile, all.Select(p => p.Key + "=" + string.Join(",", p.Value)));
        }

        private static Dictionary<int, string[]> StoredDns()
        {
            return File.Exists(DnsFile)
                ? File.ReadAllLines(DnsFile).Select(l => l.Split('=')).ToDictionary(p => int.Parse(p[0]), p => p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                : new Dictionary<int, string[]>();
        }

        /// <summary>WQL conditions: a = b, a != b, a LIKE 'b%' (case-insensitive) joined by AND; ISA is taken as true.</summary>
        public static bool Matches(Row row, string where)
        {
            foreach (var condition in Regex.Split(where ?? "", @"\s+AND\s+", RegexOptions.IgnoreCase).Where(c => c.Trim().Length > 0))
            {
                var m = Regex.Match(condition.Trim(), @"^([\w.]+)\s*(!=|<>|=|LIKE|ISA)\s*'?(.*?)'?$", RegexOptions.IgnoreCase);
                if (!m.Success)
                    throw new ManagementException("Invalid query condition: " + condition);
                string op = m.Groups[2].Value.ToUpperInvariant();
                if (op == "ISA")
                    continue;
                object value = row;
                foreach (var part in m.Groups[1].Value.Split('.'))
                    value = value is Row r ? (r.TryGetValue(part, out var v) ? v : null) : (value as ManagementBaseObject)?[part];
                string text = value is bool b ? (b ? "True" : "False") : Convert.ToString(value, CultureInfo.InvariantCulture);
                string wanted = m.Groups[3].Value.Replace("''", "'");
                // LIKE here knows only % and _; a WQL character range such as [a-f] is escaped and
                // matched as literal text, whereas WMI treats it as a set of characters.
                bool equal = op == "LIKE"
                    ? Regex.IsMatch(text ?? "", "^" + Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase)
                    : string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
                if (equal == (op == "!=" || op == "<>"))
                    return false;
            }
            return true;
        }

        public static IEnumerable<Row> Rows(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    return new[] { new Row { ["Name"] = Environment.MachineName, ["Manufacturer"] = Dmi("sys_vendor"), ["Model"] = Dmi("product_name"), ["TotalPhysicalMemory"] = (ulong)MemInfoKb("MemTotal") * 1024, ["Domain"] = Environment.UserDomainName, ["UserName"] = Environment.UserName } };
                case "win32_operatingsystem":
                    var release = KeyValues("/etc/os-release", '=');
                    return new[] { new Row
                    {
                        ["Caption"] = release.TryGetValue("PRETTY_NAME", out var name) ? name : "Linux",
                        ["Version"] = Environment.OSVersion.Version.ToString(),
                        ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                        ["BuildNumber"] = Read("/proc/sys/kernel/osrelease"),
                        ["SerialNumber"] = Read("/etc/machine-id"),
                        ["LastBootUpTime"] = ManagementDateTimeConverter.ToDmtfDateTime(BootTime),
                        ["InstallDate"] = ManagementDateTimeConverter.ToDmtfDateTime(Directory.GetCreationTime("/etc")),
                        ["Manufacturer"] = release.TryGetValue("NAME", out var vendor) ? vendor : null,
                        ["RegisteredUser"] = Environment.UserName,
                        ["SystemDrive"] = Path.GetPathRoot(Environment.CurrentDirectory),
                        ["ProductType"] = 1u,
                        ["CSName"] = Environment.MachineName,
                        ["Locale"] = CultureInfo.CurrentCulture.LCID.ToString("X4"),
                        ["MUILanguages"] = new[] { CultureInfo.CurrentCulture.Name },
                        ["FreePhysicalMemory"] = (ulong)MemInfoKb("MemAvailable"),
                        ["TotalVisibleMemorySize"] = (ulong)MemInfoKb("MemTotal")
                    } };
                case "win32_processor":
                    // MaxClockSpeed is the first processor's current "cpu MHz" reading and
                    // ProcessorId its "cpuid level" line, while WMI gives the rated maximum speed
                    // and an identifier read through CPUID.
                    var cpu = KeyValues("/proc/cpuinfo", ':');
                    string Cpu(string key) => cpu.TryGetValue(key, out var v) ? v : null;
                    return new[] { new Row
                    {
                        ["Name"] = Cpu("model name"),
                        ["ProcessorId"] = Cpu("cpuid level"),
                        ["NumberOfCores"] = uint.TryParse(Cpu("cpu cores"), out uint cores) ? cores : (uint)Environment.ProcessorCount,
                        ["NumberOfEnabledCore"] = uint.TryParse(Cpu("cpu cores"), out cores) ? cores : (uint)Environment.ProcessorCount,
                        ["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount,
                        ["ThreadCount"] = (uint)Environment.ProcessorCount,
                        ["MaxClockSpeed"] = double.TryParse(Cpu("cpu MHz"), NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz) ? (uint)mhz : 0u,
                        ["L3CacheSize"] = uint.TryParse((Cpu("cache size") ?? "").Split(' ')[0], out uint cache) ? cache : 0u,
                        ["VirtualizationFirmwareEnabled"] = Regex.IsMatch(Cpu("flags") ?? "", @"\b(vmx|svm)\b"),
                        ["Architecture"] = (ushort)(Environment.Is64BitOperatingSystem ? 9 : 0),
                        ["PowerManagementSupported"] = false
                    } };
                case "win32_diskdrive":
                case "win32_physicalmedia":
                    return Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block").Select(Path.GetFileName).Where(d => !d.StartsWith("loop") && !d.StartsWith("ram")).Select(d => new Row
                    {
                        ["Model"] = Read($"/sys/block/{d}/device/model") ?? d,
                        ["Size"] = (ulong)(long.TryParse(Read($"/sys/block/{d}/size"), out long sectors) ? sectors * 512 : 0),
                        ["InterfaceType"] = d.StartsWith("nvme") ? "SCSI" : "IDE",
                        ["MediaType"] = Read($"/sys/block/{d}/removable") == "1" ? "Removable Media" : "Fixed hard disk media",
                        ["SerialNumber"] = Read($"/sys/block/{d}/device/serial") ?? Read($"/sys/block/{d}/serial"),
                        ["Partitions"] = (uint)Directory.GetDirectories($"/sys/block/{d}", d + "*").Length,
                        ["BytesPerSector"] = uint.TryParse(Read($"/sys/block/{d}/queue/hw_sector_size"), out uint bytes) ? bytes : 512u,
                        ["FirmwareRevision"] = Read($"/sys/block/{d}/device/rev") ?? Read($"/sys/block/{d}/device/firmware_rev"),
                        ["Status"] = "OK",
                        ["Manufacturer"] = Read($"/sys/block/{d}/device/vendor")
                    }).ToList() : new List<Row>();
                case "win32_networkadapter":
                case "win32_networkadapterconfiguration":
                    var stored = StoredDns();
                    var adapters = NetworkInterface.GetAllNetworkInterfaces();
                    var resolvers = Regex.Matches(Read("/etc/resolv.conf") ?? "", @"^nameserver\s+(\S+)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                    return adapters.Select((n, i) =>
                    {
                        var ip = n.GetIPProperties();
                        var v4 = ip.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
                        string mac = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                        // DHCPEnabled is always false and DHCPServer null here, whatever the
                        // adapter's setup, while WMI reports its real DHCP state; Index is only
                        // the adapter's position in NetworkInterface's list.
                        return new Row
                        {
                            ["Index"] = (uint)i, ["DeviceID"] = i.ToString(), ["Name"] = n.Name, ["NetConnectionID"] = n.Name, ["Description"] = n.Description, ["ProductName"] = n.Description,
                            ["MACAddress"] = mac.Length > 0 ? mac : null, ["Speed"] = n.OperationalStatus == OperationalStatus.Up && n.Speed > 0 ? (ulong?)n.Speed : null,
                            ["NetConnectionStatus"] = (ushort)(n.OperationalStatus == OperationalStatus.Up ? 2 : 7), ["AdapterType"] = n.NetworkInterfaceType.ToString(),
                            ["PhysicalAdapter"] = n.NetworkInterfaceType != NetworkInterfaceType.Loopback, ["PNPDeviceID"] = null, ["Manufacturer"] = null,
                            ["IPEnabled"] = v4.Count > 0 && n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback,
                            ["DHCPEnabled"] = false, ["DHCPServer"] = null, ["DNSDomain"] = ip.DnsSuffix,
                            ["DNSServerSearchOrder"] = stored.TryGetValue(i, out var dns) ? dns : resolvers,
                            ["IPAddress"] = v4.Select(a => a.Address.ToString()).ToArray(), ["IPSubnet"] = v4.Select(a => a.IPv4Mask?.ToString()).ToArray(),
                            ["DefaultIPGateway"] = ip.GatewayAddresses.Select(g => g.Address.ToString()).ToArray(), ["SettingID"] = n.Id,
                            ["WINSPrimaryServer"] = null, ["WINSSecondaryServer"] = null
                        };
                    }).ToList();
                case "win32_process":
                    return Process.GetProcesses().Select(p =>
                    {
                        string cmd = Read($"/proc/{p.Id}/cmdline");
                        string exe = null;
                        try { exe = Path.GetFullPath($"/proc/{p.Id}/exe"); } catch { }
                        // ProcessId is boxed as an int here, where WMI gives a uint32;
                        // ManagementEventWatcher unboxes it as int.
                        return new Row { ["ProcessId"] = p.Id, ["Name"] = p.ProcessName, ["CommandLine"] = cmd?.Replace('\0', ' ').Trim(), ["ExecutablePath"] = exe };
                    }).ToList();
                case "win32_useraccount":
                case "win32_account":
                    // The SID is built from the numeric user id and Disabled from the login shell,
                    // unlike WMI, which returns each account's own SID and state.
                    return (Read("/etc/passwd") ?? "").Split('\n').Select(l => l.Split(':')).Where(f => f.Length >= 7).Select(f => new Row
                    {
                        ["Name"] = f[0], ["Domain"] = Environment.MachineName, ["FullName"] = f[4].Split(',')[0], ["Description"] = f[4],
                        ["Status"] = "OK", ["Disabled"] = f[6].EndsWith("nologin") || f[6].EndsWith("false"), ["Lockout"] = false,
                        ["PasswordChangeable"] = true, ["PasswordExpires"] = false, ["PasswordRequired"] = true, ["AccountType"] = 512u,
                        ["LocalAccount"] = true, ["SID"] = "S-1-5-21-0-0-0-" + f[2], ["SIDType"] = (byte)1
                    }).ToList();
                case "win32_loggedonuser":
                    return Sessions().Select(s => new Row
                    {
                        ["Antecedent"] = $"\\\\.\\root\\cimv2:Win32_Account.Domain=\"{Environment.MachineName}\",Name=\"{s["User"]}\"",
                        ["Dependent"] = $"\\\\.\\root\\cimv2:Win32_LogonSession.LogonId=\"{s["LogonId"]}\""
                    }).ToList();
                case "win32_logonsession":
                    return Sessions();
                case "win32_systemenclosure":
                    return new[] { new Row { ["ChassisTypes"] = new[] { ushort.TryParse(Dmi("chassis_type"), out ushort chassis) ? chassis : (ushort)2 } } };
                case "win32_bios":
                    return Dmi("bios_vendor") == "" ? new Row[0] : new[] { new Row
                    {
                        ["Manufacturer"] = Dmi("bios_vendor"), ["Name"] = Dmi("bios_version"), ["BIOSVersion"] = new[] { Dmi("bios_version") },
                        ["SMBIOSBIOSVersion"] = Dmi("bios_version"), ["Version"] = Dmi("bios_version"), ["SerialNumber"] = Dmi("product_serial"),
                        ["ReleaseDate"] = DateTime.TryParseExact(Dmi("bios_date"), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? ManagementDateTimeConverter.ToDmtfDateTime(date) : null
                    } };
                case "win32_battery":
                    return Directory.Exists("/sys/class/power_supply") ? Directory.GetDirectories("/sys/class/power_supply", "BAT*").Select(b => new Row
                    {
                        ["Status"] = "OK", ["BatteryStatus"] = (ushort)(Read(b + "/status") == "Charging" ? 6 : 1),
                        ["EstimatedChargeRemaining"] = ushort.TryParse(Read(b + "/capacity"), out ushort charge) ? charge : (ushort)0,
                        ["EstimatedRunTime"] = null, ["DesignCapacity"] = null, ["FullChargeCapacity"] = null, ["Voltage"] = null
                    }).ToList() : new List<Row>();
                case "win32_networkloginprofile":
                    // The password's age from the day of its last change in /etc/shadow (readable by root).
                    return (Read("/etc/shadow") ?? "").Split('\n').Select(l => l.Split(':')).Where(f => f.Length >= 3).Select(f =>
                    {
                        TimeSpan age = long.TryParse(f[2], out long changed) && changed > 0 ? DateTime.UtcNow.Date - new DateTime(1970, 1, 1).AddDays(changed) : TimeSpan.MinValue;
                        return new Row { ["Name"] = f[0], ["PasswordAge"] = age >= TimeSpan.Zero ? $"{age.Days:D8}000000.000000:000" : null };
                    }).ToList();
                // A misspelt class name also lands here and yields no rows, whereas WMI throws an
                // invalid class error.
                default:
                    // Services, drivers, sound and video devices, antivirus products: nothing here
                    // to answer from.
                    return new Row[0];
            }
        }

        /// <summary>Logged-on users as `who` lists them: one interactive session each.</summary>
        private static List<Row> Sessions()
        {
            var rows = new List<Row>();
            try
            {
                var info = new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var who = Process.Start(info))
                {
                    string output = who.StandardOutput.ReadToEnd();
                    who.WaitForExit();
                    foreach (var line in output.Split('\n').Where(l => l.Trim().Length > 0))
                    {
                        var f = Regex.Split(line.Trim(), @"\s+");
                        DateTime.TryParse(f.Length > 3 ? f[2] + " " + f[3] : "", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start);
                        // LogonId just counts who's lines from 1 and LogonType is fixed at 2,
                        // where WMI gives the system's own logon session ids and types.
                        rows.Add(new Row { ["User"] = f[0], ["LogonId"] = (rows.Count + 1).ToString(), ["LogonType"] = 2u, ["StartTime"] = ManagementDateTimeConverter.ToDmtfDateTime(start == default ? BootTime : start) });
                    }
                }
            }
            catch { }
            return rows;
        }
    }
}
