/*
 * Four collectors gather the health, cleaner, password and network sections, and each returns a
 * JObject stamped with generatedAt. The health and network collectors append a sample to a JSON
 * history file under _statePath, trim it, rewrite it with WriteJsonAtomicAsync, and then derive a
 * trend or time-of-day profile from that history. The cleaner collector rescans only when its last
 * snapshot is older than six hours or the run is a boot run. The password collector builds a reuse
 * graph from matching hashes and rechecks up to eight distinct plaintexts for breaches before
 * scoring each node.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// Scores health as 100 minus weighted load, clamped at 0. For example, cpu 50, ram 60,
        /// disk 70, startup 10, crashes 2 and no cleaner signals give 12 + 12.6 + 11.9 + 15 + 6 + 8
        /// = 65.5, so the score is 34.5.
        /// </summary>
        private async Task<JObject> CollectSystemHealthAsync(RunMode mode, CancellationToken ct)
        {
            // The synchronous probes run on the thread pool so the caller is not blocked, and ct
            // can cancel the task before it starts.
            var sample = await Task.Run(() =>
            {
                double cpu = GetCpuLoadPercent();
                double ram = GetRamLoadPercent();
                double disk = GetDiskLoadPercent();

                // The WER read spans 45 days and at most 2500 rows, but only crash-like rows from
                // the last 7 days are counted.
                DateTime crashCutoffUtc = DateTime.UtcNow.AddDays(-7);
                int crashes = CountUniqueCrashIncidents(
                    ReadWer1001Rows(TimeSpan.FromDays(45), 2500)
                    .Where(x => IsCrashLikeEventName(x.EventName) && x.CrashTimestampUtc >= crashCutoffUtc)
                    .ToList());

                int startup = GetStartupCountSafe();
                int cleanerSignals = GetCleanerSignalCountLastDays(7);
                // Zero signals add 8 points of penalty, one or two signals add 3, and three or
                // more add nothing.
                double cleanerDebt = cleanerSignals == 0 ? 8 : cleanerSignals < 3 ? 3 : 0; // cleaned recently -> lower load

                double score = Math.Max(0, 100 - (cpu * 0.24 + ram * 0.21 + disk * 0.17 + startup * 1.5 + crashes * 3 + cleanerDebt));
                return new HealthSample
                {
                    TimestampUtc = DateTime.UtcNow,
                    Cpu = cpu,
                    Ram = ram,
                    Disk = disk,
                    CrashFrequency7d = crashes,
                    StartupPressure = startup,
                    CleanerSignals7d = cleanerSignals,
                    HealthScore = Math.Round(score, 2)
                };
            }, ct).ConfigureAwait(false);

            // The 40 passed here bounds the startup item list, and the context section reports its
            // actual count.
            var startupItems = await Task.Run(() => GetStartupItemsSafe(40), ct).ConfigureAwait(false);

            string historyPath = Path.Combine(_statePath, "system_health_history.json");
            var hist = await ReadJsonArraySafeAsync(historyPath, ct).ConfigureAwait(false);
            hist.Add(JObject.FromObject(sample));
            // The new sample is added before trimming, so the history is capped at 720 entries
            // including this run.
            TrimArray(hist, 720);
            await WriteJsonAtomicAsync(historyPath, hist, ct).ConfigureAwait(false);

            double predicted = sample.HealthScore;
            string trend = "stable";
            // The trend needs at least 5 stored samples. The slope uses only the oldest and newest
            // entries, not a fit. For example, 80 falling to 70 over 10 days gives -1 per day, so
            // a current 70 forecasts 63 and is labelled declining.
            if (hist.Count >= 5)
            {
                var first = hist.First.ToObject<HealthSample>();
                var last = hist.Last.ToObject<HealthSample>();
                // The one-day floor stops samples taken close together from producing a huge
                // slope.
                double days = Math.Max(1, (last.TimestampUtc - first.TimestampUtc).TotalDays);
                double slopePerDay = (last.HealthScore - first.HealthScore) / days;
                predicted = Math.Round(Math.Max(0, Math.Min(100, sample.HealthScore + slopePerDay * 7)), 2);
                trend = slopePerDay > 0.3 ? "improving" : slopePerDay < -0.3 ? "declining" : "stable";
            }

            return new JObject
            {
                ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                ["current"] = JObject.FromObject(sample),
                ["forecast"] = new JObject
                {
                    ["trend"] = trend,
                    ["predictedHealthScoreIn7Days"] = predicted
                },
                ["context"] = new JObject
                {
                    ["cpu"] = sample.Cpu,
                    ["ram"] = sample.Ram,
                    ["disk"] = sample.Disk,
                    ["startupPressure"] = sample.StartupPressure,
                    ["startupItemsCount"] = startupItems.Count,
                    ["startupItems"] = JArray.FromObject(startupItems),
                    ["crashFrequency7d"] = sample.CrashFrequency7d,
                    ["cleanerSignals7d"] = sample.CleanerSignals7d
                }
            };
        }

        /// <summary>
        /// Builds cleaner recommendations from the category history and the current snapshot, which
        /// is either fresh or reused.
        /// </summary>
        private async Task<JObject> CollectSmartCleanerAsync(RunMode mode, CancellationToken ct)
        {
            string historyPath = Path.Combine(_statePath, "cleaner_category_history.json");
            var hist = await ReadJsonArraySafeAsync(historyPath, ct).ConfigureAwait(false);

            // Not every tick should re-scan disk: every 6 hours unless boot mode.
            JObject last = hist.Last as JObject;
            JObject currentSnapshot;
            // A missing last entry means the history is empty, so the first run always scans.
            if (last == null || DateTime.UtcNow - last.Value<DateTime>("timestampUtc") > TimeSpan.FromHours(6) || mode == RunMode.Boot)
            {
                currentSnapshot = await Task.Run(() => BuildCleanerSnapshot(), ct).ConfigureAwait(false);
                hist.Add(currentSnapshot);
                TrimArray(hist, 400);
                await WriteJsonAtomicAsync(historyPath, hist, ct).ConfigureAwait(false);
            }
            else
            {
                // The cached snapshot is reused and the file is not rewritten. Either way, hist
                // already holds the snapshot that BuildCleanerRecommendations receives.
                currentSnapshot = last;
            }

            var recs = BuildCleanerRecommendations(hist, currentSnapshot);

            return new JObject
            {
                ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                ["snapshot"] = currentSnapshot,
                ["recommendations"] = recs
            };
        }

        private async Task<JObject> CollectPasswordRiskAsync(RunMode mode, CancellationToken ct)
        {
            IReadOnlyList<PasswordEntry> entries;
            // A registered provider takes precedence, and the disk snapshot is used only when no
            // provider is set.
            if (PasswordProviderAsync != null)
                entries = await PasswordProviderAsync.Invoke(ct).ConfigureAwait(false);
            else
                entries = await ReadPasswordSnapshotFromDiskAsync(ct).ConfigureAwait(false);

            if (entries == null || entries.Count == 0)
            {
                return new JObject
                {
                    ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                    ["status"] = "insufficient_data",
                    ["message"] = "Need at least 1 password entry in ProgramData snapshot (url + password_hash or breach_status)."
                };
            }

            var nodes = new JArray();
            var hashGroups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            var indexPasswords = new Dictionary<int, string>();

            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // Values made only of asterisks are treated as masked, not as plaintext, so they
                // are not checked for weakness, hashed or sent for breach lookup.
                bool hasPlain = !string.IsNullOrWhiteSpace(e.Password) && !Regex.IsMatch(e.Password, "^\\*+$");
                bool weak = hasPlain && IsWeakPassword(e.Password);
                // A supplied PasswordHash wins over hashing the plaintext. Entries share a reuse
                // group only when their hash strings match exactly, so stored and computed hashes
                // group together only if they share a format.
                string hash = !string.IsNullOrWhiteSpace(e.PasswordHash)
                    ? e.PasswordHash
                    : hasPlain ? HashSha256(e.Password) : string.Empty;

                // Keys are entry indices, and these match node indices because exactly one node is
                // added per entry.
                if (hasPlain) indexPasswords[i] = e.Password;
                if (!string.IsNullOrEmpty(hash))
                {
                    if (!hashGroups.TryGetValue(hash, out var g)) { g = new List<int>(); hashGroups[hash] = g; }
                    g.Add(i);
                }

                // Initial scoring gives 35 for a weak password, and breachedCount is 1 only when
                // the snapshot itself says leaked.
                nodes.Add(new JObject
                {
                    ["id"] = i.ToString(CultureInfo.InvariantCulture),
                    ["title"] = e.Title ?? $"Entry-{i + 1}",
                    ["url"] = e.Url ?? "",
                    ["weak"] = weak,
                    ["breachedCount"] = string.Equals(e.BreachStatus, "leaked", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                    ["breachStatus"] = NormalizeBreachStatus(e.BreachStatus),
                    ["riskScore"] = weak ? 35 : 0
                });
            }

            // Stops when no entry gave a hash or plaintext and every normalized status is unknown,
            // since there is nothing to graph or check.
            if (nodes.Count == 0 || (hashGroups.Count == 0 && indexPasswords.Count == 0 && nodes.All(n => n.Value<string>("breachStatus") == "unknown")))
            {
                return new JObject
                {
                    ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                    ["status"] = "insufficient_data",
                    ["message"] = "Entries exist but none had password_hash/plaintext/breach_status. Reuse analysis needs at least 2 entries with matching password_hash."
                };
            }

            var edges = new JArray();
            // Every pair inside a shared-hash group becomes one edge, so a group of 3 entries
            // gives the edges 0-1, 0-2 and 1-2, and a group of n gives n(n-1)/2.
            foreach (var by in hashGroups.Where(g => g.Value.Count > 1))
            {
                var group = by.Value;
                for (int x = 0; x < group.Count; x++)
                {
                    for (int y = x + 1; y < group.Count; y++)
                        edges.Add(new JObject { ["from"] = group[x].ToString(), ["to"] = group[y].ToString(), ["relation"] = "password_reuse" });
                }
            }

            // Rate-limit-friendly breach checks (max 8 distinct plaintext entries, 250ms delay between checks)
            var uniqueWeakOrUsed = indexPasswords.Values.Distinct(StringComparer.Ordinal).Take(8).ToList();
            // Maps each checked plaintext to the count returned by GetPwnedCountAsync. Plaintexts
            // beyond the first eight distinct ones get no entry and keep their snapshot status.
            var breachMap = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var pwd in uniqueWeakOrUsed)
            {
                breachMap[pwd] = await GetPwnedCountAsync(pwd, ct).ConfigureAwait(false);
                // The pause also follows the last check, and a cancelled ct ends the delay with an
                // exception.
                await Task.Delay(250, ct).ConfigureAwait(false);
            }

            // Only entries whose plaintext was actually checked are updated here.
            for (int i = 0; i < entries.Count; i++)
            {
                if (indexPasswords.TryGetValue(i, out var pwd) && breachMap.TryGetValue(pwd, out var pwned))
                {
                    var n = (JObject)nodes[i];
                    if (pwned > 0)
                    {
                        n["breachedCount"] = pwned;
                        n["breachStatus"] = "leaked";
                    }
                    else if (n.Value<string>("breachStatus") == "unknown")
                    {
                        // A zero count only turns unknown into clean, so a status already set by
                        // the snapshot, such as leaked, is kept.
                        n["breachStatus"] = "clean";
                    }
                }
            }

            // Leaked nodes gain 30 on top of any weak score, so weak and leaked gives 65, leaked
            // alone gives 30, and the result is capped at 100.
            foreach (var n in nodes.OfType<JObject>())
            {
                if (n.Value<string>("breachStatus") == "leaked")
                    n["riskScore"] = Math.Min(100, n.Value<int>("riskScore") + 30);
            }

            // breachedPasswords counts a node if either its count is positive or its status is
            // leaked, so snapshot-only leaks are included.
            return new JObject
            {
                ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                ["summary"] = new JObject
                {
                    ["totalEntries"] = entries.Count,
                    ["reuseEdges"] = edges.Count,
                    ["weakPasswords"] = nodes.Count(n => n.Value<bool>("weak")),
                    ["breachedPasswords"] = nodes.Count(n => n.Value<int>("breachedCount") > 0 || string.Equals(n.Value<string>("breachStatus"), "leaked", StringComparison.OrdinalIgnoreCase))
                },
                ["graph"] = new JObject
                {
                    ["nodes"] = nodes,
                    ["edges"] = edges
                }
            };
        }

        /// <summary>
        /// Uses the speed-test provider when one is set and otherwise falls back to a ping-based
        /// sample.
        /// </summary>
        private async Task<JObject> CollectNetworkQualityAsync(RunMode mode, CancellationToken ct)
        {
            SpeedTestSample sample;
            if (SpeedTestProviderAsync != null)
                sample = await SpeedTestProviderAsync.Invoke(ct).ConfigureAwait(false);
            else
                sample = await BuildNetworkSampleFromPingAsync(ct).ConfigureAwait(false);

            string historyPath = Path.Combine(_statePath, "network_quality_history.json");
            var hist = await ReadJsonArraySafeAsync(historyPath, ct).ConfigureAwait(false);
            hist.Add(JObject.FromObject(sample));
            // The 720-entry cap applies after the new sample is appended.
            TrimArray(hist, 720);
            await WriteJsonAtomicAsync(historyPath, hist, ct).ConfigureAwait(false);

            // The profile is built from the whole trimmed history, including the sample just
            // taken.
            var profile = BuildTimeOfDayProfile(hist);

            return new JObject
            {
                ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                ["current"] = JObject.FromObject(sample),
                ["timeOfDayCongestionProfile"] = profile
            };
        }
    }
}
