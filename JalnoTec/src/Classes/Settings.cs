/*
 * Loads, applies and saves the application's JSON settings file. readSettings returns the file's
 * text, first writing a default set when the file is missing. checkSettings parses that text,
 * copies the sound, popup and notification flags into datalib.InitializedForms, and makes the
 * startup entry match the startup flag. When the local registry change fails, it sends the request
 * to a service over a named pipe instead. saveSettings overwrites the file with whatever text it
 * is given, and each method logs its own exceptions rather than passing them to callers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PipeComunicator;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JalnoTec.Classes
{
    internal static class Settings
    {
        public static async Task<string> readSettings()
        {
            try
            {
                // Check if file exists, otherwise create it
                if (!FileManager.IOChecks.FileExists(datalib.JalnoTecData.settingsFilePath))
                {
                    // Create the file with default settings
                    logmanager.Logfunctions.Log("DEBUG", "Settings file does not exist, creating default");

                    // Default settings
                    string defaultSettings = JsonConvert.SerializeObject(new
                    {
                        startup = true,
                        disablesound = false,
                        disablenotifications = false,
                        disablepopups = false,
                        receiveupdates = true,
                        showlog = false,
                        LanguageCode = "en",
                        settingsversion = "1"
                    });
                    // The same string is written and returned, so the first run parses exactly
                    // what later runs will read back from disk; checkSettings uses only four of
                    // these keys.
                    FileManager.FileWriteRead.WriteToFile(datalib.JalnoTecData.settingsFilePath, defaultSettings);
                    return defaultSettings;
                }
                else
                {
                    using (StreamReader reader = new StreamReader(datalib.JalnoTecData.settingsFilePath))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", $"Failed to read settings: {ex.Message}");
            }
            // Reached only after a logged exception, and checkSettings treats this null as a
            // failed read.
            return null;
        }

        public static async Task checkSettings()
        {
            try
            {
                string jsonSettings = await readSettings();
                if (jsonSettings != null)
                {
                    // Without a target type the result is a JSON object whose properties are
                    // looked up at runtime, so a misspelled key is not caught at compile time.
                    dynamic sessionSettings = JsonConvert.DeserializeObject(jsonSettings);

                    // Each flag is converted to bool here; a key that is missing or not a boolean
                    // makes the conversion throw, and the outer catch logs it, so none of the
                    // flags below are applied.
                    bool shouldStartup = sessionSettings.startup;
                    bool disableSound = sessionSettings.disablesound;
                    bool disableToastNotifications = sessionSettings.disablenotifications;
                    bool disablePopups = sessionSettings.disablepopups;

                    // Set configuration values immediately
                    datalib.InitializedForms.disableSound = disableSound;
                    datalib.InitializedForms.disablePopups = disablePopups;
                    datalib.InitializedForms.disableSound = disableSound;
                    datalib.InitializedForms.disableToastNotifications = disableToastNotifications;

                    // Handle startup settings (local)
                    if (shouldStartup)
                    {
                        // Add startup configuration if it doesn't exist
                        if (!registrylib.Startup.Exists())
                        {
                            // If failing it means it is not local
                            if (!registrylib.Startup.Add(""))
                            {
                                // Send command to pipe to add via service
                                PipeClient.SendFunctionToPipe("Add", new string[] { datalib.JalnoTecData.IGExePath }, "JalnoTecServicePipe");
                            }
                        }
                    }
                    else
                    {
                        // Remove startup configuration if it exists
                        if (registrylib.Startup.Exists())
                        {
                            // If failing it means it is not local
                            if (!registrylib.Startup.Delete())
                            {
                                // Send command to pipe to remove via service
                                PipeClient.SendFunctionToPipe("Delete", null, "JalnoTecServicePipe");
                            }
                        }
                    }
                }
                else
                {
                    // Nothing is applied in this case, so whatever flags datalib.InitializedForms
                    // already holds stay in effect.
                    logmanager.Logfunctions.Log("ERROR", "Failed to retrieve settings.");
                }
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", $"Failed to check settings: {ex.Message}");
            }
        }


        /// <summary>
        /// The text is written as given without being parsed, so malformed JSON is only detected on
        /// the next checkSettings.
        /// </summary>
        public static async Task saveSettings(string jsonSettings)
        {
            try
            {
                // With append set to false the file is truncated first, so the new text fully
                // replaces the old settings.
                using (StreamWriter writer = new StreamWriter(datalib.JalnoTecData.settingsFilePath, append: false))
                {
                    await writer.WriteAsync(jsonSettings);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so a caller cannot tell whether the save succeeded.
                logmanager.Logfunctions.Log("ERROR", $"Failed to save settings: {ex.Message}");
            }
        }
    }
}
