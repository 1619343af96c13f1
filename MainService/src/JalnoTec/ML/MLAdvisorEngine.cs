/*
 * Runs a fixed sequence of diagnostic modules (crash analysis, update risk, health trend, cleaner,
 * password risk, network quality, security posture, system context) and records each module's
 * status in an overview JSON under the ML folder. A module that succeeds also writes its own JSON
 * file there. Runs start once as a boot snapshot and then repeat as incremental ticks from a
 * background loop. A single-permit semaphore lets only one run proceed at a time, and a request
 * that overlaps an active run is dropped, not queued. Crash analysis groups Windows Error
 * Reporting rows into BlueScreen and LiveKernelEvent clusters and derives cause hypotheses, while
 * update risk scores each pending update from app criticality, version difference and a KEV feed
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using logmanager;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        private readonly string _basePath;
        private readonly string _mlPath;
        private readonly string _statePath;
        private readonly string _cachePath;
        private readonly HttpClient _http;
        /// <summary>
        /// Single-permit gate for whole runs. RunInternalAsync waits on it with a zero timeout, so
        /// a tick that arrives while a boot snapshot or an earlier tick is still running returns at
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _runGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _contactGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// When set, this delegate replaces the cached winget list as the source of update
        /// candidates in CollectUpdateRiskAsync.
        /// </summary>
        public Func<CancellationToken, Task<IReadOnlyList<SoftwareUpdateCandidate>>> UpdatesProviderAsync { get; set; }
        public Func<CancellationToken, Task<IReadOnlyList<PasswordEntry>>> PasswordProviderAsync { get; set; }
        public Func<CancellationToken, Task<SpeedTestSample>> SpeedTestProviderAsync { get; set; }

        /// <summary>
        /// Created by StartBackgroundLoop and disposed and set back to null by
        /// StopBackgroundLoopAsync, together with _loopTask, so the loop can be started again
        /// afterwards.
        /// </summary>
        private CancellationTokenSource _loopCts;
        private Task _loopTask;
        private bool _disposed;
        private string _resolvedWingetExecutable;

        /// <summary>
        /// Read again before every delay in the loop, so a new value takes effect from the next
        /// wait onward.
        /// </summary>
        public TimeSpan IncrementalInterval { get; set; } = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Builds the base, ML, state and cache folder paths and creates each one; CreateDirectory
        /// does nothing when a folder already exists. Each HTTP request made through _http gives up
        /// after 8 seconds.
        /// </summary>
        public MLAdvisorEngine(string basePath = @"C:\ProgramData\ValneLin JalnoTec")
        {
            _basePath = basePath;
            _mlPath = System.IO.Path.Combine(_basePath, "ML");
            _statePath = System.IO.Path.Combine(_mlPath, "state");
            _cachePath = System.IO.Path.Combine(_mlPath, "cache");
            System.IO.Directory.CreateDirectory(_basePath);
            System.IO.Directory.CreateDirectory(_mlPath);
            System.IO.Directory.CreateDirectory(_statePath);
            System.IO.Directory.CreateDirectory(_cachePath);
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ValneLin-JalnoTec-ML/1.0");
        }

        public Task StartBootSnapshotAsync(CancellationToken ct = default(CancellationToken)) { return RunInternalAsync(RunMode.Boot, ct); }
        public Task RunIncrementalTickAsync(CancellationToken ct = default(CancellationToken)) { return RunInternalAsync(RunMode.Incremental, ct); }

        /// <summary>
        /// Does nothing while an earlier loop task is still running. Otherwise it takes one boot
        /// snapshot, then alternates a wait of IncrementalInterval with an incremental tick until
        /// the token is cancelled.
        /// </summary>
        public void StartBackgroundLoop()
        {
            if (_loopTask != null && !_loopTask.IsCompleted) return;
            _loopCts = new CancellationTokenSource();
            _loopTask = Task.Run(async () =>
            {
                await StartBootSnapshotAsync(_loopCts.Token).ConfigureAwait(false);
                while (!_loopCts.IsCancellationRequested)
                {
                    try
                    {
                        // Cancelling during the delay throws TaskCanceledException, which is
                        // swallowed so the while condition can see the cancellation and end the
                        // loop. Any other failure is logged and the loop goes on to the next
                        // interval.
                        await Task.Delay(IncrementalInterval, _loopCts.Token).ConfigureAwait(false);
                        await RunIncrementalTickAsync(_loopCts.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex) { Log("ERROR", "Background loop failure", ex); }
                }
            }, _loopCts.Token);
        }

        /// <summary>
        /// Cancels the token, waits for the loop to finish and then resets both fields.
        /// StartBackgroundLoop checks _loopTask to decide whether a loop is already active, so
        /// clearing it allows a later restart.
        /// </summary>
        public async Task StopBackgroundLoopAsync()
        {
            if (_loopCts == null) return;
            _loopCts.Cancel();
            if (_loopTask != null) { try { await _loopTask.ConfigureAwait(false); } catch (TaskCanceledException) { } }
            _loopCts.Dispose();
            _loopCts = null;
            _loopTask = null;
        }

        private async Task RunInternalAsync(RunMode mode, CancellationToken ct)
        {
            // The return happens before the try block, so Release in the finally runs only when
            // the permit was actually taken.
            if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false)) { Log("DEBUG", $"Skipping {mode} run, previous run is still active.", null); return; }
            try
            {
                // Collects one status entry per module under the module's name and is written out
                // as the overview once every module has run.
                var root = new JObject { ["generatedAt"] = DateTime.UtcNow.ToString("o"), ["mode"] = mode.ToString() };
                // Modules run one after another in this fixed order. RunModuleSafeAsync catches
                // each failure, so one broken module does not stop the ones after it.
                await RunModuleSafeAsync("crash_bsod_root_cause_advisor", CollectCrashBsodAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("update_risk_prioritization", CollectUpdateRiskAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("system_health_trend_forecast", CollectSystemHealthAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("smart_cleaner_recommendations", CollectSmartCleanerAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("password_risk_graph", CollectPasswordRiskAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("network_quality_classification", CollectNetworkQualityAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("windows_security_posture", CollectWindowsSecurityPostureAsync, mode, ct, root).ConfigureAwait(false);
                await RunModuleSafeAsync("system_context_intelligence", CollectSystemContextIntelligenceAsync, mode, ct, root).ConfigureAwait(false);
                // Written last, so the overview shows every module's outcome from this run.
                await WriteJsonAtomicAsync(System.IO.Path.Combine(_mlPath, "ml_overview.json"), root, ct).ConfigureAwait(false);
            }
            finally { _runGate.Release(); }
        }

        /// <summary>
        /// Records "ok" in root before writing the module file. If that write throws, the catch
        /// replaces the entry with "failed" and the exception message, so the overview never
        /// reports success for a file that was not written.
        /// </summary>
        private async Task RunModuleSafeAsync(string fileNameNoExt, Func<RunMode, CancellationToken, Task<JObject>> module, RunMode mode, CancellationToken ct, JObject root)
        {
            try
            {
                var payload = await module(mode, ct).ConfigureAwait(false);
                root[fileNameNoExt] = new JObject { ["status"] = "ok", ["output"] = fileNameNoExt + ".json" };
                await WriteJsonAtomicAsync(System.IO.Path.Combine(_mlPath, fileNameNoExt + ".json"), payload, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                root[fileNameNoExt] = new JObject { ["status"] = "failed", ["error"] = ex.Message };
                Log("ERROR", "Module failed: " + fileNameNoExt, ex);
            }
        }

        /// <summary>
        /// Runs the blocking event and change reads on a thread-pool thread. It passes a 30-day
        /// window and a 2500 row limit to the WER reader and 14 days to the software and driver
        /// change readers.
        /// </summary>
        private async Task<JObject> CollectCrashBsodAsync(RunMode mode, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                var werRows = ReadWer1001Rows(TimeSpan.FromDays(30), 2500);
                var bsod = werRows.Where(x => x.EventName == "BlueScreen").ToList();
                var liveKernel = werRows.Where(x => x.EventName == "LiveKernelEvent").ToList();
                var software = GetRecentSoftwareChanges(14);
                var drivers = GetRecentDriverChanges(14);

                // Groups blue screens by normalized bugcheck code, with the most frequent group
                // first. A blank key is shown as "unknown", while the name is still resolved from
                // the blank key itself.
                var clusters = new JArray(bsod.GroupBy(x => NormalizeBugcheckCode(x.P1)).OrderByDescending(g => g.Count()).Select(g =>
                    new JObject
                    {
                        ["code"] = string.IsNullOrWhiteSpace(g.Key) ? "unknown" : g.Key,
                        ["name"] = ResolveBugcheckName(g.Key),
                        ["count"] = g.Count(),
                        ["latestSeenUtc"] = g.Max(e => e.CrashTimestampUtc).ToString("o")
                    }));

                var liveKernelClusters = new JArray(liveKernel.GroupBy(x => NormalizeLiveKernelCode(x.P1)).OrderByDescending(g => g.Count()).Select(g =>
                    new JObject
                    {
                        ["code"] = string.IsNullOrWhiteSpace(g.Key) ? "unknown" : g.Key,
                        ["name"] = ResolveLiveKernelName(g.Key),
                        ["count"] = g.Count(),
                        ["latestSeenUtc"] = g.Max(e => e.CrashTimestampUtc).ToString("o")
                    }));

                // The pattern key joins the normalized code and the trimmed P2 with "|". A code of
                // "193" with P2 " X " gives "193|X", and a null P2 gives "193|".
                var livePatterns = new JArray(liveKernel.GroupBy(x => NormalizeLiveKernelCode(x.P1) + "|" + (x.P2 ?? "").Trim()).OrderByDescending(g => g.Count()).Select(g =>
                    new JObject
                    {
                        ["pattern"] = g.Key,
                        ["count"] = g.Count(),
                        ["latestSeenUtc"] = g.Max(e => e.CrashTimestampUtc).ToString("o")
                    }));

                // Keeps only the ten most recent blue screens by crash timestamp. P1 carries the
                // bugcheck code, so P2 to P4 are published as parameter1 to parameter3. Attached
                // file text is cut to 1200 characters.
                var events = new JArray(bsod.OrderByDescending(x => x.CrashTimestampUtc).Take(10).Select(x =>
                {
                    var code = NormalizeBugcheckCode(x.P1);
                    return new JObject
                    {
                        ["timestampUtc"] = x.CrashTimestampUtc.ToString("o"),
                        ["werRecordedAtUtc"] = x.TimestampUtc.ToString("o"),
                        ["timestampSource"] = x.CrashTimestampSource ?? "wer_event_time",
                        ["bugcheckCode"] = string.IsNullOrWhiteSpace(code) ? "unknown" : code,
                        ["bugcheckName"] = ResolveBugcheckName(code),
                        ["parameter1"] = x.P2 ?? "",
                        ["parameter2"] = x.P3 ?? "",
                        ["parameter3"] = x.P4 ?? "",
                        ["bucketId"] = x.BucketId ?? "",
                        ["cabId"] = x.CabId ?? "",
                        ["dumpFileHint"] = ExtractDumpFileHint(x.AttachedFiles),
                        ["attachedFiles"] = TrimToLength(x.AttachedFiles, 1200)
                    };
                }));

                // Same shape as the blue screen list, but for live kernel events and their live
                // kernel codes.
                var liveKernelEvents = new JArray(liveKernel.OrderByDescending(x => x.CrashTimestampUtc).Take(10).Select(x =>
                {
                    var code = NormalizeLiveKernelCode(x.P1);
                    return new JObject
                    {
                        ["timestampUtc"] = x.CrashTimestampUtc.ToString("o"),
                        ["werRecordedAtUtc"] = x.TimestampUtc.ToString("o"),
                        ["timestampSource"] = x.CrashTimestampSource ?? "wer_event_time",
                        ["liveKernelCode"] = string.IsNullOrWhiteSpace(code) ? "unknown" : code,
                        ["liveKernelName"] = ResolveLiveKernelName(code),
                        ["parameter1"] = x.P2 ?? "",
                        ["parameter2"] = x.P3 ?? "",
                        ["parameter3"] = x.P4 ?? "",
                        ["bucketId"] = x.BucketId ?? "",
                        ["cabId"] = x.CabId ?? "",
                        ["dumpFileHint"] = ExtractDumpFileHint(x.AttachedFiles),
                        ["attachedFiles"] = TrimToLength(x.AttachedFiles, 1200)
                    };
                }));

                var embeddedXmlDiagnostics = BuildEmbeddedXmlDiagnostics(werRows, 3);
                var hypotheses = new JArray();
                // Each rule is checked on its own, so several hypotheses can be listed and the
                // array stays empty when none match. The GPU watchdog rule fires on a normalized
                // live kernel code of "193" or on "WATCHDOG" anywhere in the attached files text.
                if (liveKernel.Any(x => string.Equals(NormalizeLiveKernelCode(x.P1), "193", StringComparison.OrdinalIgnoreCase)) || liveKernel.Any(x => (x.AttachedFiles ?? "").IndexOf("WATCHDOG", StringComparison.OrdinalIgnoreCase) >= 0))
                    hypotheses.Add(new JObject { ["cause"] = "Potential GPU/Display watchdog instability", ["confidence"] = "high" });
                // Matches the normalized string "0xA" without regard to case, so it depends on
                // NormalizeBugcheckCode producing that exact form.
                if (bsod.Any(x => string.Equals(NormalizeBugcheckCode(x.P1), "0xA", StringComparison.OrdinalIgnoreCase)))
                    hypotheses.Add(new JObject { ["cause"] = "Potential kernel memory access driver issue (BugCheck 0xA)", ["confidence"] = "medium" });
                if (bsod.Any(x => string.Equals(NormalizeBugcheckCode(x.P1), "0x3B", StringComparison.OrdinalIgnoreCase)))
                    hypotheses.Add(new JObject { ["cause"] = "Potential system service exception path (BugCheck 0x3B)", ["confidence"] = "medium" });

                return new JObject
                {
                    ["generatedAt"] = DateTime.UtcNow.ToString("o"),
                    ["summary"] = new JObject
                    {
                        ["wer1001Count"] = werRows.Count,
                        ["blueScreenCount"] = bsod.Count,
                        ["liveKernelCount"] = liveKernel.Count,
                        ["recentSoftwareChanges14d"] = software.Count,
                        ["recentDriverChanges14d"] = drivers.Count
                    },
                    ["bugcheckClusters"] = clusters,
                    ["liveKernelCodeClusters"] = liveKernelClusters,
                    ["liveKernelPatterns"] = livePatterns,
                    ["blueScreenEvents"] = events,
                    ["liveKernelEvents"] = liveKernelEvents,
                    ["embeddedXmlDiagnostics"] = embeddedXmlDiagnostics,
                    ["recentSoftwareChanges"] = JArray.FromObject(software),
                    ["recentDriverChanges"] = JArray.FromObject(drivers),
                    ["rootCauseHypotheses"] = hypotheses
                };
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Scores each pending update, labels it, and returns the list with the highest riskScore
        /// first.
        /// </summary>
        private async Task<JObject> CollectUpdateRiskAsync(RunMode mode, CancellationToken ct)
        {
            IReadOnlyList<SoftwareUpdateCandidate> updates;
            if (UpdatesProviderAsync != null) updates = await UpdatesProviderAsync(ct).ConfigureAwait(false);
            else updates = await ReadWingetUpdatesCachedAsync(ct).ConfigureAwait(false);
            // The KEV list is loaded once per run through the cached reader and checked against
            // every update.
            var kev = await ReadKevFeedCachedAsync(ct).ConfigureAwait(false);
            var arr = new JArray();
            foreach (var u in updates)
            {
                var crit = GetCriticality(u.Name, u.Id);
                // A KEV entry matches when its combined vendor and product text contains the
                // update name or id, case-insensitively. An empty name or id matches nothing.
                var kevHit = kev.Any(k => (!string.IsNullOrEmpty(u.Name) && (k.Vendor + " " + k.Product).IndexOf(u.Name, StringComparison.OrdinalIgnoreCase) >= 0) || (!string.IsNullOrEmpty(u.Id) && (k.Vendor + " " + k.Product).IndexOf(u.Id, StringComparison.OrdinalIgnoreCase) >= 0));
                // Base score by criticality is 35 for high, 20 for medium and 8 otherwise. For
                // example, a high-criticality app with a newer available version and a KEV hit
                // scores 35+15+35=85.
                var score = crit == "high" ? 35 : crit == "medium" ? 20 : 8;
                // Adds 15 only when VersionCompare reports the available version as greater than
                // the current one.
                if (VersionCompare(u.AvailableVersion, u.CurrentVersion) > 0) score += 15;
                if (kevHit) score += 35;
                score = Math.Min(100, score);
                // Severity bands are 80 and up critical, 60 to 79 high, 35 to 59 medium and below
                // 35 low. So the 85 example is critical, and a medium app with a newer version
                // scores 35 and is medium. exploitLikelihood is "known_exploited" on any KEV hit,
                // and otherwise depends only on criticality.
                arr.Add(new JObject
                {
                    ["name"] = u.Name,
                    ["id"] = u.Id,
                    ["currentVersion"] = u.CurrentVersion,
                    ["availableVersion"] = u.AvailableVersion,
                    ["appCriticality"] = crit,
                    ["cveSeverity"] = score >= 80 ? "critical" : score >= 60 ? "high" : score >= 35 ? "medium" : "low",
                    ["exploitLikelihood"] = kevHit ? "known_exploited" : (crit == "high" ? "likely" : "possible"),
                    ["riskScore"] = score
                });
            }
            // OrderByDescending is a stable sort, so updates with equal scores keep the order in
            // which the source returned them.
            var sorted = new JArray(arr.OrderByDescending(x => (int)x["riskScore"]));
            // totalUpdates counts every candidate, including low-risk ones; nothing is filtered
            // out.
            return new JObject { ["generatedAt"] = DateTime.UtcNow.ToString("o"), ["summary"] = new JObject { ["totalUpdates"] = sorted.Count }, ["prioritizedUpdates"] = sorted };
        }
    }
}
