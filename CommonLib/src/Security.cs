/*
 * Reads recent authentication and account-management records from the Windows Security event log
 * and turns each one into a flat UserAccountEvent. Each event gets text labels, an IP class and an
 * additive risk score, and the list is returned as indented JSON. GetUserAccountSecurityInfo
 * drives the flow: it builds an XPath query bounded by the lookback window and the relevant IDs,
 * then reads records newest first up to a cap. ParseEventRecord converts each record or drops it.
 * Logons and logoffs are then paired to fill durations, and the list is deduplicated and sorted.
 * The static sets and constants are read-only, and exceptions are logged rather than thrown to the
 * caller.
 */
using logmanager;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProcessManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;



namespace CommonLib
{
    /// <summary>
    /// Handles collection of user account security information.
    /// Focused on authentication and account-related Windows Security events only.
    /// </summary>
    public static class UserAccountSecurityInfo
    {
        /// <summary>
        /// Caps two things: how many records are read from the log, counting ones later discarded,
        /// and the length of the final list after deduplication.
        /// </summary>
        private const int MaxEventsPerRun = 1200;

        // Key authentication / account events only
        private static readonly HashSet<long> RelevantEventIDs = new HashSet<long>
        {
            4624, // Successful logon
            4625, // Failed logon
            4634, // Logoff
            4647, // User-initiated logoff
            4648, // Logon with explicit credentials
            4672, // Special privileges assigned

            4740, // Account lockout

            4720, // User account created
            4726, // User account deleted
            4738, // User account changed
            4723, // Change password attempt
            4724, // Reset password attempt
            4704, // User rights assignment changed
            4727, // Security-enabled global group created
            4731, // Security-enabled local group created
            4781, // Account name changed
            4778, // Session reconnected
            4779, // Session disconnected
            4800  // Workstation locked
        };

        // Keep useful start/end correlation for durations
        private static readonly HashSet<long> SessionStartEvents = new HashSet<long> { 4624 };
        /// <summary>
        /// UpdateLogoffEventsWithSessionDuration uses these two sets: a 4624 opens a session, and a
        /// 4634 or 4647 with the same session key closes it.
        /// </summary>
        private static readonly HashSet<long> SessionEndEvents = new HashSet<long> { 4634, 4647 };

        // Look back window for the events read on each run
        private static readonly TimeSpan LookbackWindow = TimeSpan.FromHours(72);

        /// <summary>
        /// Entry point. Returns a JSON array of UserAccountEvent objects, newest first. If
        /// collection fails, it returns whatever was gathered before the failure, which may be an
        /// empty array.
        /// </summary>
        public static string GetUserAccountSecurityInfo()
        {
            var allEvents = new List<UserAccountEvent>();
            // The cutoff is computed in UTC because the query compares it against the event's
            // SystemTime attribute. DateTime.UtcNow keeps Kind Utc through Subtract, so the "o"
            // format later ends in Z.
            DateTime utcCutoff = DateTime.UtcNow.Subtract(LookbackWindow);

            try
            {
                var query = BuildSecurityQuery(utcCutoff);

                using (var reader = new EventLogReader(query))
                {
                    EventRecord record;
                    int processed = 0;

                    // processed counts every record read, including skipped ones, so the cap
                    // bounds log reads rather than kept events. Because the query reads in
                    // reverse, the cap drops the oldest records in the window.
                    while (processed < MaxEventsPerRun && (record = reader.ReadEvent()) != null)
                    {
                        // Disposing each record as soon as it is handled releases it.
                        // ParseEventRecord turns what it needs into plain strings and numbers, so
                        // nothing refers to the record afterwards.
                        using (record)
                        {
                            processed++;

                            // The query already filters by these IDs. This check still keeps only
                            // IDs in RelevantEventIDs, whatever the reader returns.
                            if (!RelevantEventIDs.Contains(record.Id))
                                continue;

                            // A null result means the event was classed as noise or failed to
                            // parse; either way it is left out.
                            UserAccountEvent evt = ParseEventRecord(record);
                            if (evt == null)
                                continue;

                            allEvents.Add(evt);
                        }
                    }
                }

                // Pairing must run on the full list before the tidy-up that follows. It sets
                // Duration in place on the same objects. The tidy-up then groups by BuildDedupKey,
                // keeps the newest event in each group, sorts newest first and trims to
                // MaxEventsPerRun. Events with no parsed timestamp sort as DateTime.MinValue, so
                // they end up last.
                UpdateLogoffEventsWithSessionDuration(allEvents);

                // Final tidy-up before diagnostics
                allEvents = allEvents
                    .GroupBy(BuildDedupKey)
                    .Select(g => g.OrderByDescending(e => e.TimestampUtcDate ?? DateTime.MinValue).First())
                    .OrderByDescending(e => e.TimestampUtcDate ?? DateTime.MinValue)
                    .Take(MaxEventsPerRun)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Errors from query construction, reading, pairing or the tidy-up all land here.
                // allEvents keeps what was added before the failure, and is left unsorted and
                // undeduplicated if the failure came before the reassignment.
                LogError("GetUserAccountSecurityInfo", ex);
            }

            logmanager.Logfunctions.Log("DEBUG", $"GetUserAccountSecurityInfo finished collecting data. Events={allEvents.Count}");

            // TimestampUtcDate is marked JsonIgnore, so only the string timestamps appear in the
            // JSON.
            return JsonConvert.SerializeObject(allEvents, Newtonsoft.Json.Formatting.Indented);
        }

