/*
 * Provides the German display strings for the installer from a fixed key-to-text table. GetString
 * resolves a dotted key to its text. For unknown keys it returns "[key]" rather than failing.
 * GetFormattedString runs that lookup first and then inserts the caller's values into "{n}"
 * placeholders, falling back to the plain template when formatting throws. The lookup and
 * formatting code matches FrenchStrings and ItalianStrings; only the table contents differ. The
 * table is filled during construction and is only read by the two methods.
 */
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    /// <summary>
    /// German language strings implementation
    /// </summary>
    public class GermanStrings : ILanguageStrings
    {
        /// <summary>
        /// Lookups are case-sensitive because the dictionary uses its default ordinal comparer. For
        /// example, the not-found error here is keyed "errors.JalnoTec_not_found", and a
        /// differently cased key gets the bracketed fallback. Adding a key that already exists
        /// makes construction throw ArgumentException, since the initializer calls Add. The
        /// install.legal_* fragments carry their own edge spaces: legal_text ends with one, and
        /// legal_connector has one on each side. Joining them with no extra separator therefore
        /// produces correctly spaced text. The "languages.*" entries name each language in that
        /// language, identical to the French and Italian tables.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "dialogs.cancelbutton", "Abbrechen" },
            { "dialogs.closebutton", "Schließen" },
            { "dialogs.button.cancel", "Abbrechen" },
            { "dialogs.button.no", "Nein" },
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.yes", "Ja" },
            { "dialogs.cancel_confirmation.message", "Sind Sie sicher, dass Sie die Installation abbrechen möchten? Dies stoppt den aktuellen Prozess." },
            { "dialogs.cancel_confirmation.title", "Installation abbrechen" },
            { "dialogs.could_not_determine_version", "Installierte Version konnte nicht ermittelt werden: {0}" },
            { "dialogs.installation_cancelled_current", "Installation abgebrochen, aktuelle Version von JalnoTec installiert" },
            { "dialogs.installation_cancelled_newer", "Installation abgebrochen, neuere Version von JalnoTec installiert" },
            { "dialogs.newer_version_installed", "Neuere Version ({0}) bereits installiert" },
            { "dialogs.reinstall_confirmation.title", "Gleiche Version erkannt" },
            { "dialogs.reinstall_confirmation.message", "Aktuelle Version ist bereits installiert.\r\n\r\nMöchten Sie neu installieren?" },
            { "dialogs.no_previous_installation", "Keine vorherige Installation gefunden" },
            { "dialogs.same_version_installed", "Gleiche Version bereits installiert" },
            { "dialogs.upgrade_detected.message", "Eine vorherige Version von ValneLin JalnoTec wurde erkannt. Dieser Installer wird JalnoTec auf eine neuere Version aktualisieren.\r\n\r\nMöchten Sie fortfahren?" },
            { "dialogs.upgrade_detected.title", "Upgrade-Installation" },
            { "dialogs.upgrading_from_to", "Upgrade von Version {0} auf {1}" },
            { "errors.backup_failed", "Backup fehlgeschlagen: {0}" },
            { "errors.backup_failed_exit_code", "Backup fehlgeschlagen mit Exit-Code {0}" },
            { "errors.backup_timeout", "Backup-Vorgang nach 5 Minuten abgebrochen" },
            { "errors.critical_error", "Kritischer Fehler während: {0}\r\n\r\n{1}" },
            { "errors.embedded_resource_not_found", "Eingebettete Ressource nicht gefunden. Verfügbar: {0}" },
            { "errors.error_during_upgrade_prep", "Fehler während Upgrade-Vorbereitung: {0}" },
            { "errors.error_restoring_backup", "Fehler beim Wiederherstellen des Backups: {0}" },
            { "errors.error_rolling_back_services", "Fehler beim Rückgängigmachen der Services: {0}" },
            { "errors.failed_communicate_service", "Kommunikation mit Service fehlgeschlagen: {0}" },
            { "errors.failed_remove_old_files", "Entfernen alter Installationsdateien fehlgeschlagen: {0}" },
            { "errors.JalnoTec_not_found", "JalnoTec nicht gefunden, kann nicht ausgeführt werden" },
            { "errors.installation_failed", "Installation Fehlgeschlagen" },
            { "errors.installation_zip_not_found", "Installation.zip nicht gefunden" },
            { "errors.restore_error", "Wiederherstellungsfehler" },
            { "errors.service_stop_failed", "JalnoTec-Service konnte nicht gestoppt werden - Upgrade kann nicht fortgesetzt werden" },
            { "errors.source_directory_not_found", "Quellverzeichnis nicht gefunden: {0}" },
            { "errors.upgrade_error", "Upgrade-Fehler" },
            { "errors.upgrade_failed_no_restore", "Upgrade fehlgeschlagen - vorherige Version konnte nicht wiederhergestellt werden. Bitte neu installieren." },
            { "errors.upgrade_failed_restored", "Upgrade fehlgeschlagen - vorherige Version wiederhergestellt" },
            { "features.ai_chat.description", "Erleben Sie den Komfort des KI-Chats, der sofortige, automatisierte Unterstützung über eine dialogorientierte Schnittstelle bietet. Sie erhalten schnelle Antworten, können allgemeine Probleme lösen und erhalten Schritt-für-Schritt-Anleitungen in Echtzeit. Bei komplexeren Problemen werden Sie mit dem Live-Support verbunden, sodass Sie jederzeit nahtlose Unterstützung erhalten." },
            { "features.ai_chat.title", "AI Chat - Sofortige Unterstützung für Ihre technischen Bedürfnisse" },
            { "features.password_manager.description", "Verwalten Sie Ihre Passwörter mühelos mit unserem Passwort-Manager. Er speichert Ihre Zugangsdaten sicher und schützt sie gleichzeitig vor unbefugtem Zugriff. Genießen Sie die Gewissheit, dass Ihre sensiblen Daten verschlüsselt und organisiert sind, so dass es einfach ist, sichere Passwörter für alle Ihre Konten zu verwalten." },
            { "features.password_manager.title", "Passwort-Manager - Sichern Sie Ihre Anmeldedaten mit Leichtigkeit" },
            { "features.software_updater.description", "Halten Sie alle Ihre Programmanwendungen auf dem neuesten Stand und schützen Sie Ihr Gerät vor Sicherheitslücken. Regelmäßige Updates schützen vor Sicherheitsbedrohungen und sorgen für optimale Leistung. Bleiben Sie sicher mit den neuesten Funktionen und Verbesserungen, die alle mühelos an einem Ort verwaltet werden können." },
            { "features.software_updater.title", "Software Updater - Halten Sie Ihre Programme sicher und aktuell" },
            { "features.system_cleaner.description", "Optimieren Sie Ihr Gerät, indem Sie unnötige Dateien entfernen, Probleme beheben und die Leistung verbessern. Es gibt wertvollen Speicherplatz frei und steigert die Effizienz und Geschwindigkeit. Sorgen Sie dafür, dass Ihr Gerät reibungslos läuft, und verlängern Sie so die Lebensdauer Ihres Geräts ganz einfach." },
            { "features.system_cleaner.title", "System Cleaner - Optimieren Sie Ihr Gerät für Spitzenleistung" },
            { "features.secure_folder.description", "Sie können Ihre sensiblen Dateien schützen, indem Sie sie in einem verschlüsselten Bereich sperren. Diese Funktion stellt sicher, dass nur Sie Zugriff auf Ihre privaten Informationen haben, und sorgt so für zusätzliche Sicherheit. Speichern Sie Dokumente, Fotos und vieles mehr sicher und haben Sie die Gewissheit, dass Ihre Daten geschützt sind." },
            { "features.secure_folder.title", "Secure Folder - Schützen Sie Ihre sensiblen Dateien mit einer Verschlüsselung" },
            { "install.button_install", "Installeren" },
            { "install.legal_connector", " und " },
            { "install.legal_text", "Durch die Installation oder Nutzung unseres Produkts stimmen Sie unserer " },
            { "install.tagline", "Jetzt installieren und genießen" },
            { "install.license_link", "Endbenutzer-Lizenzvereinbarung" },
            { "install.privacy_link", "Datenschutzrichtlinie" },
            { "installation.results.app_started", "Anwendung gestartet" },
            { "installation.results.done", "Fertig" },
            { "installation.results.empty", "Leer" },
            { "installation.results.registry_created", "Registry-Eintrag erstellt" },
            { "installation.results.services_configured", "Services konfiguriert" },
            { "installation.results.uninstall_created", "Deinstallations-Eintrag erstellt" },
            { "installation.status.backup_created", "Backup erfolgreich erstellt" },
            { "installation.status.backup_restored", "Backup erfolgreich wiederhergestellt" },
            { "installation.status.cancelled", "Installation abgebrochen und rückgängig gemacht" },
            { "installation.status.completed", "Installation erfolgreich abgeschlossen!" },
            { "installation.status.creating_backup", "Backup erstellen..." },
            { "installation.status.initialized", "Installation initialisiert 0%" },
            { "installation.status.old_files_removed", "Alte Installationsdateien entfernt" },
            { "installation.status.preparing_upgrade", "Vorbereitung für Upgrade..." },
            { "installation.status.ready_upgrade", "Bereit für Upgrade" },
            { "installation.status.removing_old_files", "Alte Installationsdateien entfernen..." },
            { "installation.status.restoring_backup", "Backup wiederherstellen..." },
            { "installation.status.rolling_back", "Installation rückgängig machen..." },
            { "installation.status.rolling_back_step", "Rückgängig machen: {0}" },
            { "installation.status.stopping_processes", "JalnoTec-Prozesse stoppen..." },
            { "installation.status.stopping_service", "JalnoTec-Service stoppen..." },
            { "installation.steps.additional_checks", "Zusätzliche Überprüfungen" },
            { "installation.steps.check_previous", "Vorherige Installationen überprüfen" },
            { "installation.steps.cleanup", "Installer aufräumen" },
            { "installation.steps.create_desktop_shortcut", "Desktop-Verknüpfung erstellen" },
            { "installation.steps.create_folder", "JalnoTec-Unterordner erstellen" },
            { "installation.steps.create_start_menu", "Startmenü-Eintrag erstellen" },
            { "installation.steps.extract_files", "Installationsdateien extrahieren" },
            { "installation.steps.find_system_drive", "Windows-Systemlaufwerk finden" },
            { "installation.steps.locate_program_files", "Programme-Ordner lokalisieren" },
            { "installation.steps.open_app", "Anwendung öffnen" },
            { "installation.steps.register_windows", "Bei Windows registrieren" },
            { "installation.steps.setup_autostart", "Autostart einrichten" },
            { "installation.steps.setup_services", "Services einrichten" },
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
            { "window.title", "ValneLin JalnoTec Installer" }
        };

        /// <summary>
        /// Returns the German text for a key, or the key in square brackets when no entry exists.
        /// For example, an absent "errors.foo" yields "[errors.foo]", so a missing entry is visible
        /// in the interface rather than blank.
        /// </summary>
        public string GetString(string key)
        {
            // Uses one TryGetValue call instead of a contains-then-index pair, so the key is
            // hashed once. A null key throws ArgumentNullException from TryGetValue, and nothing
            // here catches it.
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Builds a message from a template with numbered placeholders. For example,
        /// "errors.backup_failed_exit_code" with 5 gives "Backup fehlgeschlagen mit Exit-Code 5".
        /// It never throws because of bad formatting input; on failure it returns the template as
        /// stored.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // The template comes from GetString, so a missing key yields "[key]". That text
            // contains no braces and passes through string.Format unchanged.
            string format = GetString(key);
            // The guard covers string.Format only. An exception from the lookup on the line above,
            // such as a null key, is not handled here.
            try
            {
                // string.Format formats args with the current culture. Surplus args are ignored,
                // and a template without placeholders, such as "Upgrade-Fehler", is returned as
                // is.
                return string.Format(format, args);
            }
            catch
            {
                // This is the fallback when substitution throws. For example,
                // "dialogs.upgrading_from_to" given only one value throws FormatException for {1},
                // and the caller receives "Upgrade von Version {0} auf {1}" unfilled. The same
                // result follows for an explicitly null args array.
                return format;
            }
        }
    }
}
