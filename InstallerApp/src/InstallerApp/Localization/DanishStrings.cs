/*
 * Supplies the Danish text for the uninstaller interface by looking up fixed dotted keys in one
 * read-only dictionary built when an instance is created. GetString resolves a key and marks
 * unknown keys with brackets, and GetFormattedString builds on it by passing the result through
 * string.Format. Brand, product and language names match the other language tables, so only
 * dialog, window and progress texts are translated here.
 */
using System;
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    public class DanishStrings : ILanguageStrings
    {
        /// <summary>
        /// Lookups use the dictionary's default comparer, which is case-sensitive, so
        /// "Dialogs.button.ok" finds nothing. A key listed twice in this initializer throws when
        /// the class is constructed. The "\n\n" in the confirm message leaves a blank line between
        /// its two sentences.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Common Dialogs
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Annuller" },
            { "dialogs.button.yes", "Ja" },
            { "dialogs.button.no", "Nej" },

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
            { "uninstaller.window.title", "ValneLin JalnoTec Afinstallationsprogram" },
            { "uninstaller.message", "Er du sikker på, at du vil afinstallere JalnoTec?" },
            { "uninstaller.button.uninstall", "Afinstaller" },
            { "uninstaller.button.cancel", "Annuller" },
            { "uninstaller.button.close", "Luk" },

            // Uninstaller Progress
            { "uninstaller.confirm.title", "Bekræft Afinstallation" },
            { "uninstaller.confirm.message", "Er du sikker på, at du vil fjerne JalnoTec helt fra dit system?\n\nDenne handling kan ikke fortrydes." },
            { "uninstaller.progress.initializing", "Initialiserer afinstallation..." },
            { "uninstaller.progress.finding_installation", "Søger efter JalnoTec installation..." },
            { "uninstaller.progress.stopping_processes", "Stopper JalnoTec processer..." },
            { "uninstaller.progress.stopping_service", "Stopper JalnoTec tjeneste..." },
            { "uninstaller.progress.removing_service", "Fjerner tjeneste..." },
            { "uninstaller.progress.removing_autostart", "Fjerner autostart elementer..." },
            { "uninstaller.progress.removing_shortcuts", "Fjerner genveje..." },
            { "uninstaller.progress.removing_registry", "Fjerner registreringsdatabase elementer..." },
            { "uninstaller.progress.removing_tasks", "Fjerner planlagte opgaver..." },
            { "uninstaller.progress.removing_files", "Fjerner installationsfiler..." },
            { "uninstaller.progress.complete", "Afinstallation fuldført!" },
            { "uninstaller.success.title", "Afinstallation Fuldført" },
            { "uninstaller.success.message", "JalnoTec er blevet fjernet fra dit system." },
            { "uninstaller.failure.title", "Afinstallation Mislykkedes" },
            { "uninstaller.error.general", "Der opstod en fejl under afinstallationen." },
            { "uninstaller.error.not_found", "JalnoTec installation ikke fundet på dette system." },
            { "uninstaller.error.code", "Fejlkode" }
        };

        /// <summary>
        /// A hit returns the stored text, so "uninstaller.error.code" gives "Fejlkode", and a miss
        /// for "foo" gives "[foo]". A null key is not guarded and makes TryGetValue throw.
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
        /// No Danish entry contains placeholders, so for a found key the args change nothing and
        /// the text is returned as stored.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            var format = GetString(key);
            // Any exception from string.Format is caught, for example a "{1}" with only one
            // argument or a null args array, so callers get text rather than an error.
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