        private static EventLogQuery BuildSecurityQuery(DateTime cutoffUtc)
        {
            // Format cutoff in XML "o" with invariant culture
            string cutoffIso = cutoffUtc.ToString("o", CultureInfo.InvariantCulture);

            // Deterministic event id clause
            string eventIdFilter = string.Join(" or ", RelevantEventIDs
                .OrderBy(x => x)
                .Select(x => "EventID=" + x.ToString(CultureInfo.InvariantCulture)));

            // Note: z-suffixed UTC filter for consistency
            string xpath = $"*[System[TimeCreated[@SystemTime>='{cutoffIso}'] and ({eventIdFilter})]]";

            // ReverseDirection makes the reader return the newest records first, which the read
            // cap in the caller depends on. TolerateQueryErrors asks the reader to continue past
            // query errors rather than fail.
            return new EventLogQuery("Security", PathType.LogName, xpath)
            {
                ReverseDirection = true,   // newest-first is better for dashboards
                TolerateQueryErrors = true
            };
        }

        /// <summary>
        /// Returns a populated event, or null when ShouldSkipNoiseEvent rejects it or when anything
        /// throws; failures are logged. Field values come from the EventData Data elements of the
        /// record's XML.
        /// </summary>
        private static UserAccountEvent ParseEventRecord(EventRecord eventRecord)
        {
            try
            {
                // A missing TimeCreated falls back to the current local time. The value is
                // formatted as-is for Time and TimestampLocal, and converted with ToUniversalTime
                // for TimestampUtc.
                DateTime timestamp = eventRecord.TimeCreated ?? DateTime.Now;
                int eventId = eventRecord.Id;

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(eventRecord.ToXml());

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                // Event XML elements live in this namespace. Without the "ns" prefix bound to it,
                // the Data lookups in GetXmlNodeValue would match nothing.
                nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

                // Each field tries several Data names in order and takes the first non-blank,
                // trimmed value. For example, if TargetUserName is blank and SubjectUserName is
                // set, the subject name is used.
                string username = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "TargetUserName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "SubjectUserName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "MemberName", nsmgr)
                );

                string domain = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "TargetDomainName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "SubjectDomainName", nsmgr)
                );

