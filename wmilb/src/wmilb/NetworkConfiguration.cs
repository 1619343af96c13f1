/*
 * Collects the settings of each IP-enabled network adapter through WMI and returns them as an
 * indented JSON array. GetNetworkConfigurationInfo runs two queries and indexes the general
 * adapter rows by Index. It then joins each configuration row to its adapter row, so name, MAC,
 * status, speed and the physical flag come from the adapter row when one matches and fall back to
 * the configuration row otherwise. Each record also gets issue codes and a keyword-based
 * virtual-adapter flag. An exception stops collection and is logged by LogError, and whatever
 * records were built so far are still serialized.
 */
using Newtonsoft.Json;
using logmanager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace wmilb
{
    public static class NetworkConfiguration
    {
        /// <summary>
        /// Returns "[]" when nothing is found or the first query fails, and a partial list when a
        /// later row throws.
        /// </summary>
        public static string GetNetworkConfigurationInfo()
        {
            List<object> networkConfigList = new List<object>();

            try
            {
                // The IPEnabled filter limits the output to adapters with IP bound; the unfiltered
                // Win32_NetworkAdapter query below only serves as a lookup for the join.
                string query = @"SELECT Index, Description, DHCPEnabled, DHCPServer, DNSDomain, 
                                        DNSServerSearchOrder, IPAddress, IPSubnet, DefaultIPGateway, 
                                        MACAddress, SettingID, WINSPrimaryServer, WINSSecondaryServer 
                                 FROM Win32_NetworkAdapterConfiguration 
                                 WHERE IPEnabled = TRUE";

                // The results are copied into a list so they can be iterated after the query,
                // while the using declaration disposes the searcher when the method ends.
                using var searcher = new ManagementObjectSearcher(query);
                var collection = searcher.Get().Cast<ManagementObject>().ToList();

                var adapterQuery = @"SELECT Index, Name, Description, MACAddress, NetConnectionStatus, NetConnectionID,
                                            AdapterType, PhysicalAdapter, PNPDeviceID, Speed
                                     FROM Win32_NetworkAdapter";

                using var adapterSearcher = new ManagementObjectSearcher(adapterQuery);
                var adapters = adapterSearcher.Get().Cast<ManagementObject>().ToList();
                // Maps Win32_NetworkAdapter.Index to its row, which is the same key as
                // Win32_NetworkAdapterConfiguration.Index and so allows a direct join.
                var adapterByIndex = new Dictionary<int, ManagementObject>();

                foreach (ManagementObject adapter in adapters)
                {
                    // A missing Index becomes -1, and a configuration row missing its Index also
                    // becomes -1, so the two can still pair up in the lookup.
                    int adapterIndex = adapter["Index"] != null
                        ? Convert.ToInt32(adapter["Index"], CultureInfo.InvariantCulture)
                        : -1;

                    // When two adapter rows share an Index, the first one wins and later ones are
                    // ignored.
                    if (!adapterByIndex.ContainsKey(adapterIndex))
                    {
                        adapterByIndex[adapterIndex] = adapter;
                    }
                }

                foreach (ManagementObject obj in collection)
                {
                    int index = obj["Index"] != null ? Convert.ToInt32(obj["Index"], CultureInfo.InvariantCulture) : -1;
                    // With no match, adapterObj stays null, and every read from it below uses ?.
                    // so the adapter-only fields drop to "", 0, false or "Unknown".
                    adapterByIndex.TryGetValue(index, out ManagementObject adapterObj);

                    // InterfaceAlias prefers the adapter's Name and falls back to the
                    // configuration Description, giving "" when both are blank.
                    var description = FirstNonEmpty(
                        adapterObj?["Name"]?.ToString(),
                        obj["Description"]?.ToString());
                    var physicalAdapterDescription = FirstNonEmpty(
                        adapterObj?["Description"]?.ToString(),
                        obj["Description"]?.ToString());

                    var ipAddresses = ToStringArray(obj["IPAddress"]);
                    var gateways = ToStringArray(obj["DefaultIPGateway"]);
                    var dnsServers = ToStringArray(obj["DNSServerSearchOrder"]);
                    var macAddress = FirstNonEmpty(
                        adapterObj?["MACAddress"]?.ToString(),
                        obj["MACAddress"]?.ToString());
                    // A null DHCPEnabled counts as static, so together with an empty gateway list
                    // it still yields static_no_gateway.
                    var dhcpEnabled = obj["DHCPEnabled"] != null && Convert.ToBoolean(obj["DHCPEnabled"], CultureInfo.InvariantCulture);
                    var isPhysicalAdapter = adapterObj != null
                        && adapterObj["PhysicalAdapter"] != null
                        && Convert.ToBoolean(adapterObj["PhysicalAdapter"], CultureInfo.InvariantCulture);

                    var issues = new List<string>();

                    if (!dhcpEnabled && gateways.Count == 0)
                    {
                        issues.Add("static_no_gateway");
                    }

                    if (dnsServers.Count == 0)
                    {
                        issues.Add("missing_dns");
                    }

                    if (ipAddresses.Any(x => x.StartsWith("169.254.", StringComparison.OrdinalIgnoreCase)))
                    {
                        issues.Add("apipa_address_detected");
                    }

                    // Single-value fields take the first entry of their cleaned list or "".
                    // DnsServer is null rather than "" when the list is empty. Speed is in bits
                    // per second, so 1000000000 gives LinkSpeedMbps 1000.
                    networkConfigList.Add(new
                    {
                        InterfaceAlias = description,
                        InterfaceDescription = physicalAdapterDescription,
                        Status = adapterObj?["NetConnectionStatus"] != null ? TranslateStatus(adapterObj["NetConnectionStatus"]) : "Unknown",
                        MacAddress = macAddress,
                        DhcpEnabled = dhcpEnabled,
                        DhcpServer = obj["DHCPServer"]?.ToString() ?? "",
                        Address = ipAddresses.FirstOrDefault() ?? "",
                        IPv4Address = ipAddresses,
                        SubnetMask = ToStringArray(obj["IPSubnet"]).FirstOrDefault() ?? "",
                        DefaultGateway = gateways.FirstOrDefault() ?? "",
                        DefaultGateways = gateways,
                        DnsServer = dnsServers.Count > 0 ? string.Join(", ", dnsServers) : null,
                        DnsServers = dnsServers,
                        DnsDomain = obj["DNSDomain"]?.ToString() ?? "",
                        WinsPrimary = obj["WINSPrimaryServer"]?.ToString() ?? "",
                        WinsSecondary = obj["WINSSecondaryServer"]?.ToString() ?? "",
                        InterfaceIndex = index,
                        NetConnectionId = adapterObj?["NetConnectionID"]?.ToString() ?? "",
                        AdapterType = adapterObj?["AdapterType"]?.ToString() ?? "",
                        IsPhysicalAdapter = isPhysicalAdapter,
                        LinkSpeedMbps = adapterObj?["Speed"] != null
                            ? Math.Round(Convert.ToDouble(adapterObj["Speed"], CultureInfo.InvariantCulture) / 1000000.0, 2)
                            : 0,
                        IsVirtualOrTunnelAdapter = IsVirtualOrTunnelAdapter(
                            description,
                            physicalAdapterDescription,
                            adapterObj?["PNPDeviceID"]?.ToString() ?? ""),
                        ConfigurationIssues = issues,
                        ConfigurationVersion = "v2",
                    });
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception here lets the method always return valid JSON.
                LogError("GetNetworkConfigurationInfo", ex);
            }

            Logfunctions.Log("DEBUG", "GetNetworkConfigurationInfo finished collecting data.", ConsoleColor.White);
            // Runs on both the success path and the failure path.
            return JsonConvert.SerializeObject(networkConfigList, Formatting.Indented);
        }

        private static List<string> ToStringArray(object value)
        {
            if (value == null)
            {
                return new List<string>();
            }

            string[] array = value as string[];
            if (array == null || array.Length == 0)
            {
                return new List<string>();
            }

            return array
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, and otherwise "".
        /// The argument order sets the priority.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Joins name, description and PNP id into one lowercase string and does plain substring
        /// checks, so "Hyper-V Virtual Ethernet Adapter" matches on "hyper-v" and also on
        /// "virtual".
        /// </summary>
        private static bool IsVirtualOrTunnelAdapter(string adapterName, string adapterDescription, string pnpDeviceId)
        {
            string haystack = ((adapterName ?? "") + " " + (adapterDescription ?? "") + " " + (pnpDeviceId ?? "")).ToLowerInvariant();
            return haystack.Contains("virtual")
                || haystack.Contains("vmware")
                || haystack.Contains("hyper-v")
                || haystack.Contains("loopback")
                || haystack.Contains("tunnel")
                || haystack.Contains("vpn")
                || haystack.Contains("tailscale")
                || haystack.Contains("tap")
                || haystack.Contains("vbox");
        }

        /// <summary>
        /// Only a boxed ushort is translated. Values 0 to 10 map to names, and any other number,
        /// type or null gives "Unknown".
        /// </summary>
        private static string TranslateStatus(object statusValue)
        {
            if (statusValue == null)
            {
                return "Unknown";
            }

            if (statusValue is ushort statusNumeric)
            {
                return statusNumeric switch
                {
                    0 => "Disconnected",
                    1 => "Connecting",
                    2 => "Connected",
                    3 => "Disconnecting",
                    4 => "Hardware Not Present",
                    5 => "Hardware Disabled",
                    6 => "Hardware Malfunction",
                    7 => "Media Disconnected",
                    8 => "Authenticating",
                    9 => "Authentication Succeeded",
                    10 => "Authentication Failed",
                    _ => "Unknown",
                };
            }

            return "Unknown";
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
