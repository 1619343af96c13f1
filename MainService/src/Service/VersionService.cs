using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Service
{
    /// <summary>
    /// Version helpers apart from UpdateHelper's check, which compares against the service assembly
    /// instead.
    /// </summary>
    public static class VersionService
    {

        /// <summary>
        /// Checks the installed version from the executing assembly.
        /// </summary>
        /// <returns>The installed version of the application.</returns>
        public static Version GetInstalledVersion()
        {
            // Taken from the assembly that defines frmMainNew, not from the executing assembly.
            Assembly assembly = Assembly.GetAssembly(typeof(JalnoTec.Forms.frmMainNew));
            return assembly.GetName().Version;
        }

        /// <summary>
        /// Compares the installed version with the version from the server.
        /// </summary>
        /// <param name="localVersion">The version of the installed application.</param>
        /// <param name="remoteVersion">The version from the server.</param>
        /// <returns>True if an update is available, otherwise false.</returns>
        public static bool IsUpdateAvailable(Version localVersion, Version remoteVersion)
        {
            if (localVersion == null) throw new ArgumentNullException(nameof(localVersion), "Local version cannot be null.");
            if (remoteVersion == null) throw new ArgumentNullException(nameof(remoteVersion), "Remote version cannot be null.");
            // Strictly greater, so equal versions return false, and "2.1" counts as older than
            // "2.1.0".
            return remoteVersion > localVersion;
        }

        /// <summary>
        /// Fetches the version from the JSON file on the server.
        /// </summary>
        /// <param name="url">The URL of the JSON file.</param>
        /// <returns>The version from the server.</returns>
        public static async Task<Version> GetRemoteVersionAsync(string url)
        {
            // A new client per call, disposed when the call ends.
            using (var httpClient = new HttpClient())
            {
                try
                {
                    // Fetch JSON
                    string json = await httpClient.GetStringAsync(url);

                    // Parse JSON and extract version
                    JObject jsonObject = JObject.Parse(json);
                    // A missing "version" key gives null, which TryParse rejects, ending in the
                    // FormatException below.
                    string versionStr = jsonObject["version"]?.ToString();

                    if (Version.TryParse(versionStr, out Version remoteVersion))
                    {
                        return remoteVersion;
                    }
                    else
                    {
                        // Not wrapped, unlike the HTTP and JSON errors, so callers see
                        // FormatException as well as InvalidOperationException.
                        throw new FormatException("Invalid version format in JSON.");
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    throw new InvalidOperationException("Error fetching version info: " + httpEx.Message, httpEx);
                }
                catch (Newtonsoft.Json.JsonException jsonEx)
                {
                    throw new InvalidOperationException("Error parsing version info: " + jsonEx.Message, jsonEx);
                }
            }
        }

    }
}
