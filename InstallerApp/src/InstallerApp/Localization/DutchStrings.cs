/*
 * Provides the Dutch strings for the uninstaller's dialogs, window and progress steps as a
 * key-to-text table held in a single dictionary per instance. GetString returns the entry for a
 * key or the key in square brackets when the entry is absent. GetFormattedString calls GetString
 * first and then tries string.Format on the result, returning the looked-up text unchanged if
 * formatting fails.
 */
using System;
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    public class DutchStrings : ILanguageStrings
    {
        /// <summary>
        /// Keys are case-sensitive and must be unique within this initializer; a repeated key makes
        /// construction throw. Language names stay in their own language, so a language list reads
        /// the same whatever language is active.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Common Dialogs
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Annuleren" },
            { "dialogs.button.yes", "Ja" },
            { "dialogs.button.no", "Nee" },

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
            { "uninstaller.window.title", "ValneLin JalnoTec Verwijderprogramma" },
            { "uninstaller.message", "Weet u zeker dat u JalnoTec wilt verwijderen?" },
            { "uninstaller.button.uninstall", "Verwijderen" },
            { "uninstaller.button.cancel", "Annuleren" },
            { "uninstaller.button.close", "Sluiten" },

            // Uninstaller Progress
            { "uninstaller.confirm.title", "Verwijdering Bevestigen" },
            { "uninstaller.confirm.message", "Weet u zeker dat u JalnoTec volledig van uw systeem wilt verwijderen?\n\nDeze actie kan niet ongedaan worden gemaakt." },
            { "uninstaller.progress.initializing", "Verwijdering initialiseren..." },
            { "uninstaller.progress.finding_installation", "JalnoTec installatie zoeken..." },
            { "uninstaller.progress.stopping_processes", "JalnoTec processen stoppen..." },
            { "uninstaller.progress.stopping_service", "JalnoTec service stoppen..." },
            { "uninstaller.progress.removing_service", "Service verwijderen..." },
            { "uninstaller.progress.removing_autostart", "Autostart items verwijderen..." },
            { "uninstaller.progress.removing_shortcuts", "Snelkoppelingen verwijderen..." },
            { "uninstaller.progress.removing_registry", "Register items verwijderen..." },
            { "uninstaller.progress.removing_tasks", "Geplande taken verwijderen..." },
            { "uninstaller.progress.removing_files", "Installatiebestanden verwijderen..." },
            { "uninstaller.progress.complete", "Verwijdering voltooid!" },
            { "uninstaller.success.title", "Verwijdering Voltooid" },
            { "uninstaller.success.message", "JalnoTec is succesvol van uw systeem verwijderd." },
            { "uninstaller.failure.title", "Verwijdering Mislukt" },
            { "uninstaller.error.general", "Er is een fout opgetreden tijdens het verwijderen." },
            { "uninstaller.error.not_found", "JalnoTec installatie niet gevonden op dit systeem." },
            { "uninstaller.error.code", "Foutcode" }
        };

        /// <summary>
        /// For example "uninstaller.button.close" resolves to "Sluiten", while an unknown key "x.y"
        /// comes back as "[x.y]". Passing null throws from TryGetValue instead of reaching the
        /// bracket fallback.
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
        /// Because the Dutch texts have no "{0}"-style placeholders, formatting a found entry
        /// returns it untouched regardless of args.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            var format = GetString(key);
            // The bare catch also covers a bracketed missing key whose name itself contains
            // braces, such as "[a{b}]", which string.Format rejects, so the bracketed text is
            // returned.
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
