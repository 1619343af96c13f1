/*
 * Supplies the installer's English text from a single table of dotted keys and values. GetString
 * is the basic lookup, returning the English value or, for an unknown key, the key in square
 * brackets so missing text is obvious on screen. GetFormattedString calls GetString for a template
 * and fills its numbered placeholders with the values passed in. If those values do not fit the
 * template, it returns the template as it is instead of throwing. The table is created with each
 * instance and only read by these methods, so no initialization order is required.
 */
namespace InstallerApp.Localization
{
    /// <summary>
    /// English language strings
    /// </summary>
    public class EnglishStrings : ILanguageStrings
    {
        /// <summary>
        /// Defines every English entry, built once per instance by a collection initializer whose
        /// Add calls throw if any key appears twice. Lookups use the default case-sensitive ordinal
        /// comparer, so the exact spelling and casing of a key matter. Values with {0} or {1} are
        /// templates, and \r\n\r\n separates a message's headline from its detail with a blank
        /// line. The trailing space in install.legal_text and the padded install.legal_connector
        /// let the pieces join as "…agree to our End user License Agreement and Privacy Policy".
        /// errors.backup_timeout states 5 minutes as literal text.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _strings =
            new System.Collections.Generic.Dictionary<string, string>
            {
                // Application metadata
                { "window.title", "ValneLin JalnoTec Installer" },
                { "splash.brand_name", "ValneLin" },
                { "splash.product_name", "JalnoTec" },

                // Installation steps
                { "installation.steps.find_system_drive", "Finding Windows system drive" },
                { "installation.steps.locate_program_files", "Locating Program Files folder" },
                { "installation.steps.create_folder", "Creating JalnoTec subfolder" },
                { "installation.steps.check_previous", "Checking for previous installations" },
                { "installation.steps.extract_files", "Extracting installation files" },
                { "installation.steps.cleanup", "Cleaning Up Installer" },
                { "installation.steps.create_start_menu", "Creating Start Menu entry" },
                { "installation.steps.create_desktop_shortcut", "Creating desktop shortcut" },
                { "installation.steps.register_windows", "Registering with Windows" },
                { "installation.steps.setup_autostart", "Setting up auto-start" },
                { "installation.steps.setup_services", "Setting up Services" },
                { "installation.steps.additional_checks", "Additional Checks" },
                { "installation.steps.open_app", "Opening App" },

                // Status messages
                { "installation.status.initialized", "Install Initialized 0%" },
                { "installation.status.cancelled", "Installation cancelled and rolled back" },
                { "installation.status.rolling_back", "Rolling back installation..." },
                { "installation.status.creating_backup", "Creating backup..." },
                { "installation.status.backup_created", "Backup created successfully" },
                { "installation.status.stopping_processes", "Stopping JalnoTec processes..." },
                { "installation.status.backup_restored", "Backup restored successfully" },
                { "installation.status.ready_upgrade", "Ready for upgrade" },
                { "installation.status.preparing_upgrade", "Preparing for upgrade..." },
                { "installation.status.stopping_service", "Stopping JalnoTec service..." },
                { "installation.status.removing_old_files", "Removing old installation files..." },
                { "installation.status.old_files_removed", "Old installation files removed" },
                { "installation.status.restoring_backup", "Restoring backup..." },
                { "installation.status.completed", "Installation completed successfully!" },
                { "installation.status.rolling_back_step", "Rolling back: {0}" },

                // Installation results
                { "installation.results.registry_created", "Registry entry created" },
                { "installation.results.uninstall_created", "Uninstall entry created" },
                { "installation.results.services_configured", "Services configured" },
                { "installation.results.app_started", "App started" },
                { "installation.results.done", "Done" },
                { "installation.results.empty", "Empty" },

                // Error messages
                { "errors.installation_zip_not_found", "Installation.zip not found" },
                { "errors.source_directory_not_found", "Source directory not found: {0}" },
                { "errors.embedded_resource_not_found", "Embedded resource not found. Available: {0}" },
                { "errors.jalnotec_not_found", "JalnoTec not found, cannot run" },
                { "errors.upgrade_failed_no_restore", "Upgrade failed - previous version could not be restored. Please reinstall." },
                { "errors.failed_remove_old_files", "Failed to remove old installation files: {0}" },
                { "errors.error_during_upgrade_prep", "Error during upgrade preparation: {0}" },
                { "errors.service_stop_failed", "Failed to stop JalnoTec service - cannot proceed with upgrade" },
                { "errors.upgrade_failed_restored", "Upgrade failed - previous version restored" },
                { "errors.error_restoring_backup", "Error restoring backup: {0}" },
                { "errors.backup_failed", "Backup failed: {0}" },
                { "errors.backup_failed_exit_code", "Backup failed with exit code {0}" },
                { "errors.backup_timeout", "Backup operation timed out after 5 minutes" },
                { "errors.failed_communicate_service", "Failed to communicate with service: {0}" },
                { "errors.critical_error", "Critical error during: {0}\r\n\r\n{1}" },
                { "errors.installation_failed", "Installation Failed" },
                { "errors.error_rolling_back_services", "Error rolling back services: {0}" },
                { "errors.restore_error", "Restore Error" },
                { "errors.upgrade_error", "Upgrade Error" },

                // Dialog messages
                { "dialogs.button.ok", "OK" },
                { "dialogs.button.cancel", "Cancel" },
                { "dialogs.button.yes", "Yes" },
                { "dialogs.button.no", "No" },
                { "dialogs.closebutton", "Close" },
                { "dialogs.cancelbutton", "Cancel" },
                { "dialogs.cancel_confirmation.title", "Cancel Installation" },
                { "dialogs.cancel_confirmation.message", "Are you sure you want to cancel the installation? This will stop the current process." },
                { "dialogs.upgrade_detected.title", "Upgrade Installation" },
                { "dialogs.upgrade_detected.message", "A previous version of ValneLin JalnoTec has been detected. This installer will upgrade JalnoTec to a newer version.\r\n\r\nDo you want to continue?" },
                { "dialogs.could_not_determine_version", "Could not determine installed version: {0}" },
                { "dialogs.same_version_installed", "Same version already installed" },
                { "dialogs.reinstall_confirmation.title", "Same Version Detected" },
                { "dialogs.reinstall_confirmation.message", "Current version is already installed.\r\n\r\nDo you wish to reinstall?" },
                { "dialogs.no_previous_installation", "No previous installation found" },
                { "dialogs.newer_version_installed", "Newer version ({0}) already installed" },
                { "dialogs.installation_cancelled_current", "Installation cancelled, current version of JalnoTec installed" },
                { "dialogs.installation_cancelled_newer", "Installation cancelled, newer version of JalnoTec installed" },
                { "dialogs.upgrading_from_to", "Upgrading from version {0} to {1}" },

                // Install UI text elements
                { "install.button_install", "Install" },
                { "install.legal_text", "By installing or using our product you agree to our " },
                { "install.license_link", "End user License Agreement" },
                { "install.legal_connector", " and " },
                { "install.privacy_link", "Privacy Policy" },
                { "install.tagline", "Install now and enjoy" },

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
                { "features.system_cleaner.title", "System Cleaner – Optimize Your Device for Peak Performance" },
                { "features.system_cleaner.description", "Optimize your device by removing unnecessary files, fixing issues, and improving performance. It frees up valuable storage space, enhancing efficiency and speed. Keep your device running smoothly, ensuring a better user experience while prolonging its lifespan with ease." },
                { "features.software_updater.title", "Software Updater – Keep Your Programs Secure and Updated" },
                { "features.software_updater.description", "Keep all your applications up to date, protecting your device from vulnerabilities. Regular updates safeguard against security threats and ensure optimal performance. Stay secure with the latest features and improvements, all managed effortlessly in one convenient place." },
                { "features.password_manager.title", "Password Manager – Secure Your Credentials with Ease" },
                { "features.password_manager.description", "Manage your passwords effortlessly with our Password Manager. It securely stores your credentials for easy access while protecting against unauthorized access. Enjoy peace of mind knowing your sensitive information is encrypted and organized, making it simple to maintain strong passwords across all your accounts." },
                { "features.ai_chat.title", "AI Chat – Instant Assistance for Your Tech Needs" },
                { "features.ai_chat.description", "Experience the convenience of AI Chat, providing instant automated assistance through a conversational interface. Get quick answers, troubleshoot common issues, and receive step-by-step guidance in real time. For more complex problems, it connects you with live support, ensuring seamless assistance whenever you need it." },
                { "features.secure_folder.title", "Secure Folder – Protect Your Sensitive Files with Encryption" },
                { "features.secure_folder.description", "You can safeguard your sensitive files by locking them in an encrypted space. This feature ensures that only you have access to your private information, adding an extra layer of security. Store documents, photos, and more securely for peace of mind that your data is protected." }
            };

