/*
 * Scans fixed Windows locations for removable files by category and writes every file found into a
 * JSON log under the SystemScans data folder. Running counts and sizes go to the embedded browser
 * page through script calls. setCategories creates the cancellation token and the log, then runs
 * each category through scanCategory. Each scanner feeds ScanFolders or the Recycle Bin loop,
 * which append to the shared fileList and totals and flush them into the log with
 * UpdateScanResults under currentCategory. Scheduled scans are kept in tasks.json and are started
 * by performTasks through page scripts, while CleanFile removes single paths either directly or
 * through the service pipe.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PipeComunicator;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using System.Diagnostics;
using logmanager;
using FileManager;
using System.Globalization;
using JalnoTec.enums;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Policy;
using static JalnoTec.enums.ScannerHelper;

namespace JalnoTec.Classes
{
    /// <summary>
    /// Runs junk-file scans by category, keeps running totals in static fields shared across one
    /// scan, and stores results and scheduled tasks as JSON under the JalnoTec data folder.
    /// </summary>
    internal static class SystemCleaner
    {
        /// <summary>
        /// Number of files found across all categories of the current scan; ScanFolders and
        /// scanRecycleBin add to it, and setCategories resets it to zero when the scan ends.
        /// </summary>
        private static int totalFileFoundInScan = 0;
        /// <summary>
        /// Sum of found file sizes in KB, where each file's byte length is integer-divided by 1024
        /// before adding: files of 1500 and 3000 bytes add 1 + 2 = 3, not 4.
        /// </summary>
        private static long totalSizetoRemove = 0;
        /// <summary>
        /// Entries collected since the last flush; UpdateScanResults writes them under the current
        /// category and then clears this list, so each entry reaches the log once.
        /// </summary>
        private static List<Dictionary<string, object>> fileList = new List<Dictionary<string, object>>();
        /// <summary>
        /// Path of the current scan's JSON log; setCategories sets it, and UpdateScanResults and
        /// StopScanning use it.
        /// </summary>
        private static string logFile = string.Empty;
        private static string lastLoadedLogfile = string.Empty;
        /// <summary>
        /// Category name that UpdateScanResults stamps on log entries; scanCategory sets it before
        /// calling a scanner.
        /// </summary>
        private static string currentCategory = string.Empty;

        /// <summary>
        /// A new source is made by every setCategories call; StopScanning cancels it, and every
        /// scanner checks the token copied into the field below.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource;
        private static CancellationToken cancellationToken;

        /// <summary>
        /// Runs one scan over the given category names in array order, logging into a new file
        /// named log-yyyyMMddHHmmss.json from the local time, and finally writes totals into that
        /// log and notifies the page.
        /// </summary>
        public static async Task setCategories(string[] categories)
        {
            // Initialize a new CancellationTokenSource for this scan operation
            cancellationTokenSource = new CancellationTokenSource();
            // Kept in a static field so scanners can check for cancellation without a parameter; a
            // previous scan's source is replaced here, not cancelled.
            cancellationToken = cancellationTokenSource.Token;

            try
            {

                // Create a logfile where all informations about the scan will be stored
                string scanFolder = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans");
                if (!Directory.Exists(scanFolder))
                    Directory.CreateDirectory(scanFolder);
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                logFile = Path.Combine(scanFolder, $"log-{timestamp}.json");
                // Publishes the new log path so other forms can locate this scan's results.
                datalib.InitializedForms.lastSystemScanLog = logFile;

                // The empty scanResult array is required, because UpdateScanResults writes nothing
                // unless the log's scanResult value is a JSON array.
                JObject logContent = new JObject
                {
                    ["scanResult"] = new JArray(),
                    ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // Written before any category runs, because UpdateScanResults reads this file back
                // and would throw if it did not exist yet.
                File.WriteAllText(logFile, logContent.ToString());

                // Categories run one after another; a cancellation between them, or inside the
                // last one, surfaces as OperationCanceledException in the catch below.
                foreach (var category in categories)
                    await scanCategory(category);
                // Scanners swallow their own cancellation exceptions, so this check catches a
                // cancel raised inside the last category and keeps the final stats from being
                // written.
                cancellationToken.ThrowIfCancellationRequested();

                Console.WriteLine("Scan Finished");

                // Stop the scan timer and get how long it took to complete the scan
                JavascriptResponse js = await CefSettingsCallbacks.cefMain.EvaluateScriptAsync("stopSystemScan()");

                // Update log file
                JObject stats = JObject.Parse(File.ReadAllText(logFile));
                stats["scantime"] = js.Result.ToString();
                stats["itemsFound"] = totalFileFoundInScan;
                // Nothing has been removed when a scan ends, so all found items count as skipped;
                // updateLogFile overwrites these counts after cleaning.
                stats["itemsCleaned"] = 0;
                stats["itemsSkipped"] = totalFileFoundInScan;
                // Stored in KB, the same unit as the per-file size values.
                stats["totalSize"] = totalSizetoRemove;
                stats["logFile"] = logFile;
                File.WriteAllText(logFile, stats.ToString());

                // After Scan was completed
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync("scanFinished()");
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Scanning was canceled.");
                // A log write still running when StopScanning deleted the log has created it again.
                File.Delete(logFile);
                // Lets the page leave its scanning state after a cancel.
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync("scanCancelled()");
            }

            // The reset runs after both a finished and a cancelled scan, so the next scan starts
            // from zero; any other exception leaves the method before reaching it.
            totalFileFoundInScan = 0;
            totalSizetoRemove = 0;
            // May still hold entries when a cancel hit inside a folder before its flush, so it is
            // emptied here.
            fileList.Clear();
        }

        /// <summary>
        /// Dispatches one category name to its scanner after setting currentCategory, so entries
        /// written by UpdateScanResults are filed under this exact name. Every named scanner
        /// catches its own exceptions, a cancel thrown inside ScanFolders included, and returns
        /// true, so a cancel only surfaces here at the top of the next call or at the check after
        /// the loop in setCategories.
        /// </summary>
        public static async Task scanCategory(string category)
        {
            // check if cancel is pressed
            cancellationToken.ThrowIfCancellationRequested();

            bool scanResult = false;
            currentCategory = category;
            // Matching is exact and case-sensitive; any other string falls to default, which only
            // writes to the console and leaves scanResult false.
            switch (category)
            {
                case "recycle-bin":
                    scanResult = await scanRecycleBin();
                    break;
                case "memory-dumps":
                    scanResult = await scanMemoryDumps();
                    break;
                case "user-temp":
                    scanResult = await scanUserTemp();
                    break;
                case "windows-temp":
                    scanResult = await scanWindowsTemp();
                    break;
                case "system-log-files":
                    scanResult = await scanWindowsLogFiles();
                    break;
                case "windows-etl":
                    scanResult = await scanWindowsEtlFiles();
                    break;
                case "windows-error-reports":
                    scanResult = await scanWindowsErrorReports();
                    break;
                case "windows-delivery-optimization":
                    scanResult = await scanWindowsDelivery();
                    break;
                case "network-data-usage":
                    scanResult = await scanNetworkDataUsage();
                    break;
                case "windows-web-cache":
                    scanResult = await scanWindowsWebCache();
                    break;
                case "windows-remote-desktop":
                    scanResult = await scanWindowsRemoteDesktop();
                    break;
                default:
                    Console.WriteLine($"Unknown category: {category}");
                    break;
            }

            if (scanResult)
            {
                // Only the literal names from the switch reach this call, because default leaves
                // scanResult false, so the name placed between quotes in the script is always
                // plain text.
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"removeItemFromScan('{category}')");
            }

        }

        // Method to stop the scanning process
        public static void StopScanning()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }

            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }
        }

        /// <summary>
        /// Collects every file in the Remote Desktop cache folder and all of its subfolders.
        /// </summary>
        public static async Task<bool> scanWindowsRemoteDesktop()
        {
            try
            {
                // Define paths and file extensions to search
                string remoteDesktopCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Terminal Server Client", "Cache");

                // Scan Folder and all subfolders for files
                await ScanFolders(new string[] { remoteDesktopCache }, "*.*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Remote Desktop Cache folder: {ex.Message}");
            }
            // True is returned even after an error or a swallowed cancel, so scanCategory always
            // asks the page to remove this category.
            return true;
        }

        /// <summary>
        /// Collects the top-level files of the two CryptnetUrlCache folders, one ScanFolders call
        /// per folder, so the page totals update after each folder.
        /// </summary>
        public static async Task<bool> scanWindowsWebCache()
        {
            try
            {
                string[] webCacheFolders = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Low", "Microsoft", "CryptnetUrlCache", "MetaData"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Low", "Microsoft", "CryptnetUrlCache", "Content")
                };

                int totalFilesFound = 0;

                foreach (string folder in webCacheFolders)
                {
                    // Scan the specified WebCache folder and get the number of files found
                    int filesFound = await ScanFolders(new string[] { folder }, "*", SearchOption.TopDirectoryOnly);

                    // Add the number of files found to the total
                    totalFilesFound += filesFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning WebCache folders: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Collects the files under the sru folder except those whose names end with one of the
        /// listed suffixes, compared case-insensitively: SRU.log and any .dat or .jfm file are left
        /// out, while SRU00001.log is kept because it does not end in "SRU.log".
        /// </summary>
        public static async Task<bool> scanNetworkDataUsage()
        {
            try
            {
                string sru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sru");

                List<string> excludedPatterns = new List<string> { ".dat", "SRU.chk", "SRU.log", ".jfm" };


                // TimeSpan.Zero switches the age filter off, so files of any age can match.
                await ScanFolders(new string[] { sru }, "*.*", SearchOption.AllDirectories, TimeSpan.Zero, excludedPatterns);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Network Data Usage folder: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Collects the top-level files of the Delivery Optimization cache and log folders under
        /// the NetworkService profile.
        /// </summary>
        public static async Task<bool> scanWindowsDelivery()
        {
            try
            {
                string[] deliveryOptimizationFolders = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Logs")
                };

                int totalFilesFound = 0;

                foreach (string folder in deliveryOptimizationFolders)
                {
                    // Scan the specified Delivery Optimization folder and get the number of files found
                    int filesFound = await ScanFolders(new string[] { folder }, "*", SearchOption.TopDirectoryOnly);

                    // Add the number of files found to the total
                    totalFilesFound += filesFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Delivery Optimization folders: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Collects all files in the Windows Error Reporting archive, subfolders included.
        /// </summary>
        public static async Task<bool> scanWindowsErrorReports()
        {
            try
            {
                // Define path to Windows Error Reports folder
                string archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportArchive");

                await ScanFolders(new string[] { archive }, "*", SearchOption.AllDirectories);


            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Windows Error Reports: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Collects .etl files older than seven days in two log folders, searched recursively.
        /// </summary>
        public static async Task<bool> scanWindowsEtlFiles()
        {
            try
            {
                // define folders to scan 
                var foldersToScan = new (string Path, bool IncludeSubdirs)[]
                {
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "logs"), true),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "USOShared", "Logs"), true)
                };

                int totalFilesFound = 0;

                // scan every folder
                foreach (var folder in foldersToScan)
                {
                    string folderPath = folder.Path;
                    // Both table entries set IncludeSubdirs to true, so both folders are searched
                    // recursively.
                    SearchOption subfolders = folder.IncludeSubdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                    // scan folder during scanFolder method
                    int filesFound = await ScanFolders(new string[] { folderPath }, "*.etl", subfolders, TimeSpan.FromDays(7));
                    totalFilesFound += filesFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning ETL files: {ex.Message}");
            }

            return true;
        }

        /// <summary>
        /// Collects .log files from a table of Windows and profile folders, each searched either at
        /// the top level only or through all subfolders.
        /// </summary>
        public static async Task<bool> scanWindowsLogFiles()
        {
            try
            {
                // define folders to scan 
                var foldersToScan = new (string Path, bool IncludeSubdirs)[]
                {
                    // log files in Windows folder which are not in subfolders
                    (Environment.GetFolderPath(Environment.SpecialFolder.Windows), false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Debug"), false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "security", "logs"), false),

                    // Folders which you have to go trough all subfolders to find the log files 
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "logs"), true),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET"), true),

                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Panther"), false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "DataStore", "Logs"), false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Performance", "WinSAT"), false),
                    // Internet Cache
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WebCache"), false),
                    // Windows .NET folder
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "CLR_v4.0"), false),
                    (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "CLR_v4.0_32"), false)
                };

                int totalFilesFound = 0;

                // scan every folder
                foreach (var folder in foldersToScan)
                {
                    string folderPath = folder.Path;
                    SearchOption subfolders = folder.IncludeSubdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

                    // scan folder during scanFolder method
                    int filesFound = await ScanFolders(new string[] { folderPath }, "*.log", subfolders);
                    totalFilesFound += filesFound;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Windows log files: {ex.Message}");
            }

            return true;
        }


        /// <summary>
        /// Collects top-level files of the Windows Temp and SystemTemp folders; files inside
        /// subfolders are not included, and a missing folder is only reported on the console.
        /// </summary>
        public static async Task<bool> scanWindowsTemp()
        {
            try
            {
                string winTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                string sysTempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemTemp");

                await ScanFolders(new string[] { winTempPath, sysTempPath }, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning Windows temp folders: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Collects the top-level files of the current user's temp folder as returned by
        /// Path.GetTempPath.
        /// </summary>
        public static async Task<bool> scanUserTemp()
        {
            try
            {
                string userTemp = Path.GetTempPath();

                await ScanFolders(new string[] { userTemp }, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning user temp folder: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Collects the top-level files of the Minidump, LiveKernelReports and per-user CrashDumps
        /// folders.
        /// </summary>
        public static async Task<bool> scanMemoryDumps()
        {
            try
            {
                string minidump = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                string crashdump = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "LiveKernelReports");
                string CrashDumps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");


                await ScanFolders(new string[] { minidump, crashdump, CrashDumps }, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scanning memory dump folders: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Lists Recycle Bin items through the Shell.Application COM object and writes them to the
        /// log as one flat file list for the category.
        /// </summary>
        public static async Task<bool> scanRecycleBin()
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                // Shell namespace 10 is the Recycle Bin folder.
                dynamic recycleBin = shell.NameSpace(10); // ssfBITBUCKET  
                if (recycleBin != null)
                {
                    long totalWriteSize = 0;
                    foreach (dynamic item in recycleBin.Items())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        string filePath = item.Path;

                        long fileSize = 0;

                        try
                        {
                            // The size comes from the item's path on disk; if reading it throws,
                            // for example because the file is not at that path, the size reported
                            // by the Shell item is used instead.
                            FileInfo fileInfo = new FileInfo(filePath);
                            fileSize = fileInfo.Length;
                        }
                        catch (Exception ex)
                        {
                            fileSize = item.Size;
                        }

                        fileList.Add(new Dictionary<string, object>
                        {
                            { "name", item.Name },
                            { "path", item.Path },
                            { "size", fileSize / 1024 }
                        });

                        // Truncated to KB per item, as in ScanFolders, so an item under 1024 bytes
                        // adds 0.
                        totalWriteSize += fileSize / 1024;
                    }

                    totalFileFoundInScan += recycleBin.Items().Count();
                    totalSizetoRemove += totalWriteSize;

                    await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"updateFoundItemsCount('{totalFileFoundInScan}')");
                    await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"updateRemoveSize('{totalSizetoRemove}')");
                    // No folder argument is passed, so UpdateScanResults stores these entries in
                    // the category's flat "files" array instead of a "folder" entry.
                    await UpdateScanResults(fileList);
                }
                else
                {
                    Console.WriteLine("Recycle Bin folder not found.");
                }
            }
            catch (Exception ex)
            {
                // This catch also swallows a cancel raised inside the loop, so scanning continues
                // until the next category's check.
                Console.WriteLine($"Error scanning Recycle Bin: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Collects matching files from each existing folder into fileList, flushes them to the log
        /// once per folder, and updates the scan totals and the page. A file counts when its name
        /// matches no excluded suffix and it is either of any age (minAge zero) or last written
        /// before now minus minAge. The return value is this call's own count, not the scan total.
        /// </summary>
        public static async Task<int> ScanFolders(string[] folders, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly, TimeSpan? minAge = null, List<string> excludedPatterns = null)
        {
            // check if cancel is pressed
            cancellationToken.ThrowIfCancellationRequested();
            int totalFilesFound = 0;

            // Set default minAge if not provided
            if (minAge == null)
            {
                // Zero means no age limit in the test below.
                minAge = TimeSpan.Zero;
            }

            // Set default excludedPatterns if not provided
            if (excludedPatterns == null)
            {
                excludedPatterns = new List<string>();
            }



            foreach (var folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    // The whole file list is built before the loop starts, so a cancel during a
                    // long recursive search only takes effect once this call returns.
                    var files = Directory.GetFiles(folder, searchPattern, searchOption);
                    foreach (var file in files)
                    {
                        // check if cancel is pressed
                        cancellationToken.ThrowIfCancellationRequested();
                        FileInfo fileInfo = new FileInfo(file);

                        // Check if file matches any excluded patterns
                        bool isExcluded = excludedPatterns.Exists(pattern => fileInfo.Name.EndsWith(pattern, StringComparison.OrdinalIgnoreCase));

                        // Reset for each file, so a skipped file adds 0 to the size total below.
                        long writeSpace = 0;

                        // if file is not to exclude and older than the minimum age
                        if (!isExcluded && (minAge == TimeSpan.Zero || fileInfo.LastWriteTime < (DateTime.Now - minAge)))
                        {

                            // Size is stored in whole KB, truncated, so a 900-byte file shows as
                            // 0.
                            fileList.Add(new Dictionary<string, object>
                            {
                                { "name", fileInfo.Name },
                                { "path", fileInfo.FullName },
                                { "size", fileInfo.Length / 1024 }
                            });

                            writeSpace += fileInfo.Length / 1024;
                            totalFilesFound++;
                        }
                        // Size enters the scan total file by file, while the count joins
                        // totalFileFoundInScan only after all folders are done.
                        totalSizetoRemove += writeSpace;

                    }


                    // Every existing folder is flushed, even one with no matches, so the log gets
                    // a folder entry with an empty files array for it.
                    await UpdateScanResults(fileList, folder);
                }
                else
                {
                    // A missing folder gets no entry in the log.
                    Console.WriteLine("Folder not found: " + folder);
                }
            }

            totalFileFoundInScan += totalFilesFound;

            // The page receives the totals of the whole scan so far, not just this call's.
            await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"updateFoundItemsCount('{totalFileFoundInScan}')");
            await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"updateRemoveSize('{totalSizetoRemove}')");
            return totalFilesFound;
        }

        /// <summary>
        /// Reads the whole log, finds the scanResult object whose category equals currentCategory
        /// or creates one, adds the entries either to its flat "files" array (empty folder) or as a
        /// new {folder, files} object in its "folder" array, then rewrites the file. The parameter
        /// shares its name with the static list, and callers pass that list, so the clear at the
        /// end empties the shared one.
        /// </summary>
        private static async Task UpdateScanResults(List<Dictionary<string, object>> fileList, string folder = "")
        {
            JObject logContent = JObject.Parse(File.ReadAllText(logFile));
            if (logContent["scanResult"] is JArray scanResultArray)
            {
                // Check if the category already exists
                var existingCategory = scanResultArray.FirstOrDefault(obj => obj["category"]?.ToString() == currentCategory);
                if (existingCategory != null)
                {
                    // Category exists, merge files or folders
                    if (string.IsNullOrEmpty(folder))
                    {
                        // Merge files
                        if (existingCategory["files"] is JArray filesArray)
                        {
                            foreach (var file in fileList)
                            {
                                // Each dictionary becomes a JSON object with name, path and size.
                                filesArray.Add(JObject.FromObject(file));
                            }
                        }
                        else
                        {
                            existingCategory["files"] = JArray.FromObject(fileList);
                        }
                    }
                    else
                    {
                        // Merge folder data
                        if (existingCategory["folder"] is JArray foldersArray)
                        {
                            // Nothing merges by folder path; the same folder flushed twice under
                            // one category produces two entries.
                            foldersArray.Add(new JObject
                            {
                                ["folder"] = folder,
                                ["files"] = JArray.FromObject(fileList)
                            });
                        }
                        else
                        {
                            existingCategory["folder"] = new JArray
                            {
                                new JObject
                                {
                                    ["folder"] = folder,
                                    ["files"] = JArray.FromObject(fileList)
                                }
                            };
                        }
                    }
                }
                else
                {
                    // Create new category
                    JObject newCategory = new JObject
                    {
                        ["category"] = currentCategory
                    };

                    if (string.IsNullOrEmpty(folder))
                    {
                        newCategory["files"] = JArray.FromObject(fileList);
                    }
                    else
                    {
                        newCategory["folder"] = new JArray
                        {
                            new JObject
                            {
                                ["folder"] = folder,
                                ["files"] = JArray.FromObject(fileList)
                            }
                        };
                    }

                    scanResultArray.Add(newCategory);
                }

                // Save updated log content
                File.WriteAllText(logFile, logContent.ToString());

                // Clearing only after the write keeps entries from being written twice; if
                // scanResult is not an array, nothing is written and the entries stay for the next
                // flush, under whatever category is current then.
                fileList.Clear();
            }
        }


        /// <summary>
        /// Outcome follows the code from IOChecks.isDeleteFile: 1 means removed, 2 hands the path
        /// to the service over the named pipe and succeeds only if the file no longer exists
        /// afterwards, -1 retries the path as a folder, and any other value is a failure.
        /// </summary>
        public static async Task<bool> CleanFile(string filePath)
        {

            int deleteResult = IOChecks.isDeleteFile(filePath);

            // Check if file gets handled as an regkey and not an file
            if (deleteResult == -1)
            {
                // Check if the file is handled as an folder (because of iterate trough the array of scanned folders)
                if (IOChecks.isDeleteFolder(filePath) == 1)
                {
                    return true;
                }
                else
                    return false;
            }

            if (deleteResult == 1)
            {
                return true;
            }
            else if (deleteResult == 2)
            {
                await PipeClient.SendFunctionToPipe("DeleteFile", new string[] { filePath }, "JalnoTecServicePipe");

                // The file counts as cleaned once the service has removed it.
                return !IOChecks.FileExists(filePath);
            }

            // Any code other than -1, 1 or 2 lands here.
            return false;
        }


        // Methode zum Aktualisieren der Log-Datei
        public static async Task updateLogFile(string logPath, int itemsCleaned, int itemsSkipped, int itemsFailed, long sizeCleaned, List<Dictionary<string, string>> fileStatuses)
        {
            try
            {
                // Den Inhalt der Log-Datei lesen
                string logContentJson = File.ReadAllText(logPath);
                var logContent = JsonConvert.DeserializeObject<Dictionary<string, object>>(logContentJson);

                // Neue Werte hinzufügen
                logContent["itemsCleaned"] = itemsCleaned;
                logContent["itemsSkipped"] = itemsSkipped;
                logContent["itemsFailed"] = itemsFailed;
                logContent["sizeCleaned"] = sizeCleaned;

                

                // Neues Objekt für die Datei-Status-Informationen erstellen
                var statusLog = new List<Dictionary<string, string>>();
                // A null fileStatuses list throws here; the catch below logs it and the file stays
                // as it was.
                foreach (var fileStatus in fileStatuses)
                {
                    if (fileStatus == null)
                    {
                        logmanager.Logfunctions.Log("DEBUG", "fileStatus is null.", ConsoleColor.White);
                        continue;
                    }

                    // Sicherstellen, dass die Felder vorhanden sind
                    if (!fileStatus.ContainsKey("path") || !fileStatus.ContainsKey("status"))
                    {
                        // An entry lacking either key is logged and left out, so statusLog can
                        // have fewer entries than fileStatuses.
                        logmanager.Logfunctions.Log("INFO", "Missing path or status in fileStatus: " + JsonConvert.SerializeObject(fileStatus), ConsoleColor.White);
                        continue;
                    }

                    // Füge nur gültige Einträge hinzu
                    statusLog.Add(new Dictionary<string, string>
                    {
                        { "filePath", fileStatus["path"] },
                        { "status", fileStatus["status"] }
                    });
                }

                // Log-Datei-Inhalt mit den neuen Informationen erweitern
                logContent["statusLog"] = statusLog;

                // JSON-Inhalt formatiert in die Datei schreiben
                string json = JsonConvert.SerializeObject(logContent, Formatting.Indented);
                // Indented output replaces the whole file.
                File.WriteAllText(logPath, json);

                logmanager.Logfunctions.Log("DEBUG", $"Log file updated successfully - {logPath}", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", $"Error updating {logPath} - {ex.Message}", ConsoleColor.White);
            }
        }

        /// <summary>
        /// Returns the named log's content, or the newest file in SystemScans by creation time when
        /// no name is given; the parameter shadows the static logFile.
        /// </summary>
        public static async Task<string> getLogfile(string logFile = "")
        {
            try
            {
                // The file work runs on a thread-pool thread through Task.Run.
                return await Task.Run(() =>
                {
                    string scanFolder = System.IO.Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans");
                    if (!System.IO.Directory.Exists(scanFolder))
                        return null;

                    if (!string.IsNullOrEmpty(logFile))
                    {
                        return FileManager.FileWriteRead.ReadFromFile(System.IO.Path.Combine(scanFolder, logFile));
                    }
                    else
                    {
                        // Only top-level files are listed, so tasks.json inside the Tasks
                        // subfolder is never picked, but any other file placed in SystemScans can
                        // be.
                        var files = Directory.EnumerateFiles(scanFolder)
                        .Select(file => new FileInfo(file))
                        .OrderByDescending(f => f.CreationTime);

                        var latestFile = files.FirstOrDefault();
                        // Callers see null for a missing folder or an empty folder and an empty
                        // string after an exception.
                        if (latestFile == null) return null;

                        return FileManager.FileWriteRead.ReadFromFile(latestFile.FullName);
                    }
                    
                });
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", "LoadLastSystemScan: Could not load report - " + ex.Message, ConsoleColor.White);
                return "";
            }
        }

        /// <summary>
        /// Returns the raw tasks.json text without parsing it, or an empty string when the file
        /// does not exist.
        /// </summary>
        public static async Task<string> LoadAllSystemScanTasks()
        {
            string taskPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks", "tasks.json");

            if (File.Exists(taskPath))
            {
                return File.ReadAllText(taskPath);
            }

            // If there are no tasks return empty string
            return "";
        }

        /// <summary>
        /// Removes the first task whose Id, turned into text, equals taskId and rewrites tasks.json
        /// indented. Returns false for a missing file, for content that deserializes to null, for
        /// no match and for any exception.
        /// </summary>
        public static async Task<bool> DeleteSystemTask(string taskId)
        {
            string taskPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks", "tasks.json");

            try
            {
                // Read the tasks from the file
                if (!File.Exists(taskPath))
                {
                    // If the file does not exist, there is nothing to delete
                    return false;
                }

                string jsonContent = File.ReadAllText(taskPath);
                var tasks = JsonConvert.DeserializeObject<List<SystemScanTask>>(jsonContent);

                if (tasks == null)
                {
                    return false;
                }

                // Find the task to delete
                var taskToDelete = tasks.FirstOrDefault(t => t.Id.ToString() == taskId);
                if (taskToDelete == null)
                {
                    return false;
                }

                // Remove the task
                tasks.Remove(taskToDelete);

                // Save the updated task list back to the file
                string updatedJsonContent = JsonConvert.SerializeObject(tasks, Formatting.Indented);
                File.WriteAllText(taskPath, updatedJsonContent);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while deleting the task: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Allows a new task while tasks.json holds fewer than five tasks; a missing, blank or
        /// non-JSON file also counts as allowed.
        /// </summary>
        public static async Task<bool> IsAllowedNewSystemTask()
        {
            string taskPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks", "tasks.json");

            // Check if the file does not exist
            if (!File.Exists(taskPath))
            {
                return true; // No file means there are no tasks
            }

            try
            {
                // Read the existing tasks from the file
                string json = File.ReadAllText(taskPath);

                // Check if the file is empty
                if (string.IsNullOrWhiteSpace(json))
                {
                    return true; // Empty file means there are no tasks
                }

                var existingTasks = JsonConvert.DeserializeObject<List<SystemScanTask>>(json);

                // Check if adding a new task would exceed the limit
                if (existingTasks != null && existingTasks.Count < 5)
                {
                    return true; // Less than 5 tasks, can add a new one
                }
            }
            catch (JsonException jsonEx)
            {
                // Handle corrupted or invalid JSON content
                Console.WriteLine("Invalid JSON format: " + jsonEx.Message);
                // CreateNewSystemTask reads the same text again outside any try, so in that case
                // the JsonException is raised there to its caller.
                return true; // Consider this as no tasks or let the user recreate/fix
            }
            catch (Exception ex)
            {
                // Handle any other exceptions
                Console.WriteLine("An error occurred: " + ex.Message);
            }

            // Reached for five or more tasks, a null task list or a non-JSON error such as an I/O
            // failure.
            return false; // Limit exceeded or error occurred
        }

        /// <summary>
        /// Appends a task to tasks.json after the five-task limit and a same-slot check pass,
        /// storing all parameters as given; scantype is stored as SystemscanTaskCleantype.
        /// </summary>
        public static async Task<bool> CreateNewSystemTask(string frecuency, string onday, string tasktime, string scantype, string autoclean)
        {
            // Check if we can create a new task
            if (await IsAllowedNewSystemTask() == true)
            {
                // Define the task path
                string taskFolder = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks");
                string taskPath = Path.Combine(taskFolder, "tasks.json");

                // Create the task folder if it doesn't exist
                if (!Directory.Exists(taskFolder))
                    Directory.CreateDirectory(taskFolder);

                // Read the existing tasks from the file
                List<SystemScanTask> existingTasks = new List<SystemScanTask>();
                if (File.Exists(taskPath))
                {
                    existingTasks = JsonConvert.DeserializeObject<List<SystemScanTask>>(File.ReadAllText(taskPath)) ?? new List<SystemScanTask>();
                }

                // Check for conflicts
                if (frecuency == "everyday" && existingTasks.Any(t => t.SystemscanTaskFrecuency == "everyday" && t.SystemscanTaskTime == tasktime))
                {
                    // Conflict: A task already exists for the same daily time
                    return false;
                }
                else if (frecuency == "everyweek" && existingTasks.Any(t => t.SystemscanTaskFrecuency == "everyweek" && t.SystemscanTaskOnday == onday && t.SystemscanTaskTime == tasktime))
                {
                    // Conflict: A task already exists for the same weekly day and time
                    return false;
                }

                // Create a new task object
                SystemScanTask task = new SystemScanTask
                {
                    Id = existingTasks.Count == 0 ? 1 : existingTasks.Max(t => t.Id) + 1,
                    SystemscanTaskFrecuency = frecuency,
                    SystemscanTaskOnday = onday,
                    SystemscanTaskTime = tasktime,
                    SystemscanTaskCleantype = scantype,
                    SystemscanTaskAutoclean = autoclean,
                    lastPerformed = DateTime.MinValue
                };

                // Add the new task to the list
                existingTasks.Add(task);

                // Serialize the updated tasks and write to the file
                string json = JsonConvert.SerializeObject(existingTasks, Formatting.Indented);
                File.WriteAllText(taskPath, json);

                return true; // Task was created successfully
            }

            return false; // Unable to create the task
        }

        /// <summary>
        /// Runs every task that is due today and whose time has passed, then records the run:
        /// recurring tasks get lastPerformed set, while one-time tasks are deleted. The weekday is
        /// the lower-case English enum name, such as "monday", and a one-time task's day is a
        /// yyyy-MM-dd date.
        /// </summary>
        public static async Task performTasks()
        {
            string taskPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans", "Tasks", "tasks.json");

            if (!File.Exists(taskPath))
            {
                logmanager.Logfunctions.Log("DEBUG", "No tasks found.", ConsoleColor.White);
                return;
            }

            try
            {
                // Read tasks from the JSON file
                string json = File.ReadAllText(taskPath);
                var tasks = JsonConvert.DeserializeObject<List<SystemScanTask>>(json) ?? new List<SystemScanTask>();

                // Get current date and time
                DateTime currentDateTime = DateTime.Now;
                string currentDayOfWeek = currentDateTime.DayOfWeek.ToString().ToLower();
                // Tasks are due when their time text compares at or below this "HH:mm" text, which
                // holds only for zero-padded times: "08:00" is due at "08:15", but "8:00" compares
                // greater than "10:00" and is not.
                string currentTime = currentDateTime.ToString("HH:mm");

                // A copy is walked, so a one-time task can leave the list that later saves write.
                foreach (var task in tasks.ToList())
                {
                    bool isScheduledToday = false;

                    // Check if the task is scheduled for today
                    if (task.SystemscanTaskFrecuency == "everyday")
                    {
                        isScheduledToday = true;
                    }
                    else if (task.SystemscanTaskFrecuency == "everyweek" &&
                             task.SystemscanTaskOnday.ToLower() == currentDayOfWeek)
                    {
                        isScheduledToday = true;
                    }
                    else if (task.SystemscanTaskFrecuency == "once" &&
                             DateTime.TryParseExact(task.SystemscanTaskOnday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taskDate) &&
                             taskDate.Date == DateTime.Today)
                    {
                        // A one-time task whose date has passed never matches again and stays in
                        // the file.
                        isScheduledToday = true;
                    }

                    if (isScheduledToday && string.Compare(task.SystemscanTaskTime, currentTime) <= 0)
                    {
                        // Check if the task hasn't been performed today
                        if (task.lastPerformed == null || task.lastPerformed < currentDateTime.Date)
                        {
                            // Perform the task
                            await RunSystemScanTask(task);

                            // Update last performed date
                            if (task.SystemscanTaskFrecuency != "once")
                            {
                                // The whole list is saved after each recurring run, so earlier
                                // runs stay recorded if a later task throws.
                                task.lastPerformed = currentDateTime;

                                // Save updated tasks back to the JSON file
                                string updatedJson = JsonConvert.SerializeObject(tasks, Formatting.Indented);
                                File.WriteAllText(taskPath, updatedJson);
                            }
                            else
                            {
                                // DeleteSystemTask reads and rewrites the file on its own, so the
                                // task leaves the file even when no recurring task saves
                                // afterwards.
                                await DeleteSystemTask(task.Id.ToString());
                                tasks.Remove(task);
                            }
                        }
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // An exception stops the remaining tasks in this pass; tasks saved before it keep
                // their state.
                logmanager.Logfunctions.Log("ERROR", "An error occurred while performing tasks: " + ex.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Starts a scheduled scan in the page: "Negative" autoclean calls startSystemScan, and any
        /// other value calls startScheduledScan(true) through EvaluateScriptAsPromiseAsync, which
        /// awaits the promise the script returns.
        /// </summary>
        private static async Task RunSystemScanTask(SystemScanTask task)
        {
            logmanager.Logfunctions.Log("INFO", $"Running SystemScan task {task.Id} with frequency {task.SystemscanTaskFrecuency} on {task.SystemscanTaskOnday} at {task.SystemscanTaskTime}", ConsoleColor.White);

            if (task.SystemscanTaskAutoclean == "Negative")
            {
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"startSystemScan();");
            }
            else
            {
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsPromiseAsync($"startScheduledScan(true);");
            }
        }
    }
}
