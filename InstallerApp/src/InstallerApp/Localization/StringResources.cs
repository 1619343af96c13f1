/*
 * Supplies translated UI text for an installer and uninstaller, looked up by dotted keys such as
 * "uninstaller.progress.removing_files". Each language class implements ILanguageStrings over a
 * private dictionary and answers a key it lacks with that key wrapped in square brackets.
 * LocalizationManager is a lazily created singleton. On first access it picks a language code from
 * a saved preference or the OS UI culture, builds the matching ILanguageStrings object and sends
 * every lookup through it. ChangeLanguage replaces that object, raises PropertyChanged with
 * "Item[]" so WPF bindings on the indexer re-read their text, and writes the new code back to the
 * preference path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace InstallerApp.Localization
{
    /// <summary>
    /// Español - Spanish language strings
    /// </summary>
    public class SpanishStrings : ILanguageStrings
    {
        /// <summary>
        /// Spanish table, loaded for code "es"; the Italian, Norwegian, Polish, Portuguese and
        /// Swedish tables use exactly the same keys, so the manager can swap providers without
        /// callers changing keys. Brand, product and language names are left untranslated, each
        /// language written in its own tongue. None of these values contains a composite-format
        /// placeholder such as {0}, so formatting them returns the text unchanged.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Spanish
            ["dialogs.button.ok"] = "Aceptar",
            ["dialogs.button.cancel"] = "Cancelar",
            ["dialogs.button.yes"] = "Sí",
            ["dialogs.button.no"] = "No",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "Desinstalador de ValneLin JalnoTec",
            ["uninstaller.message"] = "¿Está seguro de que desea desinstalar JalnoTec?",
            ["uninstaller.button.uninstall"] = "Desinstalar",
            ["uninstaller.button.cancel"] = "Cancelar",
            ["uninstaller.button.close"] = "Cerrar",
            ["uninstaller.confirm.title"] = "Confirmar Desinstalación",
            ["uninstaller.confirm.message"] = "¿Está seguro de que desea eliminar completamente JalnoTec de su sistema?\n\nEsta acción no se puede deshacer.",
            ["uninstaller.progress.initializing"] = "Inicializando desinstalación...",
            ["uninstaller.progress.finding_installation"] = "Buscando instalación de JalnoTec...",
            ["uninstaller.progress.stopping_processes"] = "Deteniendo procesos de JalnoTec...",
            ["uninstaller.progress.stopping_service"] = "Deteniendo servicio de JalnoTec...",
            ["uninstaller.progress.removing_service"] = "Eliminando servicio...",
            ["uninstaller.progress.removing_autostart"] = "Eliminando entradas de inicio automático...",
            ["uninstaller.progress.removing_shortcuts"] = "Eliminando accesos directos...",
            ["uninstaller.progress.removing_registry"] = "Eliminando entradas del registro...",
            ["uninstaller.progress.removing_tasks"] = "Eliminando tareas programadas...",
            ["uninstaller.progress.removing_files"] = "Eliminando archivos de instalación...",
            ["uninstaller.progress.complete"] = "¡Desinstalación completada!",
            ["uninstaller.success.title"] = "Desinstalación Completada",
            ["uninstaller.success.message"] = "JalnoTec ha sido eliminado exitosamente de su sistema.",
            ["uninstaller.failure.title"] = "Desinstalación Fallida",
            ["uninstaller.error.general"] = "Ocurrió un error durante la desinstalación.",
            ["uninstaller.error.not_found"] = "No se encontró la instalación de JalnoTec en este sistema.",
            ["uninstaller.error.code"] = "Código de Error"
        };

        /// <summary>
        /// Matches keys exactly and case-sensitively, because the dictionary uses the default
        /// string comparer; "Dialogs.Button.OK" does not find "dialogs.button.ok".
        /// </summary>
        public string GetString(string key)
        {
            // A missing key comes back in brackets, e.g. "uninstaller.error.foo" gives
            // "[uninstaller.error.foo]", so untranslated text shows on screen instead of being
            // blank. A null key makes TryGetValue throw ArgumentNullException; GetLocalizedString
            // catches it and returns "[]".
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Resolves the text before formatting, so a missing key still yields the bracketed key,
        /// which has no braces and formats to itself.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                // string.Format fills {0}, {1} and so on from args and ignores extra arguments, so
                // passing arguments for these placeholder-free texts changes nothing.
                return string.Format(text, args);
            }
            catch
            {
                // A FormatException, e.g. text "{1}" with only one argument, or an
                // ArgumentNullException for null args, ends here and the raw text is returned
                // instead.
                return text;
            }
        }
    }

    /// <summary>
    /// Italiano - Italian language strings
    /// </summary>
    public class ItalianStrings : ILanguageStrings
    {
        /// <summary>
        /// Italian table, loaded for code "it"; only the values differ from the Spanish table.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Italian
            ["dialogs.button.ok"] = "OK",
            ["dialogs.button.cancel"] = "Annulla",
            ["dialogs.button.yes"] = "Sì",
            ["dialogs.button.no"] = "No",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "Disinstallatore ValneLin JalnoTec",
            ["uninstaller.message"] = "Sei sicuro di voler disinstallare JalnoTec?",
            ["uninstaller.button.uninstall"] = "Disinstalla",
            ["uninstaller.button.cancel"] = "Annulla",
            ["uninstaller.button.close"] = "Chiudi",
            ["uninstaller.confirm.title"] = "Conferma Disinstallazione",
            ["uninstaller.confirm.message"] = "Sei sicuro di voler rimuovere completamente JalnoTec dal tuo sistema?\n\nQuesta azione non può essere annullata.",
            ["uninstaller.progress.initializing"] = "Inizializzazione disinstallazione...",
            ["uninstaller.progress.finding_installation"] = "Ricerca installazione JalnoTec...",
            ["uninstaller.progress.stopping_processes"] = "Arresto processi JalnoTec...",
            ["uninstaller.progress.stopping_service"] = "Arresto servizio JalnoTec...",
            ["uninstaller.progress.removing_service"] = "Rimozione servizio...",
            ["uninstaller.progress.removing_autostart"] = "Rimozione voci di avvio automatico...",
            ["uninstaller.progress.removing_shortcuts"] = "Rimozione collegamenti...",
            ["uninstaller.progress.removing_registry"] = "Rimozione voci di registro...",
            ["uninstaller.progress.removing_tasks"] = "Rimozione attività pianificate...",
            ["uninstaller.progress.removing_files"] = "Rimozione file di installazione...",
            ["uninstaller.progress.complete"] = "Disinstallazione completata!",
            ["uninstaller.success.title"] = "Disinstallazione Completata",
            ["uninstaller.success.message"] = "JalnoTec è stato rimosso con successo dal tuo sistema.",
            ["uninstaller.failure.title"] = "Disinstallazione Fallita",
            ["uninstaller.error.general"] = "Si è verificato un errore durante la disinstallazione.",
            ["uninstaller.error.not_found"] = "Installazione di JalnoTec non trovata su questo sistema.",
            ["uninstaller.error.code"] = "Codice Errore"
        };

        /// <summary>
        /// Same exact-match lookup and bracketed-key fallback as SpanishStrings.GetString.
        /// </summary>
        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Same format-then-fall-back-to-raw-text behaviour as the Spanish provider.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Global localization manager for the JalnoTec installer
    /// Implements INotifyPropertyChanged for WPF data binding
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the singleton; null until Instance is first read.
        /// </summary>
        private static LocalizationManager _instance;
        /// <summary>
        /// Active provider that every lookup uses. It stays null only if building both the chosen
        /// language and English throws; GetLocalizedString then returns bracketed keys.
        /// </summary>
        private ILanguageStrings _currentLanguage;
        /// <summary>
        /// Holds whatever code was last passed to LoadLanguage. It can lie outside
        /// SupportedLanguages, because LoadLanguage stores the code even when it falls back to
        /// English strings.
        /// </summary>
        private string _currentLanguageCode;

        /// <summary>
        /// The first read constructs the manager, which reads the preference file and loads a
        /// language before Instance returns; later reads reuse that object.
        /// </summary>
        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        /// <summary>
        /// Raised with "CurrentLanguageCode" and "Item[]". No handler can be attached while the
        /// private constructor runs, so the notifications from the initial load reach no listener.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Currently selected language code (e.g., "en", "es", "fr")
        /// </summary>
        public string CurrentLanguageCode
        {
            get => _currentLanguageCode;
            // Private, so the code changes only through LoadLanguage, which installs the new
            // provider first; anything notified here therefore reads the new language.
            private set
            {
                _currentLanguageCode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguageCode)));
                // "Item[]" is the property name WPF uses for an indexer, so raising it makes every
                // binding to this[key] fetch its text again.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]")); // Trigger indexer update
            }
        }

        /// <summary>
        /// Get localized string by key - supports data binding
        /// </summary>
        public string this[string key] => GetLocalizedString(key);

        /// <summary>
        /// Supported languages with their display names
        /// </summary>
        public static readonly Dictionary<string, LanguageInfo> SupportedLanguages = new Dictionary<string, LanguageInfo>
        {
            ["en"] = new LanguageInfo("English", "English"),
            ["es"] = new LanguageInfo("Spanish", "Español"),
            ["fr"] = new LanguageInfo("French", "Français"),
            ["de"] = new LanguageInfo("German", "Deutsch"),
            ["it"] = new LanguageInfo("Italian", "Italiano"),
            ["nl"] = new LanguageInfo("Dutch", "Nederlands"),
            ["pt"] = new LanguageInfo("Portuguese", "Português"),
            ["da"] = new LanguageInfo("Danish", "Dansk"),
            ["sv"] = new LanguageInfo("Swedish", "Svenska"),
            ["no"] = new LanguageInfo("Norwegian", "Norsk"),
            ["pl"] = new LanguageInfo("Polish", "Polski")
        };

        /// <summary>
        /// Pairs a language's English and native names; GetAvailableLanguages shows only
        /// NativeName.
        /// </summary>
        public class LanguageInfo
        {
            public string NativeName { get; }
            public string EnglishName { get; }
            /// <summary>
            /// Takes the English name first and the native name second, the reverse of the property
            /// order; SupportedLanguages passes ("Spanish", "Español") to get NativeName "Español".
            /// </summary>
            public LanguageInfo(string englishName, string nativeName)
            {
                EnglishName = englishName;
                NativeName = nativeName;
            }
        }

        /// <summary>
        /// Private, so instances come only from Instance, and a language is loaded before the
        /// constructor returns.
        /// </summary>
        private LocalizationManager()
        {
            // Runs synchronously, so constructing the manager touches the file system.
            InitializeLanguage();
        }

        /// <summary>
        /// Initialize language based on saved preferences or OS language
        /// </summary>
        private void InitializeLanguage()
        {
            // The OS culture supplies the default, which a valid saved preference overrides below.
            string languageCode = GetOSLanguageCode();
            
            // Check for saved preference
            string savedLanguagePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ValneLin JalnoTec",
                "lang.info"
            );
            
            // Same path SaveLanguagePreference writes, so a choice made through ChangeLanguage is
            // read back on the next start.
            if (File.Exists(savedLanguagePath))
            {
                // Read errors, such as a locked or unreadable file, fall through to the OS
                // language instead of stopping startup.
                try
                {
                    // Trim removes surrounding whitespace and line breaks, e.g. "es\r\n" becomes
                    // "es".
                    string savedLanguage = File.ReadAllText(savedLanguagePath).Trim();
                    // The check is exact and case-sensitive, so "ES" or an unknown code is ignored
                    // and the OS-derived code stays.
                    if (SupportedLanguages.ContainsKey(savedLanguage))
                    {
                        languageCode = savedLanguage;
                    }
                }
                catch (Exception)
                {
                    // Ignore and use OS language
                }
            }
            
            // Load the language
            if (!LoadLanguage(languageCode))
            {
                // Fallback to English if loading fails
                LoadLanguage("en");
            }
        }

        /// <summary>
        /// Get OS language code and map to supported language
        /// </summary>
        private string GetOSLanguageCode()
        {
            // Uses CurrentUICulture, the UI language, which can differ from the culture used for
            // number and date formatting.
            try
            {
                // Lower-casing makes the match below independent of case.
                string isoLanguageName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                
                // Norwegian Bokmål ("nb") and Nynorsk ("nn") both map to "no", and any unlisted
                // language, e.g. Japanese "ja", falls back to "en". Regional variants collapse
                // here, since es-MX and es-ES both report "es".
                return isoLanguageName switch
                {
                    "en" => "en",
                    "es" => "es",
                    "fr" => "fr",
                    "de" => "de",
                    "it" => "it",
                    "nl" => "nl",
                    "pt" => "pt",
                    "da" => "da",
                    "sv" => "sv",
                    "no" => "no",
                    "nb" => "no",
                    "nn" => "no",
                    "pl" => "pl",
                    _ => "en"
                };
            }
            catch
            {
                // If reading the culture throws, English is used.
                return "en";
            }
        }

        /// <summary>
        /// Load a specific language by code
        /// </summary>
        public bool LoadLanguage(string languageCode)
        {
            // Returns true once a provider is installed and its code stored. It returns false only
            // if building the provider throws, which leaves the previous provider and code
            // untouched.
            try
            {
                // An unknown code or null selects English strings, yet the code is still stored
                // below; e.g. "xx" loads EnglishStrings and sets CurrentLanguageCode to "xx".
                ILanguageStrings strings = languageCode switch
                {
                    "en" => new EnglishStrings(),
                    "es" => new SpanishStrings(),
                    "fr" => new FrenchStrings(),
                    "de" => new GermanStrings(),
                    "it" => new ItalianStrings(),
                    "nl" => new DutchStrings(),
                    "pt" => new PortugueseStrings(),
                    "da" => new DanishStrings(),
                    "sv" => new SwedishStrings(),
                    "no" => new NorwegianStrings(),
                    "pl" => new PolishStrings(),
                    _ => new EnglishStrings()
                };
                
                // The provider is swapped before the code setter raises its notifications, so
                // listeners that re-read text get the new language.
                _currentLanguage = strings;
                CurrentLanguageCode = languageCode;
                return true;
            }
            catch (Exception)
            {
                // False means the old state is kept; InitializeLanguage reacts by retrying with
                // "en".
                return false;
            }
        }

        /// <summary>
        /// Get a localized string by key with optional formatting arguments
        /// </summary>
        public string GetLocalizedString(string key, params object[] args)
        {
            // Never throws to the caller; every failure path returns the bracketed key.
            try
            {
                // Reached only when neither the initial language nor the English fallback could be
                // built.
                if (_currentLanguage == null)
                {
                    return $"[{key}]";
                }
                
                // With no arguments params gives an empty array, so the plain lookup runs and any
                // braces in the text stay untouched. If a caller passes a null array, reading
                // Length throws and the catch returns the bracketed key.
                if (args.Length > 0)
                {
                    // SpanishStrings and its sibling classes catch formatting errors themselves
                    // and return the unformatted text.
                    return _currentLanguage.GetFormattedString(key, args);
                }
                
                return _currentLanguage.GetString(key);
            }
            catch
            {
                // Fallback to key if localization fails
                return $"[{key}]";
            }
        }

        /// <summary>
        /// Get window-specific localized string with "window." prefix
        /// </summary>
        public string GetWindowString(string key, params object[] args)
        {
            // Adds the "window." prefix, so GetWindowString("title") looks up "window.title" and
            // otherwise behaves like GetLocalizedString.
            return GetLocalizedString($"window.{key}", args);
        }

        /// <summary>
        /// Get installation-specific localized string
        /// </summary>
        public string GetInstallString(string key, params object[] args)
        {
            // Adds "install.", e.g. GetInstallString("step", 2) looks up "install.step" and
            // formats it with 2.
            return GetLocalizedString($"install.{key}", args);
        }
        /// <summary>
        /// Get feature-specific localized string
        /// </summary>
        public string GetFeatureString(string feature, string key, params object[] args)
        {
            // Builds a three-part key, e.g. ("shortcuts", "label") becomes
            // "features.shortcuts.label".
            return GetLocalizedString($"features.{feature}.{key}", args);
        }

        /// <summary>
        /// Get installation message
        /// </summary>
        public string GetInstallationString(string key, params object[] args)
        {
            // Uses "installation.", which differs from GetInstallString's "install.", so the two
            // helpers read different keys.
            return GetLocalizedString($"installation.{key}", args);
        }

        /// <summary>
        /// Get error message
        /// </summary>
        public string GetErrorString(string key, params object[] args)
        {
            // Uses the plural "errors." prefix; keys under "uninstaller.error." need
            // GetLocalizedString with the full key.
            return GetLocalizedString($"errors.{key}", args);
        }

        /// <summary>
        /// Get dialog string
        /// </summary>
        public string GetDialogString(string key, params object[] args)
        {
            // GetDialogString("button.ok") resolves "dialogs.button.ok", which is "Aceptar" in
            // Spanish and "OK" in Italian.
            return GetLocalizedString($"dialogs.{key}", args);
        }

        /// <summary>
        /// Get language name string
        /// </summary>
        public string GetLanguageString(string key, params object[] args)
        {
            // GetLanguageString("polish") resolves "languages.polish", which each table here maps
            // to the native name "Polski".
            return GetLocalizedString($"languages.{key}", args);
        }

        /// <summary>
        /// Get all available languages with native names
        /// </summary>
        public List<LanguageSelectionItem> GetAvailableLanguages()
        {
            // Builds a new list on every call, so editing the returned items never changes
            // SupportedLanguages.
            var items = new List<LanguageSelectionItem>();
            // Covers exactly the eleven SupportedLanguages codes, in that dictionary's enumeration
            // order.
            foreach (var kvp in SupportedLanguages)
            {
                // IsSelected compares against the stored code; if that code lies outside
                // SupportedLanguages, e.g. "xx", no item is selected.
                items.Add(new LanguageSelectionItem
                {
                    Code = kvp.Key,
                    DisplayName = kvp.Value.NativeName,
                    IsSelected = kvp.Key == CurrentLanguageCode
                });
            }
            return items;
        }

        /// <summary>
        /// Change language and refresh all UI elements
        /// </summary>
        public void ChangeLanguage(string languageCode)
        {
            // Nothing happens when loading fails. A code such as "xx" still succeeds (with English
            // strings) and is saved, but InitializeLanguage ignores it on the next start because
            // SupportedLanguages lacks it.
            if (LoadLanguage(languageCode))
            {
                // Notify all bindings to refresh
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                
                // The switch takes effect in memory before the write, so a failed save only means
                // the next start uses the OS language or the previously saved code.
                SaveLanguagePreference(languageCode);
            }
        }

        /// <summary>
        /// Save language preference to disk
        /// </summary>
        private void SaveLanguagePreference(string languageCode)
        {
            // Any I/O failure is caught and reported on the console; the loaded language is
            // unaffected.
            try
            {
                // Same location InitializeLanguage reads: a per-user folder under the roaming
                // application data directory.
                string savePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ValneLin JalnoTec",
                    "lang.info"
                );
                
                string directory = Path.GetDirectoryName(savePath);
                // Creates the folder on the first save; CreateDirectory also creates any missing
                // parent folders.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                // Replaces any previous content with just the code, e.g. "de", with no line break.
                File.WriteAllText(savePath, languageCode);
            }
            catch (Exception ex)
            {
                // Log error but don't crash
                Console.WriteLine($"Failed to save language preference: {ex.Message}");
            }
        }

        /// <summary>
        /// Language selection item for UI binding
        /// </summary>
        public class LanguageSelectionItem
        {
            public string Code { get; set; }
            public string DisplayName { get; set; }
            public bool IsSelected { get; set; }
        }
    }

    /// <summary>
    /// Norsk - Norwegian language strings
    /// </summary>
    public class NorwegianStrings : ILanguageStrings
    {
        /// <summary>
        /// Norwegian table, loaded for code "no", which GetOSLanguageCode also produces for "nb"
        /// and "nn".
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Norwegian
            ["dialogs.button.ok"] = "OK",
            ["dialogs.button.cancel"] = "Avbryt",
            ["dialogs.button.yes"] = "Ja",
            ["dialogs.button.no"] = "Nei",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "ValneLin JalnoTec Avinstallasjonsprogram",
            ["uninstaller.message"] = "Er du sikker på at du vil avinstallere JalnoTec?",
            ["uninstaller.button.uninstall"] = "Avinstaller",
            ["uninstaller.button.cancel"] = "Avbryt",
            ["uninstaller.button.close"] = "Lukk",
            ["uninstaller.confirm.title"] = "Bekreft Avinstallasjon",
            ["uninstaller.confirm.message"] = "Er du sikker på at du vil fjerne JalnoTec fullstendig fra systemet ditt?\n\nDenne handlingen kan ikke angres.",
            ["uninstaller.progress.initializing"] = "Initialiserer avinstallasjon...",
            ["uninstaller.progress.finding_installation"] = "Søker etter JalnoTec installasjon...",
            ["uninstaller.progress.stopping_processes"] = "Stopper JalnoTec prosesser...",
            ["uninstaller.progress.stopping_service"] = "Stopper JalnoTec tjeneste...",
            ["uninstaller.progress.removing_service"] = "Fjerner tjeneste...",
            ["uninstaller.progress.removing_autostart"] = "Fjerner autostart-oppføringer...",
            ["uninstaller.progress.removing_shortcuts"] = "Fjerner snarveier...",
            ["uninstaller.progress.removing_registry"] = "Fjerner registeroppføringer...",
            ["uninstaller.progress.removing_tasks"] = "Fjerner planlagte oppgaver...",
            ["uninstaller.progress.removing_files"] = "Fjerner installasjonsfiler...",
            ["uninstaller.progress.complete"] = "Avinstallasjon fullført!",
            ["uninstaller.success.title"] = "Avinstallasjon Fullført",
            ["uninstaller.success.message"] = "JalnoTec har blitt fjernet fra systemet ditt.",
            ["uninstaller.failure.title"] = "Avinstallasjon Mislyktes",
            ["uninstaller.error.general"] = "Det oppstod en feil under avinstallasjonen.",
            ["uninstaller.error.not_found"] = "JalnoTec installasjon ikke funnet på dette systemet.",
            ["uninstaller.error.code"] = "Feilkode"
        };

        /// <summary>
        /// Same bracketed-key fallback as the other providers.
        /// </summary>
        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Formats with the resolved text and returns it unformatted if string.Format throws, as
        /// SpanishStrings does.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Polski - Polish language strings
    /// </summary>
    public class PolishStrings : ILanguageStrings
    {
        /// <summary>
        /// Polish table, loaded for code "pl", with the same key set as the Spanish table.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Polish
            ["dialogs.button.ok"] = "OK",
            ["dialogs.button.cancel"] = "Anuluj",
            ["dialogs.button.yes"] = "Tak",
            ["dialogs.button.no"] = "Nie",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "Program dezinstalacyjny ValneLin JalnoTec",
            ["uninstaller.message"] = "Czy na pewno chcesz odinstalować JalnoTec?",
            ["uninstaller.button.uninstall"] = "Odinstaluj",
            ["uninstaller.button.cancel"] = "Anuluj",
            ["uninstaller.button.close"] = "Zamknij",
            ["uninstaller.confirm.title"] = "Potwierdź Dezinstalację",
            ["uninstaller.confirm.message"] = "Czy na pewno chcesz całkowicie usunąć JalnoTec z systemu?\n\nTa operacja nie może być cofnięta.",
            ["uninstaller.progress.initializing"] = "Inicjowanie dezinstalacji...",
            ["uninstaller.progress.finding_installation"] = "Wyszukiwanie instalacji JalnoTec...",
            ["uninstaller.progress.stopping_processes"] = "Zatrzymywanie procesów JalnoTec...",
            ["uninstaller.progress.stopping_service"] = "Zatrzymywanie usługi JalnoTec...",
            ["uninstaller.progress.removing_service"] = "Usuwanie usługi...",
            ["uninstaller.progress.removing_autostart"] = "Usuwanie wpisów autostartu...",
            ["uninstaller.progress.removing_shortcuts"] = "Usuwanie skrótów...",
            ["uninstaller.progress.removing_registry"] = "Usuwanie wpisów rejestru...",
            ["uninstaller.progress.removing_tasks"] = "Usuwanie zaplanowanych zadań...",
            ["uninstaller.progress.removing_files"] = "Usuwanie plików instalacji...",
            ["uninstaller.progress.complete"] = "Dezinstalacja zakończona!",
            ["uninstaller.success.title"] = "Dezinstalacja Zakończona",
            ["uninstaller.success.message"] = "JalnoTec został pomyślnie usunięty z systemu.",
            ["uninstaller.failure.title"] = "Dezinstalacja Nie Powiodła Się",
            ["uninstaller.error.general"] = "Wystąpił błąd podczas dezinstalacji.",
            ["uninstaller.error.not_found"] = "Nie znaleziono instalacji JalnoTec w tym systemie.",
            ["uninstaller.error.code"] = "Kod Błędu"
        };

        /// <summary>
        /// Exact-match lookup; a missing key returns "[key]".
        /// </summary>
        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Same format-with-fallback behaviour as the other providers.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Português - Portuguese language strings
    /// </summary>
    public class PortugueseStrings : ILanguageStrings
    {
        /// <summary>
        /// Portuguese table for code "pt". It also serves both pt-BR and pt-PT, because
        /// GetOSLanguageCode sees only the two-letter name.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Portuguese
            ["dialogs.button.ok"] = "OK",
            ["dialogs.button.cancel"] = "Cancelar",
            ["dialogs.button.yes"] = "Sim",
            ["dialogs.button.no"] = "Não",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "Desinstalador ValneLin JalnoTec",
            ["uninstaller.message"] = "Tem certeza de que deseja desinstalar o JalnoTec?",
            ["uninstaller.button.uninstall"] = "Desinstalar",
            ["uninstaller.button.cancel"] = "Cancelar",
            ["uninstaller.button.close"] = "Fechar",
            ["uninstaller.confirm.title"] = "Confirmar Desinstalação",
            ["uninstaller.confirm.message"] = "Tem certeza de que deseja remover completamente o JalnoTec do seu sistema?\n\nEsta ação não pode ser desfeita.",
            ["uninstaller.progress.initializing"] = "Inicializando desinstalação...",
            ["uninstaller.progress.finding_installation"] = "Procurando instalação do JalnoTec...",
            ["uninstaller.progress.stopping_processes"] = "Parando processos do JalnoTec...",
            ["uninstaller.progress.stopping_service"] = "Parando serviço do JalnoTec...",
            ["uninstaller.progress.removing_service"] = "Removendo serviço...",
            ["uninstaller.progress.removing_autostart"] = "Removendo entradas de inicialização automática...",
            ["uninstaller.progress.removing_shortcuts"] = "Removendo atalhos...",
            ["uninstaller.progress.removing_registry"] = "Removendo entradas do registro...",
            ["uninstaller.progress.removing_tasks"] = "Removendo tarefas agendadas...",
            ["uninstaller.progress.removing_files"] = "Removendo arquivos de instalação...",
            ["uninstaller.progress.complete"] = "Desinstalação concluída!",
            ["uninstaller.success.title"] = "Desinstalação Concluída",
            ["uninstaller.success.message"] = "O JalnoTec foi removido com sucesso do seu sistema.",
            ["uninstaller.failure.title"] = "Desinstalação Falhou",
            ["uninstaller.error.general"] = "Ocorreu um erro durante a desinstalação.",
            ["uninstaller.error.not_found"] = "Instalação do JalnoTec não encontrada neste sistema.",
            ["uninstaller.error.code"] = "Código de Erro"
        };

        /// <summary>
        /// Exact-match lookup; a missing key returns "[key]".
        /// </summary>
        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Same format-with-fallback behaviour as the other providers.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Svenska - Swedish language strings
    /// </summary>
    public class SwedishStrings : ILanguageStrings
    {
        /// <summary>
        /// Swedish table, loaded for code "sv", with the same key set as the Spanish table.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            // Uninstaller - Swedish
            ["dialogs.button.ok"] = "OK",
            ["dialogs.button.cancel"] = "Avbryt",
            ["dialogs.button.yes"] = "Ja",
            ["dialogs.button.no"] = "Nej",
            ["splash.brand_name"] = "ValneLin",
            ["splash.product_name"] = "JalnoTec",
            ["languages.danish"] = "Dansk",
            ["languages.dutch"] = "Nederlands",
            ["languages.english"] = "English",
            ["languages.french"] = "Français",
            ["languages.german"] = "Deutsch",
            ["languages.italian"] = "Italiano",
            ["languages.norwegian"] = "Norsk",
            ["languages.polish"] = "Polski",
            ["languages.portuguese"] = "Português",
            ["languages.spanish"] = "Español",
            ["languages.swedish"] = "Svenska",
            ["uninstaller.window.title"] = "ValneLin JalnoTec Avinstallationsprogram",
            ["uninstaller.message"] = "Är du säker på att du vill avinstallera JalnoTec?",
            ["uninstaller.button.uninstall"] = "Avinstallera",
            ["uninstaller.button.cancel"] = "Avbryt",
            ["uninstaller.button.close"] = "Stäng",
            ["uninstaller.confirm.title"] = "Bekräfta Avinstallation",
            ["uninstaller.confirm.message"] = "Är du säker på att du vill ta bort JalnoTec helt från ditt system?\n\nDenna åtgärd kan inte ångras.",
            ["uninstaller.progress.initializing"] = "Initialiserar avinstallation...",
            ["uninstaller.progress.finding_installation"] = "Söker efter JalnoTec installation...",
            ["uninstaller.progress.stopping_processes"] = "Stoppar JalnoTec processer...",
            ["uninstaller.progress.stopping_service"] = "Stoppar JalnoTec tjänst...",
            ["uninstaller.progress.removing_service"] = "Tar bort tjänst...",
            ["uninstaller.progress.removing_autostart"] = "Tar bort autostart-poster...",
            ["uninstaller.progress.removing_shortcuts"] = "Tar bort genvägar...",
            ["uninstaller.progress.removing_registry"] = "Tar bort registerposter...",
            ["uninstaller.progress.removing_tasks"] = "Tar bort schemalagda uppgifter...",
            ["uninstaller.progress.removing_files"] = "Tar bort installationsfiler...",
            ["uninstaller.progress.complete"] = "Avinstallation slutförd!",
            ["uninstaller.success.title"] = "Avinstallation Slutförd",
            ["uninstaller.success.message"] = "JalnoTec har tagits bort från ditt system.",
            ["uninstaller.failure.title"] = "Avinstallation Misslyckades",
            ["uninstaller.error.general"] = "Ett fel uppstod under avinstallationen.",
            ["uninstaller.error.not_found"] = "JalnoTec installation hittades inte på detta system.",
            ["uninstaller.error.code"] = "Felkod"
        };

        /// <summary>
        /// Exact-match lookup; a missing key returns "[key]".
        /// </summary>
        public string GetString(string key)
        {
            return _strings.TryGetValue(key, out string value) ? value : $"[{key}]";
        }

        /// <summary>
        /// Same format-with-fallback behaviour as the other providers; any exception from
        /// string.Format returns the raw text.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            string text = GetString(key);
            try
            {
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Interface for language string providers
    /// Each language (English, Spanish, etc.) implements this interface
    /// </summary>
    public interface ILanguageStrings
    {
        /// <summary>
        /// Get a localized string by its key
        /// </summary>
        string GetString(string key);

        /// <summary>
        /// Get a localized string with formatting arguments
        /// </summary>
        string GetFormattedString(string key, params object[] args);
    }
}
