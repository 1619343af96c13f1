/*
 * Runs one update cycle for the service: fetch the published version and, if it is newer and not
 * listed in the quarantine file, download the package and verify it against a published hash. It
 * then builds a staging folder by copying the installed directory and extracting the package over
 * it, closes running application processes, launches a copied updater executable with the old and
 * new directory paths, and invokes RequestStop so the host shuts down. A zero-wait semaphore lets
 * only one cycle run at a time, and an overlapping call returns at once. UnzipAsync relies on
 * SecureCombine to keep every extracted path inside the destination, and CloneDirectory mirrors a
 * directory tree with optional timestamps. Most failures are logged and end the cycle early rather
 * than propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Service
{
    public static class UpdateHelper
    {
        /// <summary>
        /// Callback run only after the updater process has started; when it is null the cycle still
        /// ends, but nothing asks the host to stop.
        /// </summary>
        public static Action RequestStop { get; set; }
        /// <summary>
        /// Initial and maximum count of 1, so it acts as a lock that async code can take;
        /// WaitAsync(0) below only tests it and never queues.
        /// </summary>
        private static readonly SemaphoreSlim _updateGate = new SemaphoreSlim(1, 1);

        public static async Task checkUpdates()
        {
            logmanager.Logfunctions.Service_Log("DEBUG", "Check for updates started", ConsoleColor.White);

            // A zero timeout returns false at once if another cycle holds the gate, so concurrent
            // calls are dropped, not serialized. The return sits before the try, so the Release in
            // finally runs only for a call that actually acquired the gate.
            if (!await _updateGate.WaitAsync(0).ConfigureAwait(false))
            {
                logmanager.Logfunctions.Service_Log("DEBUG", "Check for updates skipped (previous run still in progress)", ConsoleColor.White);
                return;
            }

            try
            {
                // In the testing environment a "testing/" segment follows the client folder, so
                // test builds are fetched from a separate subtree.
                string testEnv = CommonLib.CheckEnv.isTesting() ? "testing/" : "";
                string customer = Custom.Data.Client;
                string customerPath = Custom.Data.prv_client_dl_path;
                // A non-empty download path overrides the client name as the folder segment.
                // Example: client "a" with an empty path gives base + "a/", or base + "a/testing/"
                // when testing.
                string env = string.IsNullOrEmpty(customerPath) ? customer : customerPath;
                // The configured server URL is concatenated without adding a separator, so it has
                // to end with a slash for the folder segment to join correctly.
                string baseUrl = Config.GetEnvironment.GetSetting("updateServerUrl", "https://updates.example/jalnotec/") + $"{env}/" + testEnv;
                string updateJsonUrl = baseUrl + "update_version.json";
                string updatePackageUrl = baseUrl + "update.package";
                string integrityUrl = baseUrl + "integrity.dat";

                Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // Up to 3 attempts with 2000 ms between them; a null or blank result is treated as
                // failure below.
                var latestVersionString = await UpdateFetcher.GetAsyncVersion(updateJsonUrl, maxRetries: 3, delayMs: 2000);

                if (string.IsNullOrWhiteSpace(latestVersionString))
                {
                    logmanager.Logfunctions.Service_Log("ERROR", "Failed to retrieve version information from server.", ConsoleColor.White);
                    return;
                }

                // new Version throws on a malformed string such as "1.2.x"; that exception lands
                // in the outer catch and is logged.
                var latestVersion = new Version(latestVersionString);
                logmanager.Logfunctions.Service_Log("DEBUG", $"Current Version: {currentVersion}, Latest Version: {latestVersion}", ConsoleColor.White);

                int comparisonResult = latestVersion.CompareTo(currentVersion);

                if (comparisonResult > 0)
                {
                    // The quarantine file holds one version per line, and a newer version listed
                    // there is skipped. The match is exact text against Version.ToString(), so a
                    // line "2.1" does not block 2.1.0.0.
                    var quarantinedFile = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, "quarantined.txt");

                    if (File.Exists(quarantinedFile) && File.ReadAllLines(quarantinedFile).Contains(latestVersion.ToString()))
                    {
                        logmanager.Logfunctions.Service_Log("DEBUG", $"Latest version {latestVersion} is quarantined. Skipping update.", ConsoleColor.White);
                        return;
                    }

                    logmanager.Logfunctions.Service_Log("INFO", $"New update available: {latestVersion} (current: {currentVersion})", ConsoleColor.White);

                    logmanager.Logfunctions.Service_Log("DEBUG", "Downloading update package...", ConsoleColor.White);
                    logmanager.Logfunctions.Service_Log("DEBUG", "Downloading from " + updatePackageUrl, ConsoleColor.White);

                    // The package goes into the common data folder, not the install directory, and
                    // is deleted after a successful extraction.
                    var updatePackagePath = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, "update.package");

                    if (!await UpdateFetcher.DownloadAsync(updatePackageUrl, updatePackagePath, maxRetries: 3, delayMs: 2000))
                    {
                        logmanager.Logfunctions.Service_Log("ERROR", "Failed to download update package.", ConsoleColor.White);
                        return;
                    }

                    // Fetched with the same retry settings as the version file; the downloaded
                    // file is checked against it before anything is extracted.
                    var expectedIntegrityHash = await UpdateFetcher.GetAsyncIntegrityHash(integrityUrl, maxRetries: 3, delayMs: 2000);

                    logmanager.Logfunctions.Service_Log("DEBUG", "Integrity Url: " + integrityUrl, ConsoleColor.White);
                    logmanager.Logfunctions.Service_Log("DEBUG", "Integrity hash of update package: " + expectedIntegrityHash, ConsoleColor.White);

                    if (!await UpdateFetcher.VerifyFileIntegrity(updatePackagePath, expectedIntegrityHash))
                    {
                        logmanager.Logfunctions.Service_Log("ERROR", "Update package integrity check failed.", ConsoleColor.White);
                        return;
                    }

                    logmanager.Logfunctions.Service_Log("DEBUG", "Update package downloaded and verified successfully.", ConsoleColor.White);

                    // The staging folder is named after the new version, e.g. <common
                    // data>\2.1.0.0. A leftover one from an earlier attempt is deleted first; if
                    // that fails, the error is swallowed and the copy below overwrites files in
                    // place.
                    string stagingFolder = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, latestVersion.ToString());
                    if (Directory.Exists(stagingFolder))
                    {
                        try { Directory.Delete(stagingFolder, recursive: true); } catch { }
                    }
                    Directory.CreateDirectory(stagingFolder);

                    // Copying the current install first and extracting on top means files the
                    // package does not contain carry over unchanged into the staging folder.
                    CloneDirectory(datalib.JalnoTecData.IGexeDirectory, stagingFolder);

                    logmanager.Logfunctions.Service_Log("DEBUG", "Unzipping update package to " + stagingFolder, ConsoleColor.White);
                    // Any blocked or failed entry makes UnzipAsync return false, ending the cycle
                    // with the staging folder left in place and the package file not deleted.
                    if (!await UnzipAsync(updatePackagePath, stagingFolder))
                    {
                        logmanager.Logfunctions.Service_Log("ERROR", "Failed to unzip update package.", ConsoleColor.White);
                        return;
                    }

                    logmanager.Logfunctions.Service_Log("DEBUG", "Update package unzipped successfully.", ConsoleColor.White);

                    // A failed deletion is only logged and does not stop the update.
                    if (File.Exists(updatePackagePath))
                    {
                        try
                        {
                            File.Delete(updatePackagePath);
                            logmanager.Logfunctions.Service_Log("DEBUG", "Update package file deleted successfully.", ConsoleColor.White);
                        }
                        catch (Exception ex)
                        {
                            logmanager.Logfunctions.Service_Log("ERROR", "Failed to delete update package file: " + ex.Message, ConsoleColor.White);
                        }
                    }

                    // The updater executable is taken from the install directory and copied to the
                    // common data folder before launch, so it runs from outside the install
                    // directory whose path it receives.
                    string sourceExePath = Path.Combine(datalib.JalnoTecData.IGexeDirectory, "jalnotec.update.exe");
                    if (!File.Exists(sourceExePath))
                    {
                        logmanager.Logfunctions.Service_Log("ERROR", "Update executable not found at " + sourceExePath + ". Cannot proceed with update.", ConsoleColor.White);
                        return;
                    }

                    string targetPath = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, "jalnotec.update.exe");
                    File.Copy(sourceExePath, targetPath, overwrite: true);
                    logmanager.Logfunctions.Service_Log("DEBUG", "Update executable copied to " + datalib.JalnoTecData.IGCommonDataFolder, ConsoleColor.White);

                    // Each running process with this name is killed and awaited; a failure sets
                    // killFailed, but the loop continues with the rest. Every Process object is
                    // disposed in finally.
                    var processes = Process.GetProcessesByName("JalnoTec");
                    bool killFailed = false;
                    foreach (var process in processes)
                    {
                        try
                        {
                            logmanager.Logfunctions.Service_Log("DEBUG", $"Attempting to kill {process.ProcessName} ({process.Id})", ConsoleColor.White);
                            process.Kill();
                            process.WaitForExit();
                            logmanager.Logfunctions.Service_Log("DEBUG", $"Successfully killed {process.ProcessName} ({process.Id})", ConsoleColor.White);
                        }
                        catch (Exception ex)
                        {
                            logmanager.Logfunctions.Service_Log("ERROR", $"Process.Kill() failed for {process.ProcessName} ({process.Id}): {ex.Message}", ConsoleColor.White);
                            killFailed = true;
                        }
                        finally
                        {
                            process.Dispose();
                        }
                    }

                    // Fallback used only when a kill failed: ask the application over the named
                    // pipe to close. Wait(5000) blocks this thread for up to 5 s, and the 3 s
                    // sleep gives the app time to exit before the recount. The outcome is only
                    // logged, and the update proceeds either way.
                    if (killFailed)
                    {
                        logmanager.Logfunctions.Service_Log("DEBUG", "Process.Kill() failed, attempting graceful close via pipe...", ConsoleColor.White);
                        var pipeResult = SendPipeMessageAsync("close_app", "JalnoTecPipe");
                        pipeResult.Wait(5000);
                        if (pipeResult.IsCompleted && pipeResult.Result)
                        {
                            System.Threading.Thread.Sleep(3000);

                            var remainingProcesses = Process.GetProcessesByName("JalnoTec");
                            if (remainingProcesses.Length == 0)
                            {
                                logmanager.Logfunctions.Service_Log("DEBUG", "JalnoTec closed successfully via pipe", ConsoleColor.White);
                            }
                            else
                            {
                                logmanager.Logfunctions.Service_Log("ERROR", $"JalnoTec still running after pipe close: {remainingProcesses.Length} process(es)", ConsoleColor.White);
                            }
                        }
                    }

                    // Trailing backslashes are trimmed because, on the Windows command line, a
                    // backslash before a closing quote escapes it: "C:\app\" would swallow its
                    // quote and merge the two arguments.
                    string normalizedOldBin = datalib.JalnoTecData.IGexeDirectory.TrimEnd('\\');
                    string normalizedNewBin = stagingFolder.TrimEnd('\\');
                    // Two quoted arguments: the current install directory first, then the staging
                    // folder.
                    string updateCommandLine = $"\"{normalizedOldBin}\" \"{normalizedNewBin}\"";

                    // Started without the shell and without a window; the process is neither
                    // awaited nor tracked.
                    ProcessStartInfo updatePsi = new ProcessStartInfo
                    {
                        FileName = Path.Combine(datalib.JalnoTecData.IGCommonDataFolder, "jalnotec.update.exe"),
                        Arguments = updateCommandLine,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    logmanager.Logfunctions.Service_Log("DEBUG", "Starting update executable with arguments: " + updatePsi.Arguments, ConsoleColor.White);
                    // If the start fails, the cycle returns before RequestStop, so the service
                    // keeps running on the old version.
                    try { Process.Start(updatePsi); logmanager.Logfunctions.Service_Log("DEBUG", "Update executable started successfully.", ConsoleColor.White); }
                    catch (Exception ex) { logmanager.Logfunctions.Service_Log("ERROR", "Failed to start update executable: " + ex.Message, ConsoleColor.White); return; }

                    logmanager.Logfunctions.Service_Log("DEBUG", "Stopping JalnoTec Service and executables.", ConsoleColor.White);
                    // Last step, reached only after the updater started; the null-conditional call
                    // skips an unset callback.
                    RequestStop?.Invoke();
                }
                else if (comparisonResult == 0)
                {
                    logmanager.Logfunctions.Service_Log("DEBUG", $"No updates available. Current version {currentVersion} is up to date.", ConsoleColor.White);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, such as a malformed version or I/O errors while staging
                // or copying, are logged here so the scheduler's loop is not broken.
                logmanager.Logfunctions.Service_Log("ERROR", "checkUpdates threw: " + ex.Message, ConsoleColor.White);
                logmanager.Logfunctions.Service_Log("DEBUG", ex.ToString(), ConsoleColor.White);
            }
            finally
            {
                // Reached only by the call that took the gate, freeing it for the next scheduled
                // check.
                _updateGate.Release();
                logmanager.Logfunctions.Service_Log("DEBUG", "Check for updates ended", ConsoleColor.White);
            }
        }

        /// <summary>
        /// Extracts every entry of zipPath under destinationDir and keeps going past bad entries,
        /// returning false if any entry was blocked or failed. Only cancellation escapes the
        /// per-entry handling; opening the file or reading the archive can still throw. Existing
        /// files are overwritten because of FileMode.Create.
        /// </summary>
        public static async Task<bool> UnzipAsync(string zipPath, string destinationDir, System.Threading.CancellationToken ct = default)
        {
            // An empty string is rejected the same way as null.
            if (string.IsNullOrEmpty(zipPath)) throw new ArgumentNullException(nameof(zipPath));
            if (string.IsNullOrEmpty(destinationDir)) throw new ArgumentNullException(nameof(destinationDir));

            // Resolved to a full path so that SecureCombine compares against an absolute root.
            var destRoot = Path.GetFullPath(destinationDir);
            Directory.CreateDirectory(destRoot);

            using (var zipFs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(zipFs, ZipArchiveMode.Read, leaveOpen: false))
            {
                bool allOk = true;
                foreach (var entry in archive.Entries)
                {
                    ct.ThrowIfCancellationRequested();

                    // Directory entries only create the folder; no data is copied.
                    if (IsDirectoryEntry(entry))
                    {
                        var dir = SecureCombine(destRoot, entry.FullName);
                        if (dir == null) { allOk = false; continue; }
                        try { Directory.CreateDirectory(dir); }
                        catch (Exception ex)
                        {
                            allOk = false;
                            logmanager.Logfunctions.Service_Log("WARN", $"Failed to create directory '{dir}': {ex.Message}", ConsoleColor.White);
                        }
                        continue;
                    }

                    // null means the entry's path escapes destRoot or could not be resolved; the
                    // entry is skipped and the result marked false.
                    var targetPath = SecureCombine(destRoot, entry.FullName);
                    if (targetPath == null) { allOk = false; continue; }

                    try
                    {
                        // Parent folders are created even when the archive has no explicit
                        // directory entries for them.
                        var parent = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);

                        using (var inStream = entry.Open())
                        using (var outStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        {
                            // Copied in 80 KB chunks with the token, so a long entry can be
                            // cancelled mid-copy.
                            await inStream.CopyToAsync(outStream, 81920, ct).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown instead of being counted as a failed entry.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        allOk = false;
                        logmanager.Logfunctions.Service_Log("WARN", $"Failed to extract '{entry.FullName}' → '{targetPath}': {ex.Message}", ConsoleColor.White);
                        // A partly written file is removed so no truncated file is left in the
                        // destination.
                        try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
                    }
                }

                return allOk;
            }
        }

        /// <summary>
        /// Entries whose full name ends in "/" or whose file-name part is empty are treated as
        /// folders, e.g. "bin/" or "bin/sub/".
        /// </summary>
        private static bool IsDirectoryEntry(ZipArchiveEntry e)
            => e.FullName.EndsWith("/", StringComparison.Ordinal) || string.IsNullOrEmpty(e.Name);

        /// <summary>
        /// Returns the absolute path of relative under root, or null when it resolves outside root
        /// or cannot be resolved. Example: root C:\s with "../x.dll" resolves to C:\x.dll, which
        /// does not start with C:\s\ and is rejected.
        /// </summary>
        private static string SecureCombine(string root, string relative)
        {
            try
            {
                var rel = relative.Replace('/', Path.DirectorySeparatorChar);
                // Leading separators are stripped because Path.Combine would otherwise treat "\a"
                // as rooted and drop root.
                while (rel.Length > 0 && rel[0] == Path.DirectorySeparatorChar)
                    rel = rel.Substring(1);

                var combined = Path.GetFullPath(Path.Combine(root, rel));

                // Checking against root plus a separator keeps a sibling such as C:\s2 from
                // passing a prefix test for C:\s; an exact match with root itself is also allowed.
                // Case is ignored, as on Windows paths.
                var baseWithSep = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!combined.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(combined, root, StringComparison.OrdinalIgnoreCase))
                {
                    logmanager.Logfunctions.Service_Log("WARN", $"Blocked unsafe zip path: '{relative}' → '{combined}'", ConsoleColor.White);
                    return null;
                }

                return combined;
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Service_Log("WARN", $"Path combine failed for '{relative}': {ex.Message}", ConsoleColor.White);
                return null;
            }
        }

        /// <summary>
        /// Copies the whole tree under sourceDir into destDir, creating folders first and then
        /// files, so empty folders are reproduced too. Nothing happens when both resolve to the
        /// same path, compared case-insensitively. Timestamp errors are ignored; copy errors
        /// propagate.
        /// </summary>
        public static void CloneDirectory(string sourceDir, string destDir, bool overwrite = true, bool preserveTimestamps = true)
        {
            var src = Path.GetFullPath(sourceDir);
            var dst = Path.GetFullPath(destDir);

            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                return;

            Directory.CreateDirectory(dst);

            foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut off by length: C:\app\sub with src C:\app gives "sub".
                // This depends on GetDirectories returning paths that start with src.
                var rel = dir.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(dst, rel);
                Directory.CreateDirectory(target);

                if (preserveTimestamps)
                {
                    try
                    {
                        var di = new DirectoryInfo(dir);
                        var diOut = new DirectoryInfo(target);
                        diOut.CreationTimeUtc = di.CreationTimeUtc;
                        diOut.LastWriteTimeUtc = di.LastWriteTimeUtc;
                    }
                    catch { /* ignore */ }
                }
            }

            foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                var rel = file.Substring(src.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(dst, rel);

                var parent = Path.GetDirectoryName(target);
                Directory.CreateDirectory(parent);

                // Attributes are reset before deletion so that a read-only target can be replaced.
                if (overwrite && File.Exists(target))
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Delete(target);
                }

                // With overwrite false, an existing target makes File.Copy throw, which ends the
                // whole clone.
                File.Copy(file, target, overwrite);

                if (preserveTimestamps)
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        File.SetCreationTimeUtc(target, fi.CreationTimeUtc);
                        File.SetLastWriteTimeUtc(target, fi.LastWriteTimeUtc);
                        File.SetLastAccessTimeUtc(target, fi.LastAccessTimeUtc);
                    }
                    catch { /* ignore */ }
                }
            }
        }

        /// <summary>
        /// Same copy run on a thread-pool thread, for callers that must not block.
        /// </summary>
        public static Task CloneDirectoryAsync(string sourceDir, string destDir, bool overwrite = true, bool preserveTimestamps = true) 
            => Task.Run(() => CloneDirectory(sourceDir, destDir, overwrite, preserveTimestamps));

        /// <summary>
        /// Connects to a local named pipe, sends one line and returns true once a reply read
        /// completes, even a null one at end of stream. A connection timeout or any I/O error gives
        /// false.
        /// </summary>
        private static async Task<bool> SendPipeMessageAsync(string message, string pipeName = "JalnoTecPipe", int timeoutMs = 3000)
        {
            try
            {
                using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut))
                {
                    // Fails after timeoutMs, 3000 by default, if no server is listening.
                    await pipeClient.ConnectAsync(timeoutMs);

                    // AutoFlush sends the line at once, which is needed before waiting for the
                    // reply on the same pipe.
                    using (var writer = new System.IO.StreamWriter(pipeClient) { AutoFlush = true })
                    using (var reader = new System.IO.StreamReader(pipeClient))
                    {
                        await writer.WriteLineAsync(message);
                        string response = await reader.ReadLineAsync();
                        logmanager.Logfunctions.Service_Log("DEBUG", "Pipe response: " + response, ConsoleColor.White);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Service_Log("ERROR", "Pipe communication failed: " + ex.Message, ConsoleColor.White);
                return false;
            }
        }
    }
}
