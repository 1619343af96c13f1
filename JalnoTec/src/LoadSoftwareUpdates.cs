/*
 * Finds and installs software upgrades through the winget command line. CheckSoftwareForUpdates
 * runs a full installed-software scan, captures winget's upgrade table, parses it into UpgradeInfo
 * rows sorted by name and borrows icons from the scan, then returns JSON or an empty string. The
 * upgrade methods stream each output line of a running winget to a caller's callback.
 * RunWingetCommand instead waits and returns stdout as one string, or "Error: " plus a message if
 * winget cannot start. InstallWinget downloads and installs winget with its dependencies and
 * reports progress through JavaScript calls.
 */
using logmanager;
using Newtonsoft.Json;
using ProcessManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace JalnoTec
{
    public static class LoadSoftwareUpdates
    {
        public static async Task<string> CheckSoftwareForUpdates()
        {
            string jsonResult = "";
            string confirmedPackagesJson = "";

            // The registry scan finishes before winget is run, so its pauses add to this method's
            // running time.
            var installedSoftwareResult = await LoadInstalledSoftware.GetInstalledSoftware();

            // The winget listing runs synchronously and blocks the calling thread until winget
            // exits.
            string output = FileManager.IOChecks.RemoveNonUnicode(GetUpgradeablePackages());
            if (!string.IsNullOrEmpty(output))
            {
                var upgradable_softwares_list = ParseWingetOutput(output);
                if (upgradable_softwares_list.Count > 0)
                {
                    jsonResult = JsonConvert.SerializeObject(upgradable_softwares_list, Formatting.Indented);
                }
                else
                {
                    jsonResult = "";
                }
            }
            else
            {
                jsonResult = "";
            }

            if (!string.IsNullOrEmpty(jsonResult))
            {
                // The parsed rows go through a JSON round trip, which gives new UpgradeInfo
                // objects; these are then ordered by Name with the default string comparer.
                var confirmedPackages = JsonConvert.DeserializeObject<List<UpgradeInfo>>(jsonResult);
                confirmedPackages = confirmedPackages.OrderBy(p => p.Name).ToList();
                foreach (var upgradable_software in confirmedPackages)
                {
                    // Each row takes the icon of the first installed entry whose DisplayName
                    // contains the winget name, using an ordinal, case-sensitive test. For
                    // example, the name Foo matches Foo Tools 2 or any other entry containing Foo
                    // that comes first in the scan. DisplayName is never null here, because the
                    // scan keeps only non-empty names.
                    var result = installedSoftwareResult.Find(software => software.DisplayName.Contains(upgradable_software.Name));
                    if (result != null)
                    {
                        upgradable_software.IconBase64 = result.IconBase64;
                    }
                }
                confirmedPackagesJson = JsonConvert.SerializeObject(confirmedPackages, Formatting.Indented);
            }

            return confirmedPackagesJson;
        }


        public static string GetUpgradeablePackages()
        {
            return RunWingetCommand("upgrade --accept-source-agreements");
        }

        public static async Task UpgradeAllPackages(Func<string, Task> onOutputReceived)
        {
            await RunWingetCommandAsync("upgrade --all --disable-interactivity", onOutputReceived);
        }

        public static async Task UpgradePackage(string name, Func<string, Task> onOutputReceived)
        {
            Console.WriteLine("upgrade " + name + " --disable-interactivity");
            // The name and id are wrapped in quotes after SanitizeArgument, so each stays a single
            // argument even when it contains spaces.
            await RunWingetCommandAsync("upgrade \"" + SanitizeArgument(name) + "\" --disable-interactivity", onOutputReceived);
        }

        public static async Task UpgradePackagebyId(string id, Func<string, Task> onOutputReceived)
        {
            await RunWingetCommandAsync("upgrade --id \"" + SanitizeArgument(id) + "\" --disable-interactivity", onOutputReceived);
        }

        private static string SanitizeArgument(string value)
        {
            // Strips quotes and all trailing backslashes, because a backslash before the closing
            // quote would escape it; null becomes empty. For example, Tool "X"\ becomes Tool X.
            return (value ?? "").Replace("\"", "").TrimEnd('\\');
        }

        private static async Task RunWingetCommandAsync(string arguments, Func<string, Task> onOutputReceived)
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "winget",
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                }
            };


            // Both streams go to the same callback. The handlers are async lambdas, so the reading
            // side does not wait for a callback to finish, and callbacks for stdout and stderr can
            // overlap.
            process.OutputDataReceived += async (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    await onOutputReceived(e.Data);
                }
            };

            process.ErrorDataReceived += async (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    await onOutputReceived(e.Data);
                }
            };

            // The handlers are attached before reading begins, and asynchronous reading starts
            // right after Start, so no line arrives before a handler is in place.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await ProcessUtil.WaitForExitAsync(process);

            // A non-zero exit code is reported as one extra callback line, for example "Error:
            // Process exited with code 1"; nothing is thrown.
            if (process.ExitCode != 0)
            {
                await onOutputReceived($"Error: Process exited with code {process.ExitCode}");
            }
        }

        /// <summary>
        /// A winget that starts but prints nothing to stdout also counts as not installed.
        /// </summary>
        public static bool IsWingetInstalled()
        {
            try
            {
                string result = RunWingetCommand("--version");
                // RunWingetCommand reports a winget that could not be started as "Error: ...".
                return !string.IsNullOrEmpty(result) && !result.StartsWith("Error: ");
            }
            catch (Exception)
            {
                return false;
            }
        }

        

        /// <summary>
        /// Runs strictly in order: three downloads into the temp folder, then the two dependency
        /// packages are installed before the winget bundle, then all packages are upgraded with
        /// agreements accepted, with progress reported from 10 to 80. It returns true whenever it
        /// reaches the end. The output of the final upgrade, including any "Error: " text, is
        /// discarded, and nothing here catches exceptions.
        /// </summary>
        public static async Task<bool> InstallWinget()
        {
            Logfunctions.Log("INFO", "Downloading WinGet and its dependencies...");

            // Temporäres Ordnerverzeichnis abrufen
            string tempFolderPath = Path.GetTempPath();

            // Herunterladen von WinGet und seinen Abhängigkeiten
            await Classes.CefSettingsCallbacks.runJS("progress(10)");
            await httplib.HttpLoader.DownloadFileAsync("https://aka.ms/getwinget", Path.Combine(tempFolderPath, "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle"));
            await Classes.CefSettingsCallbacks.runJS("progress(20)");
            await httplib.HttpLoader.DownloadFileAsync("https://aka.ms/Microsoft.VCLibs.x64.14.00.Desktop.appx", Path.Combine(tempFolderPath, "Microsoft.VCLibs.x64.14.00.Desktop.appx"));
            await Classes.CefSettingsCallbacks.runJS("progress(30)");
            await httplib.HttpLoader.DownloadFileAsync("https://github.com/microsoft/microsoft-ui-xaml/releases/download/v2.8.6/Microsoft.UI.Xaml.2.8.x64.appx", Path.Combine(tempFolderPath, "Microsoft.UI.Xaml.2.8.x64.appx"));
            await Classes.CefSettingsCallbacks.runJS("progress(40)");
            // Installation der Abhängigkeiten
            await InstallAppxPackage(Path.Combine(tempFolderPath, "Microsoft.VCLibs.x64.14.00.Desktop.appx"));
            await Classes.CefSettingsCallbacks.runJS("progress(50)");
            await InstallAppxPackage(Path.Combine(tempFolderPath, "Microsoft.UI.Xaml.2.8.x64.appx"));
            await Classes.CefSettingsCallbacks.runJS("progress(60)");
            // Installation von WinGet
            await InstallAppxPackage(Path.Combine(tempFolderPath, "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle"));
            await Classes.CefSettingsCallbacks.runJS("progress(70)");
            // Aktualisieren von WinGet und seinen Abhängigkeiten
            RunWingetCommand("upgrade --all --accept-package-agreements --accept-source-agreements");
            await Classes.CefSettingsCallbacks.runJS("progress(80)");
            return true;
        }

        private static async Task InstallAppxPackage(string packagePath)
        {
            // PowerShell-Befehl zur Installation des APPX-Pakets
            string command = $"Add-AppxPackage '{(packagePath ?? "").Replace("'", "''")}'";
            // Single quotes inside the path are doubled to fit a PowerShell single-quoted string;
            // for example, C:\Temp\a'b.appx becomes 'C:\Temp\a''b.appx'. A null path becomes ''.
            await ProcessUtil.ExecuteProcessAsync("powershell", command);
        }

        private static string RunWingetCommand(string arguments)
        {
            try
            {

                using Process process = new Process
                {
                    StartInfo =
                {
                    FileName = "winget",
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
                };

                process.Start();
                // Stdout is read to the end before WaitForExit, so a full output pipe cannot stall
                // winget. Stderr is not redirected and is not returned.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                return output;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "RunWingetCommand (" + arguments + ") An error occurred: " + ex.Message);
                // Callers other than IsWingetInstalled receive this text as if it were output.
                // CheckSoftwareForUpdates parses it, finds no "----" line and so produces no rows.
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads winget's table, where everything after the first line containing "----" is data.
        /// In each data row, the last two version-like numbers become LatestVersion and
        /// CurrentVersion. The Id is the whitespace-delimited token around a dot that has no digit
        /// on either side. Name is the text before the first run of two or more spaces once the Id
        /// has been removed.
        /// </summary>
        private static List<UpgradeInfo> ParseWingetOutput(string output)
        {
            var packageInfos = new List<UpgradeInfo>();

            try
            {
                // Reversed text needed, because of different CutOff Positions for text and Version.
                string line;

                bool dataStarted = false;
                var versionRegex = new System.Text.RegularExpressions.Regex(@"\d+(\.\d+)*(\s*\(\d+\))?");
                // Splitting on each newline character separately turns \r\n into an extra empty
                // entry, which the blank-line check drops.
                var lines = output.Split(Environment.NewLine.ToCharArray());
                foreach (var iline in lines)
                {
                    if (iline.Contains("----"))
                    {
                        dataStarted = true;
                        continue;
                    }

                    if (dataStarted && !string.IsNullOrWhiteSpace(iline))
                    {
                        try
                        {
                            var matches = versionRegex.Matches(iline);
                            // Rows with fewer than two version-like matches are skipped. A parse
                            // error in one row is logged, and the remaining rows are still
                            // processed.
                            if (matches.Count >= 2)
                            {
                                string latestVersion = matches[matches.Count - 1].Value;
                                string currentVersion = matches[matches.Count - 2].Value;

                                line = new string(iline.Reverse().ToArray());

                                // Example: "Foo App   Acme.Foo   1.2.3   1.3.0   winget" reverses
                                // to "tegniw   0.3.1   3.2.1   ooF.emcA   ppA ooF". The dots
                                // inside the versions touch digits, so the first accepted dot is
                                // the one in "ooF.emcA". Rows in which every dot touches a digit
                                // yield no entry.
                                int dotIndex = line.IndexOf(".");
                                while (dotIndex != -1)
                                {
                                    bool isValidDot = true;

                                    if (dotIndex > 0 && Char.IsDigit(line[dotIndex - 1]))
                                    {
                                        isValidDot = false;
                                    }

                                    if (dotIndex < line.Length - 1 && Char.IsDigit(line[dotIndex + 1]))
                                    {
                                        isValidDot = false;
                                    }
                                    if (isValidDot)
                                    {
                                        break; // Breche die Schleife ab, wenn ein gültiger Punkt gefunden wurde
                                    }
                                    dotIndex = line.IndexOf(".", dotIndex + 1);
                                }

                                if (dotIndex != -1)
                                {
                                    // start and end bound the token holding the dot. start becomes
                                    // 0 when no space precedes it, and end falls back to the line
                                    // end when no space follows. Replace then deletes every
                                    // occurrence of that token from the line.
                                    int start = line.LastIndexOf(" ", dotIndex) + 1;
                                    int end = line.IndexOf(" ", dotIndex);
                                    if (end == -1) end = line.Length;
                                    string beforeDot = line.Substring(start, dotIndex - start).Trim();
                                    string afterDot = line.Substring(dotIndex + 1, end - dotIndex - 1).Trim();
                                    string id = beforeDot + "." + afterDot;
                                    line=line.Replace(id, "");
                                    // After reversing back, the example row reads "Foo App
                                    // 1.2.3   1.3.0   winget". Splitting on two or more spaces
                                    // gives the Name "Foo App", and reversing the token gives the
                                    // Id "Acme.Foo".
                                    line = new string(line.Reverse().ToArray());

                                    // Extragieren Sie die relevanten Teile
                                    string name = System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s{2,}")[0];
                                    // Reverse Id back. 
                                    id = new string(id.Reverse().ToArray()).Trim();

                                    packageInfos.Add(new UpgradeInfo { Name = name, CurrentVersion = currentVersion, LatestVersion = latestVersion, Id = id, IconBase64 = "" });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logfunctions.Log("ERROR", "ParseWingetOutput error processing line: " + iline + ". Exception: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "ParseWingetOutput An error occurred while parsing the winget output: " + ex.Message);
            }

            return packageInfos;
        }

    }

    /// <summary>
    /// Row of the upgrade list. Its property names become the JSON keys returned by
    /// CheckSoftwareForUpdates, and IconBase64 stays empty unless an installed entry matched.
    /// </summary>
    class UpgradeInfo
    {
        public string Name
        {
            get; set;
        }
        public string CurrentVersion
        {
            get; set;
        }
        public string LatestVersion
        {
            get; set;
        }

        public string IconBase64
        {
            get; set;
        }

        public string Id
        {
            get; set;
        }
    }

}
