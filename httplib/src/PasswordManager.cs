/*
 * Keeps a JSON vault of Item entries in PasswordManagerData.PasswordManagerFile and offers add,
 * edit, delete, list, domain lookup and text search over it. Each operation reads the whole file,
 * changes the list in memory and rewrites the whole file; passwords are stored encrypted through
 * PasswordSecurity and decrypted only for lookup and search results. After each write,
 * EnsureMetadataAndWriteSnapshotAsync fills blank or 64-character hashes, normalizes breach status
 * to leaked, clean or unknown, and writes a second snapshot file holding only URL, hash and breach
 * status. Adding or editing checks the password against a breach range service, and adding also
 * fetches an icon. Most failures are logged and turned into false, null, "[]" or a status string.
 */
using cipherlib;
using datalib;
using FileManager;
using logmanager;
using Microsoft.Win32;
using Newtonsoft.Json;
using ProcessManager;
using SessionManager;
using CommonLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace httplib
{
    public static class PasswordManager
    {
        /// <summary>
        /// Shared by every breach lookup; the six-second timeout bounds how long adding or editing
        /// waits on the range service, after which ResolveBreachStatusAsync records unknown.
        /// </summary>
        private static readonly HttpClient LeakCheckHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };

        private static Guid itemId { get; set; }

        // Get the passwords from the passwords file
        public static async Task<string> GetPasswords()
        {
            // Returns the valid entries as a JSON array, or one of the plain strings file-error,
            // no-valid-passwords or no-passwords, so a caller has to check for these before
            // parsing the result as JSON.
            string filePath = PasswordManagerData.PasswordManagerFile;

            if (IOChecks.FileExists(filePath))
            {
                // Read the file
                string jsonString = File.ReadAllText(filePath);

                // If the file is not empty
                if (!string.IsNullOrWhiteSpace(jsonString))
                {
                    // Stays null when the file holds the JSON literal null; that case falls
                    // through to the no-passwords return below.
                    List<Item> passwords = null;
                    try
                    {
                        passwords = JsonConvert.DeserializeObject<List<Item>>(jsonString);
                    }
                    catch (JsonException ex)
                    {
                        // A file that fails to parse is neither rewritten nor snapshotted; only
                        // the logs record the parse error.
                        Logfunctions.Log("ERROR", $"Failed to parse the passwords file: {ex.Message}", ConsoleColor.White);
                        Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                            Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                        }

                        return "file-error";
                    }

                    if (passwords != null)
                    {
                        var validItems = new List<Item>();

                        foreach (var item in passwords)
                        {
                            // The per-entry try keeps one faulty entry from aborting the whole
                            // listing.
                            try
                            {
                                // An entry is kept only if it is non-null, has a non-empty title
                                // and has an ID other than Guid.Empty.
                                if (item == null || string.IsNullOrEmpty(item.Title) || item.ID == Guid.Empty)
                                {
                                    Logfunctions.Log("DEBUG", "Invalid item encountered in password manager file.", ConsoleColor.White);
                                    continue;
                                }

                                validItems.Add(item);
                            }
                            catch (Exception ex)
                            {
                                Logfunctions.Log("INFO", $"Error processing item: {ex.Message}", ConsoleColor.White);
                                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                                if (ex.InnerException != null)
                                {
                                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                                }
                            }
                        }

                        if (validItems.Count > 0)
                        {
                            // Every entry read is written back, so the skipped ones stay in the file.
                            await EnsureMetadataAndWriteSnapshotAsync(passwords, persistManagerFile: true).ConfigureAwait(false);
                            // The returned list holds only the valid entries, with passwords still
                            // encrypted.
                            return JsonConvert.SerializeObject(validItems);
                        }

                        // With no valid entries the snapshot is rewritten as an empty list, while
                        // the vault file itself is left as it is.
                        await EnsureMetadataAndWriteSnapshotAsync(validItems, persistManagerFile: false).ConfigureAwait(false);

                        Logfunctions.Log("DEBUG", "No valid items found in the passwords file.", ConsoleColor.White);
                        return "no-valid-passwords";
                    }

                    // Reached when the file deserialized to null rather than to a list.
                    Logfunctions.Log("DEBUG", "No items found in the passwords file for Password Manager.", ConsoleColor.White);
                    return "no-passwords";
                }
                else
                {
                    Logfunctions.Log("DEBUG", "The passwords file for password manager is empty.", ConsoleColor.White);
                    return "no-passwords";
                }
            }
            else
            {
                Logfunctions.Log("DEBUG", "Password manager file not found.", ConsoleColor.White);
                return "no-passwords";
            }
        }

        // Add a new password to the password manager
        public static async Task<bool> AddNewPassword(string name, string user, string password, string website, string notes)
        {
            // A missing or blank file starts an empty list; a file that cannot be parsed returns
            // false before anything is written, so its contents are not replaced by a one-entry
            // list.
            string passwordManagerFile = PasswordManagerData.PasswordManagerFile;

            List<Item> passwords;

            if (IOChecks.FileExists(passwordManagerFile))
            {
                string existingData = File.ReadAllText(passwordManagerFile);
                if (!string.IsNullOrWhiteSpace(existingData))
                {
                    try
                    {
                        // The ?? fallback covers a file containing the JSON literal null.
                        passwords = JsonConvert.DeserializeObject<List<Item>>(existingData) ?? new List<Item>();
                    }
                    catch (JsonException ex)
                    {
                        Logfunctions.Log("INFO", $"Error reading from the password file. It may be corrupted or empty: {ex.Message}", ConsoleColor.White);
                        Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                            Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                        }
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("ERROR", $"Error in Save New Password to Password Manager: {ex.Message}", ConsoleColor.White);
                        Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                        if (ex.InnerException != null)
                        {
                            Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                            Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                        }
                        return false;
                    }
                }
                else
                {
                    // A whitespace-only file is treated like a missing one.
                    passwords = new List<Item>();
                }
            }
            else
            {
                passwords = new List<Item>();
            }

            // The encrypted password, the hash and the breach status all come from the same
            // plaintext. The breach lookup and the icon fetch both go to the network one after the
            // other before anything is written; neither throws on network failure, giving unknown
            // and null instead.
            Item savePasswordItem = new Item
            {
                ID = Guid.NewGuid(),
                Title = name,
                Url = website,
                Username = user,
                Password = PasswordSecurity.EncryptPassword(password),
                PasswordHash = ComputePasswordHash(password),
                BreachStatus = await ResolveBreachStatusAsync(password).ConfigureAwait(false),
                Notes = notes,
                iconBase64 = await GetFaviconOrLogo(website),
            };

            // The new entry goes to the end, so file order is insertion order.
            passwords.Add(savePasswordItem);
            try
            {
                string updatedJsonData = JsonConvert.SerializeObject(passwords, Formatting.Indented);
                // Backslashes become the platform separator so GetDirectoryName finds the folder;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(passwordManagerFile.Replace('\\', Path.DirectorySeparatorChar)));
                File.WriteAllText(passwordManagerFile, updatedJsonData);
                // persistManagerFile is false because the file was just written; any hash or
                // status fixed in memory here reaches the snapshot, and reaches the vault file
                // only on a later write.
                await EnsureMetadataAndWriteSnapshotAsync(passwords, persistManagerFile: false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error saving updated passwords to the file: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the favicon source first and the logo source only when that gives null or empty;
        /// the result is whatever Imaging.ImageToDataUrl produced, or null when both sources fail.
        /// </summary>
        private static async Task<string> GetFaviconOrLogo(string domain)
        {
            // First, try to get the favicon
            string iconBase64 = await GetFaviconUsingGoogleS2(domain);

            // If the favicon is not available, try to get the logo
            if (string.IsNullOrEmpty(iconBase64))
            {
                iconBase64 = await GetLogoFromClearbit(domain);
            }

            return iconBase64;
        }

        private static async Task<string> GetFaviconUsingGoogleS2(string domain)
        {
            domain = FormatURL(domain);
            string url = $"https://t1.gstatic.com/faviconV2?client=SOCIAL&type=FAVICON&fallback_opts=TYPE,SIZE,URL&url={domain}&size=64";
            // A GUID file name keeps concurrent fetches from sharing one temp file.
            string savePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

            try
            {
                await DownloadFaviconAsync(url, savePath);
                return Imaging.ImageToDataUrl(savePath);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error retrieving favicon from Google S2 for domain {domain}: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                // Returning null rather than throwing is what lets GetFaviconOrLogo fall back to
                // the logo source.
                return null;
            }
            finally
            {
                // Runs on success and failure alike; File.Delete does not throw when the download
                // never created the file.
                File.Delete(savePath);
            }
        }

        private static async Task<string> GetLogoFromClearbit(string domain)
        {
            // The domain goes into the path as given, without passing through FormatURL.
            string url = $"https://logo.clearbit.com/{domain}";
            string savePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

            try
            {
                await DownloadFaviconAsync(url, savePath);
                return Imaging.ImageToDataUrl(savePath);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error retrieving logo from Clearbit for domain {domain}: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                // As with the favicon source, any failure here ends as null, which the entry
                // stores as its icon.
                return null;
            }
            finally
            {
                File.Delete(savePath);
            }
        }

        // Download the favicon
        private static async Task DownloadFaviconAsync(string websiteUrl, string savePath)
        {
            try
            {
                // Relative or malformed URLs are rejected before any request; the
                // ArgumentException is then logged and rethrown like the network errors.
                if (!Uri.TryCreate(websiteUrl, UriKind.Absolute, out Uri _))
                {
                    throw new ArgumentException("Invalid URL.");
                }

                // Create an HttpClientHandler with automatic redirect
                using (HttpClientHandler handler = new HttpClientHandler() { AllowAutoRedirect = true })
                using (HttpClient httpClient = new HttpClient(handler))
                {
                    // A new handler and client per download, with a five-second timeout and
                    // redirects followed, so the saved file is the body of the last response in
                    // the chain.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);

                    // Send GET request to the website URL
                    HttpResponseMessage response = await httpClient.GetAsync(websiteUrl);

                    // Check if the request was successful
                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success status is turned into an exception so the caller's catch
                        // takes the fallback path.
                        throw new Exception($"Failed to download favicon: {response.ReasonPhrase}");
                    }

                    // After redirects, RequestMessage.RequestUri holds the address actually
                    // fetched, which is what gets logged.
                    Uri finalUrl = response.RequestMessage.RequestUri;
                    Logfunctions.Log("DEBUG", string.Format("Final Favicon URL: {0}", finalUrl), ConsoleColor.White);

                    // Read the response content as a stream
                    using (System.IO.Stream contentStream = await response.Content.ReadAsStreamAsync())
                    using (System.IO.FileStream fileStream = new System.IO.FileStream(savePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                        // FileMode.Create creates or truncates the temp file, and FileShare.None
                        // keeps other readers out until the copy completes.
                        await contentStream.CopyToAsync(fileStream);
                    }
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Error downloading favicon from {websiteUrl}: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                throw; // Re-throw to allow fallback
            }
        }

        // Delete ONE password
        public async static Task<bool> DeletePassword(string id)
        {
            try
            {
                // A missing file makes ReadAllText throw, which the catch turns into false.
                string jsonString = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                var passwords = JsonConvert.DeserializeObject<List<Item>>(jsonString) ?? new List<Item>();

                // IDs are compared as strings in Guid.ToString() form, lowercase with hyphens, so
                // an id in uppercase or wrapped in braces finds nothing.
                var itemToDelete = passwords.Find(i => i.ID.ToString() == id);
                if (itemToDelete != null)
                {
                    // Only the first entry with that id is removed; an unknown id leaves the file
                    // untouched and returns false.
                    passwords.Remove(itemToDelete);
                    jsonString = JsonConvert.SerializeObject(passwords, Formatting.Indented);
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, jsonString);
                    // The snapshot is refreshed after the vault write so it no longer lists the
                    // deleted entry.
                    await EnsureMetadataAndWriteSnapshotAsync(passwords, persistManagerFile: false).ConfigureAwait(false);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error deleting password: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return false;
            }
        }

        // Find a spesific password by domain and optionally by username
        public async static Task<string> FindPassword(string domain, string username = null)
        {
            try
            {
                // A blank domain, a missing or blank file, and any error all give "[]", so callers
                // get an empty JSON array rather than a status string.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    return "[]";
                }

                if (!File.Exists(PasswordManagerData.PasswordManagerFile))
                {
                    return "[]";
                }

                string jsonString = File.ReadAllText(PasswordManagerData.PasswordManagerFile);

                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    return "[]";
                }

                // The ?? fallback turns a file holding the JSON literal null into an empty search.
                var passwords = JsonConvert.DeserializeObject<List<Item>>(jsonString) ?? new List<Item>();

                // Use NormalizeDomain so that "www.site.com" and "site.com" are treated the same
                string normalizedDomain = NormalizeDomain(domain);

                var matchingItems = passwords.FindAll(item =>
                    string.Equals(NormalizeDomain(item?.Url), normalizedDomain, StringComparison.OrdinalIgnoreCase));

                // If username is provided, filter further by it
                if (!string.IsNullOrWhiteSpace(username))
                {
                    // Username matching is exact apart from case; a blank username keeps every
                    // domain match.
                    matchingItems = matchingItems.FindAll(item =>
                        string.Equals(item?.Username, username, StringComparison.OrdinalIgnoreCase));
                }

                var decryptedCredentials = new List<object>();

                foreach (var item in matchingItems)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    string plaintextPassword;

                    try
                    {
                        // An entry that fails to decrypt is logged and left out, and the remaining
                        // matches are still returned.
                        plaintextPassword = PasswordSecurity.DecryptPassword(item.Password);
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("ERROR", $"Error decrypting password for domain {domain}: {ex.Message}", ConsoleColor.White);
                        continue;
                    }

                    // These lowercase names are what appear in the returned JSON; is_old is always
                    // false here.
                    decryptedCredentials.Add(new
                    {
                        url = item.Url,
                        username = item.Username,
                        name = item.Title,
                        notes = item.Notes,
                        password = plaintextPassword,
                        is_old = false
                    });
                }

                // The result carries plaintext passwords, unlike the snapshot and the vault file.
                return JsonConvert.SerializeObject(decryptedCredentials, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error finding password for domain {domain}: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return "[]";
            }
        }


        // Search passwords by query string across URL, title, and username
        public static async Task<string> SearchPasswords(string query)
        {
            // Matches entries whose normalized domain, full URL, title or username contains the
            // query, ignoring case; notes are not searched. A blank query, a missing or blank
            // file, and any error give "[]".
            try
            {
                if (string.IsNullOrWhiteSpace(query))
                {
                    return "[]";
                }

                if (!File.Exists(PasswordManagerData.PasswordManagerFile))
                {
                    return "[]";
                }

                string jsonString = File.ReadAllText(PasswordManagerData.PasswordManagerFile);

                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    return "[]";
                }

                var passwords = JsonConvert.DeserializeObject<List<Item>>(jsonString) ?? new List<Item>();

                string normalizedQuery = query.Trim();

                if (normalizedQuery.Length == 0)
                {
                    return "[]";
                }

                string lowerQuery = normalizedQuery.ToLowerInvariant();

                var decryptedCredentials = new List<object>();

                foreach (var item in passwords)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // Both the normalized domain and the raw URL are tested, so a query can hit
                    // either the bare host or text in the path.
                    string normalizedDomain = NormalizeDomain(item.Url);
                    string titleLower = item.Title?.ToLowerInvariant() ?? string.Empty;
                    string usernameLower = item.Username?.ToLowerInvariant() ?? string.Empty;
                    string urlLower = item.Url?.ToLowerInvariant() ?? string.Empty;

                    // An entry is skipped only when none of the four fields contains the query; a
                    // single hit is enough to include it.
                    if ((string.IsNullOrEmpty(normalizedDomain) || !normalizedDomain.Contains(lowerQuery)) &&
                        (string.IsNullOrEmpty(urlLower) || !urlLower.Contains(lowerQuery)) &&
                        (string.IsNullOrEmpty(titleLower) || !titleLower.Contains(lowerQuery)) &&
                        (string.IsNullOrEmpty(usernameLower) || !usernameLower.Contains(lowerQuery)))
                    {
                        continue;
                    }

                    string plaintextPassword;

                    try
                    {
                        // As in FindPassword, an entry that cannot be decrypted is dropped from
                        // the results rather than failing the whole search.
                        plaintextPassword = PasswordSecurity.DecryptPassword(item.Password);
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("ERROR", $"Error decrypting password for search query {query}: {ex.Message}", ConsoleColor.White);
                        continue;
                    }

                    decryptedCredentials.Add(new
                    {
                        url = item.Url,
                        username = item.Username,
                        name = item.Title,
                        notes = item.Notes,
                        password = plaintextPassword,
                        is_old = false
                    });
                }

                // Results follow the order of the vault file.
                return JsonConvert.SerializeObject(decryptedCredentials, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error searching passwords with query \"{query}\": {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return "[]";
            }
        }

        // Edit A password with a given Id
        public async static Task<bool> EditPassword(string id, string name, string user, string password, string website, string notes)
        {
            try
            {
                // A missing or unparsable file ends in the catch below and returns false.
                string jsonString = File.ReadAllText(PasswordManagerData.PasswordManagerFile);
                var passwords = JsonConvert.DeserializeObject<List<Item>>(jsonString);

                // The id is compared in Guid.ToString() form, as in DeletePassword.
                var itemToEdit = passwords.Find(i => i.ID.ToString() == id);
                if (itemToEdit != null)
                {
                    // Update the properties of the item you want to edit
                    itemToEdit.Title = name;
                    // ID and iconBase64 keep their stored values, so changing the website does not
                    // fetch a new icon.
                    itemToEdit.Url = website;
                    itemToEdit.Username = user;
                    // The password is encrypted, hashed and breach-checked again just as in
                    // AddNewPassword, even when it has not changed.
                    itemToEdit.Password = PasswordSecurity.EncryptPassword(password);
                    itemToEdit.PasswordHash = ComputePasswordHash(password);
                    itemToEdit.BreachStatus = await ResolveBreachStatusAsync(password).ConfigureAwait(false);
                    itemToEdit.Notes = notes;

                    // Serialize the modified list back to JSON
                    jsonString = JsonConvert.SerializeObject(passwords, Formatting.Indented);

                    // Write the updated JSON back to the file
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, jsonString);
                    // The snapshot is written only after the vault file, so it reflects the edited
                    // entry.
                    await EnsureMetadataAndWriteSnapshotAsync(passwords, persistManagerFile: false).ConfigureAwait(false);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error editing password: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return false;
            }
        }

        // Open URL in a browser
        public static void OpenUrl(string Url)
        {
            try
            {
                ProcessUtil.ExecuteProcess(FormatURL(Url), "", false, true, false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"OpenUrl Error opening URL: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        // Format URL To Fit the Browser Format
        public static string FormatURL(string Url)
        {
            try
            { 
                string headerUrl = "";
                if(!Url.Contains("http://" )&& !Url.Contains("https://"))
                {
                    headerUrl = "https://";

                }
                return headerUrl + Url;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error formatting URL: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                // A null Url throws inside the try, so this returns the input unchanged, which is
                // null.
                return Url;
            }
        }


        /// <summary>
        /// Turns a request path into a FindPassword call. Two forms are accepted,
        /// /pwd/{domain}/{user} and /{domain}/{user}, with the user optional; e.g.
        /// /pwd/site.com/alice and site.com/alice both look up site.com for alice.
        /// </summary>
        public static async Task<string> ForPasswordManagerExtension(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return "[]";
                }

                // Trim and RemoveEmptyEntries make //pwd//site.com/ split the same way as
                // pwd/site.com.
                string[] segments = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (segments.Length == 0)
                {
                    return "[]";
                }

                string target = null;
                string user = null;

                // The keyword is matched ignoring case; a path of just pwd leaves target null, so
                // the result is "[]".
                if (string.Equals(segments[0], "pwd", StringComparison.OrdinalIgnoreCase))
                {
                    if (segments.Length >= 2)
                    {
                        target = segments[1];
                    }

                    if (segments.Length >= 3)
                    {
                        user = segments[2];
                    }
                }
                else
                {
                    target = segments[0];

                    if (segments.Length >= 2)
                    {
                        user = segments[1];
                    }
                }

                if (!string.IsNullOrWhiteSpace(target))
                {
                    // Segments are percent-decoded only after splitting, so an encoded slash stays
                    // inside its own segment.
                    target = Uri.UnescapeDataString(target);

                    if (!string.IsNullOrWhiteSpace(user))
                    {
                        user = Uri.UnescapeDataString(user);
                    }

                    // The JSON array from FindPassword is returned as is.
                    return await FindPassword(target, user);
                }
                else
                {
                    return "[]";
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Error processing path for password manager extension: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return "[]";
            }
        }

        /// <summary>
        /// Brings each entry's hash and breach status up to date in place, optionally rewrites the
        /// vault file, and always writes the snapshot. The vault file is written only when
        /// persistManagerFile is true and at least one entry changed, so a call on an up-to-date
        /// list leaves it untouched.
        /// </summary>
        private static async Task EnsureMetadataAndWriteSnapshotAsync(List<Item> items, bool persistManagerFile)
        {
            // A null list is treated as empty, which makes the snapshot an empty array.
            if (items == null)
            {
                items = new List<Item>();
            }

            bool mutated = false;

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // A 64-digit hash is the former unsalted SHA-256 and is computed again.
                if ((string.IsNullOrWhiteSpace(item.PasswordHash) || item.PasswordHash.Length == 64) && !string.IsNullOrWhiteSpace(item.Password))
                {
                    // The backfill needs the plaintext, so an entry that fails to decrypt keeps
                    // its old hash and only a warning is logged.
                    try
                    {
                        string plaintext = PasswordSecurity.DecryptPassword(item.Password);
                        string hash = ComputePasswordHash(plaintext);
                        if (!string.IsNullOrWhiteSpace(hash))
                        {
                            item.PasswordHash = hash;
                            mutated = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("WARN", $"Unable to backfill password hash for entry {item.ID}: {ex.Message}", ConsoleColor.White);
                    }
                }

                // Values that differ only in case also count as changes; e.g. LEAKED becomes
                // leaked and sets mutated.
                string normalizedBreachStatus = NormalizeBreachStatus(item.BreachStatus);
                if (!string.Equals(item.BreachStatus, normalizedBreachStatus, StringComparison.Ordinal))
                {
                    item.BreachStatus = normalizedBreachStatus;
                    mutated = true;
                }
            }

            // A failed write here is logged and does not stop the snapshot from being written.
            if (persistManagerFile && mutated)
            {
                try
                {
                    string updated = JsonConvert.SerializeObject(items, Formatting.Indented);
                    File.WriteAllText(PasswordManagerData.PasswordManagerFile, updated);
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", $"Failed persisting password metadata updates: {ex.Message}", ConsoleColor.White);
                }
            }

            // The snapshot is built from the in-memory list, so it carries the backfilled values
            // even when they were not persisted.
            await WriteServiceSnapshotAsync(items).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes a reduced copy of the vault to PasswordManagerServiceSnapshotFile, holding only
        /// URL, password hash and breach status for each non-null entry; neither plaintext nor
        /// encrypted passwords are included. All errors are logged and swallowed, so a snapshot
        /// problem never fails the vault operation that triggered it.
        /// </summary>
        private static async Task WriteServiceSnapshotAsync(List<Item> items)
        {
            try
            {
                var payload = new List<PasswordMlSnapshotItem>();
                foreach (var item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // Null fields become empty strings so every snapshot item carries all three
                    // fields.
                    string hash = item.PasswordHash ?? string.Empty;
                    string breachStatus = NormalizeBreachStatus(item.BreachStatus);

                    // Computes a hash for entries that still lack one; a decryption failure gives
                    // an empty hash and the entry is kept.
                    if (string.IsNullOrWhiteSpace(hash) && !string.IsNullOrWhiteSpace(item.Password))
                    {
                        try
                        {
                            string plaintext = PasswordSecurity.DecryptPassword(item.Password);
                            hash = ComputePasswordHash(plaintext);
                        }
                        catch
                        {
                            hash = string.Empty;
                        }
                    }

                    payload.Add(new PasswordMlSnapshotItem
                    {
                        Url = item.Url ?? string.Empty,
                        PasswordHash = hash ?? string.Empty,
                        BreachStatus = breachStatus
                    });
                }

                string snapshotPath = PasswordManagerData.PasswordManagerServiceSnapshotFile;
                // Backslashes are swapped for the platform separator before taking the folder,
                // which is created when missing.
                string snapshotDir = Path.GetDirectoryName(snapshotPath.Replace('\\', Path.DirectorySeparatorChar));
                if (!string.IsNullOrWhiteSpace(snapshotDir))
                {
                    Directory.CreateDirectory(snapshotDir);
                }

                string snapshotJson = JsonConvert.SerializeObject(payload, Formatting.Indented);
                // The file write runs on the thread pool, and the caller still awaits it before
                // returning.
                await Task.Run(() => File.WriteAllText(snapshotPath, snapshotJson)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Failed writing password manager ML snapshot: {ex.Message}", ConsoleColor.White);
            }
        }

        /// <summary>
        /// The JsonProperty names fix the snapshot's field names as url, password_hash and
        /// breach_status.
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

        private static string ComputePasswordHash(string password)
        {
            // Blank input gives an empty hash without calling the hashing routine; an empty hash
            // is what EnsureMetadataAndWriteSnapshotAsync treats as missing.
            if (string.IsNullOrWhiteSpace(password))
            {
                return string.Empty;
            }

            return PasswordSecurity.HashPasswordForMachine(password);
        }

        /// <summary>
        /// Maps leaked and clean in any case to their lowercase form and everything else, null
        /// included, to unknown.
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

        private static async Task<string> ResolveBreachStatusAsync(string plaintextPassword)
        {
            // A blank password gives unknown without any network request.
            if (string.IsNullOrWhiteSpace(plaintextPassword))
            {
                return "unknown";
            }

            try
            {
                int count = await GetPasswordLeakCountAsync(plaintextPassword).ConfigureAwait(false);
                // Any count above zero is leaked; zero, including a password absent from the
                // response, is clean. A timeout or any other error ends in the catch as unknown.
                return count > 0 ? "leaked" : "clean";
            }
            catch (Exception ex)
            {
                Logfunctions.Log("WARN", $"Failed checking password breach status: {ex.Message}", ConsoleColor.White);
                return "unknown";
            }
        }

        /// <summary>
        /// Public and, unlike most of this class, lets errors reach its caller: a non-success
        /// status throws InvalidOperationException and network failures propagate.
        /// </summary>
        public static async Task<int> GetPasswordLeakCountAsync(string plaintextPassword)
        {
            // Only the first five characters of the SHA-1 digest are sent; the response lists
            // suffixes for that prefix, and the match is made locally.
            string sha1 = Hash.ComputeSha1Hash(plaintextPassword ?? string.Empty);
            // A digest too short to give a prefix and a non-empty suffix leads to no lookup and a
            // count of 0.
            if (string.IsNullOrWhiteSpace(sha1) || sha1.Length < 6)
            {
                return 0;
            }

            string prefix = sha1.Substring(0, 5).ToUpperInvariant();
            string suffix = sha1.Substring(5).ToUpperInvariant();

            // The base URL comes from the leakRangeUrl setting, with the public range endpoint as
            // default; the prefix is appended directly, so the base has to end with a slash.
            using (var req = new HttpRequestMessage(HttpMethod.Get, Config.GetEnvironment.GetSetting("leakRangeUrl", "https://api.pwnedpasswords.com/range/") + prefix))
            {
                req.Headers.TryAddWithoutValidation("Add-Padding", "true");
                using (var res = await LeakCheckHttpClient.SendAsync(req).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException($"HIBP request failed: {(int)res.StatusCode}");
                    }

                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Each line reads suffix, a colon, then a count; lines that do not split into
                    // exactly two parts, or whose suffix differs ignoring case, are skipped.
                    // Example: a line whose left part equals the suffix and whose right part is 42
                    // returns 42.
                    foreach (string line in body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = line.Split(':');
                        if (parts.Length != 2)
                        {
                            continue;
                        }

                        if (!parts[0].Trim().Equals(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int matchCount))
                        {
                            // Negative counts are raised to 0; an unparsable count moves on to the
                            // next line.
                            return Math.Max(0, matchCount);
                        }
                    }
                }
            }

            // No matching line means the password is not listed, so the count is 0.
            return 0;
        }

        private static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return string.Empty;
            }

            string trimmed = domain.Trim();

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // If parsing fails, the trimmed text is kept with its scheme, so it will not equal
                // a bare host.
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri parsed))
                {
                    trimmed = parsed.Host;
                }
            }

            if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(4);
            }

            return trimmed.ToLowerInvariant();
        }
    }
}
