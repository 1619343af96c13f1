/*
 * Reports the antivirus product registered with Windows Security Center as JSON.
 * GetAntivirusStatus queries the SecurityCenter2 namespace through WmiManager.ExecuteWmiQuery,
 * keeps only the first product, and turns its productState number into an enabled label and an
 * up-to-date label with a fixed table. There are three possible results: an empty string when no
 * product comes back, a one-element JSON array on success, and an empty JSON array when an
 * exception is caught.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management;
using Newtonsoft.Json;
namespace wmilib
{
    public static class SecurityInfo
    {
        /// <summary>
        /// Retrieves the antivirus status from the Security Center WMI repository.
        /// </summary>
        /// <returns>A JSON string containing antivirus information.</returns>
        public static string GetAntivirusStatus()
        {
            var avList = new List<Dictionary<string, object>>();

            try
            {
                // Query the SecurityCenter2 namespace for antivirus products
                ManagementObject? antivirusProduct = wmilb.WmiManager.ExecuteWmiQuery(@"root\SecurityCenter2", "SELECT * FROM AntivirusProduct")?.FirstOrDefault();

                if (antivirusProduct == null)
                    return string.Empty; // Return empty if no products are found

                // Parse the productState bitmask
                int productState = Convert.ToInt32(antivirusProduct["productState"]);

                string updateStatus;
                string productStateStatus;

                // Determine the Product State and Update Status
                switch (productState)
                {
                    // The number is compared whole against the listed values, so any other state,
                    // including a near neighbour of a listed value, yields Unknown for both
                    // fields. Stacked case labels such as 393232 and 393488 share one result.
                    case 262144:
                        updateStatus = "Up to date";
                        productStateStatus = "Disabled";
                        break;
                    case 401664:
                        updateStatus = "Up to date";
                        productStateStatus = "Disabled";
                        break;
                    case 262160:
                        updateStatus = "Out of date";
                        productStateStatus = "Disabled";
                        break;
                    case 266240:
                        updateStatus = "Up to date";
                        productStateStatus = "Enabled";
                        break;
                    case 266256:
                        updateStatus = "Out of date";
                        productStateStatus = "Enabled";
                        break;
                    case 393216:
                        updateStatus = "Up to date";
                        productStateStatus = "Disabled";
                        break;
                    case 393232:
                    case 393488:
                        updateStatus = "Out of date";
                        productStateStatus = "Disabled";
                        break;
                    case 397312:
                    case 397568:
                        updateStatus = "Up to date";
                        productStateStatus = "Enabled";
                        break;
                    case 397328:
                    case 397584:
                        updateStatus = "Out of date";
                        productStateStatus = "Enabled";
                        break;
                    case 393472:
                        updateStatus = "Up to date";
                        productStateStatus = "Disabled";
                        break;
                    default:
                        updateStatus = "Unknown";
                        productStateStatus = "Unknown";
                        break;
                }

                var antivirusInfo = new Dictionary<string, object>
                {
                    { "DisplayName", antivirusProduct["displayName"]?.ToString() ?? "Unknown" },
                    { "ProductState", productStateStatus },
                    { "UpdateStatus", updateStatus }
                };

                avList.Add(antivirusInfo);
            }
            catch (Exception ex)
            {
                // Errors go to the console rather than the shared logger. avList is still empty at
                // this point, so the caller receives an empty JSON array.
                Console.WriteLine($"Error in GetAntivirusStatus: {ex.Message}");
            }

            return JsonConvert.SerializeObject(avList, Formatting.Indented);
        }

    }
}
