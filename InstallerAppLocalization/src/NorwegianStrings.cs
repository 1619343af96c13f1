/*
 * Supplies the Norwegian text for the installer's interface. A private dictionary maps dotted keys
 * such as "installation.steps.cleanup" to display strings. GetString looks a key up, and
 * GetFormattedString looks it up the same way and then fills the entry's numbered placeholders.
 * The dictionary is built once when the object is constructed and nothing in the class changes it
 * afterwards, so both methods only read it and need no call order. An unknown key does not throw;
 * it comes back in square brackets, so the interface shows a visible marker rather than failing.
 * Because GetFormattedString goes through GetString, an unknown key formats to that same bracketed
 * marker.
 */
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    /// <summary>
    /// Norwegian translations for translatable strings (using key-value pairs)
    /// </summary>
    public class NorwegianStrings : ILanguageStrings
    {
        /// <summary>
        /// Filled once per instance by a collection initializer, which calls Add for each pair. A
        /// repeated key throws ArgumentException when the class is constructed, so each key may
        /// appear only once. Lookups use the default case-sensitive comparer, so
        /// "errors.JalnoTec_not_found" only matches with that exact casing. Placeholders such
        /// as {0} and {1} must survive translation with the same indexes, and a brace meant
        /// literally must be written as {{ or }}. The spaces at the end of install.legal_text and
        /// around install.legal_connector are part of the values and must not be trimmed. "5
        /// minutter" and "0%" are fixed text, not placeholders. "\r\n\r\n" puts a blank line
        /// between the parts of a message. Language names are written in their own language and are
        /// identical in every translation table shown.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Brand and Product
            { "splash.brand_name", "ValneLin" },
            { "splash.product_name", "JalnoTec" },

            { "install.button_install", "Installer" },
            { "install.legal_connector", " og " },
            { "install.legal_text", "Ved å installere eller bruke vårt produkt godtar du vår " },
            { "install.license_link", "Sluttbruker Lisensavtale" },
            { "install.privacy_link", "Personvernpolicy" },
            { "install.tagline", "Installer nå og nyt" },

            // window title
            { "window.title", "ValneLin JalnoTec Installasjonsprogram" },

            // Installation Results
            { "installation.results.app_started", "Program startet" },
            { "installation.results.done", "Ferdig" },
            { "installation.results.empty", "Tom" },
            { "installation.results.registry_created", "Registeroppføring opprettet" },
            { "installation.results.services_configured", "Tjenester konfigurert" },
            { "installation.results.uninstall_created", "Avinstallasjonsoppføring opprettet" },

            // Installation Step Names
            { "installation.steps.additional_checks", "Ytterligere Kontroller" },
            { "installation.steps.check_previous", "Sjekker tidligere installasjoner" },
            { "installation.steps.cleanup", "Rydder opp Installasjonsprogram" },
            { "installation.steps.create_desktop_shortcut", "Oppretter skrivebord snarvei" },
            { "installation.steps.create_folder", "Oppretter JalnoTec undermappe" },
            { "installation.steps.create_start_menu", "Oppretter Start-meny oppføring" },
            { "installation.steps.extract_files", "Pakker ut installasjonsfiler" },
            { "installation.steps.find_system_drive", "Finner Windows systemdisk" },
            { "installation.steps.locate_program_files", "Lokaliserer Programfiler mappe" },
            { "installation.steps.open_app", "Åpner Program" },
            { "installation.steps.register_windows", "Registrerer med Windows" },
            { "installation.steps.setup_autostart", "Setter opp automatisk start" },
            { "installation.steps.setup_services", "Setter opp Tjenester" },

            // Installation Status Messages
            { "installation.status.backup_created", "Sikkerhetskopi opprettet med suksess" },
            { "installation.status.backup_restored", "Sikkerhetskopi gjenopprettet med suksess" },
            { "installation.status.cancelled", "Installasjon avbrutt og rullet tilbake" },
            { "installation.status.completed", "Installasjon fullført med suksess!" },
            { "installation.status.creating_backup", "Oppretter sikkerhetskopi..." },
            { "installation.status.initialized", "Installasjon Initialisert 0%" },
            { "installation.status.old_files_removed", "Gamle installasjonsfiler fjernet" },
            { "installation.status.preparing_upgrade", "Forbereder oppgradering..." },
            { "installation.status.ready_upgrade", "Klar for oppgradering" },
            { "installation.status.removing_old_files", "Fjerner gamle installasjonsfiler..." },
            { "installation.status.restoring_backup", "Gjenoppretter sikkerhetskopi..." },
            { "installation.status.rolling_back", "Ruller tilbake installasjon..." },
            { "installation.status.rolling_back_step", "Ruller tilbake: {0}" },
            { "installation.status.stopping_processes", "Stopper JalnoTec prosesser..." },
            { "installation.status.stopping_service", "Stopper JalnoTec tjeneste..." },

            // Error Messages
            { "errors.JalnoTec_not_found", "JalnoTec ikke funnet, kan ikke kjøre" },
            { "errors.backup_failed", "Sikkerhetskopi mislyktes: {0}" },
            { "errors.backup_failed_exit_code", "Sikkerhetskopi mislyktes med avslutningskode {0}" },
            { "errors.backup_timeout", "Sikkerhetskopi operasjon fikk timeout etter 5 minutter" },
            { "errors.critical_error", "Kritisk feil under: {0}\r\n\r\n{1}" },
            { "errors.embedded_resource_not_found", "Innebygd ressurs ikke funnet. Tilgjengelige: {0}" },
            { "errors.error_during_upgrade_prep", "Feil under oppgraderingsforbredelse: {0}" },
            { "errors.error_restoring_backup", "Feil ved gjenoppretting av sikkerhetskopi: {0}" },
            { "errors.error_rolling_back_services", "Feil ved tilbakerulling av tjenester: {0}" },
            { "errors.failed_communicate_service", "Kunne ikke kommunisere med tjeneste: {0}" },
            { "errors.failed_remove_old_files", "Kunne ikke fjerne gamle installasjonsfiler: {0}" },
            { "errors.installation_failed", "Installasjon Mislyktes" },
            { "errors.installation_zip_not_found", "Installation.zip ikke funnet" },
            { "errors.restore_error", "Gjenopprettingsfeil" },
            { "errors.service_stop_failed", "Kunne ikke stoppe JalnoTec tjeneste - kan ikke fortsette med oppgradering" },
            { "errors.source_directory_not_found", "Kildearkiv ikke funnet: {0}" },
            { "errors.upgrade_error", "Oppgraderingsfeil" },
            { "errors.upgrade_failed_no_restore", "Oppgradering mislyktes - tidligere versjon kunne ikke gjenopprettes. Vennligst reinstaller." },
            { "errors.upgrade_failed_restored", "Oppgradering mislyktes - tidligere versjon gjenopprettet" },

            // Dialog Messages
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.cancel", "Avbryt" },
            { "dialogs.button.yes", "Ja" },
            { "dialogs.button.no", "Nei" },
            { "dialogs.cancel_confirmation.title", "Avbryt installasjon" },
            { "dialogs.cancel_confirmation.message", "Er du sikker på at du vil avbryte installasjonen? Dette vil stoppe den nåværende prosessen." },
            { "dialogs.cancelbutton", "Cancel" },
            { "dialogs.closebutton", "Close" },
            { "dialogs.could_not_determine_version", "Kunne ikke bestemme installert versjon: {0}" },
            { "dialogs.installation_cancelled_current", "Installasjon avbrutt, nåværende versjon av JalnoTec installert" },
            { "dialogs.installation_cancelled_newer", "Installasjon avbrutt, nyere versjon av JalnoTec installert" },
            { "dialogs.newer_version_installed", "Nyere versjon ({0}) allerede installert" },
            { "dialogs.reinstall_confirmation.title", "Samme versjon oppdaget" },
            { "dialogs.reinstall_confirmation.message", "Nåværende versjon er allerede installert.\r\n\r\nØnsker du å installere på nytt?" },
            { "dialogs.no_previous_installation", "Ingen tidligere installasjon funnet" },
            { "dialogs.same_version_installed", "Samme versjon allerede installert" },
            { "dialogs.upgrade_detected.message", "En tidligere versjon av ValneLin JalnoTec har blitt oppdaget. Dette installasjonsprogrammet vil oppgradere JalnoTec til en nyere versjon.\r\n\r\nVil du fortsette?" },
            { "dialogs.upgrade_detected.title", "Oppgraderingsinstallasjon" },
            { "dialogs.upgrading_from_to", "Oppgraderer fra versjon {0} til {1}" },

            // Feature Descriptions
            { "features.ai_chat.title", "AI Chat –  Øyeblikkelig hjelp for dine tekniske behov" },
            { "features.ai_chat.description", "Opplev bekvemmeligheten til AI Chat, som gir umiddelbar automatisert assistanse gjennom et samtalegrensesnitt. Få raske svar, feilsøk vanlige problemer og motta trinn-for-trinn-veiledning i sanntid. For mer komplekse problemer, kobler den deg til live support, og sikrer sømløs hjelp når du trenger det." },
            { "features.password_manager.title", "Passordbehandling – sikre legitimasjonen din med letthet" },
            { "features.password_manager.description", "Administrer passordene dine enkelt med vår Passordbehandling. Den lagrer legitimasjonen din på en sikker måte for enkel tilgang samtidig som den beskytter mot uautorisert tilgang. Nyt sjelefred når du vet at sensitiv informasjon er kryptert og organisert, noe som gjør det enkelt å opprettholde sterke passord på tvers av alle kontoene dine." },
            { "features.software_updater.title", "Programvareoppdatering – Hold programmene dine sikre og oppdaterte" },
            { "features.software_updater.description", "Hold alle applikasjonene dine oppdatert, og beskytt enheten din mot sårbarheter. Regelmessige oppdateringer beskytter mot sikkerhetstrusler og sikrer optimal ytelse. Hold deg sikker med de nyeste funksjonene og forbedringene, alt administrert enkelt på ett praktisk sted." },
            { "features.system_cleaner.title", "Systemrens - Optimaliser enheten din for topp ytelse" },
            { "features.system_cleaner.description", "Optimaliser enheten din ved å fjerne unødvendige filer, fikse problemer og forbedre ytelsen. Det frigjør verdifull lagringsplass, øker effektiviteten og hastigheten. Hold enheten i gang jevnt, og sikrer en bedre brukeropplevelse samtidig som den forlenger levetiden med letthet." },
            { "features.secure_folder.title", "Sikker mappe – Beskytt dine sensitive filer med kryptering" },
            { "features.secure_folder.description", "Du kan beskytte dine sensitive filer ved å låse dem i et kryptert rom. Denne funksjonen sikrer at bare du har tilgang til din private informasjon, og legger til et ekstra lag med sikkerhet. Lagre dokumenter, bilder og mer sikkert for trygghet at dataene dine er beskyttet." },
            { "features.browser_protection.description", "ValneLin JalnoTec Browser Security er en lettvekts utvidelse som sjekker hver side du besøker i sanntid. Den blokkerer øyeblikkelig eller advarer deg om phishing- og svindelsites, lar deg definere egendefinerte blokkeringsregler, og tilbyr URL-rapportering for å gjøre nettet tryggere for alle." },
            { "features.browser_protection.title", "Nettleserbeskyttelse" },
            { "features.network_defense.description", "Nettverksforsvar overvåker og styrker kontinuerlig nettverkstrafikken din ved å verifisere at du er koblet til et pålitelig nettverk og advare deg hvis det virker usikkert, oppdage proxy- eller VPN-ruting for å holde dataene dine private, og fange opp DNS-forespørsler på TCP-lag for å blokkere enhver applikasjon fra å nå domener flagget som mistenkelige i vår trussel-database." },
            { "features.network_defense.title", "Nettverksforsvar" },
            { "features.proactive_scanner.description", "Vår Proaktive DarkWeb-skanner jobber stille i bakgrunnen—24/7/365—og sjekker automatisk alle dine abonnerte e-postadresser, brukernavn og passord mot de største, mest oppdaterte databrudddatabasene på planeten. Når en match vises—enten det er en lekket bedriftskonto, en kundes e-post, eller et høyverdig direktørs passord—blir du varslet øyeblikkelig slik at du kan handle." },
            { "features.proactive_scanner.title", "Proaktiv DarkWeb-skanner" },
            { "features.remote_desktop.description", "Vår Fjernskrivebordbeskyttelse overvåker stille hver prosess som åpner en fjernskrivebordsesjon og blokkerer øyeblikkelig enhver uønsket klient ved å kryssreferere med vår signaturdatabase. Du kan hviteliste betrodde apper og motta sanntidsadvarsler og statistikk over blokkerte forsøk." },
            { "features.remote_desktop.title", "Fjernskrivebordbeskyttelse" },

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
        /// Returns the Norwegian text stored under key, or the key wrapped in square brackets when
        /// the table has no entry. For example, "install.button_install" gives "Installer", while a
        /// misspelled "install.Button_install" gives "[install.Button_install]" because matching is
        /// exact. The fallback lets a missing translation show up on screen instead of as an
        /// exception or an empty label. A null key is not handled here: Dictionary.TryGetValue
        /// throws ArgumentNullException for it, and that exception reaches the caller.
        /// </summary>
        public string GetString(string key)
        {
            // TryGetValue does the lookup once, instead of a ContainsKey check followed by an
            // indexer read. When it returns false, value is left null and is discarded in favour
            // of the interpolated fallback. Every stored translation is a non-null literal, so for
            // any non-null key the result is never null. The bracketed form also never collides
            // with a real translation, since none of the values here start with '['.
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Resolves key through GetString, then substitutes args into the entry's {n} placeholders.
        /// For example, "errors.critical_error" with arguments "extract" and "disk full" yields
        /// "Kritisk feil under: extract", a blank line, then "disk full".
        /// "installation.status.rolling_back_step" with "X" yields "Ruller tilbake: X". Arguments
        /// beyond the highest placeholder index are ignored. Entries without placeholders, such as
        /// "errors.installation_failed", come back unchanged whatever args holds.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // The lookup happens before the try block, so the ArgumentNullException for a null key
            // escapes to the caller instead of being absorbed by the catch below. For an unknown
            // key, format is "[key]", which normally contains no braces, so formatting returns the
            // bracketed marker unchanged.
            string format = GetString(key);
            // Only the formatting step is guarded. Problems with the arguments are absorbed here,
            // but a bad key is left to GetString's own behaviour.
            try
            {
                // string.Format throws FormatException when a placeholder index is at or beyond
                // args.Length. An example is "errors.critical_error", which uses {0} and {1},
                // called with a single argument. It also throws FormatException when a stray brace
                // is not doubled, and ArgumentNullException when args itself is passed as null
                // rather than omitted. Omitted params arrive as an empty array, which is fine for
                // entries with no placeholders. Null elements inside args are formatted as empty
                // text.
                return string.Format(format, args);
            }
            catch
            {
                // The bare catch returns the raw template for any exception, not only
                // FormatException. This includes exceptions thrown by an argument's own ToString.
                // The user then sees text with its placeholders still in it, such as "Kritisk feil
                // under: {0}" followed by "{1}", instead of the installer failing. The exception
                // is discarded without being logged or rethrown, so a wrong argument count can
                // only be noticed by reading the displayed text.
                return format;
            }
        }
    }
}
