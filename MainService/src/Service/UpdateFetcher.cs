/*
 * Fetches update metadata and packages over HTTP through one shared client and checks a file
 * against an expected hash. GetAsyncVersion reads the "version" field of a JSON body and
 * GetAsyncIntegrityHash reads a trimmed text body; both retry a fixed number of times and return
 * null when every attempt fails. DownloadAsync streams the body into a ".tmp" file beside the
 * destination, checks its length and only then replaces the destination, waiting longer between
 * each retry. VerifyFileIntegrity hashes a file with SHA-1 into lowercase hex and compares it to
 * the expected value lowercased.
 */
using logmanager;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Service
{
    public static class UpdateFetcher
    {
        // Reusable HttpClient for better performance
        private static readonly HttpClient _http = new HttpClient()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Only exceptions trigger the delay: a successful response with a missing or empty
        /// "version" moves straight to the next attempt. With maxRetries 3 and delayMs 2000,
        /// failures on attempts 1 and 2 each wait 2000 ms and the third breaks out at once, so at
        /// most 4000 ms is spent waiting before null is returned. A maxRetries of 0 or less sends
        /// no request and returns null.
        /// </summary>
        public static async Task<string> GetAsyncVersion(string versionUrl, int maxRetries = 3, int delayMs = 2000)
        {
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    // The token uses the same 30 seconds as the client, so a hung request is
                    // cancelled either way; the cancellation exception is caught below and counted
                    // as a failed attempt.
                    using (var cts = new CancellationTokenSource(_http.Timeout))
                    {
                        using var resp = await _http.GetAsync(versionUrl, cts.Token).ConfigureAwait(false);
                        resp.EnsureSuccessStatusCode();
                        // A body that is not a JSON object makes JObject.Parse throw, which also
                        // counts as a failed attempt; a missing "version" key casts to null.
                        var json = JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                        string version = (string)json["version"];
                        if (!string.IsNullOrEmpty(version))
                            return version;
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Service_Log("WARN", $"GetAsyncVersion attempt {attempt} failed: {ex.Message}", ConsoleColor.White);
                    if (attempt == maxRetries)
                    {
                        break;
                    }
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
                attempt++;
            }
            return null;
        }

        /// <summary>
        /// Follows the same retry rules as GetAsyncVersion, but treats the whole response body as
        /// the hash; an empty or whitespace-only body retries without delay.
        /// </summary>
        public static async Task<string> GetAsyncIntegrityHash(string integrityUrl, int maxRetries = 3, int delayMs = 2000)
        {
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    using (var cts = new CancellationTokenSource(_http.Timeout))
                    {
                        using var resp = await _http.GetAsync(integrityUrl, cts.Token).ConfigureAwait(false);
                        resp.EnsureSuccessStatusCode();
                        var hashContent = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Trimming strips surrounding whitespace and newlines, which the exact
                        // comparison in VerifyFileIntegrity would otherwise reject.
                        hashContent = hashContent?.Trim();
                        if (!string.IsNullOrEmpty(hashContent))
                            return hashContent;
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Service_Log("WARN", $"GetAsyncIntegrityHash attempt {attempt} failed: {ex.Message}", ConsoleColor.White);
                    if (attempt == maxRetries)
                    {
                        break;
                    }
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
                attempt++;
            }
            return null;
        }

        /// <summary>
        /// Directory creation sits outside the retry loop, so a failure there reaches the caller as
        /// an exception rather than a false result.
        /// </summary>
        public static async Task<bool> DownloadAsync(string url, string destinationPath, int maxRetries = 3, int delayMs = 2000)
        {
            string directory = Path.GetDirectoryName(destinationPath);
            // GetDirectoryName gives an empty result for a bare file name, in which case the file
            // goes to the current directory and nothing is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
                Logfunctions.Service_Log("DEBUG", "Created directory: " + directory, ConsoleColor.White);
            }

            // Writing to a sibling temp file leaves an existing destination intact until a
            // complete, length-checked download is ready to replace it.
            string tempPath = destinationPath + ".tmp";
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    Logfunctions.Service_Log("DEBUG", $"Download attempt {attempt}/{maxRetries} for: {url}", ConsoleColor.White);

                    // Removes a leftover temp file so FileMode.Create starts from an empty file on
                    // each attempt.
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                        Logfunctions.Service_Log("DEBUG", "Cleaned up previous temp file", ConsoleColor.White);
                    }

                    // This token bounds the whole attempt, header wait and every body read and
                    // write, to five minutes.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            request.Headers.Add("User-Agent", "JalnoTec-Updater/1.0");
                            request.Headers.Add("Accept", "*/*");

                            // ResponseHeadersRead returns once headers arrive, so the body is
                            // copied in 8192-byte chunks instead of being buffered whole in
                            // memory.
                            using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                            {
                                response.EnsureSuccessStatusCode();
                                var contentLength = response.Content.Headers.ContentLength;
                                Logfunctions.Service_Log("DEBUG", $"Content-Length: {(contentLength?.ToString() ?? "unknown")} bytes", ConsoleColor.White);

                                using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                                {
                                    var buffer = new byte[8192];
                                    long totalBytesRead = 0;
                                    int bytesRead;
                                    var lastProgressReport = DateTime.UtcNow;

                                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                                    {
                                        await fileStream.WriteAsync(buffer, 0, bytesRead, cts.Token).ConfigureAwait(false);
                                        totalBytesRead += bytesRead;

                                        // Progress is logged at most once every five seconds; for
                                        // example 2500000 of 10000000 bytes logs 25.0%.
                                        if ((DateTime.UtcNow - lastProgressReport).TotalSeconds >= 5)
                                        {
                                            if (contentLength.HasValue)
                                            {
                                                double progress = (totalBytesRead * 100.0) / contentLength.Value;
                                                Logfunctions.Service_Log("DEBUG", $"Download progress: {progress:F1}% ({totalBytesRead}/{contentLength} bytes)", ConsoleColor.White);
                                            }
                                            else
                                            {
                                                Logfunctions.Service_Log("DEBUG", $"Downloaded: {totalBytesRead} bytes", ConsoleColor.White);
                                            }
                                            lastProgressReport = DateTime.UtcNow;
                                        }
                                    }

                                    // Throwing here sends a short body through the general catch
                                    // and into a retry; when the server sends no Content-Length
                                    // this check is skipped.
                                    if (contentLength.HasValue && totalBytesRead != contentLength.Value)
                                    {
                                        throw new InvalidOperationException($"Download incomplete. Expected {contentLength.Value} bytes, got {totalBytesRead} bytes.");
                                    }

                                    Logfunctions.Service_Log("DEBUG", $"Download completed: {totalBytesRead} bytes", ConsoleColor.White);
                                }
                            }
                        }
                    }

                    if (!File.Exists(tempPath))
                    {
                        throw new FileNotFoundException("Downloaded file not found after completion.");
                    }

                    var fileInfo = new FileInfo(tempPath);
                    if (fileInfo.Length == 0)
                    {
                        throw new InvalidOperationException("Downloaded file is empty.");
                    }

                    // File.Move with two arguments throws if the target exists, so the old file is
                    // deleted first; for a moment no destination file exists.
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                        Logfunctions.Service_Log("DEBUG", "Removed old file", ConsoleColor.White);
                    }
                    File.Move(tempPath, destinationPath);

                    Logfunctions.Service_Log("INFO", "Successfully downloaded update package to: " + destinationPath, ConsoleColor.White);
                    return true;
                }
                catch (TaskCanceledException ex)
                {
                    Logfunctions.Service_Log("ERROR", $"Download attempt {attempt} timed out: {ex.Message}", ConsoleColor.White);
                }
                catch (HttpRequestException httpEx)
                {
                    Logfunctions.Service_Log("ERROR", $"HTTP error on attempt {attempt}: {httpEx.Message}", ConsoleColor.White);
                    if (httpEx.InnerException is WebException webEx && webEx.Response is HttpWebResponse httpResponse)
                    {
                        Logfunctions.Service_Log("ERROR", $"HTTP Status Code: {(int)httpResponse.StatusCode} {httpResponse.StatusCode}", ConsoleColor.White);
                    }
                }
                catch (IOException ioEx)
                {
                    Logfunctions.Service_Log("ERROR", $"File I/O error on attempt {attempt}: {ioEx.Message}", ConsoleColor.White);
                }
                catch (Exception ex)
                {
                    Logfunctions.Service_Log("ERROR", $"Unexpected error on attempt {attempt}: {ex.GetType().Name} - {ex.Message}", ConsoleColor.White);
                }
                finally
                {
                    // This also runs after success, but the move has already taken the temp file
                    // away, so only a partial file from a failed attempt is deleted here.
                    if (File.Exists(tempPath))
                    {
                        try
                        {
                            File.Delete(tempPath);
                            Logfunctions.Service_Log("DEBUG", "Cleaned up temp file after error", ConsoleColor.White);
                        }
                        catch (Exception ex)
                        {
                            Logfunctions.Service_Log("WARN", "Failed to clean up temp file: " + ex.Message, ConsoleColor.White);
                        }
                    }
                }

                // The wait grows with the attempt number: with delayMs 2000, 2000 ms after attempt
                // 1 and 4000 ms after attempt 2, with no wait after the last attempt.
                if (attempt < maxRetries)
                {
                    int retryDelay = delayMs * attempt;
                    Logfunctions.Service_Log("INFO", $"Retrying in {retryDelay}ms...", ConsoleColor.White);
                    await Task.Delay(retryDelay).ConfigureAwait(false);
                }
                attempt++;
            }

            Logfunctions.Service_Log("ERROR", $"Failed to download file after {maxRetries} attempts", ConsoleColor.White);
            return false;
        }

        /// <summary>
        /// Any failure, including a missing file, an unreadable file or a null expectedHash, is
        /// logged and returned as false rather than thrown.
        /// </summary>
        public static async Task<bool> VerifyFileIntegrity(string filePath, string expectedHash)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Logfunctions.Service_Log("ERROR", "File not found for integrity check: " + filePath, ConsoleColor.White);
                    return false;
                }

                using (var sha1 = SHA1.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // Hashing runs on a pool thread so the caller's thread is not held while a
                    // large file is read.
                    byte[] hashBytes = await Task.Run(() => sha1.ComputeHash(stream)).ConfigureAwait(false);
                    // BitConverter gives dash-separated uppercase pairs such as "AB-CD"; removing
                    // dashes and lowercasing yields 40 hex characters, so the expected value must
                    // be plain hex with no separators or spaces.
                    string fileHash = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                    string expectedHashLower = expectedHash.ToLower();
                    if (fileHash == expectedHashLower)
                    {
                        Logfunctions.Service_Log("INFO", "File integrity check passed", ConsoleColor.White);
                        return true;
                    }
                    else
                    {
                        Logfunctions.Service_Log("ERROR", $"File integrity check failed. Expected: {expectedHashLower}, Got: {fileHash}", ConsoleColor.White);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("ERROR", "Error during integrity check: " + ex.Message, ConsoleColor.White);
                return false;
            }
        }
    }
}
