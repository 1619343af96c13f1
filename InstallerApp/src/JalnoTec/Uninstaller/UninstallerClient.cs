/*
 * Carries out the individual removal steps of the product. These are finding the install, ending
 * its processes, stopping and deleting its service, and clearing Run registry values, shortcuts,
 * the uninstall registry key and scheduled tasks. The class also deletes program and AppData
 * folders and schedules a PowerShell script to delete what is left after this process exits. Most
 * steps wrap their work in try/catch and swallow errors so the next step still runs, while
 * DeleteInstallationFiles rethrows. The only shared state is _installPath, written by
 * FindInstallation and read by ScheduleDelayedCleanup, so FindInstallation must be called first.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;

namespace JalnoTec.Uninstaller
{
    public class UninstallerClient
    {
        private const string ServiceName = "JalnoTec Service";
        private const string ProductName = "ValneLin JalnoTec";
        /// <summary>
        /// Holds the product folder, the parent of the "current" folder that FindInstallation
        /// returns. It is set on every FindInstallation call, even when that call returns null.
        /// </summary>
        private string? _installPath;

        /// <summary>
        /// Only the Program Files location is checked. Example: with Program Files at C:\Program
        /// Files, _installPath becomes C:\Program Files\ValneLin\ValneLin JalnoTec, and the return
        /// value is that path plus \current.
        /// </summary>
        public string? FindInstallation()
        {
            // Check if installed in Program Files
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            _installPath = Path.Combine(programFiles, "ValneLin", ProductName);
            var programFilesPath = Path.Combine(programFiles, "ValneLin", ProductName, "current");
            // An install counts only if the "current" folder holds JalnoTec.exe. A leftover
            // folder without it returns null.
            if (Directory.Exists(programFilesPath) && File.Exists(Path.Combine(programFilesPath, "JalnoTec.exe")))
            {
                return programFilesPath;
            }

            return null;
        }

        /// <summary>
        /// Connects to the named pipe on the local machine, sends one line and waits for one reply
        /// line, whose content is ignored. ConnectAsync throws when no server accepts within
        /// timeoutMs; that and any other error give false. The reply read has no timeout of its
        /// own, so callers bound the wait.
        /// </summary>
        private async Task<bool> SendPipeMessage(string message, string pipeName = "JalnoTecPipe", int timeoutMs = 3000)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                await pipeClient.ConnectAsync(timeoutMs);
                
                // AutoFlush pushes the line out immediately. Without it, the message could sit in
                // the writer's buffer while ReadLineAsync waits for an answer.
                using var writer = new StreamWriter(pipeClient) { AutoFlush = true };
                using var reader = new StreamReader(pipeClient);
                
                await writer.WriteLineAsync(message);
                await reader.ReadLineAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kills every process with either name and waits up to 5 seconds for each one to exit. If
        /// killing any JalnoTec process throws, the app is instead asked over the pipe to close
        /// itself.
        /// </summary>
        public void StopJalnoTecProcesses()
        {
            // Kill JalnoTec and its helpers
            var processNames = new[] { "JalnoTec", "JalnoTec.Service" };

            // Check if JalnoTec is running with elevated privileges
            bool needsPipeClose = false;
            foreach (var name in processNames)
            {
                try
                {
                    // Errors while listing the processes of one name are swallowed, so the other
                    // name is still handled.
                    var procs = Process.GetProcessesByName(name);
                    foreach (var proc in procs)
                    {
                        try
                        {
                            proc.Kill();
                            proc.WaitForExit(5000);
                        }
                        catch (Exception)
                        {
                            if (name == "JalnoTec")
                            {
                                needsPipeClose = true;
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            // If any JalnoTec process still exists, try to shut it down via pipe
            if (needsPipeClose)
            {
                // Wait(5000) bounds the whole exchange, since the reply read inside
                // SendPipeMessage has no timeout. Result is read only once the task has completed,
                // so it does not block.
                var pipeTask = SendPipeMessage("close_app");
                pipeTask.Wait(5000);
                if (pipeTask.IsCompleted && pipeTask.Result)
                {
                    // Wait a few seconds for the app to exit gracefully
                    System.Threading.Thread.Sleep(3000);

                    // Check again if process is still running
                    var stillRunning = Process.GetProcessesByName("JalnoTec").Length > 0;
                }
            }
        }

        /// <summary>
        /// Allows up to 30 seconds for the service to reach Stopped. Any error, including a missing
        /// service or a timeout, is ignored.
        /// </summary>
        public void StopService()
        {
            try
            {
                ServiceManager.EnsureStopped(ServiceName, TimeSpan.FromSeconds(30));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// ServiceManager.DeleteService tries to stop the service again before deleting it, so this
        /// step does not depend on StopService having succeeded. Errors are ignored.
        /// </summary>
        public void DeleteService()
        {
            try
            {
                ServiceManager.DeleteService(ServiceName, TimeSpan.FromSeconds(30));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes the values named "JalnoTec" and the product name from the Run key of the current
        /// user and of the local machine. Keys are opened writable, and a missing key gives null
        /// and is skipped. One try covers both hives, so an exception in the user hive skips the
        /// machine hive.
        /// </summary>
        public void RemoveAutostart()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key != null)
                {
                    if (key.GetValueNames().Contains("JalnoTec"))
                        key.DeleteValue("JalnoTec", false);
                    if (key.GetValueNames().Contains(ProductName))
                        key.DeleteValue(ProductName, false);
                }

                // Also try HKLM
                using var machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (machineKey != null)
                {
                    if (machineKey.GetValueNames().Contains("JalnoTec"))
                        machineKey.DeleteValue("JalnoTec", false);
                    if (machineKey.GetValueNames().Contains(ProductName))
                        machineKey.DeleteValue(ProductName, false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes the desktop shortcuts under both names for the user and for all users. It also
        /// deletes the single Start Menu shortcut and the whole ValneLin Start Menu folder, for all
        /// users and for the current user. A single try wraps every delete, so the first exception
        /// ends the method and the later paths are left as they are.
        /// </summary>
        public void RemoveShortcuts()
        {
            try
            {
                // Desktop - all possible shortcut names
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                var desktopShortcut = System.IO.Path.Combine(desktop, "JalnoTec.lnk");
                if (File.Exists(desktopShortcut))
                    File.Delete(desktopShortcut);

                // Common Desktop
                var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                var commonDesktopShortcut = System.IO.Path.Combine(commonDesktop, "JalnoTec.lnk");
                if (File.Exists(commonDesktopShortcut))
                    File.Delete(commonDesktopShortcut);

                // Desktop with new name
                var desktopNewShortcut = System.IO.Path.Combine(desktop, "ValneLin JalnoTec.lnk");
                if (File.Exists(desktopNewShortcut))
                    File.Delete(desktopNewShortcut);

                // Common Desktop with new name
                var commonDesktopNewShortcut = System.IO.Path.Combine(commonDesktop, "ValneLin JalnoTec.lnk");
                if (File.Exists(commonDesktopNewShortcut))
                    File.Delete(commonDesktopNewShortcut);

                // Start Menu - legacy
                var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
                var startMenuShortcut = System.IO.Path.Combine(startMenu, "Programs", "ValneLin JalnoTec.lnk");
                if (File.Exists(startMenuShortcut))
                    File.Delete(startMenuShortcut);

                // The whole ValneLin Start Menu folder is deleted recursively, including any other
                // entries under that name.
                var startMenuFolder = System.IO.Path.Combine(startMenu, "Programs", "ValneLin");
                if (Directory.Exists(startMenuFolder))
                    Directory.Delete(startMenuFolder, true);

                // User-specific Start Menu - legacy
                var userStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                var userStartMenuShortcut = System.IO.Path.Combine(userStartMenu, "Programs", "ValneLin JalnoTec.lnk");
                if (File.Exists(userStartMenuShortcut))
                    File.Delete(userStartMenuShortcut);

                var userStartMenuFolder = System.IO.Path.Combine(userStartMenu, "Programs", "ValneLin");
                if (Directory.Exists(userStartMenuFolder))
                    Directory.Delete(userStartMenuFolder, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes the product's uninstall key together with its subkeys. The machine hive is
        /// opened explicitly in its 64-bit view, so the same key is targeted whatever the bitness
        /// of this process. Passing false means a missing key is not an error, and each hive has
        /// its own try so a failure in one does not skip the other.
        /// </summary>
        public void RemoveUninstallEntry()
        {
            try
            {
                // Try multiple registry locations
                var uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValneLinJalnoTec";
                
                // Try LocalMachine (64-bit view)
                try
                {
                    using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    hklm.DeleteSubKeyTree(uninstallKey, false);
                }
                catch (Exception) { }

                // Try CurrentUser
                try
                {
                    Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs schtasks.exe once per task name with /Delete and /F, which deletes without a
        /// confirmation prompt. A backslash in a name refers to a task inside a folder. Each name
        /// has its own try, so a missing task or a failed launch does not stop the remaining ones.
        /// Each run is waited for up to 5 seconds.
        /// </summary>
        public void RemoveTaskSchedulerEntries()
        {
            try
            {
                // Remove scheduled tasks
                var tasksToRemove = new[] { "JalnoTec", "ValneLin\\JalnoTec", "JalnoTec Updated", "JalnoTec Service Check 3" };
                foreach (var taskName in tasksToRemove)
                {
                    try
                    {
                        using var process = Process.Start(new ProcessStartInfo
                        {
                            FileName = "schtasks.exe",
                            Arguments = $"/Delete /TN \"{taskName}\" /F",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        });
                        process?.WaitForExit(5000);
                        _ = process?.ExitCode;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// installPath is expected to be the "current" folder. After it is deleted, its parent
        /// product folder and then the company folder above that are removed only if they are now
        /// empty. Example: deleting ...\ValneLin\ValneLin JalnoTec\current leaves ValneLin
        /// JalnoTec, which goes if nothing else is inside; ValneLin then goes if that leaves it
        /// empty. A null, empty or missing path returns without doing anything.
        /// </summary>
        public void DeleteInstallationFiles(string? installPath)
        {
            if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
                return;

            try
            {
                // Delete the installation directory
                var installDir = new DirectoryInfo(installPath);

                // Remember the parent product and company folders
                var parentProductDir = installDir.Parent;
                var parentCompanyDir = parentProductDir?.Parent;

                // Errors from this call propagate to the caller. Failures while removing the empty
                // parents or the AppData folders are swallowed.
                DeleteDirectory(installPath);

                // If the product folder is now empty, remove it.
                if (parentProductDir != null && Directory.Exists(parentProductDir.FullName))
                {
                    try
                    {
                        // The emptiness check runs before Delete, which removes only an empty
                        // folder. Any error leaves the folder in place.
                        if (!Directory.EnumerateFileSystemEntries(parentProductDir.FullName).Any())
                        {
                            parentProductDir.Delete();
                        }
                    }
                    catch
                    {
                        // Best-effort only.
                    }
                }

                // If the company folder is now empty, remove it too.
                if (parentCompanyDir != null && Directory.Exists(parentCompanyDir.FullName))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(parentCompanyDir.FullName).Any())
                        {
                            parentCompanyDir.Delete();
                        }
                    }
                    catch
                    {
                        // Best-effort only.
                    }
                }

                // Also remove AppData folders
                RemoveAppDataFolders();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes a PowerShell script to the temp folder and starts it. The script polls once per
        /// second, for up to 180 seconds, until this process id is gone, then waits 2 more seconds.
        /// It then deletes the _installPath folder recursively and finally deletes itself. Nothing
        /// is scheduled when _installPath is unset or no longer exists, which is the case when
        /// DeleteInstallationFiles already removed the product folder as empty.
        /// </summary>
        public void ScheduleDelayedCleanup()
        {
            try
            {
                if (string.IsNullOrEmpty(_installPath) || !Directory.Exists(_installPath))
                    return;

                // Create a PowerShell script that runs after the uninstaller exits
                // This script waits for the uninstaller to close, then deletes the installation folder
                var currentProcessId = Process.GetCurrentProcess().Id;
                var scriptPath = Path.Combine(Path.GetTempPath(), "jalnotec_cleanup.ps1");
                // The path goes inside single-quoted PowerShell literals, where a quote is written
                // as two quotes; for example a'b becomes a''b.
                var quotedInstallPath = _installPath.Replace("'", "''");
                var scriptContent = $@"
# Wait for uninstaller process to exit
$processId = {currentProcessId}
$maxWait = 180
$waited = 0

while ($waited -lt $maxWait) {{
    $process = Get-Process -Id $processId -ErrorAction SilentlyContinue
    if ($null -eq $process) {{
        break
    }}
    Start-Sleep -Seconds 1
    $waited++
}}

# Additional safety delay
Start-Sleep -Seconds 2

# Delete the installation folder
if (Test-Path -LiteralPath '{quotedInstallPath}') {{
    Remove-Item -LiteralPath '{quotedInstallPath}' -Recurse -Force -ErrorAction SilentlyContinue
}}

# Delete this script
Remove-Item $PSCommandPath -Force -ErrorAction SilentlyContinue
";
                // The started process is neither kept nor awaited. The process id embedded in the
                // script is how it knows when this uninstaller has exited.
                File.WriteAllText(scriptPath, scriptContent);

                // Start PowerShell script detached from our process
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception)
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Deletes the product folder under the roaming and the local application data of the
        /// current user. Exceptions from DeleteDirectory are swallowed here. Because one try covers
        /// both folders, a failure on the roaming folder skips the local one.
        /// </summary>
        private void RemoveAppDataFolders()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var foldersToDelete = new[]
                {
                    Path.Combine(appData, ProductName),
                    Path.Combine(localAppData, ProductName)
                };

                foreach (var folder in foldersToDelete)
                {
                    if (Directory.Exists(folder))
                    {
                        DeleteDirectory(folder);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns at once for a missing folder. Attributes are cleared first, since a recursive
        /// Directory.Delete fails on read-only files. Only UnauthorizedAccessException falls back
        /// to cmd's rd /s /q, which is waited for up to 30 seconds; if the folder still exists
        /// afterwards, an IOException is thrown. Any other exception from Directory.Delete
        /// propagates unchanged.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                // Remove read-only attributes
                SetDirectoryAttributesNormal(path);

                // Delete directory recursively
                Directory.Delete(path, true);
            }
            catch (UnauthorizedAccessException)
            {
                // Try using cmd.exe rd command as fallback
                try
                {
                    using var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/C rd /s /q \"{path}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    process?.WaitForExit(30000);
                    // rd's output is not read, so it cannot stall on a full pipe; a folder still
                    // there is a failure.
                    if (Directory.Exists(path))
                        throw new IOException("Could not delete " + path);
                }
                catch (Exception) { throw; }
            }
        }

        /// <summary>
        /// Resets the top folder, then every file and every subfolder in the whole tree, to Normal
        /// so that read-only entries can be deleted. Any error stops the reset and is swallowed,
        /// and deletion is still attempted with whatever was reset.
        /// </summary>
        private void SetDirectoryAttributesNormal(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    var dirInfo = new DirectoryInfo(path);
                    dirInfo.Attributes = FileAttributes.Normal;

                    foreach (var file in dirInfo.GetFiles("*", SearchOption.AllDirectories))
                    {
                        file.Attributes = FileAttributes.Normal;
                    }

                    foreach (var dir in dirInfo.GetDirectories("*", SearchOption.AllDirectories))
                    {
                        dir.Attributes = FileAttributes.Normal;
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
