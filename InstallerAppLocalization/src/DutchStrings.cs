/*
 * Supplies the installer's Dutch text, keyed by the same dotted names used to look up every
 * message, label and dialog. GetString maps a key to its Dutch value and marks an unknown key by
 * returning it in square brackets. GetFormattedString first resolves the template through
 * GetString, then inserts caller values into its {0}/{1} slots. If the template and the values do
 * not match, it returns the template unformatted. Both methods only read one table that is built
 * when the instance is created, so instances hold no other state and need no setup call.
 */
namespace InstallerApp.Localization
{
    /// <summary>
    /// Dutch language strings
    /// </summary>
    public class DutchStrings : ILanguageStrings
    {
        /// <summary>
        /// Maps each key to its Dutch text, and is built once per instance by a collection
        /// initializer. Each pair goes through Add, so a duplicate key throws at construction time.
        /// The default comparer is ordinal and case-sensitive, so keys must be requested exactly as
        /// written. Entries under languages give each language in its own form (Deutsch, Français)
        /// rather than in Dutch. install.legal_text ends with a space and install.legal_connector
        /// is padded on both sides, so these pieces join with the link texts without added spacing.
        /// The 5 minuten in errors.backup_timeout is fixed text, not a placeholder.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _strings =
            new System.Collections.Generic.Dictionary<string, string>
            {
                // Application metadata
                { "window.title", "ValneLin JalnoTec Installatie" },
                { "splash.brand_name", "ValneLin" },
                { "splash.product_name", "JalnoTec" },

                // Installation steps
                { "installation.steps.find_system_drive", "Windows systeemschijf zoeken" },
                { "installation.steps.locate_program_files", "Programmabestanden map lokaliseren" },
                { "installation.steps.create_folder", "JalnoTec submap maken" },
                { "installation.steps.check_previous", "Vorige installaties controleren" },
                { "installation.steps.extract_files", "Installatiebestanden uitpakken" },
                { "installation.steps.cleanup", "Installatieprogramma opruimen" },
                { "installation.steps.create_start_menu", "Startmenu-item maken" },
                { "installation.steps.create_desktop_shortcut", "Bureaublad snelkoppeling maken" },
                { "installation.steps.register_windows", "Registreren bij Windows" },
                { "installation.steps.setup_autostart", "Automatisch opstarten instellen" },
                { "installation.steps.setup_services", "Services instellen" },
                { "installation.steps.additional_checks", "Extra Controles" },
                { "installation.steps.open_app", "Applicatie openen" },

                // Status messages
                { "installation.status.initialized", "Installatie Geïnitialiseerd 0%" },
                { "installation.status.cancelled", "Installatie geannuleerd en teruggedraaid" },
                { "installation.status.rolling_back", "Installatie terugdraaien..." },
                { "installation.status.creating_backup", "Backup maken..." },
                { "installation.status.backup_created", "Backup succesvol gemaakt" },
                { "installation.status.stopping_processes", "JalnoTec processen stoppen..." },
                { "installation.status.backup_restored", "Backup succesvol hersteld" },
                { "installation.status.ready_upgrade", "Klaar voor upgrade" },
                { "installation.status.preparing_upgrade", "Voorbereiden voor upgrade..." },
                { "installation.status.stopping_service", "JalnoTec service stoppen..." },
                { "installation.status.removing_old_files", "Oude installatiebestanden verwijderen..." },
                { "installation.status.old_files_removed", "Oude installatiebestanden verwijderd" },
                { "installation.status.restoring_backup", "Backup herstellen..." },
                { "installation.status.completed", "Installatie succesvol voltooid!" },
                { "installation.status.rolling_back_step", "Terugdraaien: {0}" },

                // Installation results
                { "installation.results.registry_created", "Register-invoer gemaakt" },
                { "installation.results.uninstall_created", "Verwijder-invoer gemaakt" },
                { "installation.results.services_configured", "Services geconfigureerd" },
                { "installation.results.app_started", "Applicatie gestart" },
                { "installation.results.done", "Voltooid" },
                { "installation.results.empty", "Leeg" },

                // Error messages
                { "errors.installation_zip_not_found", "Installation.zip niet gevonden" },
                { "errors.source_directory_not_found", "Bronmap niet gevonden: {0}" },
                { "errors.embedded_resource_not_found", "Ingebedde bron niet gevonden. Beschikbaar: {0}" },
                { "errors.JalnoTec_not_found", "JalnoTec niet gevonden, kan niet uitvoeren" },
                { "errors.upgrade_failed_no_restore", "Upgrade mislukt - vorige versie kon niet worden hersteld. Herinstalleer aub." },
                { "errors.failed_remove_old_files", "Verwijderen van oude installatiebestanden mislukt: {0}" },
                { "errors.error_during_upgrade_prep", "Fout tijdens upgrade voorbereiding: {0}" },
                { "errors.service_stop_failed", "Kan JalnoTec service niet stoppen - kan niet doorgaan met upgrade" },
                { "errors.upgrade_failed_restored", "Upgrade mislukt - vorige versie hersteld" },
                { "errors.error_restoring_backup", "Fout bij herstellen backup: {0}" },
                { "errors.backup_failed", "Backup mislukt: {0}" },
                { "errors.backup_failed_exit_code", "Backup mislukt met exit code {0}" },
                { "errors.backup_timeout", "Backup operatie time-out na 5 minuten" },
                { "errors.failed_communicate_service", "Communicatie met service mislukt: {0}" },
                { "errors.critical_error", "Kritieke fout tijdens: {0}\r\n\r\n{1}" },
                { "errors.installation_failed", "Installatie Mislukt" },
                { "errors.error_rolling_back_services", "Fout bij terugdraaien services: {0}" },
                { "errors.restore_error", "Herstel Fout" },
                { "errors.upgrade_error", "Upgrade Fout" },

                // Dialog messages
                { "dialogs.button.ok", "OK" },
                { "dialogs.button.cancel", "Annuleren" },
                { "dialogs.button.yes", "Ja" },
                { "dialogs.button.no", "Nee" },
                { "dialogs.closebutton", "Close" },
                { "dialogs.cancelbutton", "Cancel" },
                { "dialogs.cancel_confirmation.title", "Installatie annuleren" },
                { "dialogs.cancel_confirmation.message", "Weet u zeker dat u de installatie wilt annuleren? Dit stopt het huidige proces." },
                { "dialogs.upgrade_detected.title", "Upgrade Installatie" },
                { "dialogs.upgrade_detected.message", "Er is een vorige versie van ValneLin JalnoTec gedetecteerd. Deze installer zal JalnoTec upgraden naar een nieuwere versie.\r\n\r\nWil je doorgaan?" },
                { "dialogs.could_not_determine_version", "Kon geïnstalleerde versie niet bepalen: {0}" },
                { "dialogs.same_version_installed", "Zelfde versie al geïnstalleerd" },
                { "dialogs.reinstall_confirmation.title", "Zelfde versie gedetecteerd" },
                { "dialogs.reinstall_confirmation.message", "Huidige versie is al geïnstalleerd.\r\n\r\nWilt u opnieuw installeren?" },
                { "dialogs.no_previous_installation", "Geen vorige installatie gevonden" },
                { "dialogs.newer_version_installed", "Nieuwere versie ({0}) al geïnstalleerd" },
                { "dialogs.installation_cancelled_current", "Installatie geannuleerd, huidige versie van JalnoTec geïnstalleerd" },
                { "dialogs.installation_cancelled_newer", "Installatie geannuleerd, nieuwere versie van JalnoTec geïnstalleerd" },
                { "dialogs.upgrading_from_to", "Upgraden van versie {0} naar {1}" },

                // Install UI text elements
                { "install.button_install", "Installeren" },
                { "install.legal_text", "Door het installeren of gebruiken van ons product ga je akkoord met onze " },
                { "install.license_link", "Eindgebruiker Licentieovereenkomst" },
                { "install.legal_connector", " en " },
                { "install.privacy_link", "Privacybeleid" },
                { "install.tagline", "Installeer nu en geniet" },

                // Language names
                { "languages.english", "English" },
                { "languages.danish", "Dansk" },
                { "languages.swedish", "Svenska" },
                { "languages.norwegian", "Norsk" },
                { "languages.german", "Deutsch" },
                { "languages.french", "Français" },
                { "languages.italian", "Italiano" },
                { "languages.spanish", "Español" },
                { "languages.dutch", "Nederlands" },
                { "languages.polish", "Polski" },
                { "languages.portuguese", "Português" },

                // Feature info
                { "features.system_cleaner.title", "Systeemreiniger - Optimaliseer je apparaat voor maximale prestaties" },
                { "features.system_cleaner.description", "Optimaliseer je apparaat door onnodige bestanden te verwijderen, problemen op te lossen en de prestaties te verbeteren.Maak waardevolle opslagruimte vrij en verhoog de efficiëntie en snelheid.Houd je apparaat draaiende voor een betere gebruikerservaring en verleng tegelijkertijd eenvoudig de levensduur." },
                { "features.software_updater.title", "Software Updater - Houd je applicaties veilig en up-to-date" },
                { "features.software_updater.description", "Houd al je applicaties up-to-date en bescherm je apparaat tegen kwetsbaarheden. Regelmatige updates beschermen tegen beveiligingsrisico's en zorgen voor optimale prestaties. Blijf veilig met de nieuwste functies en verbeteringen die je gemakkelijk kunt beheren vanaf één handige locatie." },
                { "features.password_manager.title", "Password Manager - Beveilig je referenties met gemak" },
                { "features.password_manager.description", "Beheer je wachtwoorden moeiteloos met onze Password Manager. Het slaat je informatie veilig op zodat je er gemakkelijk bij kunt, terwijl het beschermt tegen onbevoegde toegang. Geniet van gemoedsrust in de wetenschap dat je gevoelige informatie is versleuteld en georganiseerd, waardoor het gemakkelijk is om sterke wachtwoorden te onderhouden voor al je accounts." },
                { "features.ai_chat.title", "AI Chat - onmiddellijke hulp voor uw technische behoeften" },
                { "features.ai_chat.description", "Ervaar het gemak van AI Chat, dat directe geautomatiseerde hulp biedt via een conversatie-interface. Krijg snel antwoord, los veelvoorkomende problemen op en ontvang stapsgewijze begeleiding in realtime. Voor complexere problemen verbindt het je door met live ondersteuning en zorgt het voor naadloze hulp wanneer je die nodig hebt." },
                { "features.secure_folder.title", "Beveiligde map - Bescherm je gevoelige bestanden met encryptie" },
                { "features.secure_folder.description", "Je kunt je gevoelige bestanden beschermen door ze te vergrendelen in een versleuteld gebied. Deze functie zorgt ervoor dat alleen jij toegang hebt tot je privégegevens en voegt een extra beveiligingslaag toe. Bewaar documenten, foto's en meer veilig zodat je er zeker van kunt zijn dat je gegevens beschermd zijn." }
            };

