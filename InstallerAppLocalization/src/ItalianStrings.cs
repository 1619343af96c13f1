/*
 * Holds the Italian display strings for the installer and resolves them by dotted key. GetString
 * reads the table and returns "[key]" for anything not listed. GetFormattedString takes that
 * result and substitutes the caller's arguments into "{n}" placeholders. When substitution throws,
 * it returns the template unchanged. The table is populated once when an instance is created and
 * is never modified by the shown methods, so lookups can run in any order.
 */
using System.Collections.Generic;

namespace InstallerApp.Localization
{
    /// <summary>
    /// Italian language strings implementation
    /// </summary>
    public class ItalianStrings : ILanguageStrings
    {
        /// <summary>
        /// The dictionary compares keys with its default ordinal, case-sensitive comparer. In this
        /// table the product-not-found error is keyed "errors.jalnotec_not_found", all lowercase,
        /// so only that exact spelling matches here. A duplicate key would make the initializer's
        /// Add throw ArgumentException when the class is constructed. Entries with "{0}" and "{1}"
        /// expect that many arguments in GetFormattedString. "\r\n\r\n" separates a message body
        /// from its closing question with a blank line.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "dialogs.cancelbutton", "Cancel" },
            { "dialogs.closebutton", "Close" },
            { "dialogs.button.cancel", "Annulla" },
            { "dialogs.button.no", "No" },
            { "dialogs.button.ok", "OK" },
            { "dialogs.button.yes", "Sì" },
            { "dialogs.cancel_confirmation.message", "Sei sicuro di voler annullare l'installazione? Questo fermerà il processo corrente." },
            { "dialogs.cancel_confirmation.title", "Annulla installazione" },
            { "dialogs.could_not_determine_version", "Impossibile determinare la versione installata: {0}" },
            { "dialogs.installation_cancelled_current", "Installazione annullata, versione corrente di JalnoTec installata" },
            { "dialogs.installation_cancelled_newer", "Installazione annullata, versione più recente di JalnoTec installata" },
            { "dialogs.newer_version_installed", "Versione più recente ({0}) già installata" },
            { "dialogs.reinstall_confirmation.title", "Stessa versione rilevata" },
            { "dialogs.reinstall_confirmation.message", "La versione corrente è già installata.\r\n\r\nVuoi reinstallare?" },
            { "dialogs.no_previous_installation", "Nessuna installazione precedente trovata" },
            { "dialogs.same_version_installed", "Stessa versione già installata" },
            { "dialogs.upgrade_detected.message", "È stata rilevata una versione precedente di ValneLin JalnoTec. Questo installatore aggiornerà JalnoTec a una versione più recente.\r\n\r\nVuoi continuare?" },
            { "dialogs.upgrade_detected.title", "Installazione Aggiornamento" },
            { "dialogs.upgrading_from_to", "Aggiornamento dalla versione {0} alla {1}" },
            { "errors.jalnotec_not_found", "JalnoTec non trovato, impossibile eseguire" },
            { "errors.backup_failed", "Backup fallito: {0}" },
            { "errors.backup_failed_exit_code", "Backup fallito con codice di uscita {0}" },
            { "errors.backup_timeout", "Operazione di backup scaduta dopo 5 minuti" },
            { "errors.critical_error", "Errore critico durante: {0}\r\n\r\n{1}" },
            { "errors.embedded_resource_not_found", "Risorsa incorporata non trovata. Disponibili: {0}" },
            { "errors.error_during_upgrade_prep", "Errore durante preparazione aggiornamento: {0}" },
            { "errors.error_restoring_backup", "Errore ripristinando backup: {0}" },
            { "errors.error_rolling_back_services", "Errore annullando servizi: {0}" },
            { "errors.failed_communicate_service", "Impossibile comunicare con il servizio: {0}" },
            { "errors.failed_remove_old_files", "Impossibile rimuovere i vecchi file di installazione: {0}" },
            { "errors.installation_failed", "Installazione Fallita" },
            { "errors.installation_zip_not_found", "Installation.zip non trovato" },
            { "errors.restore_error", "Errore di ripristino" },
            { "errors.service_stop_failed", "Impossibile arrestare il servizio JalnoTec - non è possibile procedere con l'aggiornamento" },
            { "errors.source_directory_not_found", "Directory sorgente non trovata: {0}" },
            { "errors.upgrade_error", "Errore di Aggiornamento" },
            { "errors.upgrade_failed_no_restore", "Aggiornamento fallito - la versione precedente non può essere ripristinata. Si prega di reinstallare." },
            { "errors.upgrade_failed_restored", "Aggiornamento fallito - versione precedente ripristinata" },
            { "features.ai_chat.description", "Scopri la comodità dell'AI Chat, che offre un'assistenza automatizzata e istantanea attraverso un'interfaccia di semplice utilizzo. Ricevi risposte rapide, risolvi problemi comuni e ottieni indicazioni passo dopo passo in tempo reale. Per problemi più complessi, ti permetterà di connetterti con il supporto remoto, assicurandoti aiuto quando ne avrai bisogno." },
            { "features.ai_chat.title", "AI Chat – Assistenza immediata per le tue esigenze tecnologiche" },
            { "features.password_manager.description", "Gestisci le password senza sforzo con il nostro Gestore di Password. Memorizza in sicurezza le tue credenziali per un facile accesso, proteggendoti da accessi non autorizzati. Stai tranquillo: le tue informazioni sensibili sono crittografate e organizzate, rendendo facile gestire password forti per tutti i tuoi account." },
            { "features.password_manager.title", "Gestore di Password – Proteggi le tue credenziali con facilità" },
            { "features.software_updater.description", "Mantieni le tue applicazioni aggiornate, proteggendo il tuo dispositivo da vulnerabilità. Aggiornamenti regolari proteggono da minacce alla sicurezza e garantiscono prestazioni ottimali. Rimani al sicuro con le ultime funzionalità e miglioramenti, tutto gestito senza sforzo in un unico posto." },
            { "features.software_updater.title", "Aggiornamento Software – Mantieni i tuoi programmi sicuri e aggiornati" },
            { "features.system_cleaner.description", "Ottimizza il tuo dispositivo rimuovendo file non necessari, risolvendo problemi e migliorando le prestazioni. Libera spazio prezioso, migliorando efficienza e velocità. Mantieni il tuo dispositivo funzionante senza problemi, garantendo un'esperienza utente migliore e prolungando la sua vita con facilità." },
            { "features.system_cleaner.title", "Pulitore del Sistema – Ottimizza il tuo dispositivo per prestazioni ottimali" },
            { "features.secure_folder.description", "Potrai proteggere i file sensibili bloccandoli in un ambiente crittografato. Questa funzione garantisce che solo tu possa accedere alle informazioni private, aggiungendo un ulteriore livello di sicurezza. Memorizza documenti, foto e altro in modo sicuro, per avere la certezza che i tuoi dati siano sempre protetti." },
            { "features.secure_folder.title", "Cartella Sicura – Proteggi i file sensibili grazie alla crittografia" },
            { "install.button_install", "Installa" },
            { "install.legal_connector", " e " },
            { "install.legal_text", "Installando o utilizzando il nostro prodotto accetti il nostro " },
            { "install.tagline", "Installa ora e goditi" },
            { "install.license_link", "Contratto di Licenza per l'Utente Finale" },
            { "install.privacy_link", "Informativa sulla Privacy" },
            { "installation.results.app_started", "Applicazione avviata" },
            { "installation.results.done", "Completato" },
            { "installation.results.empty", "Vuoto" },
            { "installation.results.registry_created", "Voce di registro creata" },
            { "installation.results.services_configured", "Servizi configurati" },
            { "installation.results.uninstall_created", "Voce di disinstallazione creata" },
            { "installation.status.backup_created", "Backup creato con successo" },
            { "installation.status.backup_restored", "Backup ripristinato con successo" },
            { "installation.status.cancelled", "Installazione annullata e ripristinata" },
            { "installation.status.completed", "Installazione completata con successo!" },
            { "installation.status.creating_backup", "Creazione backup..." },
            { "installation.status.initialized", "Installazione Inizializzata 0%" },
            { "installation.status.old_files_removed", "Vecchi file di installazione rimossi" },
            { "installation.status.preparing_upgrade", "Preparazione per aggiornamento..." },
            { "installation.status.ready_upgrade", "Pronto per aggiornamento" },
            { "installation.status.removing_old_files", "Rimozione vecchi file di installazione..." },
            { "installation.status.restoring_backup", "Ripristino backup..." },
            { "installation.status.rolling_back", "Annullamento installazione..." },
            { "installation.status.rolling_back_step", "Rollback: {0}" },
            { "installation.status.stopping_processes", "Arresto processi JalnoTec..." },
            { "installation.status.stopping_service", "Arresto servizio JalnoTec..." },
            { "installation.steps.additional_checks", "Controlli Aggiuntivi" },
            { "installation.steps.check_previous", "Controllo installazioni precedenti" },
            { "installation.steps.cleanup", "Pulizia Installatore" },
            { "installation.steps.create_desktop_shortcut", "Creazione collegamento sul desktop" },
            { "installation.steps.create_folder", "Creazione sottocartella JalnoTec" },
            { "installation.steps.create_start_menu", "Creazione voce nel menu Start" },
            { "installation.steps.extract_files", "Estrazione file di installazione" },
            { "installation.steps.find_system_drive", "Ricerca unità di sistema Windows" },
            { "installation.steps.locate_program_files", "Localizzazione cartella Programmi" },
            { "installation.steps.open_app", "Apertura Applicazione" },
            { "installation.steps.register_windows", "Registrazione con Windows" },
            { "installation.steps.setup_autostart", "Configurazione avvio automatico" },
            { "installation.steps.setup_services", "Configurazione Servizi" },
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
            { "window.title", "Installatore ValneLin JalnoTec" }
        };

