/*
 * Supplies the French text for the installer's screens, dialogs and error messages. A fixed table
 * maps dotted keys such as "dialogs.button.yes" to display strings, and two methods read from it.
 * GetString returns the stored text, or a bracketed copy of the key when the key is absent.
 * GetFormattedString calls GetString and then fills the "{n}" placeholders with values from the
 * caller. The table is built once per instance, and the methods only read it afterwards, so
 * callers need no particular call order.
 */
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    /// <summary>
    /// French language strings implementation
    /// </summary>
    public class FrenchStrings : ILanguageStrings
    {
        /// <summary>
        /// Keys are grouped by dotted prefix (dialogs, errors, features, install, installation,
        /// languages, splash, window). They are matched with the dictionary's default ordinal
        /// comparer, so case matters: the product-not-found error is stored as
        /// "errors.JalnoTec_not_found", and only that exact spelling finds it. The collection
        /// initializer calls Add for each pair, so a repeated key throws ArgumentException when an
        /// instance is created. Values containing "{0}" or "{1}" are templates for
        /// GetFormattedString, and "\r\n\r\n" puts a blank line between paragraphs of a dialog
        /// message. The "5 minutes" in the backup timeout text is fixed wording, not a placeholder.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "dialogs.cancelbutton", "Annuler" },
            { "dialogs.closebutton", "Fermer" },
            { "dialogs.button.cancel", "Annuler" },
            { "dialogs.button.no", "Non" },
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.yes", "Oui" },
            { "dialogs.cancel_confirmation.message", "Êtes-vous sûr de vouloir annuler l'installation ? Cela arrêtera le processus actuel." },
            { "dialogs.cancel_confirmation.title", "Annuler l'installation" },
            { "dialogs.could_not_determine_version", "Impossible de déterminer la version installée : {0}" },
            { "dialogs.installation_cancelled_current", "Installation annulée, version actuelle d'JalnoTec installée" },
            { "dialogs.installation_cancelled_newer", "Installation annulée, version plus récente d'JalnoTec installée" },
            { "dialogs.newer_version_installed", "Version plus récente ({0}) déjà installée" },
            { "dialogs.reinstall_confirmation.title", "Même version détectée" },
            { "dialogs.reinstall_confirmation.message", "La version actuelle est déjà installée.\r\n\r\nSouhaitez-vous réinstaller?" },
            { "dialogs.no_previous_installation", "Aucune installation précédente trouvée" },
            { "dialogs.same_version_installed", "La même version est déjà installée" },
            { "dialogs.upgrade_detected.message", "Une version précédente d'ValneLin JalnoTec a été détectée. Cet installateur mettra à niveau JalnoTec vers une version plus récente.\r\n\r\nVoulez-vous continuer ?" },
            { "dialogs.upgrade_detected.title", "Installation de Mise à Niveau" },
            { "dialogs.upgrading_from_to", "Mise à niveau de la version {0} vers {1}" },
            { "errors.backup_failed", "Sauvegarde échouée : {0}" },
            { "errors.backup_failed_exit_code", "Sauvegarde échouée avec le code de sortie {0}" },
            { "errors.backup_timeout", "Opération de sauvegarde expirée après 5 minutes" },
            { "errors.critical_error", "Erreur critique pendant : {0}\r\n\r\n{1}" },
            { "errors.embedded_resource_not_found", "Ressource intégrée introuvable. Disponibles : {0}" },
            { "errors.error_during_upgrade_prep", "Erreur lors de la préparation de la mise à niveau : {0}" },
            { "errors.error_restoring_backup", "Erreur lors de la restauration de la sauvegarde : {0}" },
            { "errors.error_rolling_back_services", "Erreur lors de l'annulation des services : {0}" },
            { "errors.failed_communicate_service", "Échec de la communication avec le service : {0}" },
            { "errors.failed_remove_old_files", "Échec de la suppression des anciens fichiers d'installation : {0}" },
            { "errors.JalnoTec_not_found", "JalnoTec introuvable, impossible d'exécuter" },
            { "errors.installation_failed", "Installation Échouée" },
            { "errors.installation_zip_not_found", "Installation.zip introuvable" },
            { "errors.restore_error", "Erreur de Restauration" },
            { "errors.service_stop_failed", "Échec de l'arrêt du service JalnoTec - impossible de procéder à la mise à niveau" },
            { "errors.source_directory_not_found", "Répertoire source introuvable : {0}" },
            { "errors.upgrade_error", "Erreur de Mise à Niveau" },
            { "errors.upgrade_failed_no_restore", "Mise à niveau échouée - la version précédente n'a pas pu être restaurée. Veuillez réinstaller." },
            { "errors.upgrade_failed_restored", "Mise à niveau échouée - version précédente restaurée" },
            { "features.ai_chat.description", "Découvrez la commodité d'AI Chat, fournissant une assistance automatisée instantanée via une interface conversationnelle. Obtenez des réponses rapides, résolvez les problèmes courants et recevez des conseils étape par étape en temps réel. Pour les problèmes plus complexes, il vous connecte à une assistance en direct, garantissant une assistance transparente chaque fois que vous en avez besoin." },
            { "features.ai_chat.title", "AI Chat – Assistance instantanée pour vos besoins techniques" },
            { "features.password_manager.description", "Gérez vos mots de passe sans effort avec notre gestionnaire de mots de passe. Il stocke en toute sécurité vos informations d'identification pour un accès facile tout en vous protégeant contre tout accès non autorisé. Soyez tranquille en sachant que vos informations sensibles sont cryptées et organisées, ce qui simplifie la gestion de mots de passe sur tous vos comptes." },
            { "features.password_manager.title", "Password Manager – Sécurisez vos informations d'identification en toute simplicité" },
            { "features.software_updater.description", "Gardez toutes vos applications à jour, en protégeant votre appareil des vulnérabilités. Des mises à jour régulières protègent contre les menaces de sécurité et garantissent des performances optimales. Restez en sécurité grâce aux dernières fonctionnalités et améliorations, toutes gérées sans effort dans un seul endroit pratique." },
            { "features.software_updater.title", "Software Updater – Gardez vos programmes sécurisés et mis à jour" },
            { "features.system_cleaner.description", "Optimisez votre appareil en supprimant les fichiers inutiles, en résolvant les problèmes et en améliorant les performances. Il libère un espace de stockage précieux, améliorant ainsi l’efficacité et la vitesse. Maintenez le bon fonctionnement de votre appareil, garantissant une meilleure expérience utilisateur tout en prolongeant facilement sa durée de vie." },
            { "features.system_cleaner.title", "System Cleaner – Optimisez votre appareil pour des performances optimales" },
            { "features.secure_folder.description", "Vous pouvez sauvegarder vos fichiers sensibles en les verrouillant dans un espace crypté. Cette fonctionnalité garantit que vous seul avez accès à vos informations privées, ajoutant ainsi une couche de sécurité supplémentaire. Stockez des documents, des photos et plus encore en toute sécurité pour avoir l'esprit tranquille et savoir que vos données sont protégées." },
            { "features.secure_folder.title", "Secure Folder – Protégez vos fichiers sensibles avec le cryptage" },
            { "install.button_install", "Installer" },
            { "install.legal_connector", " et " },
            { "install.legal_text", "En installant ou en utilisant notre produit, vous acceptez notre " },
            { "install.tagline", "Installer maintenant et profiter" },
            { "install.license_link", "Contrat de Licence Utilisateur Final" },
            { "install.privacy_link", "Politique de Confidentialité" },
            { "installation.results.app_started", "Application démarrée" },
            { "installation.results.done", "Terminé" },
            { "installation.results.empty", "Vide" },
            { "installation.results.registry_created", "Entrée de registre créée" },
            { "installation.results.services_configured", "Services configurés" },
            { "installation.results.uninstall_created", "Entrée de désinstallation créée" },
            { "installation.status.backup_created", "Sauvegarde créée avec succès" },
            { "installation.status.backup_restored", "Sauvegarde restaurée avec succès" },
            { "installation.status.cancelled", "Installation annulée et annulée" },
            { "installation.status.completed", "Installation terminée avec succès !" },
            { "installation.status.creating_backup", "Création de la sauvegarde..." },
            { "installation.status.initialized", "Installation Initialisée 0%" },
            { "installation.status.old_files_removed", "Anciens fichiers d'installation supprimés" },
            { "installation.status.preparing_upgrade", "Préparation pour la mise à niveau..." },
            { "installation.status.ready_upgrade", "Prêt pour la mise à niveau" },
            { "installation.status.removing_old_files", "Suppression des anciens fichiers d'installation..." },
            { "installation.status.restoring_backup", "Restauration de la sauvegarde..." },
            { "installation.status.rolling_back", "Annulation de l'installation..." },
            { "installation.status.rolling_back_step", "Annulation : {0}" },
            { "installation.status.stopping_processes", "Arrêt des processus JalnoTec..." },
            { "installation.status.stopping_service", "Arrêt du service JalnoTec..." },
            { "installation.steps.additional_checks", "Vérifications Supplémentaires" },
            { "installation.steps.check_previous", "Vérification des installations précédentes" },
            { "installation.steps.cleanup", "Nettoyage de l'Installateur" },
            { "installation.steps.create_desktop_shortcut", "Création du raccourci bureau" },
            { "installation.steps.create_folder", "Création du sous-dossier JalnoTec" },
            { "installation.steps.create_start_menu", "Création de l'entrée Menu Démarrer" },
            { "installation.steps.extract_files", "Extraction des fichiers d'installation" },
            { "installation.steps.find_system_drive", "Recherche du lecteur système Windows" },
            { "installation.steps.locate_program_files", "Localisation du dossier Program Files" },
            { "installation.steps.open_app", "Ouverture de l'Application" },
            { "installation.steps.register_windows", "Enregistrement avec Windows" },
            { "installation.steps.setup_autostart", "Configuration du démarrage automatique" },
            { "installation.steps.setup_services", "Configuration des Services" },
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
            { "splash.brand_name", "ValneLin" },
            { "splash.product_name", "JalnoTec" },
            { "window.title", "Installateur ValneLin JalnoTec" }
        };

        /// <summary>
        /// Returns the French text for a key. A key that is not in the table does not throw. It
        /// comes back wrapped in square brackets, for example "install.foo" yields "[install.foo]",
        /// so a missing entry appears on screen as its key rather than as empty text.
        /// </summary>
        public string GetString(string key)
        {
            // TryGetValue does a single lookup, and the conditional returns either the stored
            // value or the bracketed key. A null key makes TryGetValue throw
            // ArgumentNullException, and this method does not catch it.
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Looks up the template through GetString and substitutes args into its numbered
        /// placeholders. For example, "dialogs.upgrading_from_to" with "1.2" and "1.3" gives "Mise
        /// à niveau de la version 1.2 vers 1.3". If substitution fails, the method returns the
        /// unformatted template instead of throwing.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // An unknown key arrives here as "[key]". That text has no braces, so string.Format
            // returns it unchanged and the caller still sees the bracketed key.
            string format = GetString(key);
            // Only the formatting step is guarded. A null key has already thrown inside the lookup
            // above, and that exception passes through to the caller.
            try
            {
                // Arguments are formatted with the current culture, so numbers or dates among args
                // follow the machine's regional settings. Extra args beyond the placeholders are
                // ignored, so "dialogs.no_previous_installation" comes back unchanged whatever is
                // passed.
                return string.Format(format, args);
            }
            catch
            {
                // This runs when the template refers to an index past the end of args. For
                // example, "errors.critical_error" needs {0} and {1}, so passing one value throws
                // FormatException, and the raw text with both placeholders is returned. An
                // explicitly null args array also ends here, because string.Format throws
                // ArgumentNullException for it. The bare catch handles every exception type the
                // same way.
                return format;
            }
        }
    }
}