        /// <summary>
        /// Resolves a key to Dutch text. It returns a value for every non-null key, using a
        /// bracketed placeholder when the key is unknown.
        /// </summary>
        public string GetString(string key)
        {
            // A single TryGetValue call both tests for the key and fetches the value, with no
            // exception on a miss. For example, the absent key "splash.title" comes back as
            // "[splash.title]", which makes the gap easy to spot in the UI. Passing null still
            // throws ArgumentNullException from the dictionary.
            return _strings.TryGetValue(key, out var value) ? value : "[" + key + "]";
        }

        /// <summary>
        /// Produces Dutch text with values inserted by position. For example,
        /// installation.status.rolling_back_step with "Services instellen" gives "Terugdraaien:
        /// Services instellen". errors.backup_failed_exit_code with 3 gives "Backup mislukt met
        /// exit code 3". Extra arguments are simply not used.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // The template comes from GetString, so an unknown key arrives as "[key]". Because
            // that text has no braces, formatting passes it through unchanged.
            var template = GetString(key);
            // Formatting can fail on a mismatch between the template and the values, so it is
            // wrapped to keep this method from throwing.
            try
            {
                // string.Format raises FormatException if the template has a placeholder index
                // with no matching argument. errors.critical_error, for instance, expects two
                // values and fails when given only one. A null args array makes it throw as well.
                return string.Format(template, args);
            }
            catch
            {
                // Every exception from formatting is caught, and the unformatted template is
                // returned. The user then sees the text with its {0} or {1} markers still in it,
                // and the caller receives no exception.
                return template;
            }
        }
    }
}
