/*
 * Gathers a snapshot of Windows security settings from the registry, the SecurityCenter2 WMI
 * namespace, Windows service states and bcdedit output, then scores it into one JSON report. Most
 * controls become a tri-state value, where null means the setting could not be read. These values
 * feed the enabled/disabled counters and, only on Windows 10 or 11, a penalty table that adds
 * findings and recommendations. The total penalty sets the score and risk level, and every raw
 * reading is echoed under checks so a caller can see why a finding fired.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalnoTec.ML
{
    public sealed partial class MLAdvisorEngine : IDisposable
    {
        #region Windows Security State

        /// <summary>
        /// Runs all the blocking registry, WMI and process calls inside Task.Run so a thread-pool
        /// thread does the work, and passes the token to Task.Run. Returns a JObject with
        /// generatedAt, platform, summary, checks, findings and recommendations.
        /// </summary>
        private async Task<JObject> CollectWindowsSecurityPostureAsync(RunMode mode, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                // Taken once before any probing, so generatedAt marks when collection began; it is
                // written in round-trip "o" format.
                var now = DateTime.UtcNow;
                var findings = new JArray();
                var recommendations = new JArray();
                // Each failed check adds a fixed weight to penalty. The two counters are changed
                // only through the accumulateEnabledState lambda, which captures them.
                int penalty = 0;
                int enabledControls = 0;
                int disabledControls = 0;

                const string cvKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                // A missing value becomes an empty string, so the IndexOf checks below never see
                // null.
                string productName = ReadRegistryStringValue(Registry.LocalMachine, cvKey, "ProductName") ?? "";
                // DisplayVersion is preferred, ReleaseId is the fallback, and an empty string is
                // used when neither exists.
                string displayVersion = ReadRegistryStringValue(Registry.LocalMachine, cvKey, "DisplayVersion")
                    ?? ReadRegistryStringValue(Registry.LocalMachine, cvKey, "ReleaseId")
                    ?? "";
                string build = ReadRegistryStringValue(Registry.LocalMachine, cvKey, "CurrentBuild")
                    ?? ReadRegistryStringValue(Registry.LocalMachine, cvKey, "CurrentBuildNumber")
                    ?? "";

                // This is a case-insensitive substring match on ProductName, so "Windows 10 Pro"
                // matches. Any other name leaves this false, and the whole penalty block below is
                // skipped.
                bool isWindows1011 = productName.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0
                    || productName.IndexOf("Windows 11", StringComparison.OrdinalIgnoreCase) >= 0;

                string firewallRoot = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
                // Path.Combine joins with a backslash on Windows, giving subkeys such as
                // FirewallPolicy\DomainProfile. A value that cannot be read comes back as null.
                int? domainEnabled = ReadRegistryDwordValue(Registry.LocalMachine, Path.Combine(firewallRoot, "DomainProfile"), "EnableFirewall");
                int? privateEnabled = ReadRegistryDwordValue(Registry.LocalMachine, Path.Combine(firewallRoot, "StandardProfile"), "EnableFirewall");
                int? publicEnabled = ReadRegistryDwordValue(Registry.LocalMachine, Path.Combine(firewallRoot, "PublicProfile"), "EnableFirewall");

                // Any nonzero DWORD counts as enabled, and an absent value stays null instead of
                // becoming false.
                bool? domainProfileEnabled = domainEnabled.HasValue ? (domainEnabled.Value != 0) : (bool?)null;
                bool? privateProfileEnabled = privateEnabled.HasValue ? (privateEnabled.Value != 0) : (bool?)null;
                bool? publicProfileEnabled = publicEnabled.HasValue ? (publicEnabled.Value != 0) : (bool?)null;
                // This is true only when all three profiles were read and all are on. If any
                // profile is unreadable the result is null, even when another profile reads 0. For
                // example, domain=0 with public missing gives null, so no firewall finding is
                // raised.
                bool? allProfilesEnabled = domainProfileEnabled.HasValue && privateProfileEnabled.HasValue && publicProfileEnabled.HasValue
                    ? (bool?)(domainProfileEnabled.Value && privateProfileEnabled.Value && publicProfileEnabled.Value)
                    : null;

                JArray avProducts = new JArray();
                // Kept apart from an empty product list so that a failed query can be reported as
                // unknown rather than as "no antivirus".
                bool avQueryFailed = false;
                try
                {
                    // Only the three named properties are requested from the AntivirusProduct
                    // class.
                    using (var searcher = new System.Management.ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName,productState,pathToSignedProductExe FROM AntivirusProduct"))
                    {
                        foreach (System.Management.ManagementObject mo in searcher.Get())
                        {
                            // A missing productState is recorded as 0. The conversion uses the
                            // invariant culture so parsing does not depend on the machine locale.
                            int productStateRaw = mo["productState"] != null
                                ? Convert.ToInt32(mo["productState"], CultureInfo.InvariantCulture)
                                : 0;
                            // X6 pads to at least six hex digits, so 255 becomes "0x0000FF".
                            // Larger values print in full without truncation.
                            avProducts.Add(new JObject
                            {
                                ["displayName"] = mo["displayName"]?.ToString() ?? "",
                                ["productStateRaw"] = productStateRaw,
                                ["productStateHex"] = "0x" + productStateRaw.ToString("X6", CultureInfo.InvariantCulture),
                                ["signedExe"] = mo["pathToSignedProductExe"]?.ToString() ?? ""
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and collection continues. Any products added before
                    // the failure stay in avProducts and still appear in the report.
                    avQueryFailed = true;
                    Log("WARN", "AV SecurityCenter2 query failed", ex);
                }

                bool anyAvDetected = avProducts.Count > 0;
                // A failed query yields null, so it neither counts toward the control totals nor
                // raises the antivirus finding. Only a successful query with zero products gives
                // false.
                bool? anyAvDetectedValue = avQueryFailed ? (bool?)null : anyAvDetected;

                // Both service states are reported in checks only; neither affects the score or
                // the counters.
                string defenderServiceState = GetServiceStateSafe("WinDefend");
                string firewallServiceState = GetServiceStateSafe("MpsSvc");

                const string uacPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
                int? enableLua = ReadRegistryDwordValue(Registry.LocalMachine, uacPolicyKey, "EnableLUA");
                int? consentPromptBehaviorAdmin = ReadRegistryDwordValue(Registry.LocalMachine, uacPolicyKey, "ConsentPromptBehaviorAdmin");
                int? promptOnSecureDesktop = ReadRegistryDwordValue(Registry.LocalMachine, uacPolicyKey, "PromptOnSecureDesktop");
                // Only EnableLUA decides whether UAC counts as enabled. ConsentPromptBehaviorAdmin
                // and PromptOnSecureDesktop are echoed in the report but never scored.
                bool? uacEnabled = enableLua.HasValue ? (enableLua.Value != 0) : (bool?)null;

                string smartScreenPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\System";
                int? policyEnableSmartScreen = ReadRegistryDwordValue(Registry.LocalMachine, smartScreenPolicyKey, "EnableSmartScreen");
                string policyShellSmartScreenLevel = ReadRegistryStringValue(Registry.LocalMachine, smartScreenPolicyKey, "ShellSmartScreenLevel") ?? "";
                string explorerSmartScreenEnabled = ReadRegistryStringValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled") ?? "";
                // Stays null when neither the policy DWORD nor the Explorer string is present, and
                // null is not scored.
                bool? smartScreenEnabled = null;
                // The policy value takes precedence over the local Explorer setting whenever it
                // exists, whatever the Explorer string says.
                if (policyEnableSmartScreen.HasValue)
                {
                    smartScreenEnabled = policyEnableSmartScreen.Value != 0;
                }
                else if (!string.IsNullOrWhiteSpace(explorerSmartScreenEnabled))
                {
                    // Any non-blank value other than "Off" (case-insensitive) counts as on, for
                    // example "Warn" or "RequireAdmin".
                    smartScreenEnabled = !string.Equals(explorerSmartScreenEnabled, "Off", StringComparison.OrdinalIgnoreCase);
                }

                byte[] mitigationRaw = ReadRegistryBinaryValue(
                    Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
                    "MitigationOptions");
                // Unlike the other controls this is a plain bool, so it is always counted and can
                // raise a finding even when the value is absent. Whether the value exists at all
                // is reported separately as mitigationOptionsPresent.
                bool mitigationPolicyConfigured = HasNonZeroBytes(mitigationRaw);

                int? secureBootEnabled = ReadRegistryDwordValue(
                    Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                    "UEFISecureBootEnabled");
                // The same tri-state pattern as the firewall: nonzero means enabled, and an
                // unreadable value stays null and is skipped.
                bool? secureBootEnabledValue = secureBootEnabled.HasValue ? (secureBootEnabled.Value != 0) : (bool?)null;

                int? hvciEnabled = ReadRegistryDwordValue(
                    Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                    "Enabled");
                bool? hvciEnabledValue = hvciEnabled.HasValue ? (hvciEnabled.Value != 0) : (bool?)null;

                int? vulnerableDriverBlocklist = ReadRegistryDwordValue(
                    Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\CI\Config",
                    "VulnerableDriverBlocklistEnable");
                bool? vulnerableDriverBlocklistEnabled = vulnerableDriverBlocklist.HasValue ? (vulnerableDriverBlocklist.Value != 0) : (bool?)null;

                // Reads the bcdedit listing for the current boot entry. A null result is replaced
                // by an empty string below, so all three boot flags then read false.
                string bcdText = TryRunCommandOutput("bcdedit.exe", "/enum {current}", 8000);
                // The pattern is case-insensitive and multiline. It matches a line that starts
                // with optional whitespace, then the option name, whitespace and "Yes", such as
                // "testsigning             Yes".
                bool testSigningEnabled = Regex.IsMatch(bcdText ?? "", @"(?im)^\s*testsigning\s+Yes\b");
                bool noIntegrityChecksEnabled = Regex.IsMatch(bcdText ?? "", @"(?im)^\s*nointegritychecks\s+Yes\b");
                // Flight signing is reported under bootPolicy but is neither counted nor
                // penalized.
                bool flightSigningEnabled = Regex.IsMatch(bcdText ?? "", @"(?im)^\s*flightsigning\s+Yes\b");

                // Adds a control to exactly one counter when its state is known. Null states are
                // ignored, so enabledControls + disabledControls can be less than the number of
                // calls below.
                Action<bool?> accumulateEnabledState = state =>
                {
                    if (!state.HasValue) return;
                    if (state.Value) enabledControls++;
                    else disabledControls++;
                };

                // Ten controls are fed in. Three of them are plain bools (the mitigation value and
                // the two negated BCD flags) and are always counted, so the total is between 3 and
                // 10. For example, if only the AV query fails, the total is 9.
                accumulateEnabledState(allProfilesEnabled);
                accumulateEnabledState(anyAvDetectedValue);
                accumulateEnabledState(uacEnabled);
                accumulateEnabledState(smartScreenEnabled);
                accumulateEnabledState(mitigationPolicyConfigured);
                accumulateEnabledState(secureBootEnabledValue);
                accumulateEnabledState(hvciEnabledValue);
                accumulateEnabledState(vulnerableDriverBlocklistEnabled);
                // The BCD flags are negated, so test signing being off counts as an enabled
                // control.
                accumulateEnabledState(!testSigningEnabled);
                accumulateEnabledState(!noIntegrityChecksEnabled);

                // Outside Windows 10/11 no penalties or findings are added, so the score starts at
                // 100 and the risk level is low. The counters and checks are still filled in.
                if (isWindows1011)
                {
                    // Only a definite false raises this finding; a null result (some profile
                    // unreadable) is skipped.
                    if (allProfilesEnabled.HasValue && !allProfilesEnabled.Value)
                    {
                        penalty += 35;
                        findings.Add(new JObject
                        {
                            ["type"] = "firewall_profiles_disabled",
                            ["severity"] = "high",
                            ["details"] = "One or more Windows Firewall profiles are disabled."
                        });
                        // Only the five high-severity findings add a recommendation. The medium
                        // and low findings below add a finding alone.
                        recommendations.Add(BuildRecommendation("windows_security", "high", 92,
                            "Enable firewall for Domain, Private, and Public profiles."));
                    }

                    if (anyAvDetectedValue.HasValue && !anyAvDetectedValue.Value)
                    {
                        penalty += 30;
                        findings.Add(new JObject
                        {
                            ["type"] = "antivirus_not_detected",
                            ["severity"] = "high",
                            ["details"] = "No antivirus product is registered in SecurityCenter2."
                        });
                        recommendations.Add(BuildRecommendation("windows_security", "high", 90,
                            "Install and enable a supported antivirus product."));
                    }

                    if (uacEnabled.HasValue && !uacEnabled.Value)
                    {
                        penalty += 30;
                        findings.Add(new JObject
                        {
                            ["type"] = "uac_disabled",
                            ["severity"] = "high",
                            ["details"] = "User Account Control (EnableLUA) is disabled."
                        });
                        recommendations.Add(BuildRecommendation("windows_security", "high", 88,
                            "Re-enable UAC to protect elevated operations."));
                    }

                    // The BCD flags are plain bools, so an empty or failed bcdedit run can never
                    // raise this finding or the next one.
                    if (testSigningEnabled)
                    {
                        penalty += 35;
                        findings.Add(new JObject
                        {
                            ["type"] = "bcd_testsigning_enabled",
                            ["severity"] = "high",
                            ["details"] = "Windows test-signing mode is enabled."
                        });
                        recommendations.Add(BuildRecommendation("windows_security", "high", 94,
                            "Disable test-signing mode in BCD for production systems."));
                    }

                    if (noIntegrityChecksEnabled)
                    {
                        // This is the largest single weight. Together with test signing (35) it
                        // alone reaches the 70-point high-risk threshold.
                        penalty += 40;
                        findings.Add(new JObject
                        {
                            ["type"] = "bcd_nointegritychecks_enabled",
                            ["severity"] = "high",
                            ["details"] = "Driver integrity checks are disabled in BCD."
                        });
                        recommendations.Add(BuildRecommendation("windows_security", "high", 96,
                            "Enable integrity checks and restart the device."));
                    }

                    // This is the first medium-severity check. Like the high checks, it fires only
                    // on a definite false and ignores null.
                    if (smartScreenEnabled.HasValue && !smartScreenEnabled.Value)
                    {
                        penalty += 10;
                        findings.Add(new JObject
                        {
                            ["type"] = "smartscreen_disabled",
                            ["severity"] = "medium",
                            ["details"] = "SmartScreen is disabled by policy or local setting."
                        });
                    }

                    if (secureBootEnabledValue.HasValue && !secureBootEnabledValue.Value)
                    {
                        penalty += 10;
                        findings.Add(new JObject
                        {
                            ["type"] = "secure_boot_disabled",
                            ["severity"] = "medium",
                            ["details"] = "UEFI Secure Boot is disabled."
                        });
                    }

                    if (hvciEnabledValue.HasValue && !hvciEnabledValue.Value)
                    {
                        penalty += 8;
                        findings.Add(new JObject
                        {
                            ["type"] = "hvci_disabled",
                            ["severity"] = "medium",
                            ["details"] = "Memory Integrity (HVCI) is disabled."
                        });
                    }

                    if (vulnerableDriverBlocklistEnabled.HasValue && !vulnerableDriverBlocklistEnabled.Value)
                    {
                        penalty += 8;
                        findings.Add(new JObject
                        {
                            ["type"] = "vulnerable_driver_blocklist_disabled",
                            ["severity"] = "medium",
                            ["details"] = "Microsoft vulnerable driver blocklist is disabled."
                        });
                    }

                    // This fires whenever HasNonZeroBytes returned false, which covers a value
                    // that is absent as well as one that is all zero.
                    if (!mitigationPolicyConfigured)
                    {
                        penalty += 5;
                        findings.Add(new JObject
                        {
                            ["type"] = "system_mitigation_policy_not_detected",
                            ["severity"] = "low",
                            ["details"] = "No explicit system mitigation policy bytes were detected."
                        });
                    }
                }

                // The score is 100 minus the summed weights. For example, firewall off (35) plus
                // UAC off (30) gives 65 and a score of 35. If every check fails, the sum is 211,
                // so the raw value goes negative before ClampScore applies.
                int securityScore = ClampScore(100 - penalty);
                // The thresholds apply to the penalty, not the score. A penalty of 34 is low, 35
                // to 69 is medium, and 70 or more is high. The 65 from the example above is
                // medium, and adding Secure Boot off (10) makes it 75, which is high.
                string riskLevel = penalty >= 70 ? "high" : penalty >= 35 ? "medium" : "low";

                // highSeverityFindings is recounted from the findings array by its severity field.
                // Nullable values are written as JSON null, so an unknown control stays
                // distinguishable from false.
                JObject result = new JObject
                {
                    ["generatedAt"] = now.ToString("o"),
                    ["platform"] = new JObject
                    {
                        ["productName"] = productName,
                        ["displayVersion"] = displayVersion,
                        ["build"] = build,
                        ["isWindows10Or11"] = isWindows1011
                    },
                    ["summary"] = new JObject
                    {
                        ["securityScore"] = securityScore,
                        ["riskLevel"] = riskLevel,
                        ["highSeverityFindings"] = findings.OfType<JObject>().Count(x => string.Equals(x.Value<string>("severity"), "high", StringComparison.OrdinalIgnoreCase)),
                        ["enabledControls"] = enabledControls,
                        ["disabledControls"] = disabledControls
                    },
                    ["checks"] = new JObject
                    {
                        ["firewall"] = new JObject
                        {
                            ["domainProfileEnabled"] = domainProfileEnabled,
                            ["privateProfileEnabled"] = privateProfileEnabled,
                            ["publicProfileEnabled"] = publicProfileEnabled,
                            ["allProfilesEnabled"] = allProfilesEnabled,
                            ["serviceState"] = firewallServiceState
                        },
                        ["antivirus"] = new JObject
                        {
                            ["registeredProducts"] = avProducts,
                            ["queryFailed"] = avQueryFailed,
                            ["anyProductDetected"] = anyAvDetectedValue,
                            ["defenderServiceState"] = defenderServiceState
                        },
                        ["uac"] = new JObject
                        {
                            ["enableLua"] = enableLua,
                            ["enabled"] = uacEnabled,
                            ["consentPromptBehaviorAdmin"] = consentPromptBehaviorAdmin,
                            ["promptOnSecureDesktop"] = promptOnSecureDesktop
                        },
                        ["smartScreen"] = new JObject
                        {
                            ["enabled"] = smartScreenEnabled,
                            ["policyEnableSmartScreen"] = policyEnableSmartScreen,
                            ["policyShellSmartScreenLevel"] = policyShellSmartScreenLevel,
                            ["explorerSmartScreenEnabled"] = explorerSmartScreenEnabled
                        },
                        ["exploitMitigation"] = new JObject
                        {
                            ["mitigationOptionsPresent"] = mitigationRaw != null,
                            ["mitigationPolicyConfigured"] = mitigationPolicyConfigured
                        },
                        ["codeIntegrity"] = new JObject
                        {
                            ["hvciEnabled"] = hvciEnabledValue,
                            ["vulnerableDriverBlocklistEnabled"] = vulnerableDriverBlocklistEnabled
                        },
                        ["bootPolicy"] = new JObject
                        {
                            ["secureBootEnabled"] = secureBootEnabledValue,
                            ["testSigningEnabled"] = testSigningEnabled,
                            ["noIntegrityChecksEnabled"] = noIntegrityChecksEnabled,
                            ["flightSigningEnabled"] = flightSigningEnabled
                        }
                    },
                    ["findings"] = findings,
                    ["recommendations"] = recommendations
                };

                // ConfigureAwait(false) on the awaited task lets the method resume on any thread
                // instead of the caller's captured context.
                return result;
            }, ct).ConfigureAwait(false);
        }

        #endregion
    }
}
