/*
 * Gives the German wording for the uninstaller screens, keyed by dotted identifiers in a
 * dictionary that each instance builds on construction. GetString looks up a key and, when it is
 * missing, returns the key itself in brackets. GetFormattedString runs the looked-up text through
 * string.Format with the given arguments and returns the original text whenever that throws, so
 * callers get a string for any non-null key.
 */
using System;
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    public class GermanStrings : ILanguageStrings
    {
        /// <summary>
        /// Lookups are case-sensitive through the dictionary's default comparer. Listing a key
        /// twice here makes the constructor throw. Language names appear in their native form,
        /// matching the other tables, and the confirm message's "\n\n" inserts a blank line.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Common Dialogs
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Abbrechen" },
            { "dialogs.button.yes", "Ja" },
            { "dialogs.button.no", "Nein" },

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
            { "uninstaller.window.title", "ValneLin JalnoTec Deinstallationsprogramm" },
            { "uninstaller.message", "Sind Sie sicher, dass Sie JalnoTec deinstallieren möchten?" },
            { "uninstaller.button.uninstall", "Deinstallieren" },
            { "uninstaller.button.cancel", "Abbrechen" },
            { "uninstaller.button.close", "Schließen" },

            // Uninstaller Progress
            { "uninstaller.confirm.title", "Deinstallation Bestätigen" },
            { "uninstaller.confirm.message", "Sind Sie sicher, dass Sie JalnoTec vollständig von Ihrem System entfernen möchten?\n\nDiese Aktion kann nicht rückgängig gemacht werden." },
            { "uninstaller.progress.initializing", "Deinstallation wird initialisiert..." },
            { "uninstaller.progress.finding_installation", "JalnoTec-Installation wird gesucht..." },
            { "uninstaller.progress.stopping_processes", "JalnoTec-Prozesse werden beendet..." },
            { "uninstaller.progress.stopping_service", "JalnoTec-Dienst wird beendet..." },
            { "uninstaller.progress.removing_service", "Dienst wird entfernt..." },
            { "uninstaller.progress.removing_autostart", "Autostart-Einträge werden entfernt..." },
            { "uninstaller.progress.removing_shortcuts", "Verknüpfungen werden entfernt..." },
            { "uninstaller.progress.removing_registry", "Registrierungseinträge werden entfernt..." },
            { "uninstaller.progress.removing_tasks", "Geplante Aufgaben werden entfernt..." },
            { "uninstaller.progress.removing_files", "Installationsdateien werden entfernt..." },
            { "uninstaller.progress.complete", "Deinstallation abgeschlossen!" },
            { "uninstaller.success.title", "Deinstallation Abgeschlossen" },
            { "uninstaller.success.message", "JalnoTec wurde erfolgreich von Ihrem System entfernt." },
            { "uninstaller.failure.title", "Deinstallation Fehlgeschlagen" },
            { "uninstaller.error.general", "Bei der Deinstallation ist ein Fehler aufgetreten." },
            { "uninstaller.error.not_found", "JalnoTec-Installation auf diesem System nicht gefunden." },
            { "uninstaller.error.code", "Fehlercode" }
        };

        /// <summary>
        /// "uninstaller.error.code" resolves to "Fehlercode"; an unknown key like "abc" becomes
        /// "[abc]". TryGetValue throws on a null key, so that case never reaches the fallback.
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
        /// With no placeholders in any German entry, a found key is returned exactly as stored even
        /// when args are supplied.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            var format = GetString(key);
            // A placeholder index past the number of arguments, or a null args array, raises an
            // exception inside string.Format; the catch returns the plain text instead.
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