        /// <summary>
        /// Looks up the English text for a key. Any non-null key produces a string, either the
        /// stored value or a bracketed placeholder.
        /// </summary>
        public string GetString(string key)
        {
            // TryGetValue returns false instead of throwing on a missing key, and that case yields
            // the key in brackets, so "splash.version" becomes "[splash.version]". The fallback
            // does not extend to a null key, for which the dictionary throws
            // ArgumentNullException.
            return _strings.TryGetValue(key, out var value) ? value : "[" + key + "]";
        }

        /// <summary>
        /// Fills a template's numbered slots from args in order. For example,
        /// dialogs.newer_version_installed with "4.1" gives "Newer version (4.1) already
        /// installed". errors.critical_error with "Extracting installation files" and "Access
        /// denied" gives the step name, a blank line, then "Access denied". Unused extra arguments
        /// are ignored.
        /// </summary>
        public string GetFormattedString(string key, params object[] args)
        {
            // Using GetString means an unknown key arrives here as "[key]", which has no braces
            // and so formats to itself.
            var template = GetString(key);
            // The try block keeps a template/argument mismatch from escaping this method.
            try
            {
                // string.Format throws FormatException when a placeholder index exceeds the number
                // of values supplied, such as passing one value for a template with {0} and {1}.
                // It throws ArgumentNullException when args is null.
                return string.Format(template, args);
            }
            catch
            {
                // The catch takes every exception type and returns the template untouched. A
                // mismatched call therefore displays text like "Backup failed: {0}" instead of
                // passing an exception up to the caller.
                return template;
            }
        }
    }
}
