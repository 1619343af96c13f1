/*
 * Supplies the installer's Danish text through a fixed key-to-text table and two lookup methods.
 * GetString resolves a dotted key such as installation.steps.cleanup to its Danish text. When the
 * table has no entry it returns the key wrapped in square brackets, so a missing translation stays
 * visible on screen instead of failing. GetFormattedString builds on GetString and fills numbered
 * placeholders like {0} with caller values, falling back to the unformatted text when formatting
 * throws. The table is filled once per instance and only read afterwards, so the methods can be
 * called in any order and any number of times.
 */
namespace InstallerApp.Localization
{
    /// <summary>
    /// Danish language strings
    /// </summary>
    public class DanishStrings : ILanguageStrings
    {
        /// <summary>
        /// Holds every Danish entry, keyed by dotted names grouped by area: steps, status, results,
        /// errors, dialogs, install UI, language names and features. The collection initializer
        /// calls Add for each pair, so a repeated key throws when the class is constructed rather
        /// than overwriting the earlier entry. Keys use the default ordinal, case-sensitive
        /// comparer, so a lookup must match the stored spelling and casing exactly. Values holding
        /// {0} or {1} are templates for GetFormattedString. \r\n\r\n puts a blank line between a
        /// message's parts, and the 5 minutes in errors.backup_timeout is literal text, not a
        /// placeholder.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _strings =
            new System.Collections.Generic.Dictionary<string, string>
            {
                // Application metadata
                { "window.title", "ValneLin JalnoTec Installationsprogram" },
                { "splash.brand_name", "ValneLin" },
                { "splash.product_name", "JalnoTec" },

                // Installation steps
                { "installation.steps.find_system_drive", "Finder Windows systemdrev" },
                { "installation.steps.locate_program_files", "Lokaliserer Programfiler mappe" },
                { "installation.steps.create_folder", "Opretter JalnoTec undermappe" },
                { "installation.steps.check_previous", "Kontrollerer tidligere installationer" },
                { "installation.steps.extract_files", "Udpakker installationsfiler" },
                { "installation.steps.cleanup", "Rydder op i Installationsprogram" },
                { "installation.steps.create_start_menu", "Opretter Start Menu punkt" },
                { "installation.steps.create_desktop_shortcut", "Opretter skrivebord genvej" },
                { "installation.steps.register_windows", "Registrerer med Windows" },
                { "installation.steps.setup_autostart", "Opsætter automatisk start" },
                { "installation.steps.setup_services", "Opsætter Tjenester" },
                { "installation.steps.additional_checks", "Yderligere Kontroller" },
                { "installation.steps.open_app", "Åbner Program" },

                // Status messages
                { "installation.status.initialized", "Installation Initialiseret 0%" },
                { "installation.status.cancelled", "Installation afbrudt og rullet tilbage" },
                { "installation.status.rolling_back", "Ruller installation tilbage..." },
                { "installation.status.creating_backup", "Opretter sikkerhedskopi..." },
                { "installation.status.backup_created", "Sikkerhedskopi oprettet med succes" },
                { "installation.status.stopping_processes", "Stopper JalnoTec processer..." },
                { "installation.status.backup_restored", "Sikkerhedskopi gendannet med succes" },
                { "installation.status.ready_upgrade", "Klar til opgradering" },
                { "installation.status.preparing_upgrade", "Forbereder opgradering..." },
                { "installation.status.stopping_service", "Stopper JalnoTec tjeneste..." },
                { "installation.status.removing_old_files", "Fjerner gamle installationsfiler..." },
                { "installation.status.old_files_removed", "Gamle installationsfiler fjernet" },
                { "installation.status.restoring_backup", "Gendanner sikkerhedskopi..." },
                { "installation.status.completed", "Installation fuldført med succes!" },
                { "installation.status.rolling_back_step", "Ruller tilbage: {0}" },

                // Installation results
                { "installation.results.registry_created", "Register post oprettet" },
                { "installation.results.uninstall_created", "Afinstallations post oprettet" },
                { "installation.results.services_configured", "Tjenester konfigureret" },
                { "installation.results.app_started", "Program startet" },
                { "installation.results.done", "Færdig" },
                { "installation.results.empty", "Tom" },

                // Error messages
                { "errors.installation_zip_not_found", "Installation.zip ikke fundet" },
                { "errors.source_directory_not_found", "Kilde-mappe ikke fundet: {0}" },
                { "errors.embedded_resource_not_found", "Indlejret ressource ikke fundet. Tilgængelige: {0}" },
                { "errors.JalnoTec_not_found", "JalnoTec ikke fundet, kan ikke køre" },
                { "errors.upgrade_failed_no_restore", "Opgradering fejlede - tidligere version kunne ikke gendannes. Geninstaller venligst." },
                { "errors.failed_remove_old_files", "Kunne ikke fjerne gamle installationsfiler: {0}" },
                { "errors.error_during_upgrade_prep", "Fejl under opgradering forberedelse: {0}" },
                { "errors.service_stop_failed", "Kunne ikke stoppe JalnoTec tjeneste - kan ikke fortsætte med opgradering" },
                { "errors.upgrade_failed_restored", "Opgradering fejlede - tidligere version gendannet" },
                { "errors.error_restoring_backup", "Fejl ved gendannelse af sikkerhedskopi: {0}" },
                { "errors.backup_failed", "Sikkerhedskopi fejlede: {0}" },
                { "errors.backup_failed_exit_code", "Sikkerhedskopi fejlede med exit kode {0}" },
                { "errors.backup_timeout", "Sikkerhedskopi operation fik timeout efter 5 minutter" },
                { "errors.failed_communicate_service", "Kunne ikke kommunikere med tjeneste: {0}" },
                { "errors.critical_error", "Kritisk fejl under: {0}\r\n\r\n{1}" },
                { "errors.installation_failed", "Installation Fejlede" },
                { "errors.error_rolling_back_services", "Fejl ved tilbagerulning af tjenester: {0}" },
                { "errors.restore_error", "Gendannelse Fejl" },
                { "errors.upgrade_error", "Opgradering Fejl" },

                // Dialog messages
                { "dialogs.button.ok", "OK" },
                { "dialogs.button.cancel", "Annuller" },
                { "dialogs.button.yes", "Ja" },
                { "dialogs.button.no", "Nej" },
                { "dialogs.closebutton", "Close" },
                { "dialogs.cancelbutton", "Cancel" },
                { "dialogs.cancel_confirmation.title", "Annuller installation" },
                { "dialogs.cancel_confirmation.message", "Er du sikker på, at du vil annullere installationen? Dette vil stoppe den aktuelle proces." },
                { "dialogs.upgrade_detected.title", "Opgradering Installation" },
                { "dialogs.upgrade_detected.message", "En tidligere version af ValneLin JalnoTec er blevet opdaget. Dette installationsprogram vil opgradere JalnoTec til en nyere version.\r\n\r\nVil du fortsætte?" },
                { "dialogs.could_not_determine_version", "Kunne ikke bestemme installeret version: {0}" },
                { "dialogs.same_version_installed", "Samme version allerede installeret" },
                { "dialogs.reinstall_confirmation.title", "Samme version fundet" },
                { "dialogs.reinstall_confirmation.message", "Nuværende version er allerede installeret.\r\n\r\nØnsker du at geninstallere?" },
                { "dialogs.no_previous_installation", "Ingen tidligere installation fundet" },
                { "dialogs.newer_version_installed", "Nyere version ({0}) allerede installeret" },
                { "dialogs.installation_cancelled_current", "Installation afbrudt, nuværende version af JalnoTec installeret" },
                { "dialogs.installation_cancelled_newer", "Installation afbrudt, nyere version af JalnoTec installeret" },
                { "dialogs.upgrading_from_to", "Opgraderer fra version {0} til {1}" },

                // Install UI text elements
                { "install.button_install", "Installer" },
                { "install.legal_text", "Ved at installere eller bruge vores produkt accepterer du vores " },
                { "install.license_link", "Slutbruger Licensaftale" },
                { "install.legal_connector", " og " },
                { "install.privacy_link", "Privatlivspolitik" },
                { "install.tagline", "Installer nu og nyd" },

                // Language names
                { "languages.english", "Engelsk" },
                { "languages.danish", "Dansk" },
                { "languages.swedish", "Svensk" },
                { "languages.norwegian", "Norsk" },
                { "languages.german", "Tysk" },
                { "languages.french", "Fransk" },
                { "languages.italian", "Italiensk" },
                { "languages.spanish", "Spansk" },
                { "languages.dutch", "Hollandsk" },
                { "languages.polish", "Polsk" },
                { "languages.portuguese", "Portugisisk" },

                // Feature info
                { "features.system_cleaner.title", "System Cleaner - Optimer din enhed til maksimal ydeevne" },
                { "features.system_cleaner.description", "Optimer din enhed ved at fjerne unødvendige filer, løse problemer og forbedre ydeevnen. Det frigør værdifuld lagerplads og øger effektiviteten og hastigheden. Hold din enhed kørende, så du får en bedre brugeroplevelse, mens du nemt forlænger dens levetid." },
                { "features.software_updater.title", "Software Updater - Hold dine programmer sikre og opdaterede" },
                { "features.software_updater.description", "Hold alle dine programmer opdaterede og beskyt din enhed mod sårbarheder. Regelmæssige opdateringer beskytter mod sikkerhedstrusler og sikrer optimal ydeevne. Hold dig sikker med de nyeste funktioner og forbedringer, som du nemt kan styre fra ét praktisk sted." },
                { "features.password_manager.title", "Password Manager - Sikr dine legitimationsoplysninger med lethed" },
                { "features.password_manager.description", "Administrer dine adgangskoder uden besvær med vores Password Manager. Den gemmer dine oplysninger sikkert, så de er nemme at få adgang til, samtidig med at den beskytter mod uautoriseret adgang. Nyd roen ved at vide, at dine følsomme oplysninger er krypterede og organiserede, hvilket gør det nemt at opretholde stærke adgangskoder på tværs af alle dine konti." },
                { "features.ai_chat.title", "AI Chat - øjeblikkelig hjælp til dine tekniske behov" },
                { "features.ai_chat.description", "Oplev bekvemmeligheden ved AI Chat, der giver øjeblikkelig automatiseret hjælp gennem en samtalegrænseflade. Få hurtige svar, fejlfind almindelige problemer, og modtag trinvis vejledning i realtid. Ved mere komplekse problemer forbinder den dig med live-support og sikrer problemfri hjælp, når du har brug for det." },
                { "features.secure_folder.title", "Secure Folder - Beskyt dine følsomme filer med kryptering" },
                { "features.secure_folder.description", "Du kan beskytte dine følsomme filer ved at låse dem inde i et krypteret område. Denne funktion sikrer, at kun du har adgang til dine private oplysninger, og tilføjer et ekstra lag af sikkerhed. Opbevar dokumenter, fotos og andet sikkert, så du kan være sikker på, at dine data er beskyttet." }
            };

