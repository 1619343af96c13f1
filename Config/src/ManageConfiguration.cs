using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using logmanager;

namespace Config
{
    /// <summary>
    /// Provides methods for reading and writing to an application configuration file.
    /// </summary>
    public static class ManageConfiguration
    {
        /// <summary>
        /// Updates a configuration value in the main application's configuration file.
        /// </summary>
        /// <param name="key">The configuration key to update.</param>
        /// <param name="value">The new value to assign.</param>
        public static bool UpdateMainAppConfiguration(string key, string value)
        {
            return SetConfig(key, value);
        }
        /// <summary>
        /// Retrieves a configuration value from the main application's configuration file.
        /// </summary>
        /// <param name="key">The key to retrieve.</param>
        /// <returns>The value associated with the key.</returns>
        public static string GetMainAppConfiguration(string key)
        {
            return GetConfig(key);
        }
        /// <summary>
        /// Retrieves the value of a setting from the application's configuration file.
        /// </summary>
        /// <param name="key">The key of the setting to retrieve.</param>
        /// <returns>The value associated with the specified key.</returns>
        public static string GetConfig(string key)
        {
            try
            {
                // The file read is the one beside the loaded JalnoTec assembly, which may have
                // come through Program's AssemblyResolve handler.
                string configFilePath = Assembly.Load("JalnoTec").Location + ".config";

                if (!File.Exists(configFilePath))
                    throw new FileNotFoundException($"Config file not found at {configFilePath}");

                var fileMap = new ExeConfigurationFileMap() { ExeConfigFilename = configFilePath };
                // The file is reopened on every call, so edits made by other processes are seen
                // without caching.
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                // A missing key returns null, while any exception returns "". Callers must treat
                // both as unset.
                return config.AppSettings.Settings[key]?.Value;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Could not get value from GetConfig for " + key + " - " + ex.Message, ConsoleColor.White);
                return "";
            }
        }
        /// <summary>
        /// Sets the value of a key in the application's configuration file.
        /// </summary>
        /// <param name="key">The configuration key to set or update.</param>
        /// <param name="value">The value to assign to the specified key.</param>
        /// <returns>True if the configuration was successfully updated; otherwise, false.</returns>
        public static bool SetConfig(string key, string value)
        {
            try
            {
                string configFilePath = Assembly.Load("JalnoTec").Location + ".config";

                if (!File.Exists(configFilePath))
                    throw new FileNotFoundException($"Config file not found at {configFilePath}");

                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
                var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

                // Only existing keys are changed; an absent key is not added and the method
                // returns false.
                if (config.AppSettings.Settings[key] != null)
                {
                    config.AppSettings.Settings[key].Value = value;
                    // Modified mode writes back only changed settings. RefreshSection then drops
                    // this process's cached appSettings.
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");
                    return true;
                }
                return false;

            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, never thrown.
                Logfunctions.Log("ERROR", "Could not set value in SetConfig for " + key + " - " + ex.Message, ConsoleColor.White);
                return false;
            }
        }
    }
}
