/*
 * Background monitors that each wait a staggered start delay, collect one system snapshot as a
 * string, and keep the latest copy in a file at a JalnoTecData path. Every method runs the same
 * cycle: if the file is missing or its text differs from the new snapshot, the snapshot is written
 * over it and that method's static send flag is set to true. The flags are state shared inside the
 * class, and no method here clears them. An error in one cycle is logged, and in the looping
 * methods the next cycle still runs after the usual wait.
 */
using System;
using System.IO.Compression;
using System.Management;
using System.Threading.Tasks;
using Config;
using CommonLib;
using logmanager;
using FileManager;
using JalnoTec;
using datalib;
using PipeComunicator;
using ProcessManager;
using wmilb;

namespace Service
{
    internal static class BuildData
    {
        /// <summary>
        /// One flag per snapshot kind; each is set to true only by its own Delayed method when the
        /// stored file was created or replaced, and stays true because nothing in this class resets
        /// it.
        /// </summary>
        static bool sendLoggedOnUsersInfodata = false;
        static bool sendHardwaredata = false;
        static bool sendOSdata = false;
        static bool sendUserAccountdata = false;
        static bool sendNetworkdata = false;
        static bool sendUserAccountSecuritydata = false;
        static bool sendSystemEventsInfodata = false;
        static bool sendSoftwareSecurityInfodata = false;
        static bool sendServicesInfodata = false;
        /// <summary>
        /// Task that builds the Logged On Users info
        /// </summary>
        public static async Task DelayedLoggedOnUsersCheck()
        {
            // The two-minute start delay, with the other methods waiting between 10 seconds and 5
            // minutes, spreads the first collections apart instead of running them all at once.
            await Task.Delay(TimeSpan.FromMinutes(2));
            while (true)
            {
                try
                {
                    // The snapshot is fetched before the file check, so an error from the
                    // collector skips the whole cycle and leaves the stored file as it was.
                    string loggedOnUsers = wmilib.LoggedOnUserInfo.GetLoggedOnUsers();
                    // On the first run there is no stored file, so the snapshot is written and
                    // flagged without any comparison.
                    if (!IOChecks.FileExists(JalnoTecData.LoggedOnUsersInfo))
                    {
                        // If the write throws, control jumps to the catch before the flag line, so
                        // the flag is not set for a snapshot that was not stored.
                        FileWriteRead.WriteToFile(JalnoTecData.LoggedOnUsersInfo, loggedOnUsers);
                        sendLoggedOnUsersInfodata = true;
                    }
                    else
                    {
                        // Because the previous snapshot lives in a file, a restart compares
                        // against what was stored before it, not against an empty value.
                        string existing = FileWriteRead.ReadFromFile(JalnoTecData.LoggedOnUsersInfo);
                        // String != compares the full text ordinally, so any difference, even in
                        // ordering or whitespace, counts as a change and rewrites the file; an
                        // identical snapshot leaves both the file and the flag untouched.
                        if (existing != loggedOnUsers)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.LoggedOnUsersInfo, loggedOnUsers);
                            sendLoggedOnUsersInfodata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the exception is swallowed so the while loop
                    // keeps the task alive and retries after the hourly wait.
                    Logfunctions.Log("ERROR", "Error in DelayedLoggedOnUsersCheck: " + ex.Message, ConsoleColor.White);
                }
                // The wait sits outside the try, so it runs after both successful and failed
                // cycles and the loop never spins without pausing.
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }

        /// <summary>
        /// Same compare-and-store cycle as the logged-on users check, applied to the hardware
        /// snapshot and repeated on a daily interval instead of an hourly one.
        /// </summary>
        public static async Task DelayedHardwareCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(2.5));
            while(true)
            {
                try
                {
                    string hardwareInfo = wmilb.HardwareInfo.GetAllHardwareInfo();
                    if(!IOChecks.FileExists(JalnoTecData.hardwareInfoPath))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.hardwareInfoPath, hardwareInfo);
                        sendHardwaredata = true;
                    }
                    else
                    {
                        string existingHardwareInfo = FileWriteRead.ReadFromFile(JalnoTecData.hardwareInfoPath);
                        if (existingHardwareInfo != hardwareInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.hardwareInfoPath, hardwareInfo);
                            sendHardwaredata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedHardwareCheck: " + ex.Message, ConsoleColor.White);
                }
                // With a 24-hour wait after the first run at 2.5 minutes, a hardware change is
                // noticed at most about a day late.
                await Task.Delay(TimeSpan.FromHours(24));
            }
        }

        /// <summary>
        /// Unlike the other methods there is no while loop: the OS snapshot is compared and stored
        /// once, three minutes after the start, and the returned task then completes.
        /// </summary>
        public static async Task DelayedOSCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(3));
            
                try
                {
                    string osInfo = wmilb.OperatingSystemInfo.GetOperatingSystemInfo();
                    if (!IOChecks.FileExists(JalnoTecData.operatingSystemInfo))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.operatingSystemInfo, osInfo);
                        sendOSdata = true;
                    }
                    else
                    {
                        string existingOSInfo = FileWriteRead.ReadFromFile(JalnoTecData.operatingSystemInfo);
                        if (existingOSInfo != osInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.operatingSystemInfo, osInfo);
                            sendOSdata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is only logged; with no loop, this method makes no later
                    // attempt.
                    Logfunctions.Log("ERROR", "Error in DelayedOSCheck: " + ex.Message, ConsoleColor.White);
                }
        }

        public static async Task DelayedUserAccountCheck()
        {
            // The account snapshot is collected and compared three minutes after the start and
            // then every hour, so later account changes are sent too.
            await Task.Delay(TimeSpan.FromMinutes(3));
            while (true)
            {
                try
                {
                    string accountInfo = wmilb.UserAccountInfo.GetAllUserAccounts();
                    if (!IOChecks.FileExists(JalnoTecData.accountInfoPath))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.accountInfoPath, accountInfo);
                        sendUserAccountdata = true;
                    }
                    else
                    {
                        string existingAccountInfo = FileWriteRead.ReadFromFile(JalnoTecData.accountInfoPath);
                        if (existingAccountInfo != accountInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.accountInfoPath, accountInfo);
                            sendUserAccountdata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedUserAccountCheck: " + ex.Message, ConsoleColor.White);
                }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }

        /// <summary>
        /// Network configuration snapshot, first taken at 3.5 minutes and then hourly, with the
        /// same write-on-difference rule.
        /// </summary>
        public static async Task DelayedNetworkCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(3.5));
            while(true)
            {
                try
                {
                    string networkInfo = wmilb.NetworkConfiguration.GetNetworkConfigurationInfo();
                    if(!IOChecks.FileExists(JalnoTecData.networkInfoPath))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.networkInfoPath, networkInfo);
                        sendNetworkdata = true;
                    }
                    else
                    {
                        string existingNetworkInfo = FileWriteRead.ReadFromFile(JalnoTecData.networkInfoPath);
                        if (existingNetworkInfo != networkInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.networkInfoPath, networkInfo);
                            sendNetworkdata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedNetworkCheck: " + ex.Message, ConsoleColor.White);
                }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }

        /// <summary>
        /// The account security snapshot comes from CommonLib rather than the WMI helpers and has
        /// the shortest repeat interval here, 15 minutes, after a 4-minute start delay.
        /// </summary>
        public static async Task DelayedUserAccountSecurityCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(4));
            while (true)
            {
                try
                {
                    string userAccountSecurityInfo = CommonLib.UserAccountSecurityInfo.GetUserAccountSecurityInfo();
                    if (!IOChecks.FileExists(JalnoTecData.UserAccountSecurityInfo))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.UserAccountSecurityInfo, userAccountSecurityInfo);
                        sendUserAccountSecuritydata = true;
                    }
                    else
                    {
                        string existingUserAccountSecurityInfo = FileWriteRead.ReadFromFile(JalnoTecData.UserAccountSecurityInfo);
                        if (existingUserAccountSecurityInfo != userAccountSecurityInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.UserAccountSecurityInfo, userAccountSecurityInfo);
                            sendUserAccountSecuritydata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedUserAccountSecurityCheck: " + ex.Message, ConsoleColor.White);
                }
                // Worked timing: checks run at 4, 19 and 34 minutes after the start and so on,
                // plus whatever time each collection itself takes.
                await Task.Delay(TimeSpan.FromMinutes(15));
            }
        }

        /// <summary>
        /// Because the whole returned string is compared, any change in the power event text
        /// rewrites the stored file and sets the flag.
        /// </summary>
        public static async Task DelayedSystemEventsCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(4.5));
            while (true)
            {
                try
                {
                    string systemEventsInfo = CommonLib.SystemPowerEvents.GetSystemEvents();
                    if (!IOChecks.FileExists(JalnoTecData.SystemEventsInfo))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.SystemEventsInfo, systemEventsInfo);
                        sendSystemEventsInfodata = true;
                    }
                    else
                    {
                        string existingsystemEventsInfo = FileWriteRead.ReadFromFile(JalnoTecData.SystemEventsInfo);
                        if (existingsystemEventsInfo != systemEventsInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.SystemEventsInfo, systemEventsInfo);
                            sendSystemEventsInfodata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedSystemEventsCheck: " + ex.Message, ConsoleColor.White);
                }
                // A 75-minute wait gives checks at 4.5, 79.5 and 154.5 minutes after the start,
                // ignoring the time the collection takes.
                await Task.Delay(TimeSpan.FromMinutes(75));
            }
        }

        /// <summary>
        /// Antivirus status snapshot, first read at 5 minutes, the last of the staggered starts,
        /// then hourly.
        /// </summary>
        public static async Task DelayedSoftwareSecurityCheck()
        {
            await Task.Delay(TimeSpan.FromMinutes(5));
            while (true)
            {
                try
                {
                    string securityInfo = wmilib.SecurityInfo.GetAntivirusStatus();
                    if (!IOChecks.FileExists(JalnoTecData.SoftwareSecurityInfo))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.SoftwareSecurityInfo, securityInfo);
                        sendSoftwareSecurityInfodata = true;
                    }
                    else
                    {
                        string existingSecurityInfo = FileWriteRead.ReadFromFile(JalnoTecData.SoftwareSecurityInfo);
                        if (existingSecurityInfo != securityInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.SoftwareSecurityInfo, securityInfo);
                            sendSoftwareSecurityInfodata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedSoftwareSecurityCheck: " + ex.Message, ConsoleColor.White);
                }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }
        /// <summary>
        /// Service list snapshot from ProcessManager, compared and stored with the same rule as the
        /// other monitors.
        /// </summary>
        public static async Task DelayedServicesCheck()
        {
            // A 10-second start delay makes this the first monitor to run, well ahead of the
            // minute-scale delays of the others.
            await Task.Delay(TimeSpan.FromSeconds(10.0));
            while (true)
            {
                try
                {
                    string servicesInfo = ProcessManager.ServiceInfo.GetAllServices();
                    if (!IOChecks.FileExists(JalnoTecData.ServicesInfo))
                    {
                        FileWriteRead.WriteToFile(JalnoTecData.ServicesInfo, servicesInfo);
                        sendServicesInfodata = true;
                    }
                    else
                    {
                        string existingServicesInfo = FileWriteRead.ReadFromFile(JalnoTecData.ServicesInfo);
                        if (existingServicesInfo != servicesInfo)
                        {
                            FileWriteRead.WriteToFile(JalnoTecData.ServicesInfo, servicesInfo);
                            sendServicesInfodata = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error in DelayedServicesCheck: " + ex.Message, ConsoleColor.White);
                }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }
    }
}
