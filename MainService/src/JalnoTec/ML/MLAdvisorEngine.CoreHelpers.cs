/*
 * Scores disk-cleanup candidates, checks passwords and measures network quality for the advisor
 * engine, and adds small async file helpers. BuildCleanerSnapshot sizes five fixed folders into a
 * JObject with timestampUtc and categories. BuildCleanerRecommendations reads that same shape from
 * both its history array and the current snapshot. Password checks read a snapshot of entries from
 * disk, apply local weakness rules and look up breach counts by SHA-1 range query, caching results
 * per hash under _cachePath and holding _contactGate around each network call.
 * BuildTimeOfDayProfile reads history items as the SpeedTestSample type that
 * BuildNetworkSampleFromPingAsync builds from pings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using datalib;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// Ranks each category of the current snapshot by its size, its growth and how often it was
        /// large over the last 14 days. Returns up to ten scored items plus a summary.
        /// </summary>
        private JObject BuildCleanerRecommendations(JArray history, JObject currentSnapshot)
        {
            var now = DateTime.UtcNow;
            // Maps category name to byte count, case-insensitively. A missing snapshot or
            // categories array yields an empty map, and then no items are produced.
            var currentByCategory = (currentSnapshot?["categories"] as JArray)?
                .OfType<JObject>()
                .ToDictionary(x => x.Value<string>("category") ?? "", x => x.Value<long?>("bytes") ?? 0L, StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            // Keeps only samples stamped within 14 days of now and sorts them oldest first, so
            // First and Last below are the ends of the window. Entries without a timestamp fall
            // back to DateTime.MinValue and are dropped.
            var relevantHistory = history
                .OfType<JObject>()
                .Where(h => (h.Value<DateTime?>("timestampUtc") ?? DateTime.MinValue).ToUniversalTime() >= now.AddDays(-14))
                .OrderBy(h => (h.Value<DateTime?>("timestampUtc") ?? DateTime.MinValue).ToUniversalTime())
                .ToList();

            var recommendations = new List<JObject>();
            foreach (var kv in currentByCategory)
            {
                var category = kv.Key;
                var nowBytes = kv.Value;
                var points = new List<(DateTime ts, long bytes)>();
                foreach (var h in relevantHistory)
                {
                    var ts = (h.Value<DateTime?>("timestampUtc") ?? DateTime.MinValue).ToUniversalTime();
                    // A sample that lacks this category, or has no categories array, counts as 0
                    // bytes instead of being skipped, so it still adds a point to the series.
                    var bytes = h["categories"]?
                        .OfType<JObject>()
                        .Where(c => string.Equals(c.Value<string>("category"), category, StringComparison.OrdinalIgnoreCase))
                        .Select(c => c.Value<long?>("bytes") ?? 0L)
                        .DefaultIfEmpty(0L)
                        .FirstOrDefault() ?? 0L;
                    points.Add((ts, bytes));
                }

                double growthPerDay = 0;
                int recurrence = 0;
                if (points.Count >= 2)
                {
                    var first = points.First();
                    var last = points.Last();
                    // Growth is the plain difference between the oldest and newest point divided
                    // by the span. The span is clamped to at least one day so close samples can't
                    // inflate the rate. Example: 100 MiB to 300 MiB over 4 days gives 50 MiB/day,
                    // while the same change within two hours gives 200 MiB/day. Shrinking yields a
                    // negative rate.
                    var days = Math.Max(1d, (last.ts - first.ts).TotalDays);
                    growthPerDay = (last.bytes - first.bytes) / days;
                    // Recurrence counts history points of at least 64 MiB. With fewer than two
                    // points, the current size alone decides it.
                    recurrence = points.Count(p => p.bytes >= 64L * 1024L * 1024L);
                }
                else if (nowBytes >= 64L * 1024L * 1024L)
                {
                    recurrence = 1;
                }

                // The score has three capped parts: size gives 1 point per 512 MiB up to 50,
                // growth 1 point per 20 MiB/day up to 30, and recurrence 4 points per large sample
                // up to 20. Example: 3 GiB now (6) plus 200 MiB/day (10) plus 5 large samples (20)
                // scores 36, which is medium.
                var score = 0.0;
                score += Math.Min(50, nowBytes / (512d * 1024 * 1024));
                // Negative growth is floored at 0 here, so shrinking categories lose no points,
                // but the raw negative rate is still reported.
                score += Math.Max(0, Math.Min(30, growthPerDay / (20d * 1024 * 1024)));
                score += Math.Min(20, recurrence * 4.0);
                var priority = score >= 55 ? "high" : score >= 30 ? "medium" : "low";

                // Categories under 20 MiB that aren't growing are forced to low, whatever their
                // recurrence score.
                if (nowBytes < 20L * 1024L * 1024L && growthPerDay <= 0)
                {
                    priority = "low";
                }

                // Categories that are empty, flat or shrinking, and never large, are left out
                // entirely.
                if (nowBytes == 0 && growthPerDay <= 0 && recurrence == 0)
                {
                    continue;
                }

                recommendations.Add(new JObject
                {
                    ["category"] = category,
                    ["priority"] = priority,
                    ["reclaimableBytes"] = nowBytes,
                    ["growthBytesPerDay"] = Math.Round(growthPerDay, 2),
                    ["recurrenceIn14d"] = recurrence,
                    ["action"] = nowBytes >= 200L * 1024L * 1024L ? "clean_now" : (growthPerDay > 0 ? "monitor_and_clean" : "monitor"),
                    ["score"] = Math.Round(score, 2)
                });
            }

            // Only the ten highest scores are returned. The summary total below sums every
            // category in the current snapshot, while the high count covers just the returned
            // items.
            var ranked = recommendations
                .OrderByDescending(i => i.Value<double?>("score") ?? 0)
                .Take(10)
                .ToList();

            return new JObject
            {
                ["summary"] = new JObject
                {
                    ["totalReclaimableBytes"] = currentByCategory.Values.Sum(),
                    ["highPriorityCount"] = ranked.Count(i => string.Equals(i.Value<string>("priority"), "high", StringComparison.OrdinalIgnoreCase)),
                    ["generatedFromSamples"] = relevantHistory.Count
                },
                ["items"] = new JArray(ranked)
            };
        }

        /// <summary>
        /// Measures five fixed locations into a snapshot stamped with the current UTC time. A
        /// folder that is missing or unreadable reports 0 bytes and 0 files rather than failing the
        /// snapshot.
        /// </summary>
        private JObject BuildCleanerSnapshot()
        {
            var targets = new[]
            {
                new { Name = "RecycleBin", Path = @"C:\$Recycle.Bin" },
                new { Name = "MemoryDumps", Path = @"C:\Windows\Minidump" },
                new { Name = "WindowsTemp", Path = @"C:\Windows\Temp" },
                new { Name = "UserTemp", Path = Path.GetTempPath() },
                new { Name = "WindowsErrorReports", Path = @"C:\ProgramData\Microsoft\Windows\WER" }
            };

            var categories = new JArray();
            foreach (var t in targets)
            {
                // Each location stops after 12000 files, so a very large folder reports a partial
                // size.
                var stats = GetDirectoryStatsLimited(t.Path, maxFiles: 12000);
                categories.Add(new JObject
                {
                    ["category"] = t.Name,
                    ["bytes"] = stats.bytes,
                    ["files"] = stats.files
                });
            }

            return new JObject
            {
                ["timestampUtc"] = DateTime.UtcNow,
                ["categories"] = categories
            };
        }

        /// <summary>
        /// Sums file sizes under path recursively and counts the files, stopping once maxFiles are
        /// counted. The inner catch skips a single file that vanished or can't be read. The outer
        /// catch ends the walk when enumeration itself throws and returns the totals gathered so
        /// far.
        /// </summary>
        private static (long bytes, int files) GetDirectoryStatsLimited(string path, int maxFiles)
        {
            if (!Directory.Exists(path))
            {
                return (0L, 0);
            }

            long total = 0;
            var count = 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        total += fi.Length;
                        count++;
                        if (count >= maxFiles)
                        {
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return (total, count);
        }

        private sealed class WerRow
        {
            public DateTime TimestampUtc;
            public DateTime CrashTimestampUtc;
            public string CrashTimestampSource;
            public string EventName;
            public string P1;
            public string P2;
            public string P3;
            public string P4;
            public string BucketId;
            public string CabId;
            public string AttachedFiles;
        }

        /// <summary>
        /// Returns the first candidate file that parses to a non-empty list, trying the service
        /// snapshot path before the copy under _mlPath. Missing or blank files, an empty list and
        /// any read or parse exception (logged as a warning) all move on to the next path. If none
        /// qualify, the result is an empty list, not null.
        /// </summary>
        private async Task<IReadOnlyList<PasswordEntry>> ReadPasswordSnapshotFromDiskAsync(CancellationToken ct)
        {
            var candidates = new[]
            {
                PasswordManagerData.PasswordManagerServiceSnapshotFile,
                Path.Combine(_mlPath, "passwordmanager_snapshot.json")
            };

            foreach (var path in candidates)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    var raw = await ReadTextAsync(path, ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    var entries = JsonConvert.DeserializeObject<List<PasswordEntry>>(raw) ?? new List<PasswordEntry>();
                    foreach (var entry in entries)
                    {
                        // Breach status is normalized before returning, so callers only see
                        // leaked, clean or unknown.
                        entry.BreachStatus = NormalizeBreachStatus(entry.BreachStatus);
                    }

                    if (entries.Count > 0)
                    {
                        return entries;
                    }
                }
                catch (Exception ex)
                {
                    Log("WARN", "Failed reading password snapshot at " + path, ex);
                }
            }

            return new List<PasswordEntry>();
        }

        /// <summary>
        /// Treats a password as weak in four cases: it is blank, it is shorter than 8 characters,
        /// it contains one of five common words or sequences anywhere (case-insensitively), or it
        /// uses fewer than three of four character classes. Example: abcdefg1 has lowercase and
        /// digits only, so it is weak; Abcdefg1 adds uppercase, reaches three classes and passes.
        /// </summary>
        private static bool IsWeakPassword(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            if (value.Length < 8)
            {
                return true;
            }

            if (Regex.IsMatch(value, @"password|qwerty|123456|welcome|admin", RegexOptions.IgnoreCase))
            {
                return true;
            }

            var diversity = 0;
            if (Regex.IsMatch(value, "[A-Z]"))
            {
                diversity++;
            }

            if (Regex.IsMatch(value, "[a-z]"))
            {
                diversity++;
            }

            if (Regex.IsMatch(value, "\\d"))
            {
                diversity++;
            }

            // Any character outside ASCII letters and digits counts as a symbol, including spaces
            // and accented letters.
            if (Regex.IsMatch(value, "[^a-zA-Z0-9]"))
            {
                diversity++;
            }

            return diversity < 3;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. Null is hashed as
        /// the empty string.
        /// </summary>
        private static string HashSha256(string input)
        {
            using (var sha = SHA256.Create())
            {
                var data = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                var sb = new StringBuilder(data.Length * 2);
                foreach (var b in data)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Matches case-insensitively onto the two known values. Null, empty or any other text
        /// becomes unknown.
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
        /// Returns how many times the password appears in the breach range service. Returns 0 for a
        /// blank password, a failed request or an unmatched hash. Only the first 5 hex characters
        /// of the SHA-1 are sent; the response lists suffixes for that prefix, and the remaining 35
        /// characters are matched locally. A cached entry for the full hash that is younger than 7
        /// days is returned without contacting the service.
        /// </summary>
        private async Task<int> GetPwnedCountAsync(string password, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                return 0;
            }

            var fullHash = HashSha1Upper(password);
            var prefix = fullHash.Substring(0, 5);
            var suffix = fullHash.Substring(5);

            var cachePath = Path.Combine(_cachePath, "password_breach_cache.json");
            JObject cache = null;
            // A broken or unreadable cache file is logged and ignored, so the lookup goes on to
            // the network. The cache then stays null, and a fresh object replaces the file on
            // write.
            try
            {
                if (File.Exists(cachePath))
                {
                    var cachedRaw = await ReadTextAsync(cachePath, ct).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(cachedRaw))
                    {
                        cache = JObject.Parse(cachedRaw);
                        var entry = cache[fullHash] as JObject;
                        if (entry != null)
                        {
                            var checkedAt = entry.Value<DateTime?>("checkedAt")?.ToUniversalTime();
                            var count = entry.Value<int?>("count") ?? 0;
                            if (checkedAt.HasValue && DateTime.UtcNow - checkedAt.Value < TimeSpan.FromDays(7))
                            {
                                return Math.Max(0, count);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("WARN", "Failed reading password breach cache", ex);
            }

            // _contactGate is awaited outside the try, so cancellation while waiting throws to the
            // caller. Once acquired, it is released in the finally on every path, including the
            // early returns.
            await _contactGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The base URL comes from the leakRangeUrl setting, defaulting to the public range
                // endpoint, with the prefix appended.
                using (var req = new HttpRequestMessage(HttpMethod.Get, Config.GetEnvironment.GetSetting("leakRangeUrl", "https://api.pwnedpasswords.com/range/") + prefix))
                {
                    // Add-Padding asks the service to pad the response with extra entries so its
                    // size reveals less. Padded entries carry a count of 0 and are matched like
                    // any other.
                    req.Headers.TryAddWithoutValidation("Add-Padding", "true");
                    using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        // A non-success status returns 0 without writing the cache, so the next
                        // call tries the service again.
                        if (!res.IsSuccessStatusCode)
                        {
                            Log("WARN", string.Format("HIBP range query failed with status {0}.", (int)res.StatusCode), null);
                            return 0;
                        }

                        var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Each line is SUFFIX:COUNT. Lines without a colon are skipped, and the
                        // first matching suffix ends the scan. A match whose count doesn't parse
                        // also ends it, leaving 0.
                        var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        var count = 0;
                        foreach (var line in lines)
                        {
                            var split = line.IndexOf(':');
                            if (split <= 0)
                            {
                                continue;
                            }

                            var hashSuffix = line.Substring(0, split).Trim();
                            if (!hashSuffix.Equals(suffix, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            int parsed;
                            if (!int.TryParse(line.Substring(split + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                            {
                                break;
                            }

                            count = Math.Max(0, parsed);
                            break;
                        }

                        // The result, including 0, is cached with a round-trip timestamp. A failed
                        // write is only logged, and the count is still returned.
                        try
                        {
                            cache = cache ?? new JObject();
                            cache[fullHash] = new JObject
                            {
                                ["count"] = count,
                                ["checkedAt"] = DateTime.UtcNow.ToString("o")
                            };
                            await WriteJsonAtomicAsync(cachePath, cache, ct).ConfigureAwait(false);
                        }
                        catch (Exception cacheEx)
                        {
                            Log("WARN", "Failed writing password breach cache", cacheEx);
                        }

                        return count;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the request, including cancellation after the gate was taken,
                // is logged and reported as 0.
                Log("WARN", "HIBP range query exception", ex);
                return 0;
            }
            finally
            {
                _contactGate.Release();
            }
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 uppercase hex characters, which the range
        /// lookup splits into 5 and 35.
        /// </summary>
        private static string HashSha1Upper(string input)
        {
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Groups speed samples into four local-time windows, averages ping, jitter, loss and
        /// server spread per window, then labels and ranks the windows. Items that don't convert to
        /// SpeedTestSample are skipped. All four windows always appear in the output; empty ones
        /// carry zeros and unknown.
        /// </summary>
        private static JObject BuildTimeOfDayProfile(JArray history)
        {
            var buckets = new Dictionary<string, List<SpeedTestSample>>(StringComparer.OrdinalIgnoreCase)
            {
                ["night"] = new List<SpeedTestSample>(),
                ["morning"] = new List<SpeedTestSample>(),
                ["afternoon"] = new List<SpeedTestSample>(),
                ["evening"] = new List<SpeedTestSample>()
            };

            foreach (var item in history.OfType<JObject>())
            {
                SpeedTestSample sample;
                try
                {
                    sample = item.ToObject<SpeedTestSample>();
                }
                catch
                {
                    continue;
                }

                // The bucket is chosen by local hour, so the same UTC samples can land in
                // different windows on machines in different time zones.
                var hour = sample.TimestampUtc.ToLocalTime().Hour;
                var label = GetTimeWindowLabel(hour);
                List<SpeedTestSample> bucket;
                if (buckets.TryGetValue(label, out bucket))
                {
                    bucket.Add(sample);
                }
            }

            var windows = new JArray();
            foreach (var kv in buckets)
            {
                if (kv.Value.Count == 0)
                {
                    windows.Add(new JObject
                    {
                        ["window"] = kv.Key,
                        ["samples"] = 0,
                        ["avgPingMs"] = 0,
                        ["avgJitterMs"] = 0,
                        ["avgPacketLoss"] = 0,
                        ["avgServerConsistencyMs"] = 0,
                        ["classification"] = "unknown"
                    });
                    continue;
                }

                var avgPing = kv.Value.Average(x => x.PingMs);
                var avgJitter = kv.Value.Average(x => x.JitterMs);
                var avgLoss = kv.Value.Average(x => x.PacketLoss);
                var avgConsistency = kv.Value.Average(x => x.ServerConsistencyMs);
                // Tiers are checked from strictest down, and all three limits of a tier must hold.
                // Example: averages of 60 ms ping, 10 ms jitter and 0.03 loss fail excellent on
                // ping but meet good.
                var classification = avgPing < 40 && avgJitter < 8 && avgLoss <= 0.02
                    ? "excellent"
                    : avgPing < 80 && avgJitter < 15 && avgLoss <= 0.05
                        ? "good"
                        : avgPing < 140 && avgJitter < 25 && avgLoss <= 0.1
                            ? "fair"
                            : "poor";

                windows.Add(new JObject
                {
                    ["window"] = kv.Key,
                    ["samples"] = kv.Value.Count,
                    ["avgPingMs"] = Math.Round(avgPing, 2),
                    ["avgJitterMs"] = Math.Round(avgJitter, 2),
                    ["avgPacketLoss"] = Math.Round(avgLoss, 4),
                    ["avgServerConsistencyMs"] = Math.Round(avgConsistency, 2),
                    ["classification"] = classification
                });
            }

            // Windows are ordered by cost, lowest first, where cost is ping plus twice the jitter
            // plus 300 times the loss plus the server spread. Example: 30 ms, 5 ms, 0.01 and 4 ms
            // cost 30 + 10 + 3 + 4 = 47. Empty windows cost 0 and sort first, so their zero
            // averages would otherwise win.
            var rankedWindows = windows
                .OfType<JObject>()
                .OrderBy(w => (w.Value<double?>("avgPingMs") ?? 9999d) + ((w.Value<double?>("avgJitterMs") ?? 9999d) * 2d) + ((w.Value<double?>("avgPacketLoss") ?? 1d) * 300d) + (w.Value<double?>("avgServerConsistencyMs") ?? 9999d))
                .ToList();
            // A window without samples is neither best nor worst.
            var best = rankedWindows.FirstOrDefault(w => w.Value<int>("samples") > 0)?["window"]?.ToString() ?? "unknown";
            var worst = rankedWindows.LastOrDefault(w => w.Value<int>("samples") > 0)?["window"]?.ToString() ?? "unknown";

            return new JObject
            {
                ["bestWindow"] = best,
                ["worstWindow"] = worst,
                ["windows"] = new JArray(rankedWindows)
            };
        }

        /// <summary>
        /// Maps hours 0–5 to night, 6–11 to morning and 12–17 to afternoon. Every other value,
        /// including out-of-range hours, is evening.
        /// </summary>
        private static string GetTimeWindowLabel(int hourLocal)
        {
            if (hourLocal >= 0 && hourLocal < 6)
            {
                return "night";
            }

            if (hourLocal >= 6 && hourLocal < 12)
            {
                return "morning";
            }

            if (hourLocal >= 12 && hourLocal < 18)
            {
                return "afternoon";
            }

            return "evening";
        }

        /// <summary>
        /// Sends four sequential pings, with a 1200 ms timeout, to each target in the pingTargets
        /// setting and condenses the replies into one classified sample. Timeouts, failed statuses
        /// and exceptions all count as sent but not received. Repeated target names share one
        /// result list but are pinged again.
        /// </summary>
        private async Task<SpeedTestSample> BuildNetworkSampleFromPingAsync(CancellationToken ct)
        {
            var targets = Config.GetEnvironment.GetSetting("pingTargets", "1.1.1.1,8.8.8.8").Split(',');
            var rtts = new List<long>();
            var perTarget = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
            var sent = 0;
            var recv = 0;

            using (var ping = new Ping())
            {
                foreach (var target in targets)
                {
                    if (!perTarget.ContainsKey(target))
                    {
                        perTarget[target] = new List<long>();
                    }

                    for (var i = 0; i < 4; i++)
                    {
                        sent++;
                        try
                        {
                            var reply = await ping.SendPingAsync(target, 1200).ConfigureAwait(false);
                            if (reply.Status == IPStatus.Success)
                            {
                                recv++;
                                rtts.Add(reply.RoundtripTime);
                                perTarget[target].Add(reply.RoundtripTime);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            var avgPing = rtts.Count == 0 ? 0 : rtts.Average();
            double jitter = 0;
            if (rtts.Count > 1)
            {
                var mean = rtts.Average();
                // Jitter is the population standard deviation of all round-trip times pooled
                // across targets. Example: 10, 20 and 30 ms give a mean of 20 and a jitter of
                // about 8.16 ms.
                jitter = Math.Sqrt(rtts.Select(v => Math.Pow(v - mean, 2)).Average());
            }

            // Loss is the unanswered share of all pings: 6 replies out of 8 gives 0.25. With no
            // replies at all, ping and jitter stay 0 but loss is 1, so the sample is poor.
            var loss = sent == 0 ? 1d : 1d - ((double)recv / sent);
            var targetMeans = perTarget.Values.Where(v => v.Count > 0).Select(v => v.Average()).ToList();
            // Server consistency is the gap between the fastest and slowest per-target average. It
            // needs at least two responding targets; otherwise it is 0.
            double serverConsistency = targetMeans.Count < 2 ? 0 : targetMeans.Max() - targetMeans.Min();

            // Unlike the time-of-day profile, excellent and good here also require a server spread
            // under 10 and 20 ms; fair and poor ignore it.
            var cls = avgPing < 40 && jitter < 8 && loss <= 0.02 && serverConsistency < 10 ? "excellent" :
                avgPing < 80 && jitter < 15 && loss <= 0.05 && serverConsistency < 20 ? "good" :
                avgPing < 140 && jitter < 25 && loss <= 0.1 ? "fair" : "poor";

            return new SpeedTestSample
            {
                TimestampUtc = DateTime.UtcNow,
                PingMs = Math.Round(avgPing, 2),
                JitterMs = Math.Round(jitter, 2),
                PacketLoss = Math.Round(loss, 4),
                ServerConsistencyMs = Math.Round(serverConsistency, 2),
                Classification = cls
            };
        }

        private sealed class KevItem
        {
            public string Vendor;
            public string Product;
        }

        private sealed class DriverChange
        {
            public string DeviceName;
            public string Provider;
            public string Version;
            public DateTime? DriverDate;
        }

        private sealed class SoftwareChange
        {
            public string DisplayName;
            public string Version;
            public string Publisher;
            public DateTime InstallDate;
        }

        private sealed partial class StartupItem
        {
            public string Scope;
            public string Name;
            public string Command;
            public string Location;
        }

        /// <summary>
        /// Runs the blocking read on the thread pool. The token is checked only before the read
        /// starts, not during it.
        /// </summary>
        private static Task<string> ReadTextAsync(string path, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return File.ReadAllText(path, Encoding.UTF8);
            }, ct);
        }

        /// <summary>
        /// Overwrites the whole file. Encoding.UTF8 writes a byte-order mark, which the UTF-8 read
        /// in ReadTextAsync strips again.
        /// </summary>
        private static Task WriteTextAsync(string path, string content, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                File.WriteAllText(path, content, Encoding.UTF8);
            }, ct);
        }
    }
}
