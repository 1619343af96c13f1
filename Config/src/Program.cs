using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Configuration;
using PipeComunicator;

namespace Config
{
    /// <summary>
    /// Provides command-line access to configuration management functions.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Values are what gets written to IG_ACTIVEWEBAPI, and the empty value for "default"
        /// deletes the variable. Menu numbers follow this dictionary's enumeration order, which the
        /// listing and GetEnvOptionByNumber share because the dictionary is never modified.
        /// </summary>
        private static readonly Dictionary<string, string> EnvOptions = new Dictionary<string, string>()
        {
            { "prod", "prod" },
            { "dev", "dev" },
            { "local", "local" },
            { "default", "" } // special handling for unset
        };
        private const string Key = "123456";
        /// <summary>
        /// Main entry point for the program. Handles command-line arguments for environment, logging, and update operations.
        /// </summary>
        /// <param name="args">Command-line arguments and switches.</param>
        private static void Main(string[] args)
        {

            // Registered first so that JalnoTec, logmanager and PipeComunicator can be loaded
            // from the install folder when they are not beside this tool. Methods that use them
            // are compiled only when called, after this runs. Returning null lets the load fail as
            // usual.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, eventArgs) =>
            {
                string asmName = new AssemblyName(eventArgs.Name).Name + ".dll";
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ValneLin JalnoTec", asmName);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
                return null;
            };

            // Repeating a switch, even in different letter case, makes ToDictionary throw before
            // the key check runs.
            var switches = args.Select(arg =>
                {
                    // "/key=abc" gives ["/key", "abc"], a bare "/fix" gives a null value, and
                    // "/a=b=c" keeps only "b". Switch names are lowercased, but values are not.
                    return arg.Contains('=') ? arg.Split('=') : new[] { arg, null };
                })
                .ToDictionary(parts => parts[0].ToLower(), parts => parts[1]);

            if (!switches.ContainsKey("/key") || switches["/key"] != Key)
            {
                Console.WriteLine("Invalid or missing key. Operation aborted.");
                return;
            }
            // /fix is checked before everything else and returns, so any other switches in the
            // same call are ignored.
            if (switches.ContainsKey("/fix"))
            {
                HelperRunner.ChooseAndRunScript();
                return;
            }
            // /testing does not return, so /env, /logging, /pipe or /servicepipe given with it
            // still run afterwards. Without any of them the run ends with the "No valid command"
            // message.
            if (switches.ContainsKey("/testing"))
            {
                switch (switches["/testing"]?.ToLower())
                {
                    case "1":
                        SetTestingEnv(true);
                        break;
                    case "0":
                        SetTestingEnv(false);
                        break;
                    default:
                        Console.WriteLine("Invalid value for /testing. Use 1 or 0.");
                        break;
                }
            }

            if (switches.ContainsKey("/env"))
            {
                DisplayCurrentEnvAndOptions();
                return;
            }
            if (switches.ContainsKey("/logging"))
            {
                // A missing value gives null, which matches no level, so the user is prompted for
                // one.
                var loggingLevel = switches["/logging"]?.ToUpper();
                var keysToChange = new List<string> { "App_ErrorLevelLogging", "Service_ErrorLevelLogging", "DNSService_ErrorLevelLogging" };

                // Retrieve current logging levels
                var configFilePath = GetConfigFilePath();
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFilePath }, ConfigurationUserLevel.None);
                var currentLoggingLevels = new Dictionary<string, string>();

                foreach (var key in keysToChange)
                {
                    var currentLevel = config.AppSettings.Settings[key]?.Value ?? "Not Set";
                    currentLoggingLevels[key] = currentLevel;
                }

                Console.WriteLine("\nWhich key would you like to change?");
                for (int i = 0; i < keysToChange.Count; i++)
                {
                    var key = keysToChange[i];
                    var currentLevel = currentLoggingLevels[key];
                    Console.WriteLine($"{i + 1}. {key} [Current: {currentLevel}]");
                }
                Console.WriteLine($"{keysToChange.Count + 1}. Reset all to default (ERROR)");
                Console.Write("\nEnter the number corresponding to your choice: ");