        /// <summary>
        /// Returns the Danish text for a key. For any non-null key it yields a string, whether or
        /// not the key exists.
        /// </summary>
        public string GetString(string key)
        {
            // TryGetValue avoids the KeyNotFoundException an indexer would raise. On a miss the
            // result is the key in brackets, so an unknown "splash.subtitle" comes back as
            // "[splash.subtitle]". A null key is not covered by this fallback: TryGetValue throws
            // ArgumentNullException for it.
            return _strings.TryGetValue(key, out var value) ? value : "[" + key + "]";
        }

        /// <summary>
        /// Looks up a template and substitutes args by position, with {0} taking args[0] and {1}
        /// taking args[1]. For example, dialogs.upgrading_from_to with "1.2" and "1.3" gives
        /// "Opgraderer fra version 1.2 til 1.3". Arguments beyond the highest placeholder are
        /// ignored by string.Format.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // Going through GetString means a missing key yields "[key]". That text has no braces,
            // so the formatting step returns it unchanged instead of throwing.
            var template = GetString(key);
            // Formatting is guarded because the template and the argument count are chosen
            // separately by the caller, and the two can disagree.
            try
            {
                // string.Format throws FormatException when the template names an index beyond the
                // supplied values. errors.critical_error needs two values, {0} and {1}, and fails
                // with only one. It also throws when args itself is null.
                return string.Format(template, args);
            }
            catch
            {
                // Any exception from formatting is caught here, and the raw template is returned
                // with its braces intact. A mismatched call therefore shows text such as "Kritisk
                // fejl under: {0}" instead of passing the exception on to the caller.
                return template;
            }
        }
    }
}
