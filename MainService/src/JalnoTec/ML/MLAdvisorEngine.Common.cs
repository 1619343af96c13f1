/*
 * Shared helpers for the MLAdvisorEngine partial class. They cover disposal of its loop
 * cancellation source, gates and HTTP client, and logging with an [ML] prefix. JSON file readers
 * turn a missing, blank or unparsable file into an empty array, an empty object or null instead of
 * throwing, and writes go to a .tmp sibling that then replaces the target. Other helpers parse
 * numbers and dates leniently, match keywords in event, logon and adapter text, count
 * power-instability events after a cutoff, and build recommendation objects with a score clamped
 * to 0–100. The rest read registry values, process output and service state, returning null or an
 * empty string on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using logmanager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// The _disposed flag makes a second call return at once. _loopCts may be null and is
        /// cancelled before it is disposed. The gates and the HTTP client are disposed
        /// unconditionally.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _loopCts?.Cancel();
            _loopCts?.Dispose();

            _runGate.Dispose();
            _contactGate.Dispose();
            _http.Dispose();
        }

        /// <summary>
        /// The exception's full ToString is appended after a pipe when one is given. Any exception
        /// thrown by the logger itself is swallowed, so a call to Log never throws to its caller.
        /// </summary>
        private void Log(string level, string message, Exception ex = null)
        {
            string line = $"[ML] {message}" + (ex == null ? "" : $" | {ex}");
            try { Logfunctions.Service_Log(level, line, ConsoleColor.White); } catch { }
        }

        /// <summary>
        /// Gives an empty JArray for a missing file, for blank text and for any exception,
        /// including a parse error, cancellation, or JSON whose root is not an array. Callers
        /// therefore cannot tell an absent file from an unreadable one.
        /// </summary>
        private async Task<JArray> ReadJsonArraySafeAsync(string path, CancellationToken ct)
        {
            try
            {
                if (!File.Exists(path))
                    return new JArray();

                var txt = await ReadTextAsync(path, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(txt))
                    return new JArray();

                return JArray.Parse(txt);
            }
            catch
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Indented JSON goes to path + ".tmp" first, and only after that write completes is the
        /// old file deleted and the temp file moved into place. Between the delete and the move the
        /// target does not exist, and exceptions propagate to the caller.
        /// </summary>
        private async Task WriteJsonAtomicAsync(string path, JToken payload, CancellationToken ct)
        {
            var tmp = path + ".tmp";
            var json = payload.ToString(Formatting.Indented);
            await WriteTextAsync(tmp, json, ct).ConfigureAwait(false);

            if (File.Exists(path))
                File.Delete(path);

            File.Move(tmp, path);
        }

        /// <summary>
        /// Removes from the front until Count is at most max, so the last max entries are kept. For
        /// example, 7 items with max 5 removes the first two, and max 0 empties the array.
        /// </summary>
        private static void TrimArray(JArray array, int max)
        {
            while (array.Count > max)
                array.RemoveAt(0);
        }

        /// <summary>
        /// Differs from the array and object readers in three ways: it resolves fileName against
        /// _basePath, it returns null rather than an empty token, and it logs a warning on failure.
        /// The result can be any token type.
        /// </summary>
        private async Task<JToken> ReadBaseJsonTokenSafeAsync(string fileName, CancellationToken ct)
        {
            try
            {
                var fullPath = Path.Combine(_basePath, fileName);
                if (!File.Exists(fullPath))
                    return null;

                var txt = await ReadTextAsync(fullPath, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(txt))
                    return null;

                return JToken.Parse(txt);
            }
            catch (Exception ex)
            {
                Log("WARN", $"Failed reading {fileName}", ex);
                return null;
            }
        }


        /// <summary>
        /// A root that parses but is not an object, such as an array, also yields a new empty
        /// JObject, as do a missing file, blank text and any exception.
        /// </summary>
        private async Task<JObject> ReadJsonObjectSafeAsync(string path, CancellationToken ct)
        {
            try
            {
                if (!File.Exists(path))
                    return new JObject();

                var txt = await ReadTextAsync(path, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(txt))
                    return new JObject();

                return JToken.Parse(txt) as JObject ?? new JObject();
            }
            catch
            {
                return new JObject();
            }
        }

        /// <summary>
        /// An array comes back as the same instance and a single object is wrapped as a one-element
        /// array. Null and scalar tokens give an empty array.
        /// </summary>
        private static JArray ToArrayToken(JToken token)
        {
            if (token == null) return new JArray();
            if (token.Type == JTokenType.Array) return (JArray)token;
            if (token.Type == JTokenType.Object) return new JArray(token);
            return new JArray();
        }

        /// <summary>
        /// Returns parent[property] when it already holds an object. Otherwise a new object is
        /// stored there, replacing any scalar or array value. With a null parent the new object is
        /// attached to nothing, so changes to it are not kept.
        /// </summary>
        private static JObject EnsureObject(JObject parent, string property)
        {
            if (parent == null) return new JObject();

            var existing = parent[property] as JObject;
            if (existing != null) return existing;

            existing = new JObject();
            parent[property] = existing;
            return existing;
        }

        /// <summary>
        /// Removes properties from the start, in insertion order, until at most maxProperties
        /// remain; for example, 12 properties with a limit of 10 drops the first two. A limit of 0
        /// or less leaves the object untouched. Each pass re-enumerates Properties().
        /// </summary>
        private static void TrimObjectPropertyCount(JObject obj, int maxProperties)
        {
            if (obj == null) return;
            if (maxProperties <= 0) return;

            while (obj.Properties().Count() > maxProperties)
            {
                var first = obj.Properties().FirstOrDefault();
                if (first == null) break;
                first.Remove();
            }
        }

        /// <summary>
        /// Null, blank, non-integer and out-of-range text all return 0, so a real 0 and a failed
        /// parse give the same result.
        /// </summary>
        private static long ParseLong(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0L;

            long parsed;
            if (long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return parsed;

            return 0L;
        }

        /// <summary>
        /// Tries the invariant culture, then the current culture, then the exact formats below.
        /// Text without its own offset is taken as local time, and the result is converted to UTC.
        /// Null means the value is blank or matched none of the three attempts.
        /// </summary>
        private static DateTime? ParseFlexibleDateUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            DateTime parsed;

            if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
                return parsed.ToUniversalTime();

            if (DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
                return parsed.ToUniversalTime();

            // Reached only when both culture-based parses fail. Formats are tried in array order,
            // so month-first is tried before day-first.
            string[] formats = new string[]
            {
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.fffffff",
        "MM/dd/yyyy HH:mm:ss",
        "dd/MM/yyyy HH:mm:ss"
            };

            if (DateTime.TryParseExact(value, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed))
                return parsed.ToUniversalTime();

            return null;
        }

        /// <summary>
        /// Null, blank, and the literal N/A in any case become an empty string; anything else is
        /// returned trimmed.
        /// </summary>
        private static string NormalizeIp(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            var trimmed = value.Trim();
            if (trimmed.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                return "";

            return trimmed;
        }

        /// <summary>
        /// Case-insensitive substring test: "RemoteInteractive" is true and "Interactive" is false.
        /// Null or blank is false.
        /// </summary>
        private static bool IsLikelyRemoteOrServiceEvent(string typeOrLogonText)
        {
            if (string.IsNullOrWhiteSpace(typeOrLogonText))
                return false;

            var s = typeOrLogonText.ToLowerInvariant();
            return s.Contains("remote")
                || s.Contains("rdp")
                || s.Contains("network")
                || s.Contains("service")
                || s.Contains("batch");
        }

        /// <summary>
        /// Case-insensitive substring test against the listed keywords, so any name merely
        /// containing one, such as "tap", matches. Null or blank is false.
        /// </summary>
        private static bool IsLikelyVirtualAdapter(string adapterName)
        {
            if (string.IsNullOrWhiteSpace(adapterName))
                return false;

            var s = adapterName.ToLowerInvariant();
            return s.Contains("virtual")
                || s.Contains("vmware")
                || s.Contains("hyper-v")
                || s.Contains("loopback")
                || s.Contains("tunnel")
                || s.Contains("tailscale")
                || s.Contains("vpn")
                || s.Contains("tap")
                || s.Contains("vbox");
        }

        /// <summary>
        /// True only when the RebootRequired key under HKLM can be opened. A missing key or any
        /// registry error gives false.
        /// </summary>
        private static bool IsRebootPending()
        {
            try
            {
                using (var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    return rk != null;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only JObject items count. Each must have a parsable time at or after cutoffUtc and
        /// either one of the three listed event IDs or a keyword in Message (EventType when Message
        /// is absent). For the ID, time and text, the first present of several alternative property
        /// names is used; a missing ID becomes 0.
        /// </summary>
        private static int CountPowerInstabilityEvents(JArray powerEvents, DateTime cutoffUtc)
        {
            int count = 0;

            foreach (var item in powerEvents.OfType<JObject>())
            {
                int eventId = item.Value<int?>("EventID")
                              ?? item.Value<int?>("EventId")
                              ?? item.Value<int?>("Id")
                              ?? 0;

                var time = ParseFlexibleDateUtc(
                    item.Value<string>("TimeCreated")
                    ?? item.Value<string>("Time")
                    ?? item.Value<string>("Timestamp"));

                if (time == null || time.Value < cutoffUtc)
                    continue;

                string text = (item.Value<string>("Message")
                               ?? item.Value<string>("EventType")
                               ?? "").ToLowerInvariant();

                bool instability =
                    eventId == 41 ||
                    eventId == 6008 ||
                    eventId == 1074 ||
                    text.Contains("unexpected") ||
                    text.Contains("kernel-power") ||
                    text.Contains("shutdown") ||
                    text.Contains("bugcheck");

                if (instability)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// A null area or recommendation becomes an empty string and a null priority becomes
        /// "medium". impactScore passes through ClampScore, so 140 is stored as 100 and -5 as 0.
        /// </summary>
        private static JObject BuildRecommendation(string area, string priority, int impactScore, string recommendation)
        {
            return new JObject
            {
                ["area"] = area ?? "",
                ["priority"] = priority ?? "medium",
                ["impactScore"] = ClampScore(impactScore),
                ["recommendation"] = recommendation ?? ""
            };
        }

        private static int ClampScore(int value)
        {
            if (value < 0) return 0;
            if (value > 100) return 100;
            return value;
        }

        /// <summary>
        /// Returns the value's ToString, or null if the key or value is missing or any error
        /// occurs. The key is closed before returning.
        /// </summary>
        private static string ReadRegistryStringValue(Microsoft.Win32.RegistryKey hive, string subKeyPath, string valueName)
        {
            try
            {
                using (var key = hive.OpenSubKey(subKeyPath))
                {
                    if (key == null)
                        return null;

                    var value = key.GetValue(valueName);
                    return value?.ToString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// An int is returned as is, a long is cut to an int, and any other value is parsed from
        /// its invariant text, so a string "15" yields 15. Unparsable text, a missing key or value,
        /// and any error give null.
        /// </summary>
        private static int? ReadRegistryDwordValue(Microsoft.Win32.RegistryKey hive, string subKeyPath, string valueName)
        {
            try
            {
                using (var key = hive.OpenSubKey(subKeyPath))
                {
                    if (key == null)
                        return null;

                    var value = key.GetValue(valueName);
                    if (value == null)
                        return null;

                    if (value is int i)
                        return i;

                    // unchecked keeps the low 32 bits, so 4294967297 becomes 1.
                    if (value is long l)
                        return unchecked((int)l);

                    int parsed;
                    if (int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                        return parsed;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Only a value stored as a byte array is returned; other value types, a missing key and
        /// errors give null.
        /// </summary>
        private static byte[] ReadRegistryBinaryValue(Microsoft.Win32.RegistryKey hive, string subKeyPath, string valueName)
        {
            try
            {
                using (var key = hive.OpenSubKey(subKeyPath))
                {
                    if (key == null)
                        return null;

                    var value = key.GetValue(valueName);
                    return value as byte[];
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null, empty and all-zero arrays give false. The loop returns true at the first non-zero
        /// byte.
        /// </summary>
        private static bool HasNonZeroBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return false;

            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns stdout and stderr joined by a newline and trimmed. If the process cannot be
        /// started or any exception occurs, the result is an empty string.
        /// </summary>
        private static string TryRunCommandOutput(string executable, string arguments, int timeoutMs)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(executable, arguments)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var proc = System.Diagnostics.Process.Start(psi))
                {
                    if (proc == null)
                        return "";

                    // Both streams are read while the process runs, so a full pipe cannot stall it.
                    // The wait is never shorter than 2000 ms, so a timeout of 500 waits 2000. On
                    // timeout the process is killed and whatever output it produced is still
                    // returned.
                    var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                    var stderrTask = proc.StandardError.ReadToEndAsync();
                    if (!proc.WaitForExit(Math.Max(2000, timeoutMs)))
                    {
                        try { proc.Kill(); } catch { }
                    }

                    // Result blocks the calling thread until each stream reaches its end, which
                    // after a kill happens once the pipes close.
                    string stdout = stdoutTask.Result;
                    string stderr = stderrTask.Result;
                    return (stdout + Environment.NewLine + stderr).Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the State of the first Win32_Service row that WMI returns for the name. A blank
        /// name, no matching row, or any exception gives an empty string.
        /// </summary>
        private static string GetServiceStateSafe(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
                return "";

            try
            {
                // Backslashes are doubled and single quotes get a backslash so the name fits
                // inside the quoted WQL literal; for example, a'b becomes a\'b.
                var escaped = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
                var query = "SELECT State FROM Win32_Service WHERE Name='" + escaped + "'";

                using (var q = new System.Management.ManagementObjectSearcher(query))
                {
                    foreach (System.Management.ManagementObject o in q.Get())
                    {
                        return o["State"]?.ToString() ?? "";
                    }
                }
            }
            catch
            {
            }

            return "";
        }
    }
}
