using logmanager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;

namespace wmilb
{
    public static class UserAccountInfo
    {
        /// <summary>
        /// Holds one parsed login profile. A null date or age means the source value was missing or
        /// could not be parsed, while a missing count is stored as 0.
        /// </summary>
        private sealed class NetworkLoginProfileSnapshot
        {
            public DateTime? LastLogonUtc { get; set; }
            public int BadPasswordCount { get; set; }
            public int NumberOfLogons { get; set; }
            public double? PasswordAgeDays { get; set; }
        }

        public static string GetAllUserAccounts()
        {
            List<object> userAccountInfoList = new List<object>();
            // Built before the account query so each account does a dictionary lookup instead of a
            // separate WMI query. Its own query failures are caught inside, so this call returns
            // at worst an empty map.
            Dictionary<string, NetworkLoginProfileSnapshot> networkProfiles = GetNetworkLoginProfiles();

            try
            {
                // Consultar informacion de los usuarios //
                string matchStr = @"SELECT Name, Domain, FullName, Status, Disabled, Lockout, PasswordChangeable, 
                                    PasswordExpires, PasswordRequired, AccountType, LocalAccount, SID, SIDType, Description 
                                    FROM Win32_UserAccount";
                using (var searcher = new ManagementObjectSearcher(matchStr))
                {
                    // An exception while enumerating ends the loop, and the accounts added before
                    // it stay in the output.
                    foreach (ManagementObject obj in searcher.Get().Cast<ManagementObject>())
                    {
                        string username = obj["Name"]?.ToString() ?? "";
                        string domain = obj["Domain"]?.ToString() ?? "";
                        string sid = obj["SID"]?.ToString() ?? "";
                        // Missing Disabled and Lockout values count as false here, so absent data
                        // treats the account as enabled for scoring and never adds account_locked.
                        bool disabled = obj["Disabled"] != null && Convert.ToBoolean(obj["Disabled"]);
                        bool lockout = obj["Lockout"] != null && Convert.ToBoolean(obj["Lockout"]);
                        // PasswordRequired and LocalAccount stay nullable, so an unknown value
                        // neither triggers password_not_required nor picks a scope.
                        bool? passwordRequired = obj["PasswordRequired"] != null ? Convert.ToBoolean(obj["PasswordRequired"]) : (bool?)null;
                        bool? isLocalAccount = obj["LocalAccount"] != null ? Convert.ToBoolean(obj["LocalAccount"]) : (bool?)null;
                        string scope = isLocalAccount.HasValue
                            ? (isLocalAccount.Value ? "Local" : "Domain")
                            : "Unknown";
                        bool privilegedAccount = IsPrivilegedAccount(username, sid);
                        bool guestAccount = IsGuestAccount(username, sid);
                        bool builtInSid = IsBuiltInSid(sid);
                        bool systemManagedAccount = IsSystemManagedAccount(username);

                        NetworkLoginProfileSnapshot profile = null;
                        if (!string.IsNullOrWhiteSpace(username))
                        {
                            networkProfiles.TryGetValue(username, out profile);
                        }

                        if (profile == null && !string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(username))
                        {
                            networkProfiles.TryGetValue($"{domain}\\{username}", out profile);
                        }

                        var lastLogonUtc = profile?.LastLogonUtc;
                        // Days since the last logon are measured in UTC. A logon 120.5 days ago
                        // gives 120.5 and marks the account stale, since the threshold is 90 days
                        // inclusive. No profile or no logon date leaves both values unset.
                        double? daysSinceLastLogon = lastLogonUtc.HasValue
                            ? Math.Round((DateTime.UtcNow - lastLogonUtc.Value).TotalDays, 2)
                            : (double?)null;
                        bool staleLogon = daysSinceLastLogon.HasValue && daysSinceLastLogon.Value >= 90;

                        // The score is the sum of the weights of the flags raised. An enabled
                        // account with no required password that is locked gives 40 + 15 = 55.
                        var securityFlags = new List<string>();
                        int securityScore = 0;

                        if (!disabled && passwordRequired.HasValue && passwordRequired.Value == false)
                        {
                            securityFlags.Add("password_not_required");
                            securityScore += 40;
                        }

                        // The guest and privileged checks apply only to enabled accounts, which is
                        // why they depend on the local disabled value rather than the raw
                        // property.
                        if (!disabled && guestAccount)
                        {
                            securityFlags.Add("guest_account_enabled");
                            securityScore += 35;
                        }

                        if (!disabled && privilegedAccount)
                        {
                            securityFlags.Add("privileged_account_enabled");
                            securityScore += 22;
                        }

                        // A stale privileged account is flagged even when it is disabled.
                        if (privilegedAccount && staleLogon)
                        {
                            securityFlags.Add("privileged_account_stale");
                            securityScore += 20;
                        }

                        if (lockout)
                        {
                            securityFlags.Add("account_locked");
                            securityScore += 15;
                        }

                        // Caps the score to the 0 to 100 range. All five flags together would sum
                        // to 132, which is stored as 100.
                        securityScore = Math.Max(0, Math.Min(100, securityScore));

                        // Disabled, Lockout and PasswordRequired are re-read from the raw
                        // properties as nullable values, so null in the output means unknown even
                        // though scoring treated it as false. The login fields are null when no
                        // profile matched.
                        userAccountInfoList.Add(new
                        {
                            Username = username,
                            Domain = domain,
                            FullName = obj["FullName"]?.ToString(),
                            Status = obj["Status"]?.ToString(),
                            Disabled = obj["Disabled"] != null ? Convert.ToBoolean(obj["Disabled"]) : (bool?)null,
                            Lockout = obj["Lockout"] != null ? Convert.ToBoolean(obj["Lockout"]) : (bool?)null,
                            PasswordChangeable = obj["PasswordChangeable"] != null ? Convert.ToBoolean(obj["PasswordChangeable"]) : (bool?)null,
                            PasswordExpires = obj["PasswordExpires"] != null ? Convert.ToBoolean(obj["PasswordExpires"]) : (bool?)null,
                            PasswordRequired = obj["PasswordRequired"] != null ? Convert.ToBoolean(obj["PasswordRequired"]) : (bool?)null,
                            AccountType = obj["AccountType"] != null ? TranslateAccountType(Convert.ToUInt32(obj["AccountType"])) : "Unknown",
                            AccountScope = scope,
                            LocalAccount = isLocalAccount,
                            SID = sid,
                            SIDType = obj["SIDType"] != null ? TranslateSIDType(Convert.ToUInt32(obj["SIDType"])) : "Unknown",
                            Description = obj["Description"]?.ToString(),
                            PrivilegedAccount = privilegedAccount,
                            GuestAccount = guestAccount,
                            BuiltInSidAccount = builtInSid,
                            SystemManagedAccount = systemManagedAccount,
                            LastLogonTimeUtc = lastLogonUtc?.ToString("o", CultureInfo.InvariantCulture),
                            LastLogonTimeLocal = lastLogonUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            DaysSinceLastLogon = daysSinceLastLogon,
                            LogonActivityStale = staleLogon,
                            BadPasswordCount = profile?.BadPasswordCount,
                            NumberOfLogons = profile?.NumberOfLogons,
                            PasswordAgeDays = profile?.PasswordAgeDays,
                            SecurityScore = securityScore,
                            SecurityFlags = securityFlags,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("GetAllUserAccounts", ex);
            }

            Logfunctions.Log("DEBUG", "GetAllUserAccounts finished collecting data.", ConsoleColor.White);
            return JsonConvert.SerializeObject(userAccountInfoList, Formatting.Indented);
        }

        /// <summary>
        /// Keys are profile Names compared case-insensitively, and profiles with blank names are
        /// skipped. When two profiles share a name, the later one overwrites the earlier.
        /// </summary>
        private static Dictionary<string, NetworkLoginProfileSnapshot> GetNetworkLoginProfiles()
        {
            var snapshots = new Dictionary<string, NetworkLoginProfileSnapshot>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string profileQuery = @"SELECT Name, LastLogon, BadPasswordCount, NumberOfLogons, PasswordAge
                                        FROM Win32_NetworkLoginProfile";
                using (var profileSearcher = new ManagementObjectSearcher(profileQuery))
                {
                    foreach (ManagementObject profile in profileSearcher.Get().Cast<ManagementObject>())
                    {
                        string name = profile["Name"]?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        DateTime? lastLogonUtc = null;
                        try
                        {
                            string lastLogonRaw = profile["LastLogon"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(lastLogonRaw))
                            {
                                // The converter returns local time, which is then turned into UTC.
                                // Dates in 1900 or earlier are left null, so they are not counted
                                // as a logon.
                                var parsedLocal = ManagementDateTimeConverter.ToDateTime(lastLogonRaw);
                                if (parsedLocal.Year > 1900)
                                {
                                    lastLogonUtc = parsedLocal.ToUniversalTime();
                                }
                            }
                        }
                        catch
                        {
                            // Keep optional field empty if LastLogon is invalid.
                        }

                        double? passwordAgeDays = null;
                        try
                        {
                            if (profile["PasswordAge"] != null)
                            {
                                // PasswordAge is a DMTF interval, so "00000090000000.000000:000"
                                // becomes 90 days. A negative value leaves the field null.
                                double passwordAgeSeconds = ManagementDateTimeConverter.ToTimeSpan(profile["PasswordAge"].ToString()).TotalSeconds;
                                if (passwordAgeSeconds >= 0)
                                {
                                    // For example, 1296000 seconds divided by 86400 gives 15 days,
                                    // rounded to two decimals.
                                    passwordAgeDays = Math.Round(passwordAgeSeconds / 86400.0, 2);
                                }
                            }
                        }
                        catch
                        {
                            // Keep optional field empty if PasswordAge is invalid.
                        }

                        // Missing counts default to 0. A conversion error in these counts is not
                        // caught per profile, so it ends the whole loop through the outer catch,
                        // and the snapshots stored so far are kept.
                        snapshots[name] = new NetworkLoginProfileSnapshot
                        {
                            LastLogonUtc = lastLogonUtc,
                            BadPasswordCount = profile["BadPasswordCount"] != null ? Convert.ToInt32(profile["BadPasswordCount"], CultureInfo.InvariantCulture) : 0,
                            NumberOfLogons = profile["NumberOfLogons"] != null ? Convert.ToInt32(profile["NumberOfLogons"], CultureInfo.InvariantCulture) : 0,
                            PasswordAgeDays = passwordAgeDays,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs only the message, at WARN level, and keeps whatever snapshots were stored
                // before the failure.
                Logfunctions.Log("WARN", "GetNetworkLoginProfiles failed: " + ex.Message, ConsoleColor.White);
            }

            return snapshots;
        }

        /// <summary>
        /// True when the SID ends in "-500", or when the username contains "admin" anywhere,
        /// case-insensitively. For example, "sysadmin2" returns true.
        /// </summary>
        private static bool IsPrivilegedAccount(string username, string sid)
        {
            if (!string.IsNullOrWhiteSpace(sid) && sid.EndsWith("-500", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            return username.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the SID ends in "-501", or when the username is exactly "guest" or "invitado",
        /// ignoring case.
        /// </summary>
        private static bool IsGuestAccount(string username, string sid)
        {
            if (!string.IsNullOrWhiteSpace(sid) && sid.EndsWith("-501", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            return username.Equals("guest", StringComparison.OrdinalIgnoreCase)
                || username.Equals("invitado", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true for SIDs ending in -500 through -504. Only the suffix is compared, not the
        /// domain part before it.
        /// </summary>
        private static bool IsBuiltInSid(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid))
            {
                return false;
            }

            return sid.EndsWith("-500", StringComparison.OrdinalIgnoreCase)
                || sid.EndsWith("-501", StringComparison.OrdinalIgnoreCase)
                || sid.EndsWith("-502", StringComparison.OrdinalIgnoreCase)
                || sid.EndsWith("-503", StringComparison.OrdinalIgnoreCase)
                || sid.EndsWith("-504", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks for exact, case-insensitive matches against three fixed account names. Only the
        /// name is considered, not the SID.
        /// </summary>
        private static bool IsSystemManagedAccount(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            return username.Equals("WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase)
                || username.Equals("DefaultAccount", StringComparison.OrdinalIgnoreCase)
                || username.Equals("defaultuser0", StringComparison.OrdinalIgnoreCase);
        }

        #region Funciones_auxiliares_Translate

        // https://learn.microsoft.com/en-us/windows/win32/cimwin32a/win32-useraccount //
        private static string TranslateAccountType(uint? accountType)
        {
            // Known AccountType values map to their names, and any other value, like null, gives
            // "Unknown". The null case also writes a DEBUG log entry.
            if (!accountType.HasValue)
            {
                Logfunctions.Log("DEBUG", "AccountType value is null.", ConsoleColor.White);
                return "Unknown";
            }

            return accountType switch
            {
                256 => "Temporary Duplicate Account",
                512 => "Normal Account",
                2048 => "Interdomain Trust Account",
                4096 => "Workstation Trust Account",
                8192 => "Server Trust Account",
                _ => "Unknown",
            };
        }

        /// <summary>
        /// SIDType values 1 to 9 map to names, and any other value gives "Unknown". A null value
        /// also writes a DEBUG log entry.
        /// </summary>
        private static string TranslateSIDType(uint? sidType)
        {
            if (!sidType.HasValue)
            {
                Logfunctions.Log("DEBUG", "SIDType value is null.", ConsoleColor.White);
                return "Unknown";
            }

            return sidType switch
            {
                1 => "User",
                2 => "Group",
                3 => "Domain",
                4 => "Alias",
                5 => "Well-Known Group",
                6 => "Deleted Account",
                7 => "Invalid",
                8 => "Unknown",
                9 => "Computer",
                _ => "Unknown",
            };
        }
        #endregion

        /// <summary>
        /// Writes the message at ERROR level, then the stack trace and a single level of inner
        /// exception at DEBUG level.
        /// </summary>
        private static void LogError(string functionName, Exception ex)
        {
            Logfunctions.Log("ERROR", $"Error in {functionName}: {ex.Message}", ConsoleColor.White);
            Logfunctions.Log("DEBUG", $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
            if (ex.InnerException != null)
            {
                Logfunctions.Log("DEBUG", $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
            }
        }
    }
}
