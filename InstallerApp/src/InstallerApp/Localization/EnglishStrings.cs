/*
 * Holds the English user-interface text for the uninstaller, mapping dotted keys to strings in one
 * read-only dictionary per instance. GetString looks a key up and wraps unknown keys in brackets.
 * GetFormattedString layers string.Format on top of that lookup and falls back to the plain text
 * when formatting throws, so neither method reports a missing or malformed entry as an exception,
 * except for a null key.
 */
using System;
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    public class EnglishStrings : ILanguageStrings
    {
        /// <summary>
        /// Entries are matched case-sensitively by the default string comparer. Duplicate keys in
        /// this initializer throw an ArgumentException when an instance is created. The confirm
        /// message uses "\n\n" to put its warning on a separate paragraph.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Common Dialogs
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Cancel" },
            { "dialogs.button.yes", "Yes" },
            { "dialogs.button.no", "No" },

            // Splash Screen
            { "splash.brand_name", "ValneLin" },
            { "splash.product_name", "JalnoTec" },

            // Language Names
            { "languages.danish", "Dansk" },
            { "languages.dutch", "Nederlands" },
            { "languages.english", "English" },
            { "languages.french", "Français" },
            { "languages.german", "Deutsch" },
            { "languages.italian", "Italiano" },
            { "languages.norwegian", "Norsk" },
            { "languages.polish", "Polski" },
            { "languages.portuguese", "Português" },
            { "languages.spanish", "Español" },
            { "languages.swedish", "Svenska" },

            // Uninstaller Window
            { "uninstaller.window.title", "ValneLin JalnoTec Uninstaller" },
            { "uninstaller.message", "Are you sure you want to uninstall JalnoTec?" },
            { "uninstaller.button.uninstall", "Uninstall" },
            { "uninstaller.button.cancel", "Cancel" },
            { "uninstaller.button.close", "Close" },

            // Uninstaller Progress
            { "uninstaller.confirm.title", "Confirm Uninstallation" },
            { "uninstaller.confirm.message", "Are you sure you want to completely remove JalnoTec from your system?\n\nThis action cannot be undone." },
            { "uninstaller.progress.initializing", "Initializing uninstallation..." },
            { "uninstaller.progress.finding_installation", "Finding JalnoTec installation..." },
            { "uninstaller.progress.stopping_processes", "Stopping JalnoTec processes..." },
            { "uninstaller.progress.stopping_service", "Stopping JalnoTec service..." },
            { "uninstaller.progress.removing_service", "Removing service..." },
            { "uninstaller.progress.removing_autostart", "Removing autostart entries..." },
            { "uninstaller.progress.removing_shortcuts", "Removing shortcuts..." },
            { "uninstaller.progress.removing_registry", "Removing registry entries..." },
            { "uninstaller.progress.removing_tasks", "Removing scheduled tasks..." },
            { "uninstaller.progress.removing_files", "Removing installation files..." },
            { "uninstaller.progress.complete", "Uninstallation complete!" },
            { "uninstaller.success.title", "Uninstallation Complete" },
            { "uninstaller.success.message", "JalnoTec has been successfully removed from your system." },
            { "uninstaller.failure.title", "Uninstallation Failed" },
            { "uninstaller.error.general", "An error occurred during uninstallation." },
            { "uninstaller.error.not_found", "JalnoTec installation not found on this system." },
            { "uninstaller.error.code", "Error Code" }
        };

        /// <summary>
        /// "uninstaller.progress.complete" returns "Uninstallation complete!"; a key not in the
        /// table, such as "uninstaller.error.timeout", returns "[uninstaller.error.timeout]".
        /// </summary>
        public string GetString(string key)
        {
            if (_strings.TryGetValue(key, out var value))
            {
                return value;
            }
            
            // Return key with brackets if not found (helps identify missing translations)
            return $"[{key}]";
        }

        /// <summary>
        /// The lookup result is the format string, so a missing key is formatted as its bracketed
        /// form. None of the current English entries have placeholders, so args are effectively
        /// ignored for them.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            var format = GetString(key);
            // A mismatch between placeholders and arguments, or a null args array, raises inside
            // string.Format; the catch returns the unformatted text instead.
            try
            {
                return string.Format(format, args);
            }
            catch
            {
                return format; // Return unformatted if formatting fails
            }
        }
    }
}
