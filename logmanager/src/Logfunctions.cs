/*
 * Writes leveled log lines to three files: the main log, the DNS service log and the service log.
 * Each file has its own threshold, read once from the assembly's .config appSettings when the
 * class is first used. Each log method echoes to the console when Env.debugConsole is set and
 * filters by position in LOG_LEVEL_HIERARCHY. Then, under one shared lock, it rotates the target
 * file if it exceeds 10MB and appends a timestamped line. Exceptions from rotation and writing are
 * caught and printed to the console rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using datalib;

namespace logmanager
{
    public static class Logfunctions
    {
        /// <summary>
        /// Shared by all three log methods, so rotation and append run one at a time in this
        /// process, even when different files are targeted.
        /// </summary>
        private static readonly object logLock = new object();
        public enum LogType { ERROR, WARN, INFO, DEBUG }
        /// <summary>
        /// Order defines severity, with a lower index being more severe. A message is written when
        /// its index is at or below the configured one, and names are compared case-sensitively.
        /// </summary>
        private static List<string> LOG_LEVEL_HIERARCHY = new List<string> { "ERROR", "WARN", "INFO", "DEBUG" };
        /// <summary>
        /// A missing key gives null and falls back to ERROR. A failed read gives an empty string,
        /// which skips that fallback, but it is not found in the hierarchy, so Log still treats it
        /// as ERROR.
        /// </summary>
        private static string ERROR_LEVEL_LOGGING = GetLoggerConfiguration("App_ErrorLevelLogging") ?? "ERROR";
        private static string SERVICE_ERROR_LEVEL_LOGGING = GetLoggerConfiguration("Service_ErrorLevelLogging") ?? "ERROR";
        private static string DNSSERVICE_ERROR_LEVEL_LOGGING = GetLoggerConfiguration("DNSService_ErrorLevelLogging") ?? "ERROR";
        private const long MaxLogSizeBytes = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// Highest backup suffix, so rotation keeps files named .0 through .3 next to the live log.
        /// </summary>
        private const int MaxLogBackups = 3;

        public static string GetLoggerConfiguration(string key)
        {
            return GetConfig(key);
        }

        /// <summary>
        /// Opens the config file beside this assembly (its Location plus .config) on every call.
        /// Returns the appSettings value, null when the key is absent, or an empty string when the
        /// file is missing or unreadable, after reporting the error through Log.
        /// </summary>
        public static string GetConfig(string key)
        {
            try
            {
                string appPath = Assembly.GetExecutingAssembly().Location + ".config";
                if (!File.Exists(appPath))
                {
                    throw new FileNotFoundException("Config file not found at " + appPath);
                }

                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = appPath;

                System.Configuration.Configuration configObj =
                    ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                KeyValueConfigurationElement elem = configObj.AppSettings.Settings[key];
                return elem != null ? elem.Value : null;
            }
            catch (Exception ex)
            {
                Log("ERROR", "Could not get value from GetConfig for " + key + " - " + ex.Message, ConsoleColor.White);
                return "";
            }
        }

        /// <summary>
        /// Example: with App_ErrorLevelLogging set to WARN, the configured index is 1, so INFO (2)
        /// and DEBUG (3) are dropped while ERROR (0) and WARN (1) are written. A level outside the
        /// hierarchy, such as lowercase error, has index -1 and is always written.
        /// </summary>
        public static void Log(string level, string message, ConsoleColor color = ConsoleColor.White)
        {
            // The console echo ignores the level filter and runs outside the lock and both try
            // blocks.
            if (Env.debugConsole)
            {
                Console.ForegroundColor = color;
                Console.WriteLine("[" + level + "] " + message);
                Console.ResetColor();
            }

            int configuredLevel = LOG_LEVEL_HIERARCHY.IndexOf(ERROR_LEVEL_LOGGING);
            int currentLevel = LOG_LEVEL_HIERARCHY.IndexOf(level);

            // An unrecognised configured level falls back to index 0, so only ERROR and unlisted
            // levels pass.
            if (configuredLevel == -1)
            {
                configuredLevel = 0;
            }

            if (currentLevel <= configuredLevel)
            {
                try
                {
                    lock (logLock)
                    {
                        // Rotation runs inside the lock and before the append, so no other call in
                        // this process writes to the file while it is being moved.
                        RotateLogsIfNeeded(JalnoTecData.IGErrorLogFile);

                        // The timestamp is local time in the current culture's default date
                        // format.
                        string logMessage = string.Format("{0} [{1}] {2}", DateTime.Now, level, message);

                        try
                        {
                            File.AppendAllText(JalnoTecData.IGErrorLogFile, logMessage + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed writing to log file: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error ocurred in Log function: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as Log, but it uses the DNSService_ErrorLevelLogging threshold, writes to the
        /// DNS service log file and tags console output with DNS Service.
        /// </summary>
        public static void DNSService_Log(string level, string message, ConsoleColor color = ConsoleColor.White)
        {
            if (Env.debugConsole)
            {
                Console.ForegroundColor = color;
                Console.WriteLine("[" + level + " - DNS Service] " + message);
                Console.ResetColor();
            }

            int configuredLevel = LOG_LEVEL_HIERARCHY.IndexOf(DNSSERVICE_ERROR_LEVEL_LOGGING);
            int currentLevel = LOG_LEVEL_HIERARCHY.IndexOf(level);

            if (configuredLevel == -1)
            {
                configuredLevel = 0;
            }

            if (currentLevel <= configuredLevel)
            {
                try
                {
                    lock (logLock)
                    {
                        RotateLogsIfNeeded(JalnoTecData.DNSServiceLogFile);

                        string logMessage = string.Format("{0} [{1}] {2}", DateTime.Now, level, message);

                        try
                        {
                            File.AppendAllText(JalnoTecData.DNSServiceLogFile, logMessage + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed writing to dns_log file: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error ocurred in dns_Log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same flow as Log, but it uses the Service_ErrorLevelLogging threshold and writes to the
        /// service log file.
        /// </summary>
        public static void Service_Log(string level, string message, ConsoleColor color = ConsoleColor.White)
        {
            if (Env.debugConsole)
            {
                Console.ForegroundColor = color;
                Console.WriteLine("[" + level + " - Service] " + message);
                Console.ResetColor();
            }

            int configuredLevel = LOG_LEVEL_HIERARCHY.IndexOf(SERVICE_ERROR_LEVEL_LOGGING);
            int currentLevel = LOG_LEVEL_HIERARCHY.IndexOf(level);

            if (configuredLevel == -1)
            {
                configuredLevel = 0;
            }

            if (currentLevel <= configuredLevel)
            {
                try
                {
                    lock (logLock)
                    {
                        RotateLogsIfNeeded(JalnoTecData.IGServiceLogFile);

                        string logMessage = string.Format("{0} [{1}] {2}", DateTime.Now, level, message);

                        try
                        {
                            File.AppendAllText(JalnoTecData.IGServiceLogFile, logMessage + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed writing to updater_log file: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error ocurred in Updater_Log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rotates only when the file exceeds 10MB. Example: with .0, .1 and .3 present, .3 is
        /// deleted, .2 is skipped because it is missing, .1 becomes .2, .0 becomes .1, and the live
        /// file becomes .0, replaced by an empty file.
        /// </summary>
        private static void RotateLogsIfNeeded(string logpath)
        {
            try
            {
                if (File.Exists(logpath) && new FileInfo(logpath).Length > MaxLogSizeBytes)
                {
                    // Deleted first because File.Move does not overwrite, so moving .2 onto an
                    // existing .3 would throw.
                    string oldestBackup = string.Format("{0}.{1}", logpath, MaxLogBackups);
                    if (File.Exists(oldestBackup))
                    {
                        File.Delete(oldestBackup);
                    }

                    // Runs from the highest suffix down, so each move targets a name that has
                    // already been freed.
                    for (int i = MaxLogBackups - 1; i >= 0; i--)
                    {
                        string oldBackup = string.Format("{0}.{1}", logpath, i);
                        if (File.Exists(oldBackup))
                        {
                            File.Move(oldBackup, string.Format("{0}.{1}", logpath, i + 1));
                        }
                    }

                    File.Move(logpath, logpath + ".0");
                    // Close releases the handle that File.Create returns, so the caller's append
                    // can open the new empty file.
                    File.Create(logpath).Close();
                }
            }
            catch (Exception ex)
            {
                // The failure is reported to the main log, or to the console when the main log
                // itself failed, as Log would try that rotation again. The caller still appends
                // to the oversized file.
                if (logpath == JalnoTecData.IGErrorLogFile)
                    Console.WriteLine("Could not rotate error log: " + ex.Message);
                else
                    Log("ERROR", "Could not rotate error log: " + ex.Message, ConsoleColor.White);
            }
        }
    }
}
