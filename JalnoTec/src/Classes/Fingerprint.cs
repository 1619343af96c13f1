/*
 * Reads machine identifiers on Windows: whether WMI reports a virtual-machine vendor or model, the
 * registry MachineGuid, a SHA-256 hash of the first usable physical-drive serial, and the MAC
 * addresses of active interfaces that are wireless or have a gateway. The methods share no state.
 * The guid and drive lookups catch exceptions, log them and return null; the VM and MAC lookups
 * let exceptions propagate to the caller.
 */
using cipherlib;
using logmanager;
using Microsoft.Win32;
using SessionManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JalnoTec.Classes
{
    internal static class Fingerprint
    {
        /// <summary>
        /// Returns true on the first computer-system entry that matches one of three cases: a
        /// Microsoft manufacturer with VIRTUAL in the uppercased model, a lowercased manufacturer
        /// containing the second vendor string, or a model equal, case-sensitively, to the third
        /// string.
        /// </summary>
        public static bool IsRunningInVirtualMachine()
        {
            using (var searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
            {
                foreach (var deviceInfo in searcher.Get())
                {
                    var manufacturer = deviceInfo["Manufacturer"]?.ToString().ToLower();
                    if ((manufacturer.Contains("microsoft corporation") && deviceInfo["Model"]?.ToString().ToUpperInvariant().Contains("VIRTUAL") == true)
                        || manufacturer.Contains("vmware")
                        || deviceInfo["Model"]?.ToString() == "VirtualBox")
                    {
                        return true;
                    }
                }
            }
            // Reached only when no entry matches.
            return false;
        }

        public static string GetMachineGuid()
        {
            try
            {
                // Opening the 64-bit view directly lets a 32-bit process read the real key instead
                // of the redirected WOW6432Node copy.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                  RegistryView.Registry64))
                {
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("MachineGuid");
                            if (value != null)
                            {
                                string guid = value.ToString();
                                Logfunctions.Log("INFO", $"Successfully retrieved MachineGuid: {guid}", ConsoleColor.White);
                                return guid;
                            }
                            else
                            {
                                Logfunctions.Log("ERROR", $"MachineGuid value is null in registry", ConsoleColor.White);
                            }
                        }
                        else
                        {
                            Logfunctions.Log("ERROR", $"Could not open registry key: SOFTWARE\\Microsoft\\Cryptography", ConsoleColor.White);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error retrieving MachineGuid from registry: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack trace: {ex.StackTrace}", ConsoleColor.White);
            }
            // Null covers a missing key, a missing value or an exception; only the exception case
            // also logs a stack trace.
            return null;
        }
        /// <summary>
        /// Attempts to retrieve the serial number of a physical drive via WMI and returns its SHA-256 hash
        /// </summary>
        /// <returns>Hashed drive serial number or null if not found</returns>
        public static string GetPhysicalDriveSerialNumber()
        {
            try
            {
                // CCheck all physical media
                var query = new ObjectQuery("SELECT SerialNumber FROM Win32_PhysicalMedia");
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject disk in searcher.Get())
                {
                    var serial = disk["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial))
                    {
                        var normalizedSerial = serial?.Trim().ToUpperInvariant();
                        // Serials made up only of '0' or only of '1' are treated as placeholders;
                        // that disk is skipped and the next one is tried.
                        if (normalizedSerial.All(c => c == '0') || normalizedSerial.All(c => c == '1'))
                        {
                            Logfunctions.Log("DEBUG", $"Skipping invalid drive serial: {normalizedSerial}", ConsoleColor.White);
                            continue; // Skip invalid serial
                        }

                        // Only the first accepted serial is hashed and returned, so the result
                        // follows the order in which WMI lists the disks.
                        string hashedValue = Hash.ComputeSha256Hash(normalizedSerial);
                        Logfunctions.Log("INFO", $"Successfully retrieved and hashed drive serial", ConsoleColor.White);
                        return hashedValue;
                    }
                }

                // Logged when no disk yields an acceptable serial, including when there are no
                // disks at all; null follows.
                Logfunctions.Log("ERROR", $"No valid physical drive serial number found", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error retrieving physical drive serial number: {ex.Message}", ConsoleColor.White);
            }
            return null;
        }

        /// <summary>
        /// Skips interfaces that are not Up. A wired interface is kept only if it has a gateway,
        /// while a wireless one is kept even without one. The list keeps the system's enumeration
        /// order and can be empty.
        /// </summary>
        public static List<string> GetAllMacAddresses()
        {
            var addresses = new List<string>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                bool isWireless = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                // Check for valid gateway
                bool hasInternet = InterfaceHasInternet(nic);

                if (!isWireless && !hasInternet)
                    continue;

                var mac = nic.GetPhysicalAddress();
                // An interface with no hardware address gives an empty string and is left out.
                if (mac != null && !string.IsNullOrEmpty(mac.ToString()))
                {
                    // PhysicalAddress.ToString gives uppercase hex with no separators, such as
                    // 001A2B3C4D5E.
                    addresses.Add(mac.ToString());
                }
            }

            return addresses;
        }
        /// <summary>
        /// Any IPv4 or IPv6 gateway entry counts; whether it can actually be reached is not
        /// checked.
        /// </summary>
        private static bool InterfaceHasInternet(NetworkInterface nic)
        {
            // If it has at least one IPv4 or IPv6 gateway
            return nic.GetIPProperties().GatewayAddresses
                .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork ||
                          g.Address.AddressFamily == AddressFamily.InterNetworkV6);
        }
    }
}