                string logonId = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "TargetLogonId", nsmgr),
                    GetXmlNodeValue(xmlDoc, "SubjectLogonId", nsmgr)
                );

                // NormalizeIp runs after the choice is made. A placeholder such as "-" in
                // IpAddress is therefore selected over ClientAddress and then becomes an empty
                // string.
                string ipAddress = NormalizeIp(FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "IpAddress", nsmgr),
                    GetXmlNodeValue(xmlDoc, "ClientAddress", nsmgr)
                ));

                string logonTypeRaw = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "LogonType", nsmgr),
                    GetXmlNodeValue(xmlDoc, "Type", nsmgr)
                );

                string workstation = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "WorkstationName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "Workstation", nsmgr)
                );

                string authPackage = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "AuthenticationPackageName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "LmPackageName", nsmgr)
                );

                string processName = FirstNonEmpty(
                    GetXmlNodeValue(xmlDoc, "ProcessName", nsmgr),
                    GetXmlNodeValue(xmlDoc, "CallerProcessName", nsmgr)
                );

                // These three fields have no alternates; each is null when its Data element is
                // absent.
                string failureStatus = GetXmlNodeValue(xmlDoc, "Status", nsmgr);
                string failureSubStatus = GetXmlNodeValue(xmlDoc, "SubStatus", nsmgr);
                string failureReason = GetXmlNodeValue(xmlDoc, "FailureReason", nsmgr);

                // The noise check sees the raw extracted username and domain, before blanks are
                // replaced with "N/A".
                if (ShouldSkipNoiseEvent(eventId, username, domain))
                    return null;

                int? logonTypeInt = null;
                // A missing or non-numeric logon type leaves logonTypeInt null, which maps to
                // "Unknown" and "unknown" below.
                if (int.TryParse(logonTypeRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedLogonType))
                    logonTypeInt = parsedLogonType;

                string logonType = TranslateLogonType(logonTypeInt);
                string logonChannel = MapLogonChannel(logonTypeInt);
                // Treats the same four channels as remote or service that BuildEventRisk adds its
                // +10 for.
                bool isRemoteOrService = (logonChannel == "remote" || logonChannel == "network" || logonChannel == "service" || logonChannel == "batch");
                string ipClass = ClassifyIp(ipAddress);

                var riskFlags = new List<string>();
                // BuildEventRisk fills riskFlags as a side effect while it computes the score.
                int riskScore = BuildEventRisk(eventId, logonChannel, ipClass, failureStatus, failureSubStatus, riskFlags);

                // Blank text fields are stored as "N/A". BuildSessionKey and BuildDedupKey
                // therefore usually see "N/A" rather than null or empty values.
                var evt = new UserAccountEvent
                {
                    EventID = eventId,
                    EventType = GetEventType(eventId),
                    EventCategory = GetEventCategory(eventId),

                    Username = string.IsNullOrWhiteSpace(username) ? "N/A" : username,
                    DomainName = string.IsNullOrWhiteSpace(domain) ? "N/A" : domain,
                    LogonID = string.IsNullOrWhiteSpace(logonId) ? "N/A" : logonId,

                    // Local timestamp, kept for backwards compatibility
                    Time = timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),

                    // The same time, named by its zone
                    TimestampLocal = timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    TimestampUtc = timestamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),

                    IPAddress = string.IsNullOrWhiteSpace(ipAddress) ? "N/A" : ipAddress,
                    IPAddressClass = ipClass,

                    LogonTypeCode = logonTypeInt.HasValue ? logonTypeInt.Value.ToString(CultureInfo.InvariantCulture) : "N/A",
                    LogonType = logonType,

                    LogonChannel = logonChannel,
                    IsRemoteOrService = isRemoteOrService,

                    WorkstationName = string.IsNullOrWhiteSpace(workstation) ? "N/A" : workstation,
                    AuthenticationPackage = string.IsNullOrWhiteSpace(authPackage) ? "N/A" : authPackage,
                    ProcessName = string.IsNullOrWhiteSpace(processName) ? "N/A" : processName,

                    FailureStatus = string.IsNullOrWhiteSpace(failureStatus) ? "N/A" : failureStatus,
                    FailureSubStatus = string.IsNullOrWhiteSpace(failureSubStatus) ? "N/A" : failureSubStatus,
                    FailureReason = string.IsNullOrWhiteSpace(failureReason) ? "N/A" : failureReason,

                    Duration = null,
                    EventRecordID = eventRecord.RecordId ?? 0,

                    RiskScore = riskScore,
                    RiskFlags = riskFlags
                };

                // The UTC string is parsed back into a DateTime here. Pairing, deduplication and
                // sorting all rely on this value; it stays null only if parsing fails.
                evt.TimestampUtcDate = ParseUtc(evt.TimestampUtc);
                return evt;
            }
            catch (Exception ex)
            {
                LogError("ParseEventRecord", ex);
                return null;
            }
        }

        /// <summary>
        /// Walks events with a parsed timestamp in ascending time order, keeping a stack of open
        /// logons per session key. Each logoff pops the most recent unmatched logon with the same
        /// key. For example, a logon at 10:00 and a logoff at 11:30 for the same key give Duration
        /// "01:30:00". Logoffs with no matching logon in the window keep a null Duration, and any
        /// error is logged and leaves the durations set so far.
        /// </summary>
        private static void UpdateLogoffEventsWithSessionDuration(List<UserAccountEvent> events)
        {
            try
            {
                var ordered = events
                    .Where(x => x.TimestampUtcDate.HasValue)
                    .OrderBy(x => x.TimestampUtcDate.Value)
                    .ToList();

                // Keys are compared case-insensitively, on top of BuildSessionKey already
                // lowercasing them.
                var sessionStartTimes = new Dictionary<string, Stack<UserAccountEvent>>(StringComparer.OrdinalIgnoreCase);

                foreach (var evt in ordered)
                {
                    if (SessionStartEvents.Contains(evt.EventID))
                    {
                        string key = BuildSessionKey(evt);
                        if (!sessionStartTimes.TryGetValue(key, out var stack))
                        {
                            stack = new Stack<UserAccountEvent>();
                            sessionStartTimes[key] = stack;
                        }
                        stack.Push(evt);
                    }
                    else if (SessionEndEvents.Contains(evt.EventID))
                    {
                        string key = BuildSessionKey(evt);

                        if (sessionStartTimes.TryGetValue(key, out var stack) && stack.Count > 0)
                        {
                            var startEvent = stack.Pop();

                            if (startEvent.TimestampUtcDate.HasValue && evt.TimestampUtcDate.HasValue)
                            {
                                TimeSpan duration = evt.TimestampUtcDate.Value - startEvent.TimestampUtcDate.Value;

                                // In ascending order the start is never later than the end. The
                                // check only keeps a negative span from being formatted.
                                if (duration >= TimeSpan.Zero)
                                {
                                    evt.Duration = FormatDuration(duration);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("UpdateLogoffEventsWithSessionDuration", ex);
            }
        }

        private static string BuildSessionKey(UserAccountEvent evt)
        {
            string user = $"{(evt.DomainName ?? "N/A").Trim()}\\{(evt.Username ?? "N/A").Trim()}".ToLowerInvariant();
            string lid = string.IsNullOrWhiteSpace(evt.LogonID) ? "N/A" : evt.LogonID.Trim().ToLowerInvariant();
            return $"{user}|{lid}";
        }

        /// <summary>
        /// Uses the log's record ID when it is positive, so distinct records never collapse. When
        /// RecordId was missing (stored as 0), it falls back to a composite of ID, user, domain,
        /// logon ID and UTC timestamp, and equal composites are merged.
        /// </summary>
        private static string BuildDedupKey(UserAccountEvent evt)
        {
            if (evt.EventRecordID > 0)
                return $"record:{evt.EventRecordID.ToString(CultureInfo.InvariantCulture)}";

            return $"{evt.EventID.ToString(CultureInfo.InvariantCulture)}|{(evt.Username ?? "").Trim().ToLowerInvariant()}|{(evt.DomainName ?? "").Trim().ToLowerInvariant()}|{(evt.LogonID ?? "").Trim().ToLowerInvariant()}|{(evt.TimestampUtc ?? "").Trim()}";
        }

        private static string GetXmlNodeValue(XmlDocument doc, string nodeName, XmlNamespaceManager nsmgr)
        {
            // Finds the first Data element anywhere in the document whose Name attribute equals
            // nodeName. Returns null when there is none. Callers pass only fixed literal names.
            XmlNode node = doc.SelectSingleNode($"//ns:Data[@Name='{nodeName}']", nsmgr);
            return node?.InnerText;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. Returns null when every
        /// value is blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
            return null;
        }

        /// <summary>
        /// Any event with a blank username is dropped, whatever its ID. Names and domains are
        /// compared after upper-casing. Accounts ending in "$" are dropped only for the six logon
        /// and session IDs listed; for example, such an account on a 4740 lockout is kept.
        /// </summary>
        private static bool ShouldSkipNoiseEvent(long eventId, string username, string domain)
        {
            if (string.IsNullOrWhiteSpace(username))
                return true;

            string u = username.Trim();
            string d = (domain ?? "").Trim();

            string uu = u.ToUpperInvariant();
            string dd = d.ToUpperInvariant();

            // Common low-value local/system service noise
            if (dd == "WINDOW MANAGER" || dd == "FONT DRIVER HOST")
                return true;

            if (uu == "ANONYMOUS LOGON" || uu == "DWM-1" || uu == "UMFD-0")
                return true;

            // Skip machine-account noise for 4624/4625/4634/4647/4648/4672 (keep 4740 and management changes)
            if (eventId == 4624 || eventId == 4625 || eventId == 4634 || eventId == 4647 || eventId == 4648 || eventId == 4672)
            {
                if (u.EndsWith("$", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each ID in RelevantEventIDs has a case here. Because unlisted IDs are filtered out
        /// before parsing, "Unknown" is returned only for IDs outside that set.
        /// </summary>
        private static string GetEventType(long eventId)
        {
            switch (eventId)
            {
                case 4624: return "Successful Login";
                case 4625: return "Failed Login";
                case 4634: return "Logoff";
                case 4647: return "Logoff";
                case 4648: return "Logon with Explicit Credentials";
                case 4672: return "Special Privileges Assigned";
                case 4740: return "Account Lockout";

                case 4720: return "Account Creation";
                case 4726: return "Account Deletion";
                case 4738: return "Account Modification";
                case 4723: return "Password Change Attempt";
                case 4724: return "Password Reset Attempt";
                case 4704: return "User Rights Assignment Changed";
                case 4727: return "Global Group Created";
                case 4731: return "Local Group Created";
                case 4781: return "Account Renamed";
                case 4778: return "RDP Session Reconnected";
                case 4779: return "RDP Session Disconnected";
                case 4800: return "Workstation Lock";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Sorts all 19 relevant IDs into four categories; only IDs outside the set fall to
        /// "other".
        /// </summary>
        private static string GetEventCategory(long eventId)
        {
            switch (eventId)
            {
                case 4624:
                case 4625:
                case 4648:
                case 4672:
                case 4778:
                case 4779:
                    return "authentication";

                case 4634:
                case 4647:
                case 4800:
                    return "session";

                case 4720:
                case 4726:
                case 4731:
                case 4738:
                case 4723:
                case 4724:
                case 4727:
                case 4781:
                    return "account_management";

                case 4704:
                case 4740:
                    return "security_policy";

                default:
                    return "other";
            }
        }

        /// <summary>
        /// Codes not listed here, and a missing code, both give "Unknown".
        /// </summary>
        private static string TranslateLogonType(int? logonType)
        {
            if (!logonType.HasValue)
                return "Unknown";

            switch (logonType.Value)
            {
                case 2: return "Interactive (Local Login)";
                case 3: return "Network (Remote Login)";
                case 4: return "Batch (Scheduled Task)";
                case 5: return "Service";
                case 7: return "Unlock";
                case 8: return "NetworkCleartext (Cleartext Logon)";
                case 9: return "NewCredentials (RunAs)";
                case 10: return "RemoteInteractive (Remote Desktop)";
                case 11: return "CachedInteractive (Cached Credentials Login)";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Groups logon type codes into coarse channels: 2, 7 and 11 are interactive; 3, 8 and 9
        /// are network; 10 is remote; 5 is service; 4 is batch. Anything else is "unknown".
        /// </summary>
        private static string MapLogonChannel(int? logonType)
        {
            if (!logonType.HasValue)
                return "unknown";

            switch (logonType.Value)
            {
                case 2:
                case 7:
                case 11:
                    return "interactive";
                case 10:
                    return "remote";
                case 3:
                case 8:
                case 9:
                    return "network";
                case 5:
                    return "service";
                case 4:
                    return "batch";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Returns an empty string for blank input and for the placeholders "-", "N/A" and "::".
        /// That empty value later becomes IPAddressClass "na" and IPAddress "N/A". An address
        /// starting with "::ffff:" is returned as only the text after that prefix.
        /// </summary>
        private static string NormalizeIp(string ipRaw)
        {
            if (string.IsNullOrWhiteSpace(ipRaw))
                return "";

            string ip = ipRaw.Trim();

            // Common Event Log placeholders
            if (ip == "-" || ip.Equals("N/A", StringComparison.OrdinalIgnoreCase) || ip.Equals("::", StringComparison.OrdinalIgnoreCase))
                return "";

            // Remove IPv6-mapped IPv4 prefix commonly seen in logon events
            if (ip.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase))
                return ip.Substring("::ffff:".Length);

            return ip;
        }

        /// <summary>
        /// Returns one of na, unknown, loopback, private, link_local or public. Blank input gives
        /// na, and unparsable text gives unknown. Loopback is tested before the address-family
        /// checks.
        /// </summary>
        private static string ClassifyIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return "na";

            if (!IPAddress.TryParse(ip, out var parsed))
                return "unknown";

            if (IPAddress.IsLoopback(parsed))
                return "loopback";

            if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                // The ranges are checked on raw octets. For example, first byte 172 with second
                // byte 20 is private, while first byte 172 with second byte 32 falls through to
                // public.
                byte[] b = parsed.GetAddressBytes();

                // 10.0.0.0/8
                if (b[0] == 10) return "private";

                // 172.16.0.0/12
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return "private";

                // 192.168.0.0/16
                if (b[0] == 192 && b[1] == 168) return "private";

                // 169.254.0.0/16 APIPA
                if (b[0] == 169 && b[1] == 254) return "link_local";

                return "public";
            }
            else if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                if (parsed.IsIPv6LinkLocal) return "link_local";
                if (parsed.IsIPv6SiteLocal) return "private";

                // Unique local addresses (fc00::/7)
                string ipv6 = parsed.ToString();
                // The unique-local test checks only the first two characters of the address's text
                // form.
                if (ipv6.StartsWith("fc", StringComparison.OrdinalIgnoreCase) ||
                    ipv6.StartsWith("fd", StringComparison.OrdinalIgnoreCase))
                    return "private";

                return "public";
            }

            return "unknown";
        }

        /// <summary>
        /// Adds fixed weights per condition and clamps the total to 0..100. For example, a 4625
        /// with logon type 3 from a public IP, with nonzero Status and SubStatus, scores
        /// 35+10+18+6+4 = 73 with flags failed_login, remote_or_service_pattern and public_ip. Only
        /// one ID branch can match, so with these weights the total tops out at 88.
        /// </summary>
        private static int BuildEventRisk(long eventId, string logonChannel, string ipClass, string failureStatus, string failureSubStatus, List<string> flags)
        {
            int risk = 0;

            if (eventId == 4625)
            {
                risk += 35;
                flags.Add("failed_login");
            }

            if (eventId == 4740)
            {
                risk += 50;
                flags.Add("account_lockout");
            }

            if (eventId == 4720 || eventId == 4726 || eventId == 4724 || eventId == 4704)
            {
                risk += 22;
                flags.Add("security_sensitive_change");
            }

            if (string.Equals(logonChannel, "remote", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(logonChannel, "network", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(logonChannel, "service", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(logonChannel, "batch", StringComparison.OrdinalIgnoreCase))
            {
                risk += 10;
                flags.Add("remote_or_service_pattern");
            }

            if (string.Equals(ipClass, "public", StringComparison.OrdinalIgnoreCase))
            {
                risk += 18;
                flags.Add("public_ip");
            }

            // Status values add to the score but add no flag. "0x0" and "N/A" count as no status;
            // the raw value is passed in, so "N/A" here can only come from the event text.
            if (!string.IsNullOrWhiteSpace(failureStatus) &&
                !failureStatus.Equals("0x0", StringComparison.OrdinalIgnoreCase) &&
                !failureStatus.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            {
                risk += 6;
            }

            if (!string.IsNullOrWhiteSpace(failureSubStatus) &&
                !failureSubStatus.Equals("0x0", StringComparison.OrdinalIgnoreCase) &&
                !failureSubStatus.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            {
                risk += 4;
            }

            if (risk > 100) risk = 100;
            if (risk < 0) risk = 0;

            return risk;
        }

        /// <summary>
        /// Parses with AssumeUniversal and AdjustToUniversal, so a Z-suffixed "o" string comes back
        /// as a UTC DateTime. Blank or unparsable input returns null.
        /// </summary>
        private static DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
                return dt.ToUniversalTime();

            return null;
        }

        /// <summary>
        /// Below 100 hours, uses total hours padded to two digits plus :mm:ss. For example, 1h30m5s
        /// gives "01:30:05" and 27 hours gives "27:00:00", since TotalHours is used rather than
        /// Hours. At 100 hours or more it gives decimal hours, such as "100.5h".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalHours >= 100)
                return Math.Round(duration.TotalHours, 2).ToString(CultureInfo.InvariantCulture) + "h";

            return ((int)duration.TotalHours).ToString("00", CultureInfo.InvariantCulture) + duration.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs the message at ERROR and the stack trace at DEBUG. Only one level of inner
        /// exception is logged.
        /// </summary>
        private static void LogError(string functionName, Exception ex)
        {
            logmanager.Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}");
            logmanager.Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}");

            if (ex.InnerException != null)
            {
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}");
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}");
            }
        }
    }

    /// <summary>
    /// The shape of each JSON array element returned by GetUserAccountSecurityInfo. Missing text
    /// values are "N/A", not null.
    /// </summary>
    public class UserAccountEvent
    {
        public long EventID { get; set; }
        public string EventType { get; set; }
        public string EventCategory { get; set; }

        public string Username { get; set; }
        public string DomainName { get; set; }
        public string LogonID { get; set; }

        // local display timestamp
        public string Time { get; set; }

        // timestamp fields named by their zone
        public string TimestampUtc { get; set; }
        /// <summary>
        /// Holds the same string as Time; both are filled from the same local timestamp.
        /// </summary>
        public string TimestampLocal { get; set; }

        public string IPAddress { get; set; }
        /// <summary>
        /// One of the values returned by ClassifyIp.
        /// </summary>
        public string IPAddressClass { get; set; }

        public string LogonTypeCode { get; set; }
        public string LogonType { get; set; }

        public string LogonChannel { get; set; } // interactive/remote/network/service/batch
        public bool IsRemoteOrService { get; set; }

        public string WorkstationName { get; set; }
        public string AuthenticationPackage { get; set; }
        public string ProcessName { get; set; }

        public string FailureStatus { get; set; }
        public string FailureSubStatus { get; set; }
        public string FailureReason { get; set; }

        /// <summary>
        /// Set only on logoff events (4634 and 4647) that were matched to an earlier logon with the
        /// same session key; otherwise null.
        /// </summary>
        public string Duration { get; set; }
        /// <summary>
        /// Is 0 when the record had no ID, which makes BuildDedupKey fall back to the composite
        /// key.
        /// </summary>
        public long EventRecordID { get; set; }

        /// <summary>
        /// Between 0 and 100. RiskFlags lists the conditions that added to it, apart from the
        /// Status and SubStatus increments.
        /// </summary>
        public int RiskScore { get; set; }
        public List<string> RiskFlags { get; set; }

        /// <summary>
        /// Excluded from the JSON output. It is used only in memory for sorting, pairing and
        /// deduplication.
        /// </summary>
        [JsonIgnore]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime? TimestampUtcDate { get; set; }
    }
}
