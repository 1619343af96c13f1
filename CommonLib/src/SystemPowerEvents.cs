/*
 * Reads power-related events from the Windows System log for the past seven days, turns each into
 * an anonymous record, drops duplicates and returns them as indented JSON ordered by UTC
 * timestamp, newest first. GetSystemEvents drives the work: BuildSystemQuery builds an XPath
 * filter on time and the monitored IDs, and the reader walks matches in reverse up to a cap. Each
 * kept record gets a label from GetEventType, a one-line text from BuildMessageSummary and per-ID
 * fields from ParseEventData via ReadXmlData. EventIDsToMonitor is shared by the query and the
 * in-loop check, so the two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Xml;
using logmanager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace CommonLib
{
    public static class SystemPowerEvents
    {
        /// <summary>
        /// Adding an ID here widens both the query and the loop filter, but GetEventType returns
        /// "Unknown Event" and ParseEventData returns an empty object unless they also get a
        /// matching case.
        /// </summary>
        private static readonly HashSet<long> EventIDsToMonitor = new HashSet<long>()
        {
            41,     // Kernel-Power (unexpected reboot/power loss)
            6008,   // Unexpected shutdown detection
            1001,   // BugCheck (blue screen event)
            1074,   // Clean shutdown/restart initiated
        };

        private static readonly TimeSpan LookbackWindow = TimeSpan.FromDays(7);
        /// <summary>
        /// Caps records read, not records kept: readCount rises before the ID check, so skipped
        /// records still use up the budget.
        /// </summary>
        private const int MaxEventsPerRun = 900;

        public static string GetSystemEvents()
        {
            var records = new List<object>();
            // Kept in UTC because the XPath compares against SystemTime, which the event log
            // stores in UTC.
            var cutoffUtc = DateTime.UtcNow.Subtract(LookbackWindow);

            try
            {
                var query = BuildSystemQuery(cutoffUtc);

                using (var reader = new EventLogReader(query))
                {
                    EventRecord record;
                    var readCount = 0;

                    // Ends at the cap or when ReadEvent returns null at the end of the matches;
                    // with the reverse query the cap keeps the newest 900.
                    while (readCount < MaxEventsPerRun && (record = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed as soon as its fields are copied, including when
                        // it is skipped by continue.
                        using (record)
                        {
                            readCount++;

                            // Also enforced here, so a record the query lets through outside the
                            // set is skipped rather than labelled.
                            if (!EventIDsToMonitor.Contains(record.Id))
                            {
                                continue;
                            }

                            // A record without TimeCreated takes the current local time, so it
                            // sorts as the newest entry.
                            var localTime = record.TimeCreated ?? DateTime.Now;
                            var utcTime = localTime.ToUniversalTime();

                            // EventRecordId falls back to 0, which sends the record to the
                            // composite dedup key below; Timestamp and TimestampLocal hold the
                            // same local string.
                            records.Add(new
                            {
                                EventRecordId = record.RecordId ?? 0,
                                EventID = record.Id,
                                EventType = GetEventType(record.Id),
                                ProviderName = record.ProviderName ?? "",
                                LevelDisplayName = record.LevelDisplayName ?? "",
                                MachineName = record.MachineName ?? "",
                                Timestamp = localTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                TimestampLocal = localTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                TimestampUtc = utcTime.ToString("o", CultureInfo.InvariantCulture),
                                MessageSummary = BuildMessageSummary(record),
                                EventSpecificData = ParseEventData(record),
                                DataVersion = "v2"
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Records gathered before the failure are kept and still deduped, sorted and
                // returned.
                LogError("GetSystemEvents", ex);
            }

            // Key is "record:512" for record ID 512; with no positive ID it becomes
            // "EventID|TimestampUtc|ProviderName", e.g. "6008|…Z|EventLog", and only the first
            // item in each group survives.
            var dedupedOrdered = records
                .GroupBy(e =>
                {
                    // The items are typed as object, so their properties are read by name through
                    // a JObject.
                    var data = JObjectFromAnonymous(e);

                    long recordId = data.Value<long?>("EventRecordId") ?? 0;
                    if (recordId > 0)
                    {
                        return "record:" + recordId.ToString(CultureInfo.InvariantCulture);
                    }

                    return data.Value<int?>("EventID").GetValueOrDefault() + "|"
                        + (data.Value<string>("TimestampUtc") ?? "") + "|"
                        + (data.Value<string>("ProviderName") ?? "");
                })
                .Select(g => g.First())
                .OrderByDescending(e => JObjectFromAnonymous(e).Value<string>("TimestampUtc"))
                .ToList();

            logmanager.Logfunctions.Log(
                "DEBUG",
                "GetSystemEvents finished collecting data. Events=" + dedupedOrdered.Count,
                ConsoleColor.White);

            // No events, or a failure before any were read, gives an empty JSON array.
            return JsonConvert.SerializeObject(dedupedOrdered, Newtonsoft.Json.Formatting.Indented);
        }

        private static EventLogQuery BuildSystemQuery(DateTime cutoffUtc)
        {
            // Produces "EventID=41 or EventID=1001 or EventID=1074 or EventID=6008", sorted so the
            // query text is stable.
            string eventIdFilter = string.Join(
                " or ",
                EventIDsToMonitor.OrderBy(x => x).Select(x => "EventID=" + x.ToString(CultureInfo.InvariantCulture)));

            string timeFilter = "TimeCreated[@SystemTime>='" + cutoffUtc.ToString("o", CultureInfo.InvariantCulture) + "']";
            string xpath = "*[System[" + timeFilter + " and (" + eventIdFilter + ")]]";

            // ReverseDirection yields newest first, which is what lets the read cap drop only the
            // oldest events.
            return new EventLogQuery("System", PathType.LogName, xpath)
            {
                ReverseDirection = true,
                TolerateQueryErrors = true
            };
        }

        /// <summary>
        /// Labels for the IDs in EventIDsToMonitor; any other ID gets "Unknown Event".
        /// </summary>
        private static string GetEventType(long eventId)
        {
            switch (eventId)
            {
                case 41:
                    return "Power Failure";
                case 6008:
                    return "Unexpected Shutdown";
                case 1001:
                    return "System Crash";
                case 1074:
                    return "Clean Shutdown/Restart";
                default:
                    return "Unknown Event";
            }
        }

        /// <summary>
        /// Loads the record's XML and picks named Data elements, returning a differently shaped
        /// object per event ID; unknown IDs and any parsing error give an empty object, so
        /// EventSpecificData is never null.
        /// </summary>
        private static object ParseEventData(EventRecord eventRecord)
        {
            try
            {
                var eventDoc = new XmlDocument();
                eventDoc.LoadXml(eventRecord.ToXml());
                var nsmgr = new XmlNamespaceManager(eventDoc.NameTable);
                // Event XML uses this default namespace, so the XPath needs a prefix for it or no
                // Data element would match.
                nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/win/2004/08/events/event");

                // Kernel-Power 41 names its fields, so they are read by name; ScenarioInstanceId
                // comes from CsEntryScenarioInstanceIdV2.
                if (eventRecord.Id == 41)
                {
                    return new
                    {
                        BugcheckCode = ReadXmlData(eventDoc, nsmgr, "BugcheckCode"),
                        BugcheckParameter1 = ReadXmlData(eventDoc, nsmgr, "BugcheckParameter1"),
                        BugcheckParameter2 = ReadXmlData(eventDoc, nsmgr, "BugcheckParameter2"),
                        BugcheckParameter3 = ReadXmlData(eventDoc, nsmgr, "BugcheckParameter3"),
                        BugcheckParameter4 = ReadXmlData(eventDoc, nsmgr, "BugcheckParameter4"),
                        SleepInProgress = ReadXmlData(eventDoc, nsmgr, "SleepInProgress"),
                        PowerButtonTimestamp = ReadXmlData(eventDoc, nsmgr, "PowerButtonTimestamp"),
                        ScenarioInstanceId = ReadXmlData(eventDoc, nsmgr, "CsEntryScenarioInstanceIdV2")
                    };
                }

                // These IDs carry positional data, so fields are read by param number.
                if (eventRecord.Id == 1001)
                {
                    return new
                    {
                        ImageName = ReadXmlData(eventDoc, nsmgr, "param1"),
                        OffsetInImage = ReadXmlData(eventDoc, nsmgr, "param2"),
                        BugCheckCode = ReadXmlData(eventDoc, nsmgr, "param3"),
                        CodePaths = ReadXmlData(eventDoc, nsmgr, "param4")
                    };
                }

                if (eventRecord.Id == 1074)
                {
                    return new
                    {
                        Process = ReadXmlData(eventDoc, nsmgr, "param1"),
                        Reason = ReadXmlData(eventDoc, nsmgr, "param3"),
                        ShutdownType = ReadXmlData(eventDoc, nsmgr, "param5"),
                        Comment = ReadXmlData(eventDoc, nsmgr, "param6"),
                        User = ReadXmlData(eventDoc, nsmgr, "param7"),
                        StopProcess = ReadXmlData(eventDoc, nsmgr, "param7")
                    };
                }

                if (eventRecord.Id == 6008)
                {
                    return new
                    {
                        UnexpectedShutdownTimestamp = ReadXmlData(eventDoc, nsmgr, "param1"),
                        BootDelta = ReadXmlData(eventDoc, nsmgr, "param2")
                    };
                }

                return new { };
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the record is still emitted with empty
                // event data.
                logmanager.Logfunctions.Log("WARN", $"ParseEventData failed for EventID={eventRecord.Id}: {ex.Message}", ConsoleColor.White);
                return new { };
            }
        }

        /// <summary>
        /// Returns the text of the first Data element anywhere in the document whose Name matches,
        /// or "" when there is none; fieldName is placed into the XPath as is.
        /// </summary>
        private static string ReadXmlData(XmlDocument doc, XmlNamespaceManager nsmgr, string fieldName)
        {
            var dataNode = doc.SelectSingleNode($"//ns:Data[@Name='{fieldName}']", nsmgr);
            return dataNode?.InnerText ?? "";
        }

        /// <summary>
        /// Flattens the rendered message to one line and cuts it to 320 characters, so a
        /// 500-character message keeps its first 320; any exception or blank message yields "".
        /// </summary>
        private static string BuildMessageSummary(EventRecord eventRecord)
        {
            try
            {
                var message = eventRecord.FormatDescription() ?? "";
                if (string.IsNullOrWhiteSpace(message))
                {
                    return "";
                }

                var compact = message.Replace("\r", " ").Replace("\n", " ").Trim();
                return compact.Length > 320 ? compact.Substring(0, 320) : compact;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Serialises the object's public properties, which gives the dedup and sort steps
        /// name-based access.
        /// </summary>
        private static JObject JObjectFromAnonymous(object value)
        {
            return JObject.FromObject(value);
        }

        /// <summary>
        /// Writes the message at ERROR and the stack traces at DEBUG; only the first level of inner
        /// exception is logged.
        /// </summary>
        private static void LogError(string functionName, Exception ex)
        {
            logmanager.Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}", ConsoleColor.White);
            logmanager.Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);

            if (ex.InnerException != null)
            {
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                logmanager.Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
            }
        }
    }
}
