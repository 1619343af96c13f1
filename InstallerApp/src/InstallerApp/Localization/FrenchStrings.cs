/*
 * Maps the uninstaller's dotted text keys to French strings stored in a per-instance dictionary
 * that is filled once and never modified. GetString answers lookups and signals an unknown key by
 * returning it inside square brackets, and GetFormattedString feeds that answer to string.Format.
 * When formatting throws, the text from GetString is returned as is, so callers always get some
 * string for a non-null key.
 */
using System;
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    public class FrenchStrings : ILanguageStrings
    {
        /// <summary>
        /// Keys are compared case-sensitively and each may appear only once, otherwise construction
        /// throws. Brand, product and native language names are identical to the other language
        /// tables; the "\n\n" in the confirm message separates its question from the warning.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Common Dialogs
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Annuler" },
            { "dialogs.button.yes", "Oui" },
            { "dialogs.button.no", "Non" },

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
            { "uninstaller.window.title", "Désinstallateur ValneLin JalnoTec" },
            { "uninstaller.message", "Êtes-vous sûr de vouloir désinstaller JalnoTec?" },
            { "uninstaller.button.uninstall", "Désinstaller" },
            { "uninstaller.button.cancel", "Annuler" },
            { "uninstaller.button.close", "Fermer" },

            // Uninstaller Progress
            { "uninstaller.confirm.title", "Confirmer la Désinstallation" },
            { "uninstaller.confirm.message", "Êtes-vous sûr de vouloir supprimer complètement JalnoTec de votre système?\n\nCette action ne peut pas être annulée." },
            { "uninstaller.progress.initializing", "Initialisation de la désinstallation..." },
            { "uninstaller.progress.finding_installation", "Recherche de l'installation JalnoTec..." },
            { "uninstaller.progress.stopping_processes", "Arrêt des processus JalnoTec..." },
            { "uninstaller.progress.stopping_service", "Arrêt du service JalnoTec..." },
            { "uninstaller.progress.removing_service", "Suppression du service..." },
            { "uninstaller.progress.removing_autostart", "Suppression des entrées de démarrage automatique..." },
            { "uninstaller.progress.removing_shortcuts", "Suppression des raccourcis..." },
            { "uninstaller.progress.removing_registry", "Suppression des entrées de registre..." },
            { "uninstaller.progress.removing_tasks", "Suppression des tâches planifiées..." },
            { "uninstaller.progress.removing_files", "Suppression des fichiers d'installation..." },
            { "uninstaller.progress.complete", "Désinstallation terminée!" },
            { "uninstaller.success.title", "Désinstallation Terminée" },
            { "uninstaller.success.message", "JalnoTec a été supprimé avec succès de votre système." },
            { "uninstaller.failure.title", "Échec de la Désinstallation" },
            { "uninstaller.error.general", "Une erreur s'est produite lors de la désinstallation." },
            { "uninstaller.error.not_found", "Installation d'JalnoTec introuvable sur ce système." },
            { "uninstaller.error.code", "Code d'Erreur" }
        };

        /// <summary>
        /// For example "dialogs.button.yes" gives "Oui" and an absent "dialogs.button.retry" gives
        /// "[dialogs.button.retry]". A null key throws before the fallback is reached.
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
        /// French entries carry no format placeholders, so a found key is returned unchanged
        /// whatever args are passed.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            var format = GetString(key);
            // string.Format throws on a placeholder index beyond the supplied arguments or on a
            // null args array; the catch turns either case into the unformatted text.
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
