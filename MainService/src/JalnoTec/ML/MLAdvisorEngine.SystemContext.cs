/*
 * Builds one JSON risk report from eight collected JSON snapshots (hardware, services, accounts,
 * account security events, logged-on sessions, network, OS and power events), plus reboot-pending
 * and crash-row readers. Each of five sections turns its findings into a risk total and then a
 * score, and all five add to one shared recommendations list that is ranked at the end. Two state
 * files under _statePath persist across calls: a hardware fingerprint baseline and a per-user
 * login history. Each is read, updated and written back during the call, so later runs compare
 * against what earlier runs stored. The five section scores are weighted into one overall risk
 * score.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        /// <summary>
        /// Runs the sections in a fixed order: hardware, services, accounts, network, then OS and
        /// power. The two state-file writes happen inside the call, so a cancellation after the
        /// first write still leaves the hardware baseline updated. Example: hardware 75, services
        /// 100, accounts 60, network 88 and OS/power 82 give an overall risk of 20, as worked out
        /// near the end.
        /// </summary>
        private async Task<JObject> CollectSystemContextIntelligenceAsync(RunMode mode, CancellationToken ct)
        {
            // Collects every recommendation from all sections. Only the twelve with the highest
            // impact go into the report.
            var recommendations = new List<JObject>();
            var nowUtc = DateTime.UtcNow;

            // The eight snapshots are read one after another. Later code expects a missing or
            // malformed file to leave its token unusable, so it falls back to an empty object or
            // array instead of failing.
            var hardwareToken = await ReadBaseJsonTokenSafeAsync("hardware.json", ct).ConfigureAwait(false);
            var servicesToken = await ReadBaseJsonTokenSafeAsync("services.json", ct).ConfigureAwait(false);
            var accountsToken = await ReadBaseJsonTokenSafeAsync("useraccounts.json", ct).ConfigureAwait(false);
            var accountSecurityToken = await ReadBaseJsonTokenSafeAsync("useraccountsecurity.json", ct).ConfigureAwait(false);
            var loggedOnUsersToken = await ReadBaseJsonTokenSafeAsync("loggedonusers.json", ct).ConfigureAwait(false);
            var networkToken = await ReadBaseJsonTokenSafeAsync("network.json", ct).ConfigureAwait(false);
            var osToken = await ReadBaseJsonTokenSafeAsync("os.json", ct).ConfigureAwait(false);
            var powerToken = await ReadBaseJsonTokenSafeAsync("systempowerevents.json", ct).ConfigureAwait(false);

            // Any hardware token that is not an object becomes an empty object. Every lookup below
            // then returns null and falls back to 0 or an empty string.
            var hardwareRoot = hardwareToken as JObject ?? new JObject();
            var hardwareFindings = new JArray();
            var hardwareMisconfigurations = new JArray();
            var hardwareRisk = 0;

            var cpuArr = hardwareRoot["Processor"] as JArray ?? new JArray();
            var ramArr = hardwareRoot["RAM"] as JArray ?? new JArray();
            var storageArr = hardwareRoot["Storage"] as JArray ?? new JArray();
            var hwSystem = hardwareRoot["ComputerSystem"] as JObject ?? new JObject();

            // Only the first Processor entry is used for core counts, name and id. On a
            // multi-socket system, the other entries are ignored here.
            var cpuCores = (cpuArr.FirstOrDefault() as JObject)?.Value<int?>("NumberOfCores") ?? 0;
            var logicalCores = (cpuArr.FirstOrDefault() as JObject)?.Value<int?>("NumberOfLogicalProcessors") ?? 0;
            string cpuName = (cpuArr.FirstOrDefault() as JObject)?.Value<string>("Name") ?? "";
            // RamSize is read as a string and parsed. A missing or unparsable value is expected to
            // leave ramTotalBytes at zero or below, which sends the calculation to the module-sum
            // fallback.
            var ramTotalBytes = ParseLong(hwSystem.Value<string>("RamSize"));
            // RamSize in bytes is preferred. When it is not positive, the per-module
            // CapacityGB values are summed instead. For example, 17179869184 bytes / 1024^3 = 16
            // GB.
            var ramTotalGb = ramTotalBytes > 0
                ? Math.Round(ramTotalBytes / 1024d / 1024d / 1024d, 2)
                : Math.Round(ramArr.OfType<JObject>().Sum(x => x.Value<double?>("CapacityGB") ?? 0d), 2);

            // MediaType is matched to "SSD" or "HDD" ignoring case. Disks with any other media
            // type count toward neither total.
            var ssdCount = storageArr.OfType<JObject>().Count(x => string.Equals(x.Value<string>("MediaType"), "SSD", StringComparison.OrdinalIgnoreCase));
            var hddCount = storageArr.OfType<JObject>().Count(x => string.Equals(x.Value<string>("MediaType"), "HDD", StringComparison.OrdinalIgnoreCase));
            var smartIssues = storageArr
                .OfType<JObject>()
                .Where(x =>
                {
                    // A blank status, "OK" or "Unknown" is not treated as an issue. Any other
                    // text, such as a warning or failure string, marks the disk.
                    var smart = (x.Value<string>("SMARTStatus") ?? "").Trim();
                    return !string.IsNullOrWhiteSpace(smart) &&
                           !smart.Equals("OK", StringComparison.OrdinalIgnoreCase) &&
                           !smart.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
                }).Select(x => new JObject
                {
                    ["model"] = x.Value<string>("Model") ?? "",
                    ["smartStatus"] = x.Value<string>("SMARTStatus") ?? ""
                }).ToList();

            // Zero means the RAM size could not be found, so the check is skipped. Only known
            // sizes of 8 GB or less are flagged. For example, 7.9 GB adds 25 risk and an 85-impact
            // recommendation.
            if (ramTotalGb > 0 && ramTotalGb <= 8)
            {
                hardwareRisk += 25;
                hardwareFindings.Add(new JObject
                {
                    ["type"] = "low_ram_capacity",
                    ["severity"] = "high",
                    ["details"] = $"System memory is {ramTotalGb} GB."
                });
                recommendations.Add(BuildRecommendation("hardware", "high", 85, "Increase RAM capacity to reduce memory pressure."));
            }

            // Flags four or fewer physical cores paired with at least 16 GB RAM. This adds risk
            // and a finding but no recommendation. Zero cores (unknown) never matches.
            if (cpuCores > 0 && cpuCores <= 4 && ramTotalGb >= 16)
            {
                hardwareRisk += 12;
                hardwareFindings.Add(new JObject
                {
                    ["type"] = "cpu_core_bottleneck",
                    ["severity"] = "medium",
                    ["details"] = $"CPU has {cpuCores} cores while RAM is {ramTotalGb} GB."
                });
            }

            // Requires at least one HDD, so an empty or unreadable storage list does not raise the
            // no-SSD finding.
            if (ssdCount == 0 && hddCount > 0)
            {
                hardwareRisk += 20;
                hardwareFindings.Add(new JObject
                {
                    ["type"] = "no_ssd_detected",
                    ["severity"] = "high",
                    ["details"] = "No SSD storage detected in active disks."
                });
                recommendations.Add(BuildRecommendation("hardware", "high", 80, "Move system/workload drive to SSD for better responsiveness."));
            }

            // Each RAM module is checked on its own, and every underclocked module adds 8 risk
            // with no upper limit.
            foreach (var ram in ramArr.OfType<JObject>())
            {
                var rated = ram.Value<int?>("Speed") ?? 0;
                var configured = ram.Value<int?>("ConfiguredClockSpeed") ?? 0;
                // A module is flagged when its configured speed is below 75% of its rated speed,
                // truncated to an int. Example: rated 3200 gives a limit of 2400, so 2133 is
                // flagged and 2400 is not. A zero in either value skips the module.
                if (rated > 0 && configured > 0 && configured < (int)(rated * 0.75))
                {
                    hardwareRisk += 8;
                    hardwareMisconfigurations.Add(new JObject
                    {
                        ["bank"] = ram.Value<string>("BankLabel") ?? "",
                        ["ratedSpeed"] = rated,
                        ["configuredSpeed"] = configured,
                        ["type"] = "ram_underclock_detected"
                    });
                }
            }

            if (smartIssues.Count > 0)
            {
                // Each disk with a SMART issue adds 15, capped at 35. One disk adds 15, two add
                // 30, and three or more add 35.
                hardwareRisk += Math.Min(35, smartIssues.Count * 15);
                recommendations.Add(BuildRecommendation("hardware", "high", 92, "One or more disks report SMART issues. Backup data and check disk health."));
            }

            // The hardware baseline lives in the engine's state directory. It is read and then
            // rewritten on every call.
            var hardwareBaselinePath = Path.Combine(_statePath, "hardware_baseline.json");
            // The fingerprint source is built in a fixed property order from identity fields:
            // vendor, model, CPU id and cores, RAM parts and speeds, and disk models, serials and
            // sizes. The RAM and disk arrays keep their input order. Because of this, reordered
            // modules or disks also change the hash, as does any changed value.
            var currentHardwareFingerprintSource = new JObject
            {
                ["manufacturer"] = hwSystem.Value<string>("Manufacturer") ?? "",
                ["model"] = hwSystem.Value<string>("Model") ?? "",
                ["cpuName"] = cpuName.Trim(),
                ["cpuId"] = (cpuArr.FirstOrDefault() as JObject)?.Value<string>("ProcessorId") ?? "",
                ["cpuCores"] = cpuCores,
                ["logicalCores"] = logicalCores,
                ["ramSummary"] = new JArray(ramArr.OfType<JObject>().Select(x => new JObject
                {
                    ["part"] = x.Value<string>("PartNumber") ?? "",
                    ["capacityGb"] = x.Value<double?>("CapacityGB") ?? 0,
                    ["configured"] = x.Value<int?>("ConfiguredClockSpeed") ?? 0
                })),
                ["storageSummary"] = new JArray(storageArr.OfType<JObject>().Select(x => new JObject
                {
                    ["model"] = x.Value<string>("Model") ?? "",
                    ["serial"] = x.Value<string>("SerialNumber") ?? "",
                    ["capacityGb"] = x.Value<double?>("CapacityGB") ?? 0
                }))
            };
            // The source is serialized without indentation before hashing, so only content and
            // order decide the hash.
            var currentHardwareFingerprint = HashSha256(currentHardwareFingerprintSource.ToString(Formatting.None));
            // The baseline object is edited in place below and written back as a whole. Fields the
            // code does not touch are written back unchanged.
            var hardwareBaseline = await ReadJsonObjectSafeAsync(hardwareBaselinePath, ct).ConfigureAwait(false);
            var baselineFingerprint = hardwareBaseline.Value<string>("baselineFingerprint") ?? "";
            // Drift can only be reported when a baseline fingerprint already exists. On the first
            // run there is nothing to compare, so no drift is reported.
            var driftDetected = !string.IsNullOrWhiteSpace(baselineFingerprint) &&
                                !string.Equals(baselineFingerprint, currentHardwareFingerprint, StringComparison.Ordinal);

            // The first run stores the current fingerprint and its source as the baseline. Later
            // runs never replace them, so drift keeps being reported until the stored baseline is
            // removed.
            if (string.IsNullOrWhiteSpace(baselineFingerprint))
            {
                hardwareBaseline["baselineFingerprint"] = currentHardwareFingerprint;
                hardwareBaseline["baselineCapturedAtUtc"] = nowUtc.ToString("o");
                hardwareBaseline["baselineSummary"] = currentHardwareFingerprintSource;
            }
            else if (driftDetected)
            {
                // Drift adds a flat 10 risk, however many fields changed.
                hardwareRisk += 10;
                hardwareFindings.Add(new JObject
                {
                    ["type"] = "hardware_drift_detected",
                    ["severity"] = "medium",
                    ["details"] = "Current hardware fingerprint differs from baseline."
                });
                recommendations.Add(BuildRecommendation("hardware", "medium", 58, "Hardware profile changed from baseline. Revalidate performance and stability settings."));
            }

            // The last-seen fingerprint and time are updated on every run, whether the baseline
            // was just created or drift was found.
            hardwareBaseline["lastSeenFingerprint"] = currentHardwareFingerprint;
            hardwareBaseline["lastSeenAtUtc"] = nowUtc.ToString("o");
            await WriteJsonAtomicAsync(hardwareBaselinePath, hardwareBaseline, ct).ConfigureAwait(false);

            // A lower hardware score means more risk. For example, 8 GB RAM (25) plus one SMART
            // disk (15) gives 100 − 40 = 60 before clamping.
            var hardwareScore = ClampScore(100 - hardwareRisk);

            // Whatever the services token holds is passed through ToArrayToken. The code below
            // then only ever works with an array.
            var servicesArr = ToArrayToken(servicesToken);
            // Names are compared case-insensitively. A service whose ServiceName is not in this
            // set skips the critical check, though it still counts toward the automatic totals.
            var criticalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "WinDefend", "MpsSvc", "BFE", "EventLog", "wuauserv", "CryptSvc", "Dhcp", "Dnscache", "Schedule", "LanmanWorkstation"
            };
            var servicesCriticalIssues = new JArray();
            // Any StartType that contains "Automatic" counts, so variants with extra text after
            // the word are included.
            var automaticServices = servicesArr.OfType<JObject>()
                .Where(x => (x.Value<string>("StartType") ?? "").IndexOf("Automatic", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            var automaticNotRunning = automaticServices.Where(x =>
                !(x.Value<string>("Status") ?? "").Equals("Running", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var svc in servicesArr.OfType<JObject>())
            {
                string serviceName = svc.Value<string>("ServiceName") ?? "";
                if (!criticalNames.Contains(serviceName)) continue;
                string status = svc.Value<string>("Status") ?? "";
                string startType = svc.Value<string>("StartType") ?? "";
                // A critical service is unhealthy if its Status is anything other than "Running"
                // or if its StartType is "Disabled". A missing Status therefore counts as not
                // running.
                var unhealthy = !status.Equals("Running", StringComparison.OrdinalIgnoreCase) ||
                                startType.Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                if (unhealthy)
                {
                    servicesCriticalIssues.Add(new JObject
                    {
                        ["serviceName"] = serviceName,
                        ["displayName"] = svc.Value<string>("DisplayName") ?? "",
                        ["status"] = status,
                        ["startType"] = startType,
                        ["severity"] = "high"
                    });
                }
            }

            // Risk adds 18 per critical issue, 2 per automatic service not running, and 12 once
            // when there are more than 120 automatic services, capped at 100. Example: 2 issues,
            // 10 not running and 130 automatic give 36 + 20 + 12 = 68.
            var servicesRisk = Math.Min(
                100,
                (servicesCriticalIssues.Count * 18) +
                (automaticNotRunning.Count * 2) +
                (automaticServices.Count > 120 ? 12 : 0));
            if (servicesCriticalIssues.Count > 0)
            {
                recommendations.Add(BuildRecommendation("services", "high", 90, "Critical Windows services are stopped or disabled. Restore service baseline."));
            }
            if (automaticServices.Count > 120)
            {
                recommendations.Add(BuildRecommendation("services", "medium", 55, "High count of automatic services increases startup pressure."));
            }
            // This recommendation needs more than eight stopped automatic services. Fewer still
            // add 2 risk each through the formula above.
            if (automaticNotRunning.Count > 8)
            {
                recommendations.Add(BuildRecommendation("services", "medium", 62, "Multiple automatic services are not running. Investigate failed starts."));
            }
            var servicesScore = ClampScore(100 - servicesRisk);

            var accountsArr = ToArrayToken(accountsToken);
            var accountSecurityArr = ToArrayToken(accountSecurityToken);
            var sessionsArr = ToArrayToken(loggedOnUsersToken);

            // An account with no Disabled value is treated as enabled. An account with no
            // PasswordRequired value is treated as requiring a password, so missing data does not
            // raise the no-password finding.
            var enabledAccounts = accountsArr.OfType<JObject>().Where(x => !(x.Value<bool?>("Disabled") ?? false)).ToList();
            var noPasswordAccounts = enabledAccounts.Where(x => !(x.Value<bool?>("PasswordRequired") ?? true)).ToList();
            // Guest exposure matches "guest" or "invitado" anywhere in the username, ignoring
            // case, and only among enabled accounts.
            var guestExposed = enabledAccounts.Where(x =>
                (x.Value<string>("Username") ?? "").IndexOf("guest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (x.Value<string>("Username") ?? "").IndexOf("invitado", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // Admin exposure matches the built-in administrator relative id (a SID ending in -500)
            // or an exact username of "administrator" or "administrador".
            var adminExposed = enabledAccounts.Where(x =>
                (x.Value<string>("SID") ?? "").EndsWith("-500", StringComparison.OrdinalIgnoreCase) ||
                (x.Value<string>("Username") ?? "").Equals("administrator", StringComparison.OrdinalIgnoreCase) ||
                (x.Value<string>("Username") ?? "").Equals("administrador", StringComparison.OrdinalIgnoreCase)).ToList();

            // Keeps the latest parsed security-event time per username, ignoring case. The
            // stale-privileged check below relies on it.
            var loginLastSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in accountSecurityArr.OfType<JObject>())
            {
                string user = r.Value<string>("Username") ?? "";
                // The timestamp is taken from the first present field: TimestampUtc, then Time,
                // then TimestampLocal. Rows with no username or no parsable time are skipped.
                DateTime? ts = ParseFlexibleDateUtc(
                    r.Value<string>("TimestampUtc") ??
                    r.Value<string>("Time") ??
                    r.Value<string>("TimestampLocal"));
                if (string.IsNullOrWhiteSpace(user) || !ts.HasValue) continue;
                if (!loginLastSeen.ContainsKey(user) || loginLastSeen[user] < ts.Value) loginLastSeen[user] = ts.Value;
            }

            // Privileged here is broader than adminExposed: any username that contains "admin"
            // also counts. An account is stale when it has no recorded event at all or when its
            // latest one is more than 30 days old.
            var stalePrivileged = enabledAccounts
                .Where(x => (x.Value<string>("SID") ?? "").EndsWith("-500", StringComparison.OrdinalIgnoreCase) ||
                            (x.Value<string>("Username") ?? "").IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(x =>
                {
                    var u = x.Value<string>("Username") ?? "";
                    if (!loginLastSeen.TryGetValue(u, out var seen)) return true;
                    return (nowUtc - seen.ToUniversalTime()) > TimeSpan.FromDays(30);
                }).ToList();

            // The login history file builds a per-user baseline across runs. It holds counts by
            // hour, by IP and by logon category, plus a total and lastSeenUtc.
            var loginBehaviorHistoryPath = Path.Combine(_statePath, "login_behavior_history.json");
            var historyToken = await ReadJsonObjectSafeAsync(loginBehaviorHistoryPath, ct).ConfigureAwait(false);
            var users = EnsureObject(historyToken, "users");
            var anomalies = new JArray();
            // Each user's newest event from earlier runs; events up to it were counted then.
            var countedUntil = new Dictionary<string, DateTime?>(StringComparer.Ordinal);
            // Each event is checked against the counts from earlier events and then added to them.
            // Anomalies therefore compare each login only with what came before it, including
            // earlier events in this same run.
            foreach (var xml in accountSecurityArr.OfType<JObject>())
            {
                var user = xml.Value<string>("Username") ?? "";
                var ts = ParseFlexibleDateUtc(
                    xml.Value<string>("TimestampUtc") ??
                    xml.Value<string>("Time") ??
                    xml.Value<string>("TimestampLocal"));
                var ip = NormalizeIp(xml.Value<string>("IPAddress"));
                var eventType = xml.Value<string>("EventType") ?? "";
                // The logon category is taken from LogonChannel, then LogonType, then the raw
                // EventType.
                var logonType = xml.Value<string>("LogonChannel") ?? xml.Value<string>("LogonType") ?? eventType;
                if (string.IsNullOrWhiteSpace(user) || !ts.HasValue) continue;

                var acl = EnsureObject(users, user);
                // The stored lastSeenUtc is captured once per user, before this run changes it. If
                // it were re-read after each event, events from this run older than the newest one
                // would be dropped. Events at or before the captured time were already counted, so
                // they are skipped to avoid counting them twice.
                if (!countedUntil.ContainsKey(user)) countedUntil[user] = acl.Value<DateTime?>("lastSeenUtc")?.ToUniversalTime();
                if (countedUntil[user].HasValue && ts.Value <= countedUntil[user].Value) continue;
                var hours = EnsureObject(acl, "hours");
                var ips = EnsureObject(acl, "ips");
                var types = EnsureObject(acl, "types");

                var total = acl.Value<int?>("total") ?? 0;
                // Hours are keyed in local time as two digits. For example, 07:15 local becomes
                // "07".
                var hourKey = ts.Value.ToLocalTime().Hour.ToString("00", CultureInfo.InvariantCulture);
                var hitHour = hours.Value<int?>(hourKey) ?? 0;
                // A blank IP counts as zero hits, but the new-IP check below also requires a
                // non-blank IP, so blank IPs never raise it.
                var hitIp = string.IsNullOrWhiteSpace(ip) ? 0 : (ips.Value<int?>(ip) ?? 0);
                // Logon signals are reduced to two buckets. Only the remote-or-service bucket can
                // raise the pattern anomaly.
                var normalizedType = IsLikelyRemoteOrServiceEvent(logonType) ? "remote_or_service" : "interactive_or_other";
                var hitType = types.Value<int?>(normalizedType) ?? 0;

                // Each check needs a minimum history first: 12 prior events for a new hour, 8 for
                // a new IP and 10 for a new remote pattern. This keeps a new user's first logins
                // from being flagged. Example: with total 12 and no prior "03" hits, a 03:00 login
                // is flagged.
                if (total >= 12 && hitHour == 0)
                    anomalies.Add(new JObject
                    {
                        ["type"] = "new_login_hour",
                        ["username"] = user,
                        ["timeUtc"] = ts.Value.ToString("o"),
                        ["details"] = "Login hour " + hourKey + ":00 was not seen in baseline."
                    });
                if (total >= 8 && !string.IsNullOrWhiteSpace(ip) && hitIp == 0)
                    anomalies.Add(new JObject
                    {
                        ["type"] = "new_login_ip",
                        ["username"] = user,
                        ["timeUtc"] = ts.Value.ToString("o"),
                        ["ip"] = ip
                    });
                if (total >= 10 && normalizedType == "remote_or_service" && hitType == 0)
                    anomalies.Add(new JObject
                    {
                        ["type"] = "new_remote_or_service_pattern",
                        ["username"] = user,
                        ["timeUtc"] = ts.Value.ToString("o"),
                        ["eventType"] = eventType,
                        ["logonSignal"] = logonType
                    });

                // Counters are bumped only after the checks, so an event never counts as already
                // seen in its own check.
                acl["total"] = total + 1;
                hours[hourKey] = hitHour + 1;
                if (!string.IsNullOrWhiteSpace(ip)) ips[ip] = hitIp + 1;
                types[normalizedType] = hitType + 1;
                // lastSeenUtc only moves forward. An event older than the stored value does not
                // move it back.
                if (!(acl.Value<DateTime?>("lastSeenUtc")?.ToUniversalTime() > ts.Value)) acl["lastSeenUtc"] = ts.Value.ToString("o");
            }
            // TrimObjectPropertyCount is called with the users object and 128 before the save.
            // historyToken, which contains users, is the object written back.
            TrimObjectPropertyCount(users, 128);
            await WriteJsonAtomicAsync(loginBehaviorHistoryPath, historyToken, ct).ConfigureAwait(false);

            // A session counts as remote or service by LogonChannel, falling back to LogonType.
            // Interactive sessions are counted with their own rule on the next statement, so one
            // session can be counted in both.
            var remoteOrServiceSessions = sessionsArr.OfType<JObject>()
                .Count(x => IsLikelyRemoteOrServiceEvent(x.Value<string>("LogonChannel") ?? x.Value<string>("LogonType") ?? ""));
            var interactiveSessions = sessionsArr.OfType<JObject>()
                .Count(x => (x.Value<string>("LogonChannel") ?? "").Equals("interactive", StringComparison.OrdinalIgnoreCase) ||
                            (x.Value<string>("LogonType") ?? "").IndexOf("Interactive", StringComparison.OrdinalIgnoreCase) >= 0);

            // Example: one no-password account (20), one exposed admin (15), two anomalies (16)
            // and one remote session (6) give 57 risk, or 43 before clamping.
            var accountsRisk = Math.Min(
                100,
                (noPasswordAccounts.Count * 20) +
                (guestExposed.Count * 25) +
                (adminExposed.Count * 15) +
                (stalePrivileged.Count * 10) +
                (anomalies.Count * 8) +
                (remoteOrServiceSessions * 6));

            if (noPasswordAccounts.Count > 0)
            {
                recommendations.Add(BuildRecommendation("accounts", "high", 88, "Enabled accounts found without required password."));
            }
            if (guestExposed.Count > 0 || adminExposed.Count > 0)
            {
                recommendations.Add(BuildRecommendation("accounts", "high", 86, "Guest/Admin exposure detected on enabled local accounts."));
            }
            if (anomalies.Count > 0)
            {
                recommendations.Add(BuildRecommendation("accounts", "medium", 64, "Login behavior anomalies detected. Review recent sign-in patterns."));
            }
            var accountsScore = ClampScore(100 - accountsRisk);

            // Trust starts high. Any remote session or anomaly lowers it to medium. More than two
            // remote sessions or more than three anomalies lower it to low.
            var sessionTrust = "high";
            if (remoteOrServiceSessions > 0 || anomalies.Count > 0) sessionTrust = "medium";
            if (remoteOrServiceSessions > 2 || anomalies.Count > 3) sessionTrust = "low";

            // These flags show that an empty account input, not a clean system, may be behind a
            // good accounts score.
            var dataQualityFlags = new JArray();
            if (accountsArr.Count == 0) dataQualityFlags.Add("useraccounts_missing_or_empty");
            if (accountSecurityArr.Count == 0) dataQualityFlags.Add("useraccountsecurity_missing_or_empty");
            if (sessionsArr.Count == 0) dataQualityFlags.Add("loggedonusers_missing_or_empty");

            var networkArr = ToArrayToken(networkToken);
            // An adapter is kept when its Status contains "Connected" in any case. All network
            // checks below use only this list.
            var connectedAdapters = networkArr.OfType<JObject>()
                .Where(x => (x.Value<string>("Status") ?? "").IndexOf("Connected", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            var vpnProx = connectedAdapters.Where(x => IsLikelyVirtualAdapter(x.Value<string>("AdapterName") ?? "")).ToList();
            // The primary adapter is the first kept adapter that does not look virtual and has a
            // gateway. If there is none, it is the first kept adapter of any kind. It is null only
            // when no adapter was kept, which costs 20 network points.
            var primary = connectedAdapters.FirstOrDefault(x =>
                !IsLikelyVirtualAdapter(x.Value<string>("AdapterName") ?? "") &&
                !string.IsNullOrWhiteSpace(x.Value<string>("DefaultGateway"))) ?? connectedAdapters.FirstOrDefault();

            var netMis = new JArray();
            foreach (var a in connectedAdapters)
            {
                var adapter = a.Value<string>("AdapterName") ?? "";
                var ip = a.Value<string>("IPAddress") ?? "";
                var dhcp = a.Value<bool?>("DHCPEnabled") ?? false;
                var gw = a.Value<string>("DefaultGateway") ?? "";
                var dnsT = a["DNSServers"];
                // DNS counts as missing when the DNSServers token is absent, null or a blank
                // string. A token of any other type, such as an array, counts as present.
                bool missingDns = dnsT == null || dnsT.Type == JTokenType.Null ||
                                 (dnsT.Type == JTokenType.String && string.IsNullOrWhiteSpace(dnsT.Value<string>()));
                // A static adapter with no gateway is flagged. An adapter using DHCP with no
                // gateway is not.
                if (!dhcp && string.IsNullOrWhiteSpace(gw)) netMis.Add(new JObject { ["adapter"] = adapter, ["type"] = "static_no_gateway" });
                if (missingDns) netMis.Add(new JObject { ["adapter"] = adapter, ["type"] = "missing_dns" });
                // An address starting with 169.254. is IPv4 link-local, which a host assigns
                // itself when DHCP gets no answer.
                if (!string.IsNullOrWhiteSpace(ip) && ip.StartsWith("169.254.", StringComparison.OrdinalIgnoreCase))
                    netMis.Add(new JObject { ["adapter"] = adapter, ["type"] = "apipa_address_detected", ["ip"] = ip });
            }

            // Virtual adapters cost 5 each, misconfigurations cost 12 each, and a missing primary
            // adapter costs 20, all capped at 100. Example: one VPN adapter and two issues give
            // 100 − 29 = 71.
            var networkScore = ClampScore(
                100 - Math.Min(100, (vpnProx.Count * 5) + (netMis.Count * 12) + (primary == null ? 20 : 0)));
            if (netMis.Count > 0)
            {
                recommendations.Add(BuildRecommendation("network", "medium", 61, "Network adapters with gateway/DNS/IP configuration issues detected."));
            }

            var osArr = ToArrayToken(osToken);
            // Only the first OS entry is read. A missing OS file gives an empty object, so both
            // dates are null.
            var osObj = osArr.OfType<JObject>().FirstOrDefault() ?? new JObject();
            var lastBoot = ParseFlexibleDateUtc(osObj.Value<string>("LastBootUpTime"));
            var installDate = ParseFlexibleDateUtc(osObj.Value<string>("InstallDate"));
            // Without a parsable last boot time, uptime is 0, so the long-uptime penalty cannot
            // apply.
            var uptimeDays = lastBoot.HasValue ? Math.Round((nowUtc - lastBoot.Value).TotalDays, 2) : 0;
            var rebootPending = IsRebootPending();

            var powerArr = ToArrayToken(powerToken);
            // Power events are counted from seven days before nowUtc.
            var powerInstabilityEvents7d = CountPowerInstabilityEvents(powerArr, nowUtc.AddDays(-7));
            // Crash rows are requested with a 45-day window and a 2500-row limit. Only the last
            // seven days of crash-like events go on to be counted as unique incidents.
            var crashRows = ReadWer1001Rows(TimeSpan.FromDays(45), 2500);
            var crashFrequency7d = CountUniqueCrashIncidents(crashRows
                .Where(x => IsCrashLikeEventName(x.EventName) && x.CrashTimestampUtc >= nowUtc.AddDays(-7))
                .ToList());

            // Each part is capped on its own, at 45 for crashes (reached at five) and 30 for power
            // events (reached at three). A pending reboot adds 18, and more than 45 days of uptime
            // adds 6.
            var stabilityRisk = Math.Min(
                100,
                (rebootPending ? 18 : 0) +
                Math.Min(45, crashFrequency7d * 9) +
                Math.Min(30, powerInstabilityEvents7d * 10) +
                (uptimeDays > 45 ? 6 : 0));
            if (rebootPending)
            {
                recommendations.Add(BuildRecommendation("os_power", "medium", 67, "Windows update reboot is pending. Reboot to complete patch application."));
            }
            // The correlation recommendation needs both power events and crashes in the same seven
            // days. The report's stabilityCorrelation field uses the same rule.
            if (powerInstabilityEvents7d > 0 && crashFrequency7d > 0)
            {
                recommendations.Add(BuildRecommendation("os_power", "high", 83, "Power instability and crash patterns are correlated in the last 7 days."));
            }
            var osPowerScore = ClampScore(100 - stabilityRisk);

            // The section scores are health values (higher is better), but overall is a risk value
            // (higher is worse). It weights each shortfall from 100, and the weights add to 1.0.
            // Example: 25×0.2 + 0×0.25 + 40×0.25 + 12×0.1 + 18×0.2 = 19.8, which rounds to 20.
            var overall = ClampScore((int)Math.Round(
                ((100 - hardwareScore) * 0.2) +
                ((100 - servicesScore) * 0.25) +
                ((100 - accountsScore) * 0.25) +
                ((100 - networkScore) * 0.1) +
                ((100 - osPowerScore) * 0.2)));

            // Sorted by impactScore, with 0 when it is absent. OrderByDescending is a stable sort,
            // so equal impacts keep the order in which sections added them.
            var topRecommendations = new JArray(recommendations
                .OrderByDescending(r => r.Value<int?>("impactScore") ?? 0)
                .Take(12));

            // Each section reports its score next to the raw counts behind it, so a maintainer can
            // trace any score back through the formulas above.
            var report = new JObject
            {
                ["generatedAt"] = nowUtc.ToString("o"),
                ["summary"] = new JObject
                {
                    ["overallRiskScore"] = overall,
                    ["highPriorityRecommendations"] = topRecommendations.Count(x => (x.Value<string>("priority") ?? "") == "high"),
                    ["dataSources"] = new JArray("hardware.json", "services.json", "useraccounts.json", "useraccountsecurity.json", "loggedonusers.json", "network.json", "os.json", "systempowerevents.json")
                },
                ["hardware"] = new JObject
                {
                    ["score"] = hardwareScore,
                    ["cpuCores"] = cpuCores,
                    ["logicalCores"] = logicalCores,
                    ["ramTotalGb"] = ramTotalGb,
                    ["diskMix"] = new JObject
                    {
                        ["ssdCount"] = ssdCount,
                        ["hddCount"] = hddCount
                    },
                    ["bottlenecks"] = hardwareFindings,
                    ["misconfigurations"] = hardwareMisconfigurations,
                    ["diskRiskSignals"] = new JArray(smartIssues),
                    ["hardwareDrift"] = new JObject
                    {
                        ["detected"] = driftDetected,
                        ["baselinePath"] = hardwareBaselinePath
                    }
                },
                ["services"] = new JObject
                {
                    ["score"] = servicesScore,
                    ["summary"] = new JObject
                    {
                        ["totalServices"] = servicesArr.Count,
                        ["automaticServices"] = automaticServices.Count,
                        ["automaticNotRunning"] = automaticNotRunning.Count,
                        ["criticalIssues"] = servicesCriticalIssues.Count
                    },
                    ["criticalIssues"] = servicesCriticalIssues
                },
                ["accounts"] = new JObject
                {
                    ["score"] = accountsScore,
                    ["hardening"] = new JObject
                    {
                        ["enabledAccounts"] = enabledAccounts.Count,
                        ["accountsWithoutRequiredPassword"] = noPasswordAccounts.Count,
                        ["guestExposure"] = guestExposed.Count,
                        ["adminExposure"] = adminExposed.Count,
                        ["stalePrivilegedAccounts"] = stalePrivileged.Count
                    },
                    ["loginAnomaly"] = new JObject
                    {
                        ["anomalyCount"] = anomalies.Count,
                        ["anomalies"] = anomalies
                    },
                    ["sessionTrust"] = new JObject
                    {
                        ["level"] = sessionTrust,
                        ["interactiveSessions"] = interactiveSessions,
                        ["remoteOrServiceSessions"] = remoteOrServiceSessions
                    },
                    ["dataQualityFlags"] = dataQualityFlags
                },
                ["networkProfile"] = new JObject
                {
                    ["score"] = networkScore,
                    ["connectedAdapters"] = connectedAdapters.Count,
                    ["virtualOrTunnelConnected"] = vpnProx.Count,
                    ["primaryAdapter"] = primary == null ? null : new JObject
                    {
                        ["name"] = primary.Value<string>("AdapterName") ?? "",
                        ["ip"] = primary.Value<string>("IPAddress") ?? "",
                        ["gateway"] = primary.Value<string>("DefaultGateway") ?? ""
                    },
                    ["misconfigurations"] = netMis
                },
                ["osPower"] = new JObject
                {
                    ["score"] = osPowerScore,
                    ["uptimeDays"] = uptimeDays,
                    ["lastBootUtc"] = lastBoot?.ToString("o"),
                    ["installDateUtc"] = installDate?.ToString("o"),
                    ["rebootPending"] = rebootPending,
                    ["patchPosture"] = rebootPending ? "pending_reboot" : "no_pending_reboot",
                    ["powerInstabilityEvents7d"] = powerInstabilityEvents7d,
                    ["crashFrequency7d"] = crashFrequency7d,
                    ["stabilityCorrelation"] = powerInstabilityEvents7d > 0 && crashFrequency7d > 0 ? "correlated" : "not_correlated"
                },
                ["priorityRecommendations"] = topRecommendations
            };

            // Both state files have already been written by this point, so the returned report and
            // the saved state reflect the same run.
            return report;
        }
    }
}
