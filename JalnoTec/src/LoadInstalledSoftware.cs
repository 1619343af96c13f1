/*
 * Enumerates installed programs from the uninstall registry keys into InstalledSoftware records,
 * filling in missing icons and install dates from fallbacks. It walks the plain and WOW6432Node
 * key paths in the LocalMachine and CurrentUser hives under every registry view, so the same entry
 * can be seen several times. Only the first entry seen with a given display name is kept. The scan
 * awaits short fixed delays as it goes, so it always takes at least several hundred milliseconds.
 */
using CommonLib;
using FileManager;
using logmanager;
using Microsoft.Win32;
using Newtonsoft.Json;
using ProcessManager;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JalnoTec
{
    /// <summary>
    /// One uninstall entry as read by GetInstalledSoftware. Values read straight from the registry
    /// are null when absent, except EstimatedSize, which is then empty. Source names the hive, key
    /// path and subkey the entry came from, but not the registry view.
    /// </summary>
    public class InstalledSoftware
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Publisher { get; set; }
        public string InstallDate { get; set; }
        public string EstimatedSize { get; set; }
        public string InstallLocation { get; set; }
        public string UninstallString { get; set; }
        public string ModifyPath { get; set; }
        public string IconBase64 { get; set; }
        public string Source { get; set; }
        public bool IsSystemComponent { get; set; }
    }
    public static class LoadInstalledSoftware
    {
        /// <summary>
        /// This stays false here, so entries marked as system components are left out.
        /// </summary>
        private static bool includeSystemComponents = false;

        public static async Task<List<InstalledSoftware>> GetInstalledSoftware()
        {
            var softwareList = new List<InstalledSoftware>();
            // Holds the names already added. The default comparer is case-sensitive, so two names
            // that differ only in case are both kept.
            var softwareNames = new HashSet<string>();

            string[] registryKeys = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var registryKey in registryKeys)
            {
                foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    // RegistryView has Default, Registry64 and Registry32, so each path and hive
                    // pair is opened three times, which makes twelve openings in all. Default
                    // matches one of the other two views, so its entries repeat and are dropped by
                    // the name check.
                    foreach (var view in Enum.GetValues(typeof(RegistryView)).Cast<RegistryView>())
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var key = baseKey.OpenSubKey(registryKey))
                        {
                            // A path that is absent in this hive and view is skipped, but the
                            // delay after it still runs.
                            if (key == null) continue;

                            int index = 0;
                            foreach (var subkeyName in key.GetSubKeyNames())
                            {
                                using (var subkey = key.OpenSubKey(subkeyName))
                                {
                                    if (subkey == null) continue;

                                    string displayName = subkey.GetValue("DisplayName")?.ToString();
                                    // Only a SystemComponent value of 1, of any value type, marks
                                    // a system component. Such entries are skipped while
                                    // includeSystemComponents is false.
                                    bool isSystemComponent = subkey.GetValue("SystemComponent")?.ToString() == "1";

                                    // The first entry per display name wins, following loop order:
                                    // key path first, then LocalMachine before CurrentUser, then
                                    // view order. Entries without a display name are ignored.
                                    if (!string.IsNullOrEmpty(displayName) && !softwareNames.Contains(displayName))
                                    {
                                        if (!isSystemComponent || includeSystemComponents)
                                        {
                                            string iconPath = subkey.GetValue("DisplayIcon")?.ToString();
                                            string iconBase64 = Imaging.GetIconBase64(iconPath);
                                            string installLocation = subkey.GetValue("InstallLocation")?.ToString();

                                            // When the DisplayIcon value yields no image, the icon
                                            // is looked up by matching the product name under
                                            // Installer\Products.
                                            if (string.IsNullOrEmpty(iconBase64))
                                            {
                                                iconBase64 = SearchForIconInInstallerProducts(displayName);
                                            }

                                            string installDate = subkey.GetValue("InstallDate")?.ToString();
                                            // Without an InstallDate value, the creation date of
                                            // the InstallLocation folder is tried first, then that
                                            // of the folder holding the icon file. If both fail,
                                            // whatever the last lookup returned is kept.
                                            if (string.IsNullOrEmpty(installDate))
                                            {
                                                if (!string.IsNullOrEmpty(installLocation))
                                                {
                                                    installDate = FolderOperations.GetFolderCreationDate(installLocation);
                                                }
                                                if (string.IsNullOrEmpty(installDate) && !string.IsNullOrEmpty(iconPath))
                                                {
                                                    installDate = FolderOperations.GetFolderCreationDate(Path.GetDirectoryName(IOChecks.CleanFilePath(iconPath)));
                                                }
                                            }

                                            // EstimatedSize is treated as kilobytes and shown in
                                            // megabytes with two decimals in the current culture's
                                            // format; for example, 204800 becomes 200.00 MB.
                                            var software = new InstalledSoftware
                                            {
                                                DisplayName = displayName,
                                                DisplayVersion = subkey.GetValue("DisplayVersion")?.ToString(),
                                                InstallDate = installDate,
                                                Publisher = subkey.GetValue("Publisher")?.ToString(),
                                                EstimatedSize = subkey.GetValue("EstimatedSize") != null
                                                    ? $"{Convert.ToInt64(subkey.GetValue("EstimatedSize")) / 1024.0:F2} MB"
                                                    : "",
                                                UninstallString = subkey.GetValue("UninstallString")?.ToString(),
                                                ModifyPath = subkey.GetValue("ModifyPath")?.ToString(),
                                                InstallLocation = installLocation,
                                                IconBase64 = iconBase64,
                                                Source = $"Registry: {hive}\\{registryKey}\\{subkeyName}",
                                                IsSystemComponent = isSystemComponent
                                            };

                                            softwareList.Add(software);
                                            softwareNames.Add(displayName);
                                        }
                                    }
                                }
                                // The counter only advances for subkeys that opened, because a
                                // null subkey continues before this point. Every fifth counted
                                // subkey yields with a 1 ms delay.
                                index++;
                                if (index % 5 == 0)
                                {
                                    await Task.Delay(1);
                                }
                            }
                        }
                        // Fixed pauses follow each view, each hive and each key path: 12×10 ms +
                        // 4×100 ms + 2×100 ms = 720 ms, before any per-subkey delays are added.
                        await Task.Delay(10);
                    }
                    await Task.Delay(100);
                }
                await Task.Delay(100);
            }

            return softwareList;
        }

        /// <summary>
        /// Scans every product under Classes Root Installer\Products in the 64-bit view for a
        /// ProductName equal to the display name, ignoring case. It returns the encoded ProductIcon
        /// of the first match that has one; a match without an icon does not end the search. It
        /// returns an empty string when nothing fits or the key is missing.
        /// </summary>
        private static string SearchForIconInInstallerProducts(string displayName)
        {
            string installerProductsKeyPath = @"Installer\Products";
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(installerProductsKeyPath))
            {
                if (key == null) return "";

                foreach (var subkey in key.GetSubKeyNames())
                {
                    using (var productKey = key.OpenSubKey(subkey))
                    {
                        if (productKey == null) continue;
                        if (string.Equals(productKey.GetValue("ProductName")?.ToString(), displayName, StringComparison.OrdinalIgnoreCase))
                        {
                            string productIconPath = productKey.GetValue("ProductIcon")?.ToString();
                            if (!string.IsNullOrEmpty(productIconPath))
                            {
                                return Imaging.GetIconBase64(productIconPath);
                            }
                        }
                    }
                }
            }
            return "";
        }
    }
}
