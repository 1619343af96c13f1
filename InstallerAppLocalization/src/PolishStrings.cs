/*
 * Provides the Polish text for the installer's interface using the same lookup pattern as the
 * Norwegian table. A private dictionary filled at construction maps dotted keys to display
 * strings. GetString returns an entry, or the key in square brackets when there is none.
 * GetFormattedString fills the numbered placeholders of whatever GetString returned. This table
 * has fewer feature entries than the Norwegian one, so several feature keys resolve to the
 * bracketed fallback here.
 */
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    /// <summary>
    /// Polish translations for translatable strings (using key-value pairs)
    /// </summary>
    public class PolishStrings : ILanguageStrings
    {
        /// <summary>
        /// Built by a collection initializer that calls Add once per pair, so writing a key twice
        /// throws ArgumentException as soon as a PolishStrings is constructed. Keys compare
        /// case-sensitively and are only found when spelled exactly as here. Only five feature
        /// title/description pairs are present. A request for "features.remote_desktop.title",
        /// which the Norwegian table defines, therefore returns "[features.remote_desktop.title]".
        /// "dialogs.cancelbutton" and "dialogs.closebutton" hold English words here, just as they
        /// do in the Norwegian table.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Brand and Product
            { "splash.brand_name", "ValneLin" },
            { "splash.product_name", "JalnoTec" },

            { "install.button_install", "Zainstaluj" },
            { "install.legal_connector", " i " },
            { "install.legal_text", "Instalując lub używając naszego produktu zgadzasz się z naszym " },
            { "install.license_link", "Umową Licencyjną Użytkownika Końcowego" },
            { "install.privacy_link", "Polityką Prywatności" },
            { "install.tagline", "Zainstaluj teraz i ciesz się" },

            // window title
            { "window.title", "Instalator ValneLin JalnoTec" },

            // Installation Results
            { "installation.results.app_started", "Aplikacja uruchomiona" },
            { "installation.results.done", "Zakończone" },
            { "installation.results.empty", "Pusty" },
            { "installation.results.registry_created", "Wpis w rejestrze utworzony" },
            { "installation.results.services_configured", "Usługi skonfigurowane" },
            { "installation.results.uninstall_created", "Wpis odinstalowania utworzony" },

            // Installation Step Names
            { "installation.steps.additional_checks", "Dodatkowe Sprawdzenia" },
            { "installation.steps.check_previous", "Sprawdzanie poprzednich instalacji" },
            { "installation.steps.cleanup", "Czyszczenie Instalatora" },
            { "installation.steps.create_desktop_shortcut", "Tworzenie skrótu na pulpicie" },
            { "installation.steps.create_folder", "Tworzenie podfolderu JalnoTec" },
            { "installation.steps.create_start_menu", "Tworzenie wpisu w Menu Start" },
            { "installation.steps.extract_files", "Wypakowywanie plików instalacyjnych" },
            { "installation.steps.find_system_drive", "Znajdowanie dysku systemowego Windows" },
            { "installation.steps.locate_program_files", "Lokalizowanie folderu Program Files" },
            { "installation.steps.open_app", "Otwieranie Aplikacji" },
            { "installation.steps.register_windows", "Rejestrowanie w Windows" },
            { "installation.steps.setup_autostart", "Konfigurowanie automatycznego uruchamiania" },
            { "installation.steps.setup_services", "Konfigurowanie Usług" },

            // Installation Status Messages
            { "installation.status.backup_created", "Kopia zapasowa utworzona pomyślnie" },
            { "installation.status.backup_restored", "Kopia zapasowa przywrócona pomyślnie" },
            { "installation.status.cancelled", "Instalacja anulowana i wycofana" },
            { "installation.status.completed", "Instalacja zakończona pomyślnie!" },
            { "installation.status.creating_backup", "Tworzenie kopii zapasowej..." },
            { "installation.status.initialized", "Instalacja Zainicjowana 0%" },
            { "installation.status.old_files_removed", "Stare pliki instalacyjne usunięte" },
            { "installation.status.preparing_upgrade", "Przygotowywanie do aktualizacji..." },
            { "installation.status.ready_upgrade", "Gotowy do aktualizacji" },
            { "installation.status.removing_old_files", "Usuwanie starych plików instalacyjnych..." },
            { "installation.status.restoring_backup", "Przywracanie kopii zapasowej..." },
            { "installation.status.rolling_back", "Wycofywanie instalacji..." },
            { "installation.status.rolling_back_step", "Wycofywanie: {0}" },
            { "installation.status.stopping_processes", "Zatrzymywanie procesów JalnoTec..." },
            { "installation.status.stopping_service", "Zatrzymywanie usługi JalnoTec..." },

            // Error Messages
            { "errors.JalnoTec_not_found", "JalnoTec nie znaleziony, nie można uruchomić" },
            { "errors.backup_failed", "Kopia zapasowa nie powiodła się: {0}" },
            { "errors.backup_failed_exit_code", "Kopia zapasowa nie powiodła się z kodem wyjścia {0}" },
            { "errors.backup_timeout", "Operacja kopii zapasowej przekroczyła limit czasu po 5 minutach" },
            { "errors.critical_error", "Błąd krytyczny podczas: {0}\r\n\r\n{1}" },
            { "errors.embedded_resource_not_found", "Osadzony zasób nie znaleziony. Dostępne: {0}" },
            { "errors.error_during_upgrade_prep", "Błąd podczas przygotowania aktualizacji: {0}" },
            { "errors.error_restoring_backup", "Błąd przywracania kopii zapasowej: {0}" },
            { "errors.error_rolling_back_services", "Błąd wycofywania usług: {0}" },
            { "errors.failed_communicate_service", "Nie udało się komunikować z usługą: {0}" },
            { "errors.failed_remove_old_files", "Nie udało się usunąć starych plików instalacyjnych: {0}" },
            { "errors.installation_failed", "Instalacja Nieudana" },
            { "errors.installation_zip_not_found", "Installation.zip nie znaleziony" },
            { "errors.restore_error", "Błąd Przywracania" },
            { "errors.service_stop_failed", "Nie udało się zatrzymać usługi JalnoTec - nie można kontynuować aktualizacji" },
            { "errors.source_directory_not_found", "Katalog źródłowy nie znaleziony: {0}" },
            { "errors.upgrade_error", "Błąd Aktualizacji" },
            { "errors.upgrade_failed_no_restore", "Aktualizacja nie powiodła się - poprzednia wersja nie mogła zostać przywrócona. Proszę przeinstalować." },
            { "errors.upgrade_failed_restored", "Aktualizacja nie powiodła się - poprzednia wersja przywrócona" },

            // Dialog Messages
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Anuluj" },
            { "dialogs.button.yes", "Tak" },
            { "dialogs.button.no", "Nie" },
            { "dialogs.cancel_confirmation.title", "Anuluj instalację" },
            { "dialogs.cancel_confirmation.message", "Czy na pewno chcesz anulować instalację? Zatrzyma to bieżący proces." },
            { "dialogs.cancelbutton", "Cancel" },
            { "dialogs.closebutton", "Close" },
            { "dialogs.could_not_determine_version", "Nie można określić zainstalowanej wersji: {0}" },
            { "dialogs.installation_cancelled_current", "Instalacja anulowana, bieżąca wersja JalnoTec zainstalowana" },
            { "dialogs.installation_cancelled_newer", "Instalacja anulowana, nowsza wersja JalnoTec zainstalowana" },
            { "dialogs.newer_version_installed", "Nowsza wersja ({0}) już zainstalowana" },
            { "dialogs.reinstall_confirmation.title", "Wykryto tę samą wersję" },
            { "dialogs.reinstall_confirmation.message", "Bieżąca wersja jest już zainstalowana.\r\n\r\nCzy chcesz przeinstalować?" },
            { "dialogs.no_previous_installation", "Nie znaleziono poprzedniej instalacji" },
            { "dialogs.same_version_installed", "Ta sama wersja już zainstalowana" },
            { "dialogs.upgrade_detected.message", "Wykryto poprzednią wersję ValneLin JalnoTec. Ten instalator zaktualizuje JalnoTec do nowszej wersji.\r\n\r\nCzy chcesz kontynuować?" },
            { "dialogs.upgrade_detected.title", "Instalacja Aktualizacji" },
            { "dialogs.upgrading_from_to", "Aktualizacja z wersji {0} do {1}" },

            // Feature Descriptions
            { "features.ai_chat.title", "AI Chat – Natychmiastowa pomoc dla Twoich potrzeb technicznych" },
            { "features.ai_chat.description", "Doświadcz wygody AI Chat, który zapewnia natychmiastową, automatyczną pomoc poprzez interfejs konwersacyjny. Uzyskaj szybkie odpowiedzi, rozwiąż typowe problemy i otrzymaj instrukcje krok po kroku w czasie rzeczywistym. W przypadku bardziej złożonych problemów połączysz się z pomocą na żywo, aby uzyskać wsparcie zawsze, gdy tego potrzebujesz." },
            { "features.password_manager.title", "Menedżer haseł – Bezpiecznie zarządzaj swoimi danymi" },
            { "features.password_manager.description", "Zarządzaj swoimi hasłami bez wysiłku dzięki naszemu Menedżerowi haseł. Bezpiecznie przechowuje Twoje dane dostępowe, chroniąc je przed nieautoryzowanym dostępem. Zyskaj spokój ducha, wiedząc, że Twoje wrażliwe informacje są zaszyfrowane i uporządkowane, co ułatwia utrzymanie silnych haseł do wszystkich kont." },
            { "features.software_updater.title", "Aktualizator oprogramowania – Dbaj o bezpieczeństwo i aktualność programów" },
            { "features.software_updater.description", "Aktualizuj wszystkie swoje aplikacje, chroniąc urządzenie przed lukami w zabezpieczeniach. Regularne aktualizacje chronią przed zagrożeniami i zapewniają optymalną wydajność. Bądź bezpieczny dzięki najnowszym funkcjom i ulepszeniom, zarządzanym wygodnie w jednym miejscu." },
            { "features.system_cleaner.title", "Czyszczenie systemu – Optymalizuj urządzenie dla najlepszej wydajności" },
            { "features.system_cleaner.description", "Optymalizuj urządzenie, usuwając zbędne pliki, naprawiając problemy i poprawiając wydajność. Zwolnij miejsce, zwiększ efektywność i szybkość. Utrzymuj płynne działanie urządzenia i przedłuż jego żywotność z łatwością." },
            { "features.secure_folder.title", "Bezpieczny folder – Chroń swoje wrażliwe pliki dzięki szyfrowaniu" },
            { "features.secure_folder.description", "Chroń swoje wrażliwe pliki, zamykając je w zaszyfrowanej przestrzeni. Tylko Ty masz dostęp do prywatnych informacji, co zapewnia dodatkową warstwę bezpieczeństwa. Przechowuj dokumenty, zdjęcia i inne pliki bezpiecznie, mając pewność, że Twoje dane są chronione." },

            // Languages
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
        };

        /// <summary>
        /// Same contract as the Norwegian GetString: an exact, case-sensitive match returns the
        /// Polish text, and anything else comes back bracketed. For example,
        /// "install.button_install" gives "Zainstaluj", while "features.network_defense.title"
        /// gives "[features.network_defense.title]" because this table has no such entry.
        /// </summary>
        public string GetString(string key)
        {
            // When TryGetValue fails, the out value is null and ignored, and the interpolated
            // string builds the fallback from key itself. A null key never reaches the
            // interpolation: TryGetValue throws ArgumentNullException for it, so the method cannot
            // return "[]".
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Resolves key through GetString, then substitutes args into the {n} placeholders. For
        /// example, "dialogs.newer_version_installed" with the single argument "X" gives "Nowsza
        /// wersja (X) już zainstalowana". "errors.backup_failed_exit_code" with 3 gives "Kopia
        /// zapasowa nie powiodła się z kodem wyjścia 3".
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // Looking the key up outside the try means a null key's ArgumentNullException still
            // reaches the caller. Only formatting problems are absorbed below.
            string format = GetString(key);
            // Only string.Format is guarded; GetString does not throw for a non-null key.
            try
            {
                // "errors.critical_error" needs two arguments, {0} and {1}, separated by a blank
                // line. With one argument, string.Format throws FormatException because index 1
                // lies outside args. Extra arguments are ignored and null elements become empty
                // text. Passing args explicitly as null throws ArgumentNullException, which is
                // also caught below.
                return string.Format(format, args);
            }
            catch
            {
                // The bare catch returns the unformatted template for any exception. A caller then
                // gets text such as "Błąd krytyczny podczas: {0}" with its placeholders visible,
                // and no signal that formatting failed, because the exception is discarded.
                return format;
            }
        }
    }
}
