/*
 * Tests compare what the wmilb collectors and ComputerData report against the same facts read
 * directly from Linux system files and the .NET network API. They need readable /proc/meminfo,
 * /etc/os-release and /etc/shadow.
 */
using System;
using System.IO;
using System.Linq;
using datalib;
using Xunit;

namespace Security.Tests
{
    public class WmiTests
    {
        [Fact]
        public void ComputerDataReadsMemoryAndOsFromTheNamesTheCollectorsWrite()
        {
            // Must run first, since the assertions read static ComputerData fields it fills.
            wmilb.WMIFunctions.SetComputerData();
            // MemTotal is in kB, and its second token is the number.
            long memTotalKb = long.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal(memTotalKb * 1024, ComputerData.systemMemory);
            // Example: 16384000 kB is 15.625 GB, which rounds to 15.62, and the ceiling gives
            // "16".
            Assert.Equal(Math.Ceiling(Math.Round(memTotalKb * 1024 / Math.Pow(1024, 3), 2)).ToString(), ComputerData.systemMemoryGB);
            string caption = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"');
            Assert.StartsWith(caption + " (", ComputerData.CurrentOSWithVersion);
        }

        [Fact]
        public void UserAccountsReportTheirTypeAndPasswordAge()
        {
            var root = Newtonsoft.Json.Linq.JArray.Parse(wmilb.UserAccountInfo.GetAllUserAccounts()).Single(a => (string)a["Username"] == "root");
            Assert.Equal("Normal Account", (string)root["AccountType"]);
            // The third shadow field is the day count since 1970-01-01 of the last password
            // change.
            long changed = long.Parse(File.ReadAllLines("/etc/shadow").First(l => l.StartsWith("root:")).Split(':')[2]);
            Assert.Equal((DateTime.UtcNow.Date - new DateTime(1970, 1, 1).AddDays(changed)).TotalDays, (double)root["PasswordAgeDays"]);
        }

        [Fact]
        public void AdapterLinkSpeedIsInMegabitsPerSecond()
        {
            var adapters = Newtonsoft.Json.Linq.JArray.Parse(wmilb.NetworkConfiguration.GetNetworkConfigurationInfo());
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.Name == (string)adapters.First(a => (double)a["LinkSpeedMbps"] > 0)["InterfaceAlias"]);
            // Speed is in bits per second, so 1000000000 becomes 1000 Mbps.
            Assert.Equal(Math.Round(nic.Speed / 1000000.0, 2), (double)adapters.First(a => (string)a["InterfaceAlias"] == nic.Name)["LinkSpeedMbps"]);
        }
    }
}