        /// <summary>
        /// Returns the Italian text stored for a key. A key with no entry comes back as "[key]",
        /// for example "[splash.foo]", instead of throwing, so gaps in the table show up in the
        /// interface.
        /// </summary>
        public string GetString(string key)
        {
            // The conditional chooses between the value found by TryGetValue and the bracketed
            // key. A null key is rejected by TryGetValue with ArgumentNullException before any
            // choice is made.
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Formats the template found for the key with the given arguments. For example,
        /// "dialogs.newer_version_installed" with "3.1" yields "Versione più recente (3.1) già
        /// installata". It falls back to the raw template when formatting fails.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // Going through GetString means an unknown key arrives as "[key]". That text holds no
            // placeholder, so formatting leaves it as it is.
            string format = GetString(key);
            // Only string.Format is inside the try. A failure in the lookup above, such as a null
            // key, reaches the caller.
            try
            {
                // Uses the current culture to format args. Arguments beyond the highest
                // placeholder are ignored, so a plain string like "Errore di ripristino" is
                // returned unchanged.
                return string.Format(format, args);
            }
            catch
            {
                // Returns the unfilled template when string.Format throws. For example,
                // "errors.critical_error" called with one argument lacks a value for {1}, so the
                // text comes back with both placeholders intact. A null args array is handled the
                // same way.
                return format;
            }
        }
    }
}
