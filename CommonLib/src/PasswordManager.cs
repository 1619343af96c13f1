/*
 * Keeps website logins in one JSON file, each password stored encrypted through PasswordSecurity
 * along with a machine hash and a breach status from the Have I Been Pwned range API. Every write
 * reads the whole file, changes the list in memory, writes the whole list back, then calls
 * EnsureMetadataAndWriteSnapshotAsync. That method fills in missing hashes, normalizes breach
 * statuses and rewrites a second snapshot file holding only URL, hash and breach status. The
 * lookup methods return decrypted entries as JSON arrays, with "[]" for every empty or failing
 * case, while GetPasswords answers with status strings. New entries also get an icon, a data URL
 * fetched from Google's favicon service or else Clearbit.
 */
using cipherlib;
using datalib;
using FileManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using logmanager;
using SessionManager;
using ProcessManager;

namespace CommonLib
{
    public static class PasswordManager
    {
        /// <summary>
        /// Row of the snapshot file written by WriteServiceSnapshotAsync: the JSON names url,
        /// password_hash and breach_status, and no password, encrypted or plain, is included.
        /// </summary>
        private sealed class PasswordMlSnapshotItem
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("password_hash")]
            public string PasswordHash { get; set; }

            [JsonProperty("breach_status")]
            public string BreachStatus { get; set; }
        }

        private static Guid itemId { get; set; }
        /// <summary>
        /// Returns the valid entries as a JSON array, or one of the plain strings "no-passwords",
        /// "file-error" or "no-valid-passwords", so callers must test for these before parsing.
        /// </summary>
        public static async Task<string> GetPasswords()
        {
            var passwordsFilePath = PasswordManagerData.PasswordManagerFile;

            // A missing file, an empty file and a whitespace-only file all give the same
            // "no-passwords" result below.
            if (IOChecks.FileExists(passwordsFilePath))
            {
                var fileContents = File.ReadAllText(passwordsFilePath);

                if (!string.IsNullOrWhiteSpace(fileContents))
                {
                    List<Item> items = null;
                    try
                    {
                        // Attempt to deserialize the JSON data into a list of Item objects
                        items = JsonConvert.DeserializeObject<List<Item>>(fileContents);
                    }
                    catch (Newtonsoft.Json.JsonException ex)
                    {
                        Logfunctions.Log("ERROR", "Failed to parse the passwords file: " + ex.Message, ConsoleColor.White);
                        Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                            Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                        }
                        // Nothing is written on a parse failure, so the unreadable file is left
                        // exactly as it was.
                        return "file-error"; // Return an error code indicating JSON issue
                    }

                    // Content that is the JSON literal null deserializes to null and lands in the
                    // else branch as "no-passwords".
                    if (items != null)
                    {
                        // Filter and validate items
                        List<Item> validItems = new List<Item>();
                        foreach (var item in items)
                        {
                            try
                            {
                                // An entry needs a non-empty Title and a non-empty ID to be shown;
                                // for example an entry with ID
                                // 00000000-0000-0000-0000-000000000000 is dropped from the result
                                // even if every other field is set.
                                if (item == null || string.IsNullOrEmpty(item.Title) || item.ID == Guid.Empty)
                                {
                                    Logfunctions.Log("DEBUG", "Invalid item encountered in password manager file.", ConsoleColor.White);
                                    continue; // Skip invalid entries
                                }

                                // Add valid items to the list
                                validItems.Add(item);
                            }
                            catch (Exception ex)
                            {
                                Logfunctions.Log("INFO", "Error processing item: " + ex.Message, ConsoleColor.White);
                                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                                if (ex.InnerException != null)
                                {
                                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                                }
                            }
                        }

                        // validItems holds the same Item objects as items, so hashes and breach
                        // statuses backfilled by the call below also appear in the JSON returned
                        // here.
                        if (validItems.Count > 0)
                        {
                            // Every entry read is written back, so the skipped ones stay in the file.
                            await EnsureMetadataAndWriteSnapshotAsync(items, persistManagerFile: true).ConfigureAwait(false);
                            // The result is compact JSON of whole Item objects, unlike the
                            // indented output of the lookup methods.
                            return JsonConvert.SerializeObject(validItems);
                        }
                        else
                        {
                            // With an empty list the snapshot file is rewritten as an empty array,
                            // and the manager file is not touched.
                            await EnsureMetadataAndWriteSnapshotAsync(validItems, persistManagerFile: false).ConfigureAwait(false);
                            Logfunctions.Log("DEBUG", "No valid items found in the passwords file.", ConsoleColor.White);
                            return "no-valid-passwords"; // Return a code indicating no valid passwords
                        }
                    }
                    else
                    {
                        Logfunctions.Log("DEBUG", "No items found in the passwords file for Password Manager.", ConsoleColor.White);
                        return "no-passwords"; // Return a code indicating no passwords
                    }
                }
                else
                {
                    Logfunctions.Log("DEBUG", "The passwords file for password manager is empty.", ConsoleColor.White);
                    return "no-passwords"; // Return a code indicating no passwords
                }
            }
            else
            {
                Logfunctions.Log("DEBUG", "Password manager file not found.", ConsoleColor.White);
                return "no-passwords"; // Return a code indicating no passwords
            }
        }

        /// <summary>
        /// Returns false when the existing file cannot be parsed or the write fails, and true once
        /// the new entry is on disk; the snapshot write afterwards cannot change the result because
        /// it logs its own errors.
        /// </summary>
        public static async Task<bool> AddNewPassword(string name, string user, string password, string website, string notes)
        {
            string managerFile = PasswordManagerData.PasswordManagerFile;
            List<Item> items;

            // Check if the password file exists and is not empty before trying to deserialize
            if (IOChecks.FileExists(managerFile))
            {
                var jsonContent = File.ReadAllText(managerFile);

                // A file that exists but holds only whitespace starts a fresh list, the same as a
                // missing file.
                if (!string.IsNullOrWhiteSpace(jsonContent))
                {
                    try
                    {
                        // The null-coalescing keeps a file containing the JSON literal null from
                        // leaving items null.
                        items = JsonConvert.DeserializeObject<List<Item>>(jsonContent) ?? new List<Item>();
                    }
                    catch (Newtonsoft.Json.JsonException ex)
                    {
                        Logfunctions.Log("INFO", "Error reading from the password file. It may be corrupted or empty: " + ex.Message, ConsoleColor.White);
                        Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                            Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                        }
                        // Returning here without writing keeps a corrupted file from being
                        // overwritten by a list holding only the new entry.
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("ERROR", "Error in Save New Password to Password Manager: " + ex.Message, ConsoleColor.White);
                        Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                            Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                        }
                        return false;
                    }
                }
                else
                {
                    // If the file is empty, initialize an empty list
                    items = new List<Item>();
                }
            }
            else
            {
                // If the file doesn't exist, initialize an empty list
                items = new List<Item>();
            }

            // Create new Item with the additional fields (extra information)
            var newPassword = new Item
            {
                Title = name,
                Url = website,
                Username = user,
                Password = PasswordSecurity.EncryptPassword(password, PasswordSecurity.EntropyOption.DisableEntropy),
                PasswordHash = ComputePasswordHash(password),
                BreachStatus = await ResolveBreachStatusAsync(password).ConfigureAwait(false),
                Notes = notes,
                iconBase64 = await GetFaviconOrLogo(website)
            };

            // The breach check and both icon downloads have finished by this point, so each
            // network delay adds to the time before the file is written.
            items.Add(newPassword);

            // Serialize the list to JSON and write back to the file
            try
            {
                // The full list is written back in place, so entries added to the file between the
                // read above and this write would be lost.
                var passwords = JsonConvert.SerializeObject(items, Formatting.Indented);
                File.WriteAllText(managerFile, passwords);
                // persistManagerFile is false because the file was just written; any hash
                // backfilled here reaches only the snapshot, not the manager file.
                await EnsureMetadataAndWriteSnapshotAsync(items, persistManagerFile: false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error saving updated passwords to the file: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return false;
            }
            return true;
        }

        // Helper method to get favicon or logo from the website
        private static async Task<string> GetFaviconOrLogo(string domain)
        {
            // Try to get the favicon from Google S2 service
            string base64Icon = await GetFaviconUsingGoogleS2(domain);

            // If the favicon is not available, try to get the logo using Clearbit
            if (string.IsNullOrEmpty(base64Icon))
            {
                // Clearbit is tried only when the Google lookup returned null or an empty string,
                // which happens on any download or read failure.
                base64Icon = await GetLogoFromClearbit(domain);
            }

            // Null when both services fail; AddNewPassword stores that null as the entry's
            // iconBase64.
            return base64Icon;
        }

        // Google S2 service to fetch the favicon
        private static async Task<string> GetFaviconUsingGoogleS2(string domain)
        {
            domain = FormatURL(domain);
            // The domain is placed in the query string without escaping, and a 64-pixel icon is
            // requested.
            var faviconUrl = $"https://t1.gstatic.com/faviconV2?client=SOCIAL&type=FAVICON&fallback_opts=TYPE,SIZE,URL&url={domain}&size=64";
            // The file always ends in .png, so ImageToDataUrl labels the result image/png whatever
            // format the service actually sent.
            var savePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"); // Own temporary file for each download

            try
            {
                // Download the favicon
                await DownloadFaviconAsync(faviconUrl, savePath);
                // Convert the image to base64
                return Imaging.ImageToDataUrl(savePath);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error retrieving favicon from Google S2 for domain {domain}: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
            }
            finally
            {
                // Runs on success and failure alike; File.Delete does not throw when the download
                // never created the file.
                File.Delete(savePath);
            }

            // Reached only after the catch above, since the try block returns on success.
            return null;  // Return null if fetching fails
        }

        // Clearbit API to fetch the logo for a domain
        private static async Task<string> GetLogoFromClearbit(string domain)
        {
            // Unlike the Google lookup, the domain goes into the path as given, without FormatURL.
            var logoUrl = $"https://logo.clearbit.com/{domain}";
            // A new GUID name per call lets concurrent downloads use separate temporary files.
            var savePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"); // Own temporary file for each download

            try
            {
                // Download the logo
                await DownloadFaviconAsync(logoUrl, savePath);
                // Convert the image to base64
                return Imaging.ImageToDataUrl(savePath);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error retrieving logo from Clearbit for domain {domain}: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
            }
            finally
            {
                File.Delete(savePath);
            }

            return null;  // Return null if fetching fails
        }

        // Downloads an image after following any redirects and logs the final URI.
        private static async Task DownloadFaviconAsync(string websiteUrl, string savePath)
        {
            try
            {
                // Validate the URL
                if (!Uri.TryCreate(websiteUrl, UriKind.Absolute, out Uri uri))
                {
                    // Thrown inside the try, so it is logged by the catch below and then rethrown
                    // to the caller.
                    throw new ArgumentException("Invalid URL.");
                }

                // Create an HttpClientHandler that allows automatic redirects
                using (var handler = new HttpClientHandler { AllowAutoRedirect = true })
                {
                    // A new handler and client are created and disposed for each download, unlike
                    // the shared LeakCheckHttpClient used for breach checks.
                    using (var httpClient = new HttpClient(handler))
                    {
                        // Set a timeout for the HTTP request (e.g., 5 seconds)
                        httpClient.Timeout = TimeSpan.FromSeconds(5);

                        // Send a GET request to fetch the website's content
                        var response = await httpClient.GetAsync(websiteUrl);

                        // Any non-2xx status becomes an exception, so callers see a failed
                        // download the same way as a network error or a timeout.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception("Failed to download favicon: " + response.ReasonPhrase);
                        }

                        // Resolve the response URL (after any redirects) to get the final favicon URI
                        var faviconUrl = response.RequestMessage.RequestUri;
                        // RequestMessage.RequestUri is the address after any redirects were
                        // followed, so this logs where the image really came from.
                        Logfunctions.Log("DEBUG", $"Final Favicon URL: {faviconUrl}", ConsoleColor.White);

                        // Asynchronously read the content stream and write it to the specified file
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            // FileMode.Create truncates any existing file at savePath before the
                            // bytes are copied in.
                            await contentStream.CopyToAsync(fileStream);
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error downloading favicon from {websiteUrl}: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                // Rethrowing lets the two callers catch and log again and then return null, so a
                // single failure is logged twice.
                throw; // Re-throw the exception
            }
        }

        /// <summary>
        /// Removes the first entry whose ID string equals id and returns true; an unknown id, a
        /// missing file or unparsable JSON returns false.
        /// </summary>
        public static async Task<bool> DeletePassword(string id)
        {
            try
            {
                var jsonContent = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                // File.ReadAllText throws when the file is missing, and the catch below turns that
                // into false.
                var items = JsonConvert.DeserializeObject<List<Item>>(jsonContent) ?? new List<Item>();

                // Compared against Guid.ToString(), which is lowercase with hyphens, so an
                // uppercase or brace-wrapped id matches nothing.
                var itemToRemove = items.Find(i => i.ID.ToString() == id);
                if (itemToRemove != null)
                {
                    items.Remove(itemToRemove);
                    jsonContent = JsonConvert.SerializeObject(items, Formatting.Indented);
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, jsonContent);
                    // Runs only when something was removed, so the snapshot always mirrors the
                    // list just written.
                    await EnsureMetadataAndWriteSnapshotAsync(items, persistManagerFile: false).ConfigureAwait(false);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error deleting password: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return false;
            }
        }

        // FindPassword includes the decrypted password in its JSON response
        public static async Task<string> FindPassword(string domain, string username = null)
        {
            try
            {
                // A blank domain, a missing file and an empty file each return an empty JSON array
                // rather than an error.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    return "[]";
                }

                if (!File.Exists(PasswordManagerData.PasswordManagerFile))
                {
                    return "[]";
                }

                var jsonContent = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    return "[]";
                }

                // Malformed JSON throws here and is turned into "[]" by the outer catch.
                var items = JsonConvert.DeserializeObject<List<Item>>(jsonContent);

                if (items == null)
                {
                    items = new List<Item>();
                }

                string normalizedDomain = NormalizeDomain(domain);

                // The null-conditional lets null entries through the filter; they come out as an
                // empty domain and match nothing, because a blank domain already returned above.
                var matchingItems = items.FindAll(item =>
                    string.Equals(NormalizeDomain(item?.Url), normalizedDomain, StringComparison.OrdinalIgnoreCase));

                if (!string.IsNullOrWhiteSpace(username))
                {
                    // The username filter applies only when one is given, and it ignores case.
                    matchingItems = matchingItems.FindAll(item => string.Equals(item?.Username, username, StringComparison.OrdinalIgnoreCase));
                }

                var availableAccounts = new List<object>();

                foreach (var item in matchingItems)
                {
                    if (item != null)
                    {
                        string decryptedPassword;
                        try
                        {
                            // An entry whose password cannot be decrypted is logged and left out,
                            // and the rest are still returned.
                            decryptedPassword = PasswordSecurity.DecryptPassword(item.Password, PasswordSecurity.EntropyOption.DisableEntropy);
                        }
                        catch (Exception ex)
                        {
                            Logfunctions.Log("ERROR", "Error decrypting password for domain " + domain + ": " + ex.Message, ConsoleColor.White);
                            continue;
                        }

                        // Each result carries the decrypted password in plain text; autofill is
                        // always false here.
                        availableAccounts.Add(new
                        {
                            url = item.Url,
                            username = item.Username,
                            title = item.Title,
                            notes = item.Notes,
                            password = decryptedPassword,
                            autofill = false
                        });
                    }
                }

                return JsonConvert.SerializeObject(availableAccounts, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error finding password for domain " + domain + ": " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return "[]";
            }
        }

        // Asynchronous method to search passwords using a query string.
        public static async Task<string> SearchPasswords(string query)
        {
            try
            {
                // Returns every entry whose URL, host, title or username contains the query,
                // ignoring case, with passwords decrypted; the Notes field is not searched.
                if (string.IsNullOrWhiteSpace(query))
                {
                    return "[]";
                }

                if (!File.Exists(PasswordManagerData.PasswordManagerFile))
                {
                    return "[]";
                }

                var jsonContent = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    return "[]";
                }

                var items = JsonConvert.DeserializeObject<List<Item>>(jsonContent) ?? new List<Item>();

                var queryTrimmed = query.Trim();
                if (queryTrimmed.Length == 0)
                {
                    return "[]";
                }

                var loweredQuery = queryTrimmed.ToLowerInvariant();

                // Filter items by checking if the query appears in the domain, username, or title
                var matchingItems = new List<object>();
                // Null entries are skipped so the lowercase copies below never dereference null.
                foreach (var item in items)
                {
                    if (item == null) continue;

                    string normalizedUrl = NormalizeDomain(item.Url);
                    string titleLower = item.Title?.ToLowerInvariant() ?? string.Empty;
                    string usernameLower = item.Username?.ToLowerInvariant() ?? string.Empty;
                    string urlLower = item.Url?.ToLowerInvariant() ?? string.Empty;

                    if ((!string.IsNullOrEmpty(normalizedUrl) && normalizedUrl.Contains(loweredQuery)) ||
                        (!string.IsNullOrEmpty(urlLower) && urlLower.Contains(loweredQuery)) ||
                        (!string.IsNullOrEmpty(titleLower) && titleLower.Contains(loweredQuery)) ||
                        (!string.IsNullOrEmpty(usernameLower) && usernameLower.Contains(loweredQuery)))
                    {
                        string decryptedPassword;
                        try
                        {
                            decryptedPassword = PasswordSecurity.DecryptPassword(item.Password, PasswordSecurity.EntropyOption.DisableEntropy);
                        }
                        catch (Exception ex)
                        {
                            Logfunctions.Log("ERROR", "Error decrypting password for search query " + query + ": " + ex.Message, ConsoleColor.White);
                            continue;
                        }

                        // Same shape as FindPassword's results, so callers can handle both lookups
                        // alike.
                        matchingItems.Add(new
                        {
                            url = item.Url,
                            username = item.Username,
                            title = item.Title,
                            notes = item.Notes,
                            password = decryptedPassword,
                            autofill = false
                        });
                    }
                }

                return JsonConvert.SerializeObject(matchingItems, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error searching passwords with query \"" + query + "\": " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return "[]";
            }
        }



        /// <summary>
        /// Replaces every editable field of the entry with the given ID and returns true; an
        /// unknown id, a missing file or unparsable content returns false.
        /// </summary>
        public static async Task<bool> EditPassword(string id, string name, string user, string password, string website, string notes)
        {
            try
            {
                var jsonContent = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                // Content that is the JSON literal null gives a null list, so the Find below
                // throws and the catch returns false.
                var items = JsonConvert.DeserializeObject<List<Item>>(jsonContent);

                // Same ID matching as DeletePassword: exact comparison with the lowercase
                // hyphenated GUID form.
                var item = items.Find(i => i.ID.ToString() == id);
                if (item != null)
                {
                    item.Title = name;
                    item.Url = website;
                    item.Username = user;
                    // The password is encrypted again and its hash and breach status are
                    // recomputed, even when the same password is passed in.
                    item.Password = PasswordSecurity.EncryptPassword(password, PasswordSecurity.EntropyOption.DisableEntropy);
                    item.PasswordHash = ComputePasswordHash(password);
                    // The breach check runs before the file is written, so a slow lookup delays
                    // the save by up to the client's six-second timeout.
                    item.BreachStatus = await ResolveBreachStatusAsync(password).ConfigureAwait(false);
                    item.Notes = notes;

                    jsonContent = JsonConvert.SerializeObject(items, Formatting.Indented);
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, jsonContent);
                    // The icon is not fetched again here, so iconBase64 keeps its old value even
                    // when the website changes.
                    await EnsureMetadataAndWriteSnapshotAsync(items, persistManagerFile: false).ConfigureAwait(false);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error editing password: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return false;
            }
        }

        // Open URL method
        public static void OpenUrl(string Url)
        {
            try
            {
                ProcessUtil.ExecuteProcess(FormatURL(Url), "", false, true, false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "OpenUrl Error opening URL: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
            }
        }

        // Format URL method
        public static string FormatURL(string Url)
        {
            try
            {
                var formated = "";
                if (!Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    formated = "https://";
                }
                return formated + Url;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error formatting URL: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                // A null Url throws on StartsWith, is logged, and null is returned.
                return Url; // Return the original URL if formatting fails
            }
        }

        // Processes the path and calls FindPassword
        public static async Task<string> ForPasswordManagerExtension(string path)
        {
            // Accepts "pwd/domain[/username]" or "domain[/username]" paths from the browser
            // extension and returns FindPassword's JSON, or "[]" when no domain can be read.
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return "[]";
                }

                // Normalise the incoming path so we can accept both legacy and pwd/ prefixed formats.
                var segments = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0)
                {
                    return "[]";
                }

                string domain = null;
                string username = null;

                // For example "/pwd/example.com/user%201" splits into "pwd", "example.com" and
                // "user%201", giving domain "example.com" and username "user%201".
                if (string.Equals(segments[0], "pwd", StringComparison.OrdinalIgnoreCase))
                {
                    if (segments.Length >= 2)
                    {
                        domain = segments[1];
                    }

                    // Segments after the username are ignored.
                    if (segments.Length >= 3)
                    {
                        username = segments[2];
                    }
                }
                else
                {
                    // Without the "pwd" prefix the first segment is the domain, so a lone "pwd"
                    // path has no domain and falls through to "[]".
                    domain = segments[0];
                    if (segments.Length >= 2)
                    {
                        username = segments[1];
                    }
                }

                if (!string.IsNullOrWhiteSpace(domain))
                {
                    // Decode URL-encoded values to handle spaces and special characters.
                    domain = Uri.UnescapeDataString(domain);
                    // Unescaping turns "user%201" into "user 1"; it happens after splitting, so an
                    // encoded "%2F" ends up as a slash inside one value.
                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        username = Uri.UnescapeDataString(username);
                    }

                    return await FindPassword(domain, username);
                }

                return "[]";
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error processing path for password manager extension: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace, ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", "Inner Exception: " + ex.InnerException.Message, ConsoleColor.White);
                    Logfunctions.Log("DEBUG", "Inner Exception Stack Trace: " + ex.InnerException.StackTrace, ConsoleColor.White);
                }
                return "[]"; // Return an empty array in case of error
            }
        }

        // --- Helper methods ---

        private static async Task EnsureMetadataAndWriteSnapshotAsync(List<Item> items, bool persistManagerFile)
        {
            // A null list is treated as empty, so the snapshot is still written, as an empty
            // array.
            if (items == null)
            {
                items = new List<Item>();
            }

            var changed = false;
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // A 64-digit hash is the former unsalted SHA-256 and is computed again.
                if (string.IsNullOrWhiteSpace(item.PasswordHash) || item.PasswordHash.Length == 64)
                {
                    // Without a stored password there is nothing to hash, so the entry keeps a
                    // blank hash and is checked again on every later call.
                    if (!string.IsNullOrWhiteSpace(item.Password))
                    {
                        try
                        {
                            // Decryption failures are logged per entry and leave the old hash in
                            // place, so one bad entry does not stop the others.
                            var plaintext = PasswordSecurity.DecryptPassword(item.Password, PasswordSecurity.EntropyOption.DisableEntropy);
                            var hash = ComputePasswordHash(plaintext);
                            if (!string.IsNullOrWhiteSpace(hash))
                            {
                                item.PasswordHash = hash;
                                changed = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logfunctions.Log("WARN", $"Unable to backfill password hash for entry {item.ID}: {ex.Message}", ConsoleColor.White);
                        }
                    }
                }

                // Any value other than "leaked" or "clean" in any case becomes "unknown"; for
                // example "Leaked" is rewritten as "leaked" and null as "unknown", each marking
                // the list as changed.
                var normalizedBreach = NormalizeBreachStatus(item.BreachStatus);
                if (!string.Equals(item.BreachStatus, normalizedBreach, StringComparison.Ordinal))
                {
                    item.BreachStatus = normalizedBreach;
                    changed = true;
                }
            }

            // The manager file is rewritten only when asked and only when some entry changed; a
            // failed write is logged and the snapshot is still written.
            if (persistManagerFile && changed)
            {
                try
                {
                    var content = JsonConvert.SerializeObject(items, Formatting.Indented);
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, content);
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Failed persisting password metadata updates: " + ex.Message, ConsoleColor.White);
                }
            }

            // Runs on every path through this method, so each call refreshes the snapshot even
            // when nothing changed.
            await WriteServiceSnapshotAsync(items).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one row per non-null entry with its URL, hash and normalized breach status; every
        /// error is logged and swallowed, so this never throws to its callers.
        /// </summary>
        private static async Task WriteServiceSnapshotAsync(List<Item> items)
        {
            try
            {
                var snapshotItems = new List<PasswordMlSnapshotItem>();
                foreach (var item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // A stored hash, including a 64-character one, is copied as it is; only a
                    // blank hash is computed here.
                    var hash = item.PasswordHash ?? string.Empty;
                    var breach = NormalizeBreachStatus(item.BreachStatus);

                    // Covers lists that did not pass through the backfill, such as a hash left
                    // blank because decryption failed there, which then fails here too and stays
                    // empty.
                    if (string.IsNullOrWhiteSpace(hash) && !string.IsNullOrWhiteSpace(item.Password))
                    {
                        try
                        {
                            var plaintext = PasswordSecurity.DecryptPassword(item.Password, PasswordSecurity.EntropyOption.DisableEntropy);
                            hash = ComputePasswordHash(plaintext);
                        }
                        catch
                        {
                            hash = string.Empty;
                        }
                    }

                    // Null URLs and hashes become empty strings, so every row has all three fields
                    // as strings.
                    snapshotItems.Add(new PasswordMlSnapshotItem
                    {
                        Url = item.Url ?? string.Empty,
                        PasswordHash = hash ?? string.Empty,
                        BreachStatus = breach
                    });
                }

                // The snapshot's folder is created first so the first write on a new machine does
                // not fail on a missing directory.
                var snapshotPath = PasswordManagerData.PasswordManagerServiceSnapshotFile;
                var directory = Path.GetDirectoryName(snapshotPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var snapshotJson = JsonConvert.SerializeObject(snapshotItems, Formatting.Indented);
                // The write runs on a thread-pool thread and replaces the whole file each time.
                await Task.Run(() => File.WriteAllText(snapshotPath, snapshotJson)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Failed writing password manager ML snapshot: " + ex.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Empty or whitespace passwords get an empty hash rather than a call to PasswordSecurity.
        /// </summary>
        private static string ComputePasswordHash(string password)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                return string.Empty;
            }

            return PasswordSecurity.HashPasswordForMachine(password);
        }

        /// <summary>
        /// Maps any input onto exactly one of "leaked", "clean" or "unknown", ignoring case, with
        /// null and unrecognized values becoming "unknown".
        /// </summary>
        private static string NormalizeBreachStatus(string status)
        {
            if (string.Equals(status, "leaked", StringComparison.OrdinalIgnoreCase))
            {
                return "leaked";
            }

            if (string.Equals(status, "clean", StringComparison.OrdinalIgnoreCase))
            {
                return "clean";
            }

            return "unknown";
        }

        /// <summary>
        /// Gives "leaked" when the password appears in the breach data at least once, "clean" when
        /// it does not, and "unknown" for a blank password or any lookup failure, so saving still
        /// works offline.
        /// </summary>
        private static async Task<string> ResolveBreachStatusAsync(string plaintextPassword)
        {
            if (string.IsNullOrWhiteSpace(plaintextPassword))
            {
                return "unknown";
            }

            try
            {
                var exposures = await GetPasswordLeakCountAsync(plaintextPassword).ConfigureAwait(false);
                return exposures > 0 ? "leaked" : "clean";
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", "Failed checking password breach status: " + ex.Message, ConsoleColor.White);
                return "unknown";
            }
        }

        /// <summary>
        /// One shared client serves all breach checks; a request taking more than six seconds
        /// throws and gives "unknown".
        /// </summary>
        private static readonly HttpClient LeakCheckHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        private static async Task<int> GetPasswordLeakCountAsync(string plaintextPassword)
        {
            // Only a prefix of this SHA-1 hash is sent, as the range API expects; the password and
            // its full hash stay local.
            var hash = Hash.ComputeSha1Hash(plaintextPassword ?? string.Empty);
            // A digest shorter than six characters is reported as zero exposures instead of
            // forming a request.
            if (string.IsNullOrWhiteSpace(hash) || hash.Length < 6)
            {
                return 0;
            }

            // For a 40-character hex digest the first 5 characters form the request and the
            // remaining 35 are compared with each returned line.
            var prefix = hash.Substring(0, 5).ToUpperInvariant();
            var suffix = hash.Substring(5).ToUpperInvariant();
            var requestUri = "https://api.pwnedpasswords.com/range/" + prefix;

            using (var req = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                // Add-Padding asks the service to pad the reply with extra entries whose count is
                // 0, so those entries never report a real exposure.
                req.Headers.TryAddWithoutValidation("Add-Padding", "true");
                using (var res = await LeakCheckHttpClient.SendAsync(req).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        // Throwing here makes ResolveBreachStatusAsync record "unknown" instead of
                        // "clean" for a failed request.
                        throw new InvalidOperationException("HIBP request failed: " + (int)res.StatusCode);
                    }

                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Each reply line has the form SUFFIX:COUNT, and both line endings are
                    // accepted.
                    var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        var parts = line.Split(':');
                        if (parts.Length != 2)
                        {
                            continue;
                        }

                        // Only the line whose suffix equals this password's suffix, ignoring case,
                        // counts; all other lines belong to other passwords in the same range.
                        if (!parts[0].Trim().Equals(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // A count that is not a plain integer is skipped and the search goes on,
                        // ending in 0 if no line parses.
                        if (int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var exposures))
                        {
                            // Negative counts are clamped to 0, so only a positive count makes the
                            // status "leaked".
                            return Math.Max(0, exposures);
                        }
                    }

                    return 0;
                }
            }
        }

        private static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return string.Empty;
            }

            string normalized = domain.Trim();

            // The host is taken only when a scheme is present, so "example.com/login" keeps its
            // path and would not equal "example.com".
            if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // If the string does not parse as an absolute URI it is left whole and only the
                // steps below apply.
                if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri parsed))
                {
                    normalized = parsed.Host;
                }
            }

            if (normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(4);
            }

            // Invariant lowercasing gives the same result whatever the current culture, so
            // "Example.com" always becomes "example.com".
            return normalized.ToLowerInvariant();
        }
    }
}
