/*
 * Gathers host signals for the advisor engine: pending winget upgrades, a
 * known-exploited-vulnerability feed, CPU, RAM and system-drive load, autostart entries, recent
 * software and driver installs, and a count of large cleaner runs read from a state file. The
 * winget and feed readers keep JSON caches under _cachePath, reuse them while the file's write
 * time is recent (six hours for winget, 24 for the feed), and write new results back through
 * ReadTextAsync and WriteTextAsync. Winget runs as a child process. Its path is found by probing
 * candidates and kept in _resolvedWingetExecutable, and ParseWingetUpgradeOutput splits its table
 * output into rows. The registry and WMI readers catch their own failures and return zero or the
 * entries collected so far. The collection readers dedupe with one case-insensitive key set shared
 * across every hive or folder they visit.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// Returns an empty string for null or blank input. Otherwise it trims and drops a leading
        /// \\?\ long-path prefix, so "  \\?\C:\x " becomes "C:\x".
        /// </summary>
        private static string NormalizeFilesystemPath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return "";
            }
            var normalized = rawPath.Trim();
            if (normalized.StartsWith("\\\\?\\", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(4);
            }
            return normalized;
        }

        /// <summary>
        /// Reads the whole file, collapses whitespace and cuts the text to maxChars. If the UTF-8
        /// read throws, the read is retried without an explicit encoding, and a second failure
        /// yields an empty string.
        /// </summary>
        private static string SafeReadPreview(string path, int maxChars)
        {
            try
            {
                var text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "";
                }
                // Each run of whitespace, line breaks included, becomes one space, so "a\r\n\tb
                // c" becomes "a b c" before it is cut to length.
                var collapsed = Regex.Replace(text, @"\s+", " ").Trim();
                return TrimToLength(collapsed, maxChars);
            }
            catch
            {
                try
                {
                    var text = File.ReadAllText(path);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return "";
                    }
                    var collapsed = Regex.Replace(text, @"\s+", " ").Trim();
                    return TrimToLength(collapsed, maxChars);
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// A max of zero or below means no limit: ("abcdef", 0) returns "abcdef", while ("abcdef",
        /// 3) returns "abc".
        /// </summary>
        private static string TrimToLength(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (max <= 0 || value.Length <= max) return value;
            return value.Substring(0, max);
        }

        /// <summary>
        /// Returns winget's pending upgrades from winget_updates_cache.json when that file is under
        /// six hours old. Otherwise it runs winget upgrade, parses the table and decides whether to
        /// rewrite the cache.
        /// </summary>
        private async Task<IReadOnlyList<SoftwareUpdateCandidate>> ReadWingetUpdatesCachedAsync(CancellationToken ct)
        {
            var cache = Path.Combine(_cachePath, "winget_updates_cache.json");
            // Freshness is the file's last write time, so any rewrite of the cache, even one
            // holding an empty list, restarts the six-hour window.
            bool hasFreshCache = File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromHours(6);
            if (hasFreshCache)
            {
                var cachedJson = await ReadTextAsync(cache, ct).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<List<SoftwareUpdateCandidate>>(cachedJson) ?? new List<SoftwareUpdateCandidate>();
            }

            var rows = new List<SoftwareUpdateCandidate>();
            bool scanSucceeded = false;
            try
            {
                // Resolution may start probe processes. A null result skips the scan and leaves
                // scanSucceeded false.
                var resolvedWinget = ResolveWingetExecutable();
                if (string.IsNullOrWhiteSpace(resolvedWinget))
                {
                    Log("WARN", "winget scan skipped because winget executable could not be resolved in service context.");
                }
                else
                {
                    // Source agreements are accepted and interactivity disabled, so the command
                    // does not wait on a prompt that no console could answer.
                    var psi = new ProcessStartInfo(resolvedWinget, "upgrade --accept-source-agreements --disable-interactivity")
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        // Process.Start can return null without throwing. Turning that into an
                        // exception sends it to the shared catch, so the old cache is kept.
                        if (p == null)
                        {
                            throw new InvalidOperationException("Unable to start winget process.");
                        }
                        // Both streams are read while the timeout runs, so a stalled winget is killed.
                        var outputTask = p.StandardOutput.ReadToEndAsync();
                        var errorTask = p.StandardError.ReadToEndAsync();
                        // Waits up to 120 seconds. On timeout the process is killed, and the
                        // TimeoutException reaches the catch with rows still empty and
                        // scanSucceeded false.
                        if (!p.WaitForExit(120000))
                        {
                            try { p.Kill(); } catch { }
                            throw new TimeoutException("winget upgrade command timed out.");
                        }
                        string output = await outputTask.ConfigureAwait(false);
                        string error = await errorTask.ConfigureAwait(false);
                        // A run counts as succeeded when it exits 0 or prints anything to stdout.
                        // Only a nonzero exit with blank output counts as failed, so an exit-0 run
                        // with no upgrades still overwrites the cache with an empty list.
                        scanSucceeded = p.ExitCode == 0 || !string.IsNullOrWhiteSpace(output);
                        rows = ParseWingetUpgradeOutput(output);
                        Log("INFO", $"winget scan exitCode={p.ExitCode}, parsedUpdates={rows.Count}.");
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            Log("DEBUG", "winget stderr: " + TrimToLength(error, 800));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "winget scan failed", ex);
            }

            // The cache is written after a successful scan, or when no cache file exists yet, even
            // if rows is empty. A failed scan over an existing file leaves that file alone, but
            // the method still returns the current rows, not the preserved cache contents.
            if (scanSucceeded || !File.Exists(cache))
            {
                await WriteTextAsync(cache, JsonConvert.SerializeObject(rows, Formatting.Indented), ct).ConfigureAwait(false);
            }
            else
            {
                Log("WARN", "winget scan failed and existing cache was preserved.");
            }
            return rows;
        }

        /// <summary>
        /// Returns vendor and product pairs from the CISA Known Exploited Vulnerabilities JSON
        /// feed, cached in kev_cache.json for 24 hours. A non-success status, a network error or a
        /// parse error returns an empty list and leaves the cache untouched.
        /// </summary>
        private async Task<IReadOnlyList<KevItem>> ReadKevFeedCachedAsync(CancellationToken ct)
        {
            var cache = Path.Combine(_cachePath, "kev_cache.json");
            if (File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromHours(24))
            {
                var cachedJson = await ReadTextAsync(cache, ct).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<List<KevItem>>(cachedJson) ?? new List<KevItem>();
            }

            // The fetch runs while holding _contactGate, and the finally block releases it on
            // every path: the early return, the normal return and exceptions. The freshness check
            // above runs before the gate is taken.
            await _contactGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                using (var res = await _http.GetAsync("https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json", ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        return new List<KevItem>();
                    }
                    var json = JObject.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // A missing vulnerabilities property yields null, so the list falls back to
                    // empty, and that empty list is still written to the cache.
                    var values = json["vulnerabilities"];
                    // Only vendorProject and product are kept. A missing or null field becomes an
                    // empty string.
                    var list = values?.Select(v => new KevItem
                    {
                        Vendor = (string)v["vendorProject"] ?? "",
                        Product = (string)v["product"] ?? ""
                    }).ToList() ?? new List<KevItem>();
                    await WriteTextAsync(cache, JsonConvert.SerializeObject(list, Formatting.Indented), ct).ConfigureAwait(false);
                    return list;
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "KEV fetch failed", ex);
                return new List<KevItem>();
            }
            finally
            {
                _contactGate.Release();
            }
        }

        /// <summary>
        /// Splits output into lines, and each line into columns on runs of two or more spaces, so
        /// single spaces inside a name survive. "Some App  Vendor.SomeApp  1.2.0  1.3.0  winget"
        /// gives Name "Some App", Id "Vendor.SomeApp", CurrentVersion "1.2.0" and AvailableVersion
        /// "1.3.0".
        /// </summary>
        private static List<SoftwareUpdateCandidate> ParseWingetUpgradeOutput(string output)
        {
            var list = new List<SoftwareUpdateCandidate>();
            if (string.IsNullOrWhiteSpace(output)) return list;
            var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // winget table format: Name, Id, Version, Available, Source
                var cols = Regex.Split(line.TrimEnd(), "\\s{2,}").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                // Lines with fewer than four non-blank columns are skipped. These include summary
                // sentences and narrow fragments of the header or progress output.
                if (cols.Length < 4) continue;
                var first = cols[0].Trim();
                // Skip render/header/spinner fragments produced by live console output.
                if (string.Equals(first, "Name", StringComparison.OrdinalIgnoreCase)) continue;
                if (first.StartsWith("-", StringComparison.OrdinalIgnoreCase)) continue;
                if (first == "." || first == "|") continue;
                // Drops rows whose first column is exactly one of these words, as in winget's
                // messages and header. A package whose whole name is one of these words is dropped
                // too.
                if (Regex.IsMatch(first, @"^(Found|No|The|For|Do|Package|Name)$", RegexOptions.IgnoreCase)) continue;
                // Drops separator rows in which every column is made only of dashes.
                if (cols.All(p => p.Trim('-').Length == 0)) continue;
                var name = cols[0];
                var id = cols.Length > 1 ? cols[1] : "";
                var current = cols.Length > 2 ? cols[2] : "";
                var available = cols.Length > 3 ? cols[3] : "";
                // Rows whose Id or Available column is a "-" placeholder are skipped, so every
                // kept candidate has both an id and a target version.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(available) || id == "-" || available == "-")
                {
                    continue;
                }

                list.Add(new SoftwareUpdateCandidate
                {
                    Name = name,
                    Id = id,
                    CurrentVersion = current,
                    AvailableVersion = available
                });
            }
            return list;
        }

        /// <summary>
        /// Returns the remembered path if it still answers --version. Otherwise it probes each
        /// candidate in order and stores the first one that runs. If none runs, the field is
        /// cleared and null is returned, so the next call probes again.
        /// </summary>
        private string ResolveWingetExecutable()
        {
            if (!string.IsNullOrWhiteSpace(_resolvedWingetExecutable) && IsRunnableWinget(_resolvedWingetExecutable))
            {
                return _resolvedWingetExecutable;
            }

            foreach (var candidate in DiscoverWingetCandidates())
            {
                if (!IsRunnableWinget(candidate))
                {
                    continue;
                }
                _resolvedWingetExecutable = candidate;
                Log("INFO", "Resolved winget executable: " + _resolvedWingetExecutable);
                return _resolvedWingetExecutable;
            }

            _resolvedWingetExecutable = null;
            return null;
        }

        /// <summary>
        /// Builds the probe list in priority order: the bare name resolved through PATH, then the
        /// alias path, then every winget.exe in a matching installer package folder. Each discovery
        /// step has its own empty catch, so an access error in one does not lose the others.
        /// Duplicates are removed case-insensitively, keeping the first occurrence.
        /// </summary>
        private IEnumerable<string> DiscoverWingetCandidates()
        {
            var candidates = new List<string>();

            candidates.Add("winget");

            // App Execution Alias under current LocalSystem profile.
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var aliasPath = Path.Combine(localAppData, "Microsoft", "WindowsApps", "winget.exe");
                candidates.Add(aliasPath);
            }
            catch { }

            // Direct WindowsApps package path discovery.
            try
            {
                var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
                if (Directory.Exists(windowsApps))
                {
                    // Every package folder matching the pattern is added, in the order
                    // GetDirectories returns them.
                    foreach (var pkgDir in Directory.GetDirectories(windowsApps, "Microsoft.DesktopAppInstaller_*_8wekyb3d8bbwe"))
                    {
                        candidates.Add(Path.Combine(pkgDir, "winget.exe"));
                    }
                }
            }
            catch { }

            return candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A candidate passes when it exists as a file, or is the bare name that only process start
        /// can resolve, and "--version" exits with code 0 within eight seconds. A timeout kills the
        /// probe, and any start error returns false.
        /// </summary>
        private static bool IsRunnableWinget(string executable)
        {
            try
            {
                if (!string.Equals(executable, "winget", StringComparison.OrdinalIgnoreCase) && !File.Exists(executable))
                {
                    return false;
                }
                var psi = new ProcessStartInfo(executable, "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return false;
                    }
                    if (!p.WaitForExit(8000))
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches substrings case-insensitively over name and id joined by a space. The high list
        /// is tested first, so a key matching both lists is high. An id "Vendor.JavaRuntime"
        /// contains "java" and is high, "Dev.Terminal" is medium, and anything else is low.
        /// </summary>
        private static string GetCriticality(string name, string id)
        {
            var key = (name + " " + id).ToLowerInvariant();
            if (Regex.IsMatch(key, "chrome|edge|firefox|browser|acrobat|reader|java|openssl|vpn|remote|rdp|sql|mysql|postgres|dotnet"))
                return "high";
            if (Regex.IsMatch(key, "code|terminal|git|sdk|build"))
                return "medium";
            return "low";
        }

        /// <summary>
        /// Compares the first four numeric parts and returns 1, -1 or 0. "1.2.10" against "1.2.9"
        /// gives 1 because parts compare as integers, and parts past the fourth are ignored.
        /// </summary>
        private static int VersionCompare(string a, string b)
        {
            var av = ParseVersion(a);
            var bv = ParseVersion(b);
            for (var i = 0; i < 4; i++)
            {
                if (av[i] > bv[i]) return 1;
                if (av[i] < bv[i]) return -1;
            }
            return 0;
        }

        /// <summary>
        /// Turns every character that is not a digit or dot into a dot, then splits on dots.
        /// "v2.0-beta3" becomes ".2.0......3" and then [2, 0, 3, 0]. Null gives [0, 0, 0, 0], and a
        /// part too large for int becomes 0.
        /// </summary>
        private static int[] ParseVersion(string v)
        {
            var raw = Regex.Replace(v ?? "", @"[^0-9.]", ".").Trim('.').Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            var arr = raw.Select(x => int.TryParse(x, out var n) ? n : 0).ToList();
            while (arr.Count < 4) arr.Add(0);
            return arr.Take(4).ToArray();
        }

        /// <summary>
        /// Takes two samples because the first NextValue of a new counter has no earlier sample to
        /// compare with. The 120 ms sleep gives the second read an interval to measure and blocks
        /// the calling thread for that time. Any counter error returns 0.
        /// </summary>
        private static double GetCpuLoadPercent()
        {
            try
            {
                using (var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    pc.NextValue();
                    Thread.Sleep(120);
                    return Math.Round(pc.NextValue(), 2);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Reads both figures from the first Win32_OperatingSystem row and computes used share as
        /// (total - free) / total. A total of 16,000,000 with 4,000,000 free gives 75. No row, a
        /// zero total or an error returns 0.
        /// </summary>
        private static double GetRamLoadPercent()
        {
            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        double total = Convert.ToDouble(mo["TotalVisibleMemorySize"]);
                        double free = Convert.ToDouble(mo["FreePhysicalMemory"]);
                        if (total <= 0) return 0;
                        return Math.Round(((total - free) / total) * 100.0, 2);
                    }
                }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Uses the first ready drive whose root starts with C. A drive of 500 GB with 125 GB free
        /// reports 75. No such drive or an error returns 0.
        /// </summary>
        private static double GetDiskLoadPercent()
        {
            try
            {
                var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase));
                if (drive == null || drive.TotalSize <= 0) return 0;
                double used = drive.TotalSize - drive.AvailableFreeSpace;
                return Math.Round((used / drive.TotalSize) * 100.0, 2);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Adds the value counts of the user and machine Run keys, and a missing key adds 0. Unlike
        /// GetStartupItemsSafe, it reads neither the WOW6432Node key nor the Startup folders, and
        /// it does not dedupe.
        /// </summary>
        private static int GetStartupCountSafe()
        {
            try
            {
                var count = 0;
                using (var hkcu = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    count += hkcu?.GetValueNames().Length ?? 0;
                }
                using (var hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    count += hklm?.GetValueNames().Length ?? 0;
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Collects up to limit entries from three Run keys and then the two Startup folders, in
        /// that order, so once limit is reached the later sources are not read. The dedupe key
        /// includes scope, so the same entry in two hives is kept twice. With limit 0 or below, the
        /// helpers return at once and the result is empty.
        /// </summary>
        private static List<StartupItem> GetStartupItemsSafe(int limit)
        {
            var items = new List<StartupItem>();
            var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                AppendStartupRunEntries(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKCU", items, dedupe, limit);
                AppendStartupRunEntries(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM", items, dedupe, limit);
                AppendStartupRunEntries(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM-WOW6432", items, dedupe, limit);

                // Both folders resolve for the account the code runs under.
                var userStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup");
                var machineStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows\Start Menu\Programs\Startup");
                AppendStartupFolderEntries(userStartup, "StartupFolder-User", items, dedupe, limit);
                AppendStartupFolderEntries(machineStartup, "StartupFolder-Machine", items, dedupe, limit);
            }
            catch { }

            return items.Take(Math.Max(1, limit)).ToList();
        }

        /// <summary>
        /// Checks limit before opening the key and before each value, so outItems never grows past
        /// limit. A missing key or a read error ends this source but keeps the entries already
        /// added.
        /// </summary>
        private static void AppendStartupRunEntries(RegistryKey hive, string subKeyPath, string scope, List<StartupItem> outItems, HashSet<string> dedupe, int limit)
        {
            if (outItems.Count >= limit) return;
            try
            {
                using (var key = hive.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;
                    foreach (var valueName in key.GetValueNames())
                    {
                        if (outItems.Count >= limit) break;
                        // Value data is turned into a string, so a non-string value is kept in its
                        // ToString form and a null value becomes empty.
                        var command = key.GetValue(valueName)?.ToString() ?? "";
                        var dedupeKey = scope + "|" + valueName + "|" + command;
                        if (!dedupe.Add(dedupeKey)) continue;
                        outItems.Add(new StartupItem
                        {
                            Scope = scope,
                            Name = valueName,
                            Command = command,
                            Location = subKeyPath
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lists both files and subfolders. Command holds the full entry path and Name holds only
        /// its last segment.
        /// </summary>
        private static void AppendStartupFolderEntries(string folderPath, string scope, List<StartupItem> outItems, HashSet<string> dedupe, int limit)
        {
            if (outItems.Count >= limit || !Directory.Exists(folderPath)) return;
            try
            {
                foreach (var file in Directory.EnumerateFileSystemEntries(folderPath))
                {
                    if (outItems.Count >= limit) break;
                    var name = Path.GetFileName(file);
                    var dedupeKey = scope + "|" + name + "|" + file;
                    if (!dedupe.Add(dedupeKey)) continue;
                    outItems.Add(new StartupItem
                    {
                        Scope = scope,
                        Name = name,
                        Command = file,
                        Location = folderPath
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds programs whose InstallDate falls on or after the cutoff: midnight of today's UTC
        /// date minus days, with at least one day. For days 7 that is midnight seven days before
        /// today's UTC date. The three uninstall keys share one dedupe set, and results come back
        /// newest first, capped at 75.
        /// </summary>
        private List<SoftwareChange> GetRecentSoftwareChanges(int days)
        {
            var changes = new List<SoftwareChange>();
            var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cutoff = DateTime.UtcNow.Date.AddDays(-Math.Max(1, days));

            try
            {
                AddSoftwareChangesFromHive(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", cutoff, changes, dedupe);
                AddSoftwareChangesFromHive(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", cutoff, changes, dedupe);
                AddSoftwareChangesFromHive(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", cutoff, changes, dedupe);
            }
            catch (Exception ex)
            {
                Log("WARN", "Failed to read recent software changes", ex);
            }

            return changes
                .OrderByDescending(x => x.InstallDate)
                .Take(75)
                .ToList();
        }

        /// <summary>
        /// Skips subkeys with no DisplayName or with an InstallDate that TryParseInstallDate cannot
        /// read. An error while walking one hive abandons the rest of that hive but keeps the
        /// entries already added.
        /// </summary>
        private static void AddSoftwareChangesFromHive(RegistryKey hive, string uninstallPath, DateTime cutoffUtcDate, List<SoftwareChange> changes, HashSet<string> dedupe)
        {
            try
            {
                using (var uninstall = hive.OpenSubKey(uninstallPath))
                {
                    if (uninstall == null) return;
                    foreach (var subName in uninstall.GetSubKeyNames())
                    {
                        using (var key = uninstall.OpenSubKey(subName))
                        {
                            if (key == null) continue;
                            var displayName = key.GetValue("DisplayName")?.ToString();
                            if (string.IsNullOrWhiteSpace(displayName)) continue;

                            var install = key.GetValue("InstallDate")?.ToString();
                            if (!TryParseInstallDate(install, out var installDate)) continue;
                            if (installDate.Date < cutoffUtcDate) continue;

                            var item = new SoftwareChange
                            {
                                DisplayName = displayName,
                                Version = key.GetValue("DisplayVersion")?.ToString() ?? "",
                                Publisher = key.GetValue("Publisher")?.ToString() ?? "",
                                InstallDate = installDate
                            };
                            // The key includes the date at day precision, so a product listed
                            // under both the 64-bit and the WOW6432Node key is counted once.
                            var dedupeKey = $"{item.DisplayName}|{item.Version}|{item.Publisher}|{item.InstallDate:yyyyMMdd}";
                            if (!dedupe.Add(dedupeKey)) continue;
                            changes.Add(item);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the yyyyMMdd form first, treating it as local midnight and converting it to UTC.
        /// Other strings go through a general invariant-culture parse. In a zone ahead of UTC, day
        /// D written as yyyyMMdd becomes the evening of D-1 in UTC, so the cutoff comparison sees
        /// D-1.
        /// </summary>
        private static bool TryParseInstallDate(string raw, out DateTime installDateUtc)
        {
            installDateUtc = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            if (DateTime.TryParseExact(raw.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
            {
                installDateUtc = local.ToUniversalTime();
                return true;
            }
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var generic))
            {
                installDateUtc = generic.ToUniversalTime();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queries signed PnP drivers through WMI and keeps those whose DriverDate in UTC falls on
        /// or after the cutoff. Rows with neither a device name nor a provider are dropped.
        /// Duplicates on name, provider, version and day are removed, and the newest 100 are
        /// returned.
        /// </summary>
        private List<DriverChange> GetRecentDriverChanges(int days)
        {
            var changes = new List<DriverChange>();
            var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cutoff = DateTime.UtcNow.Date.AddDays(-Math.Max(1, days));

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceName,DriverProviderName,DriverVersion,DriverDate FROM Win32_PnPSignedDriver"))
                {
                    foreach (ManagementObject row in searcher.Get())
                    {
                        var raw = row["DriverDate"]?.ToString();
                        if (!TryParseWmiDate(raw, out var dt)) continue;
                        // Converted to UTC so it is compared on the same basis as the UTC cutoff.
                        var dtUtc = dt.ToUniversalTime();
                        if (dtUtc.Date < cutoff) continue;

                        var item = new DriverChange
                        {
                            DeviceName = row["DeviceName"]?.ToString() ?? "",
                            Provider = row["DriverProviderName"]?.ToString() ?? "",
                            Version = row["DriverVersion"]?.ToString() ?? "",
                            DriverDate = dtUtc
                        };
                        if (string.IsNullOrWhiteSpace(item.DeviceName) && string.IsNullOrWhiteSpace(item.Provider))
                        {
                            continue;
                        }

                        var dedupeKey = $"{item.DeviceName}|{item.Provider}|{item.Version}|{item.DriverDate:yyyyMMdd}";
                        if (!dedupe.Add(dedupeKey)) continue;
                        changes.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "Failed to read recent driver changes", ex);
            }

            return changes
                .OrderByDescending(x => x.DriverDate ?? DateTime.MinValue)
                .Take(100)
                .ToList();
        }

        /// <summary>
        /// Tries the DMTF datetime format that WMI reports first. If that conversion throws, it
        /// falls back to DateTime.TryParse with the current culture.
        /// </summary>
        private static bool TryParseWmiDate(string raw, out DateTime dt)
        {
            dt = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            try
            {
                dt = ManagementDateTimeConverter.ToDateTime(raw);
                return true;
            }
            catch
            {
                return DateTime.TryParse(raw, out dt);
            }
        }

        /// <summary>
        /// Counts history rows within the last days (at least one) that show a large cleanup:
        /// categories totalling at least 300 MiB, or any one category of at least 125 MiB.
        /// Categories of 100, 100 and 110 MiB total 310 and count, 200 and 50 count through the 200
        /// category, and 100 and 100 do not. A missing file, blank content or any parse error
        /// returns 0.
        /// </summary>
        private int GetCleanerSignalCountLastDays(int days)
        {
            try
            {
                var historyPath = Path.Combine(_statePath, "cleaner_category_history.json");
                if (!File.Exists(historyPath)) return 0;
                var raw = File.ReadAllText(historyPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw)) return 0;
                var arr = JArray.Parse(raw);
                // Unlike the install and driver readers, this cutoff is an exact instant, not a
                // UTC midnight.
                var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, days));
                var signal = 0;
                foreach (var row in arr.OfType<JObject>())
                {
                    // Rows with no timestampUtc are skipped. A row without categories adds 0 to
                    // both measures.
                    var ts = row.Value<DateTime?>("timestampUtc");
                    if (ts == null) continue;
                    if (ts.Value.ToUniversalTime() < cutoff) continue;
                    var total = row["categories"]?.OfType<JObject>().Sum(x => x.Value<long?>("bytes") ?? 0) ?? 0;
                    // DefaultIfEmpty(0) keeps Max from throwing when categories is an empty array.
                    var maxCategory = row["categories"]?.OfType<JObject>().Select(x => x.Value<long?>("bytes") ?? 0).DefaultIfEmpty(0).Max() ?? 0;
                    if (total >= 300L * 1024 * 1024 || maxCategory >= 125L * 1024 * 1024)
                    {
                        signal++;
                    }
                }
                return signal;
            }
            catch (Exception ex)
            {
                Log("WARN", "Failed reading cleaner signal history", ex);
                return 0;
            }
        }
    }
}
