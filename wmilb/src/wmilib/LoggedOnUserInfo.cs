/*
 * Lists the logon sessions of the local machine as indented JSON. Each Win32_LoggedOnUser row
 * links an account path (Antecedent) to a logon session path (Dependent). GetLoggedOnUsers binds
 * both paths, drops rows with no user name or an unrecognised logon type, removes duplicates, and
 * labels each session through GetLogonType, MapLogonChannel and ComputeTrustLevel. An error in one
 * row skips only that row, while a failure of the query itself is logged and whatever was gathered
 * is still returned, sorted newest first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Management;

namespace wmilib {
    public static class LoggedOnUserInfo
    {
        public static string GetLoggedOnUsers()
        {
            var result = new List<Dictionary<string, object>>();
            // Keys are compared case-insensitively, so the same account in different letter casing
            // counts once per logon ID and type.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LoggedOnUser");
                foreach (ManagementObject obj in searcher.Get())
                {
                    string userName;
                    string domain;
                    string sid;

                    try
                    {
                        // If binding the account path or reading its properties throws, the row is
                        // skipped without logging.
                        using var antecedent = new ManagementObject((string)obj["Antecedent"]);
                        userName = antecedent["Name"]?.ToString() ?? "";
                        domain = antecedent["Domain"]?.ToString() ?? "";
                        sid = antecedent["SID"]?.ToString() ?? "";
                    }
                    catch
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(userName)) continue;

                    try
                    {
                        using var dependent = new ManagementObject((string)obj["Dependent"]);
                        // A missing LogonType becomes 0, which GetLogonType reports as Unknown, so
                        // that row is skipped. Only codes 2, 3, 4, 5, 7, 8, 9, 10 and 11 pass this
                        // filter, and each of them maps to a named channel in MapLogonChannel.
                        uint logonType = dependent["LogonType"] != null ? Convert.ToUInt32(dependent["LogonType"], CultureInfo.InvariantCulture) : 0u;
                        var logonTypeLabel = GetLogonType(logonType);
                        if (logonTypeLabel == "Unknown") continue;

                        var logonId = dependent["LogonId"]?.ToString() ?? "";
                        var startTimeRaw = ParseWmiDate(dependent["StartTime"]?.ToString());

                        // ParseWmiDate yields local time, and the UTC copy drives both the age and
                        // the final sort. A session with no parsable start time gets an age of 0,
                        // so an interactive one still rates high.
                        DateTime? startTimeUtc = startTimeRaw.HasValue ? startTimeRaw.Value.ToUniversalTime() : (DateTime?)null;
                        double sessionAgeMinutes = startTimeUtc.HasValue ? Math.Round((DateTime.UtcNow - startTimeUtc.Value).TotalMinutes, 2) : 0.0;

                        var channel = MapLogonChannel(logonType);
                        var isRemote = channel == "remote" || channel == "network";
                        var isServiceOrBatch = channel == "service" || channel == "batch";
                        var trustLevel = ComputeTrustLevel(channel, sessionAgeMinutes);

                        var dedupKey = string.Format("{0}\\{1}|{2}|{3}", domain, userName, logonId, logonType);
                        if (!seen.Add(dedupKey)) continue;

                        var sessionInfo = new Dictionary<string, object>
                        {
                            ["UserName"] = userName,
                            ["Domain"] = domain,
                            ["SID"] = sid,
                            ["LogonId"] = logonId,
                            ["LogonTypeCode"] = logonType,
                            ["LogonType"] = logonTypeLabel,
                            ["LogonChannel"] = channel,
                            ["IsRemoteSession"] = isRemote,
                            ["IsServiceOrBatch"] = isServiceOrBatch,
                            ["AuthenticationPackage"] = dependent["AuthenticationPackage"]?.ToString() ?? "",
                            ["StartTime"] = startTimeRaw?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            ["StartTimeUtc"] = startTimeUtc?.ToString("o", CultureInfo.InvariantCulture),
                            ["SessionAgeMinutes"] = sessionAgeMinutes,
                            ["TrustLevel"] = trustLevel,
                            ["CollectorVersion"] = "v2"
                        };

                        result.Add(sessionInfo);
                    }
                    catch
                    {
                        // Skip malformed rows but keep best-effort collection for the rest.
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GetLoggedOnUsers", ex);
            }

            // Every entry has a StartTimeUtc key, so the sort uses its round-trip string. UTC 'o'
            // strings share one fixed format, so descending string order puts the newest session
            // first. Entries whose value is null sort last under the default string comparer.
            return JsonConvert.SerializeObject(result.OrderByDescending(x => x.TryGetValue("StartTimeUtc", out var t) ? t?.ToString() : "").ToList(), Formatting.Indented);
        }

        /// <summary>
        /// ManagementDateTimeConverter reads the CIM datetime text and returns local time. Blank or
        /// unparsable input yields null instead of throwing.
        /// </summary>
        private static DateTime? ParseWmiDate(string? wmiDate)
        {
            if (string.IsNullOrWhiteSpace(wmiDate)) return null;
            try
            {
                return ManagementDateTimeConverter.ToDateTime(wmiDate);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The caller treats both remote and network as a remote session, so a type 3 network logon
        /// sets IsRemoteSession just as a type 10 logon does.
        /// </summary>
        private static string MapLogonChannel(uint logonType)
        {
            return logonType switch
            {
                2 or 7 or 11 => "interactive",
                10 => "remote",
                3 or 8 or 9 => "network",
                5 => "service",
                4 => "batch",
                _ => "unknown",
            };
        }

        /// <summary>
        /// Only interactive sessions up to 1440 minutes old rate high. An interactive session at
        /// 1500 minutes fails the first test and falls through to the final medium, as does any
        /// unknown channel. Remote, network and batch are medium, and service is low, regardless of
        /// age.
        /// </summary>
        private static string ComputeTrustLevel(string channel, double sessionAgeMinutes)
        {
            if (channel == "interactive" && sessionAgeMinutes <= 1440) return "high";
            if (channel == "remote" || channel == "network" || channel == "batch") return "medium";
            if (channel == "service") return "low";
            return "medium";
        }

        /// <summary>
        /// Its Unknown result is what the caller uses to skip a row, so a code listed here lets
        /// such sessions through, and MapLogonChannel then decides their channel.
        /// </summary>
        private static string GetLogonType(uint logonType)
        {
            return logonType switch
            {
                2 => "Interactive (Local Login)",
                3 => "Network (Remote Login)",
                4 => "Batch (Scheduled Task)",
                5 => "Service",
                7 => "Unlock",
                8 => "NetworkCleartext (Cleartext Logon)",
                9 => "NewCredentials (RunAs)",
                10 => "RemoteInteractive (Remote Desktop)",
                11 => "CachedInteractive (Cached Credentials Login)",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Logs the message at ERROR, then the stack trace and a single level of inner exception at
        /// DEBUG.
        /// </summary>
        private static void LogError(string functionName, Exception ex) {
            logmanager.Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}", ConsoleColor.White);
            logmanager.Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
            if (ex.InnerException != null) {
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
            }
        }
    }
}
