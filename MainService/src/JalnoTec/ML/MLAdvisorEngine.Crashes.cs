/*
 * Reads Windows Error Reporting event 1001 records from the Application log into WerRow objects
 * and provides the helpers that interpret them. Each record's Data elements become a name-to-value
 * map. Its crash time is refined from an attached dump file: the file's last write time first,
 * then a date in the file's name. P1 codes are normalised to hex or decimal text and looked up in
 * small name tables. Rows are grouped into incidents by dump path, or by event, code, bucket and
 * minute, and attached XML files are previewed for diagnostics; every helper splits the
 * attached-files text through GetAttachedFileTokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using logmanager;
using Newtonsoft.Json.Linq;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine
    {
        // ==================== WER 1001 → CRASHES ====================
        private List<WerRow> ReadWer1001Rows(TimeSpan window, int max)
        {
            // Any failure is logged, and the rows gathered up to that point are still returned.
            // The result is sorted newest CrashTimestampUtc first.
            var rows = new List<WerRow>();
            try
            {
                // The window is passed to the XPath timediff filter in milliseconds; for example,
                // a 7-day window gives 604800000.
                long ms = (long)window.TotalMilliseconds;
                var xpath = $"*[System[(EventID=1001) and TimeCreated[timediff(@SystemTime)<={ms}]]]";

                var q = new EventLogQuery("Application", PathType.LogName, xpath);
                using (var reader = new EventLogReader(q))
                {
                    EventRecord rec;
                    while ((rec = reader.ReadEvent()) != null)
                    {
                        // Stops after max rows in the order the reader yields them; sorting
                        // happens only after reading ends.
                        if (rows.Count >= max) break;
                        using (rec)
                        {
                            var xml = XDocument.Parse(rec.ToXml());
                            // A Data name that repeats, such as the empty name of unnamed Data
                            // elements, keeps its first value.
                            var map = xml.Descendants()
                                .Where(x => x.Name.LocalName == "Data")
                                .GroupBy(x => (string)x.Attribute("Name") ?? "", StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(g => g.Key, g => g.First().Value ?? "", StringComparer.OrdinalIgnoreCase);

                            // A record without TimeCreated is stamped with the current UTC time.
                            DateTime ts = (rec.TimeCreated ?? DateTime.UtcNow).ToUniversalTime();
                            string attachedFiles = map.TryGetValue("AttachedFiles", out var af) ? af : "";
                            // source records which rule produced the crash time: wer_event_time,
                            // dump_last_write_time or dump_filename_date.
                            var resolved = ResolveBestEffortCrashTimestampUtc(attachedFiles, ts, out var source);

                            rows.Add(new WerRow
                            {
                                TimestampUtc = ts,
                                CrashTimestampUtc = resolved,
                                CrashTimestampSource = source,
                                EventName = map.TryGetValue("EventName", out var n) ? n : "",
                                P1 = map.TryGetValue("P1", out var a) ? a : "",
                                P2 = map.TryGetValue("P2", out var b) ? b : "",
                                P3 = map.TryGetValue("P3", out var c) ? c : "",
                                P4 = map.TryGetValue("P4", out var d) ? d : "",
                                BucketId = map.TryGetValue("Bucket", out var e) ? e : "",
                                CabId = map.TryGetValue("CabId", out var f) ? f : "",
                                AttachedFiles = attachedFiles
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "Failed reading WER rows", ex);
            }

            return rows.OrderByDescending(x => x.CrashTimestampUtc).ToList();
        }

        /// <summary>
        /// For example, "0x0000000A" and "A" both give "0xA". Report codes are hex, so an
        /// all-digit value such as "116" gives "0x116".
        /// </summary>
        private static string NormalizeBugcheckCode(string raw)
        {
            // Blank or unparsable input gives an empty string.
            if (!TryParseCodeValue(raw, out ulong value))
                return "";
            return "0x" + value.ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike bugcheck codes, an all-digit value is read as decimal and loses leading zeros, so
        /// "0141" gives "141". An all-digit value too large for ulong is returned trimmed. Other
        /// hex text gives uppercase hex with a 0x prefix ("0x8d" gives "0x8D"), and anything else
        /// is returned trimmed and upper-cased.
        /// </summary>
        private static string NormalizeLiveKernelCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";

            var trimmed = raw.Trim();
            if (Regex.IsMatch(trimmed, "^[0-9]+$"))
            {
                if (ulong.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
                    return numeric.ToString(CultureInfo.InvariantCulture);
                return trimmed;
            }
            if (TryParseCodeValue(trimmed, out ulong hexValue))
            {
                return "0x" + hexValue.ToString("X", CultureInfo.InvariantCulture);
            }

            return trimmed.ToUpperInvariant();
        }

        /// <summary>
        /// Takes an optional 0x prefix in any case, or bare hex digits, and parses them as hex.
        /// Blank text, non-hex text, a bare "0x" and values over 64 bits give false with value 0.
        /// </summary>
        private static bool TryParseCodeValue(string raw, out ulong value)
        {
            value = 0UL;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var s = raw.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

            if (Regex.IsMatch(s, "^[0-9a-fA-F]+$"))
                return ulong.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);

            return false;
        }

        /// <summary>
        /// The key is upper-cased, so "0xa" and "0xA" both match. The keys are unpadded, as
        /// produced by NormalizeBugcheckCode, and codes not listed give UNKNOWN_BUGCHECK.
        /// </summary>
        private static string ResolveBugcheckName(string normalizedCode)
        {
            var key = (normalizedCode ?? "").ToUpperInvariant();

            switch (key)
            {
                case "0XA": return "IRQL_NOT_LESS_OR_EQUAL";
                case "0X1A": return "MEMORY_MANAGEMENT";
                case "0X3B": return "SYSTEM_SERVICE_EXCEPTION";
                case "0X7E": return "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED";
                case "0X50": return "PAGE_FAULT_IN_NONPAGED_AREA";
                case "0X9F": return "DRIVER_POWER_STATE_FAILURE";
                case "0XD1": return "DRIVER_IRQL_NOT_LESS_OR_EQUAL";
                case "0X116": return "VIDEO_TDR_FAILURE";
                case "0X117": return "VIDEO_TDR_TIMEOUT_DETECTED";
                case "0X124": return "WHEA_UNCORRECTABLE_ERROR";
                case "0X133": return "DPC_WATCHDOG_VIOLATION";
                case "0X139": return "KERNEL_SECURITY_CHECK_FAILURE";
                default: return "UNKNOWN_BUGCHECK";
            }
        }

        /// <summary>
        /// The keys are the decimal strings NormalizeLiveKernelCode produces for all-digit input;
        /// any other key gives UNKNOWN_LIVEKERNEL_CODE.
        /// </summary>
        private static string ResolveLiveKernelName(string normalizedCode)
        {
            var key = (normalizedCode ?? "").ToUpperInvariant();

            switch (key)
            {
                case "117": return "VIDEO_TDR_TIMEOUT_DETECTED";
                case "141": return "VIDEO_ENGINE_TIMEOUT_DETECTED";
                case "144": return "VIDEO_TDR_RECOVERY_CONTEXT";
                case "193": return "DXGKRNL_LIVEKERNEL_193";
                default: return "UNKNOWN_LIVEKERNEL_CODE";
            }
        }

        /// <summary>
        /// Uses the first token containing .dmp, or failing that the first containing memory, and
        /// passes it through TrimToLength with 260. No match gives an empty string.
        /// </summary>
        private static string ExtractDumpFileHint(string attachedFiles)
        {
            if (string.IsNullOrWhiteSpace(attachedFiles))
                return "";

            var tokens = GetAttachedFileTokens(attachedFiles);
            var dump = tokens.FirstOrDefault(x => x.IndexOf(".dmp", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(dump))
                return TrimToLength(dump, 260);

            var memoryDump = tokens.FirstOrDefault(x => x.IndexOf("memory", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(memoryDump))
                return TrimToLength(memoryDump, 260);

            return "";
        }

        private static bool IsCrashLikeEventName(string eventName)
        {
            return string.Equals(eventName, "BlueScreen", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(eventName, "LiveKernelEvent", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts distinct keys case-insensitively. Rows sharing a dump path, or sharing event
        /// name, code, bucket and minute, count once. Null rows all share the key "null" and count
        /// once together, and a null sequence counts 0.
        /// </summary>
        private static int CountUniqueCrashIncidents(IEnumerable<WerRow> rows)
        {
            var incidents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = 0;

            foreach (var row in rows ?? Enumerable.Empty<WerRow>())
            {
                var key = BuildCrashIncidentKey(row);
                if (incidents.Add(key))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// A dump path identifies the incident when one is present. Otherwise P1 is normalised
        /// according to the event type; for example, a BlueScreen row with P1 "00000116" and bucket
        /// B gives BlueScreen|0x116|B| followed by the crash minute as yyyyMMddHHmm.
        /// </summary>
        private static string BuildCrashIncidentKey(WerRow row)
        {
            if (row == null)
                return "null";

            string eventName = row.EventName ?? "";
            string dumpPath = NormalizeFilesystemPath(ExtractDumpFileHint(row.AttachedFiles));
            if (!string.IsNullOrWhiteSpace(dumpPath))
                return eventName + "|dump|" + dumpPath;

            string code = string.Equals(eventName, "BlueScreen", StringComparison.OrdinalIgnoreCase)
                ? NormalizeBugcheckCode(row.P1)
                : NormalizeLiveKernelCode(row.P1);

            string minute = row.CrashTimestampUtc.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
            string bucket = row.BucketId ?? "";
            return eventName + "|" + code + "|" + bucket + "|" + minute;
        }

        /// <summary>
        /// Collects at most maxFiles previews of attached files whose token contains .xml, walking
        /// rows newest crash first. Paths already seen (case-insensitively), missing files, blank
        /// previews and files that throw while being read are skipped. Each entry records the
        /// source event, path, size, last write time and a SafeReadPreview result with a limit of
        /// 2500.
        /// </summary>
        private static JArray BuildEmbeddedXmlDiagnostics(IEnumerable<WerRow> rows, int maxFiles)
        {
            var results = new JArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows
                     .Where(r => r != null)
                     .OrderByDescending(r => r.CrashTimestampUtc)
                     .ToList())
            {
                // The limit is checked both per row and per token, so the array never grows past
                // maxFiles.
                if (results.Count >= maxFiles)
                    break;

                var tokens = GetAttachedFileTokens(row.AttachedFiles);
                foreach (var token in tokens)
                {
                    if (results.Count >= maxFiles)
                        break;

                    if (token.IndexOf(".xml", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    string path = NormalizeFilesystemPath(token);
                    // A path is marked as seen before its existence is checked, so a missing path
                    // is not tried again for later rows.
                    if (string.IsNullOrWhiteSpace(path) || !seen.Add(path))
                        continue;

                    try
                    {
                        if (!File.Exists(path))
                            continue;

                        var fi = new FileInfo(path);
                        var preview = SafeReadPreview(path, 2500);
                        if (string.IsNullOrWhiteSpace(preview))
                            continue;

                        results.Add(new JObject
                        {
                            ["sourceEventName"] = row.EventName ?? "",
                            ["sourceEventTimestampUtc"] = row.TimestampUtc.ToString("o"),
                            ["path"] = path,
                            ["sizeBytes"] = fi.Length,
                            ["lastWriteUtc"] = fi.LastWriteTimeUtc.ToString("o"),
                            ["preview"] = preview
                        });
                    }
                    catch
                    {
                        // ignore unreadable diagnostics
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Starts from the WER event time with source wer_event_time. For the first .dmp token, the
        /// file's last write time wins if the file exists and its year is 2000 or later. Otherwise
        /// a date parsed from the dump file name is combined with the event's local time of day.
        /// With no .dmp token, or a name that does not parse, the event time is returned unchanged.
        /// </summary>
        private static DateTime ResolveBestEffortCrashTimestampUtc(string attachedFiles, DateTime fallbackWerTimeUtc, out string source)
        {
            source = "wer_event_time";

            var attached = GetAttachedFileTokens(attachedFiles);

            var dumpCandidate = attached.FirstOrDefault(x =>
                x.IndexOf(".dmp", StringComparison.OrdinalIgnoreCase) >= 0);

            if (string.IsNullOrWhiteSpace(dumpCandidate))
                return fallbackWerTimeUtc;

            string normalizedDumpPath = NormalizeFilesystemPath(dumpCandidate);

            try
            {
                if (!string.IsNullOrWhiteSpace(normalizedDumpPath) && File.Exists(normalizedDumpPath))
                {
                    var fi = new FileInfo(normalizedDumpPath);
                    var lastWriteUtc = fi.LastWriteTimeUtc;

                    if (lastWriteUtc.Year >= 2000)
                    {
                        source = "dump_last_write_time";
                        return lastWriteUtc;
                    }
                }
            }
            catch
            {
                // ignore and try filename reconstruction
            }

            // Reached when the dump file is missing, cannot be read, or was last written before
            // the year 2000.
            if (TryParseMinidumpDateFromPath(normalizedDumpPath, out DateTime dumpLocalDate))
            {
                var werLocal = fallbackWerTimeUtc.ToLocalTime();

                // The date comes from the file name and the time of day from the WER event, both
                // in local time; an event at 13:20:07 local gives 13:20:07 on the file-name date,
                // then converted to UTC.
                DateTime reconstructedLocal = new DateTime(
                    dumpLocalDate.Year,
                    dumpLocalDate.Month,
                    dumpLocalDate.Day,
                    werLocal.Hour,
                    werLocal.Minute,
                    werLocal.Second,
                    werLocal.Millisecond,
                    DateTimeKind.Local);

                source = "dump_filename_date";
                return reconstructedLocal.ToUniversalTime();
            }

            return fallbackWerTimeUtc;
        }

        /// <summary>
        /// The name must be six digits (two each for month, day and year), a hyphen, one to six
        /// digits, a hyphen, two digits and .dmp. Years 70 to 99 map to 19xx and 00 to 69 map to
        /// 20xx. An impossible month or day such as 13 makes the DateTime constructor throw, giving
        /// false.
        /// </summary>
        private static bool TryParseMinidumpDateFromPath(string path, out DateTime localDate)
        {
            localDate = default(DateTime);

            if (string.IsNullOrWhiteSpace(path))
                return false;

            var fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
                return false;
            
            var m = Regex.Match(
                fileName,
                @"^(?<mm>\d{2})(?<dd>\d{2})(?<yy>\d{2})-\d{1,6}-\d{2}\.dmp$",
                RegexOptions.IgnoreCase);

            if (!m.Success)
                return false;

            int mm;
            if (!int.TryParse(m.Groups["mm"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out mm))
                return false;

            int dd;
            if (!int.TryParse(m.Groups["dd"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out dd))
                return false;

            int yy;
            if (!int.TryParse(m.Groups["yy"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out yy))
                return false;

            int year = yy >= 70 ? (1900 + yy) : (2000 + yy);

            try
            {
                localDate = new DateTime(year, mm, dd, 0, 0, 0, DateTimeKind.Local);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Splits on CR, LF, semicolon and tab, trims each piece and drops empty ones. Spaces
        /// inside a token are kept, so a path containing spaces stays whole. Null or blank input
        /// gives an empty list.
        /// </summary>
        private static List<string> GetAttachedFileTokens(string attachedFiles)
        {
            if (string.IsNullOrWhiteSpace(attachedFiles))
                return new List<string>();

            return attachedFiles
                .Split(new[] { '\r', '\n', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
        }
    }
}