                // Valid input is 1 to 4. Choices 1 to 3 pick a key, and 4 resets all three to
                // ERROR whatever the /logging value is.
                if (int.TryParse(Console.ReadLine(), out int keyChoice) && keyChoice >= 1 && keyChoice <= keysToChange.Count + 1)
                {
                    if (keyChoice == keysToChange.Count + 1)
                    {
                        // Reset all logging levels to default
                        foreach (var key in keysToChange)
                        {
                            UpdateLoggingLevel("ERROR", key);
                        }
                        Console.WriteLine("\nAll logging levels have been reset to ERROR.");
                        return;
                    }

                    var selectedKey = keysToChange[keyChoice - 1];

                    var loggingLevels = new List<string> { "ERROR", "WARN", "INFO", "DEBUG" };

                    // A valid /logging value, e.g. /logging=debug, is applied to the chosen key
                    // without a second prompt.
                    if (loggingLevels.Contains(loggingLevel))
                    {
                        UpdateLoggingLevel(loggingLevel, selectedKey);
                    }
                    else
                    {
                        Console.WriteLine("\nPlease select a logging level from the options below:");
                        for (int i = 0; i < loggingLevels.Count; i++)
                        {
                            Console.WriteLine($"{i + 1}. {loggingLevels[i]}");
                        }
                        Console.Write("\nEnter the number corresponding to your choice: ");

                        if (int.TryParse(Console.ReadLine(), out int choice) && choice >= 1 && choice <= loggingLevels.Count)
                        {
                            UpdateLoggingLevel(loggingLevels[choice - 1], selectedKey);
                        }
                        else
                        {
                            Console.WriteLine("\nInvalid selection. Exiting the application.");
                        }
                    }
                }
                else
                {
                    Console.WriteLine("\nInvalid selection. Exiting the application.");
                }
                return;
            }
            // A /pipe or /servicepipe switch without "=message" falls through to the "No valid
            // command" line.
            if (switches.ContainsKey("/pipe") && switches["/pipe"] != null)
            {
                SendPipeTest(switches["/pipe"]);
                return;
            }
            if (switches.ContainsKey("/servicepipe") && switches["/servicepipe"] != null)
            {
                // GetResult blocks until the reply arrives and rethrows any failure unwrapped;
                // nothing here catches it.
                SendServicePipeTest(switches["/servicepipe"]).GetAwaiter().GetResult();
                return;
            }
            Console.WriteLine("No valid command found. Use /help");
        }

        /// <summary>
        /// Displays the current environment setting and prompts the user to select a new one.
        /// </summary>
        private static void DisplayCurrentEnvAndOptions()
        {
            // The User value takes precedence over the Machine one, and "default" is shown only
            // when neither exists.
            var currentEnv = Environment.GetEnvironmentVariable("IG_ACTIVEWEBAPI", EnvironmentVariableTarget.User)
                        ?? Environment.GetEnvironmentVariable("IG_ACTIVEWEBAPI", EnvironmentVariableTarget.Machine)
                        ?? "default";
            var displayEnv = string.IsNullOrEmpty(currentEnv) ? "default (not set)" : currentEnv;
            Console.WriteLine("Current environment: " + displayEnv);
            Console.WriteLine("\nAvailable environment options:");
            int i = 1;
            foreach (var kvp in EnvOptions)
            {
                Console.WriteLine($"{i}. {kvp.Key}");
                i++;
            }
            Console.WriteLine("\nEnter the number of the environment you want to set, or press Enter to keep the current setting:");
            var input = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(input))
            {
                Console.WriteLine("No changes made.");
                return;
            }
            // Valid input runs from 1 to the option count, 4. For example, "4" selects "default"
            // and removes the variable.
            if (int.TryParse(input, out int num) && num >= 1 && num <= EnvOptions.Count)
            {
                var selected = GetEnvOptionByNumber(num);
                SetEnvironment("IG_ACTIVEWEBAPI", EnvOptions[selected]);
                Console.WriteLine("Environment set to: " + selected);
            }
            else
            {
                Console.WriteLine("Invalid option. No changes made.");
            }
        }

        /// <summary>
        /// Gets the environment option key by its number in the dictionary.
        /// </summary>
        /// <param name="number">The 1-based number of the option.</param>
        /// <returns>The key of the selected option, or "default" if out of range.</returns>
        private static string GetEnvOptionByNumber(int number)
        {
            int i = 1;
            foreach (var key in EnvOptions.Keys)
            {
                if (i == number)
                    return key;
                i++;
            }
            return "default";
        }

        /// <summary>
        /// Sets the specified environment variable for both User and Machine scopes.
        /// </summary>
        /// <param name="variable">The name of the environment variable.</param>
        /// <param name="value">The value to set. If empty, the variable is removed.</param>
        private static void SetEnvironment(string variable, string value)
        {
            // Apply to both User and Machine scopes
            Environment.SetEnvironmentVariable(variable, value, EnvironmentVariableTarget.User);
            // Writing Machine scope needs elevation. That exception is not caught here, and by
            // then the User value has already been written. An empty value deletes the variable in
            // each scope.
            Environment.SetEnvironmentVariable(variable, value, EnvironmentVariableTarget.Machine);

            // Remove variable if value is empty (for "default" option)
            if (string.IsNullOrEmpty(value))
            {
                Console.WriteLine("Environment variable IG_ACTIVEWEBAPI has been removed (default).");
            }
        }
        /// <summary>
        /// Updates the specified logging level in the configuration file.
        /// </summary>
        /// <param name="loggingLevel">The logging level to set (ERROR, WARN, INFO, DEBUG).</param>
        /// <param name="keyToChange">The configuration key to update.</param>
        private static void UpdateLoggingLevel(string loggingLevel, string keyToChange)
        {
            try
            {
                var configFilePath = GetConfigFilePath();
                // The file is opened fresh on each call, so resetting three keys reads and saves
                // it three times.
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFilePath }, ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[keyToChange] != null)
                {
                    config.AppSettings.Settings[keyToChange].Value = loggingLevel;
                }
                else
                {
                    // Unlike SetConfig, a missing key is added rather than skipped.
                    config.AppSettings.Settings.Add(keyToChange, loggingLevel);
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                Console.WriteLine($"\n{keyToChange} has been set to {loggingLevel}.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\nAn error occurred while updating {keyToChange}: {ex.Message}");
            }
        }
        /// <summary>
        /// Gets the file path of the logmanager configuration file.
        /// </summary>
        /// <returns>The full path to the logmanager assembly's configuration file.</returns>
        private static string GetConfigFilePath()
        {
            Assembly assembly = null;
            try
            {
                // Referencing Logfunctions loads logmanager through the resolve handler if needed.
                // The name-based load is a second attempt when that throws.
                assembly = Assembly.GetAssembly(typeof(logmanager.Logfunctions));
            }
            catch
            {
                try
                {
                    assembly = Assembly.Load("logmanager");
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to load logmanager assembly.", ex);
                }
            }

            if (assembly == null)
                throw new Exception("Failed to locate logmanager assembly.");

            // The settings file is the assembly's path with ".config" appended, not this tool's
            // own config.
            return assembly.Location + ".config";
        }

        /// <summary>
        /// Sends a test message to the named pipe server and outputs the response.
        /// </summary>
        /// <param name="message">The message to send to the pipe server.</param>
        private static void SendPipeTest(string message)
        {
            Console.WriteLine("Sending pipe message: " + message);
            Console.WriteLine($"PIPE Server returned: {PipeClient.SendMessageToPipe(message, "JalnoTecPipe", 5000).GetAwaiter().GetResult()}");
        }
        private static async Task SendServicePipeTest(string message)
        {
            Console.WriteLine("Sending pipe message: " + message);
            Console.WriteLine($"PIPE Server returned: {await PipeClient.SendMessageToPipe(message, "JalnoTecServicePipe", 5000)}");
        }

        /// <summary>
        /// Displays the current Build Environment setting from the configuration file.
        /// </summary>
        private static void CheckTestingEnv()
        {
            Console.WriteLine("Current Build Environment is set to: " + ManageConfiguration.GetMainAppConfiguration("updatesFrom"));
        }
        /// <summary>
        /// Sets the Build Environment setting in the configuration file to testing or production.
        /// </summary>
        /// <param name="enable">True to set to testing; false to set to production.</param>
        private static void SetTestingEnv(bool enable)
        {
            bool updated;
            if (enable)
            {
                // SetConfig changes updatesFrom only if the key already exists.
                updated = ManageConfiguration.UpdateMainAppConfiguration("updatesFrom", "testing");
            }
            else
            {
                updated = ManageConfiguration.UpdateMainAppConfiguration("updatesFrom", "production");
            }
            Console.WriteLine(updated
                ? "Testing app config key has been set to " + (enable ? "testing" : "production") + "."
                : "Testing app config key could not be set.");
        }
    }
}
