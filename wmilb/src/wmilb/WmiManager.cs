/*
 * Runs WMI queries and builds two operations on them: reading a process command line and setting
 * DNS servers on network adapters. ExecuteWmiQuery is the shared path and turns any query failure
 * into a logged error and an empty sequence, so callers get no exceptions from the query itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using logmanager;

namespace wmilb
{
    public static class WmiManager
    {
        public static IEnumerable<ManagementObject> ExecuteWmiQuery(string scope, string query)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    // ToList materializes the results before the searcher is disposed, so callers
                    // can enumerate them afterwards.
                    return searcher.Get().Cast<ManagementObject>().ToList();
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"WMI Error in ExecuteWmiQuery: {ex.Message}", ConsoleColor.White);
                return Enumerable.Empty<ManagementObject>();
            }
        }

        // Runs a WMI query in the default scope
        public static IEnumerable<ManagementObject> ExecuteWmiQuery(string query)
        {
            return ExecuteWmiQuery(string.Empty, query);
        }

        public static string WmiGetProcessCommandLine(int processId)
        {
            try
            {
                // processId is an int, so interpolating it needs no quoting; an unknown id yields
                // no rows and the method returns an empty string.
                var managementObjects = ExecuteWmiQuery($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");

                return managementObjects.FirstOrDefault()?["CommandLine"]?.ToString() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"WMI Error in WmiGetProcessCommandLine: {ex.Message}", ConsoleColor.White);
            }
            return string.Empty;
        }

        public static bool WmiSetDnsServers(params string[] dnsServers)
        {
            try
            {
                // Only adapters with IP enabled are considered; with none, the loop is skipped and
                // the method returns false.
                var networkAdapters = ExecuteWmiQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=True");

                foreach (var networkAdapter in networkAdapters)
                {
                    var inParams = networkAdapter.GetMethodParameters("SetDNSServerSearchOrder");
                    if (inParams != null)
                    {
                        inParams["DNSServerSearchOrder"] = dnsServers;

                        // ReturnValue 0 means success; the method returns on the first adapter
                        // that exposes the method parameters, whether the call succeeded or not.
                        var returnValue = (uint)networkAdapter.InvokeMethod("SetDNSServerSearchOrder", inParams, null)["ReturnValue"];
                        if (returnValue == 0)
                        {
                            Logfunctions.DNSService_Log("INFO", $"Successfully updated DNS settings for {networkAdapter["Description"]}", ConsoleColor.White);
                            return true;
                        }
                        else
                        {
                            Logfunctions.DNSService_Log("ERROR", $"Failed to update DNS settings for {networkAdapter["Description"]}. Error code: {returnValue}", ConsoleColor.White);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.DNSService_Log("ERROR", $"Error in WmiSetDnsServers: {ex.Message}", ConsoleColor.White);
            }
            return false;
        }
    }
}
