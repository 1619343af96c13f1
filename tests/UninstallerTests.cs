/*
 * Tests the uninstaller's removal steps and the localization tables it uses. The steps test lays
 * out an installation below a temp folder, points the current directory, XDG_CONFIG_HOME and
 * SCHTASKS_DIR there, and adds Run, uninstall and desktop entries and a scheduled task. It then
 * runs each removal step and checks that nothing is left. The other two tests load every supported
 * language and check that the keys the uninstaller asks for resolve, and that each installer table
 * type can be built and has a window title.
 */
using System;
using System.IO;
using System.Linq;
using InstallerApp.Localization;
using JalnoTec.Uninstaller;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Shares the Session collection, so it does not run in parallel with the other tests that
    /// change the registry and the current folder.
    /// </summary>
    [Collection("Session")]
    public class UninstallerTests
    {
        [Fact]
        public void UninstallStepsRemoveWhatTheInstallationLeft()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"))).FullName;
            // The current folder and both variables are saved here and set back in finally.
            string oldDirectory = Environment.CurrentDirectory, oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), oldTasks = Environment.GetEnvironmentVariable("SCHTASKS_DIR");
            try
            {
                // Mono reports no Program Files folder, so the installation is looked for below the
                // current folder; the per-user data folder follows XDG_CONFIG_HOME.
                Environment.CurrentDirectory = root;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
                Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(root, "tasks"));
                var client = new UninstallerClient();
                // Before anything is laid out, no installation is found and the result is null.
                Assert.Null(client.FindInstallation());

                // The path is relative, so the folders are made below the current folder, which is
                // the test root.
                string current = Directory.CreateDirectory(Path.Combine("ValneLin", "ValneLin JalnoTec", "current")).FullName;
                File.WriteAllText(Path.Combine(current, "JalnoTec.exe"), "");
                string appData = Directory.CreateDirectory(Path.Combine(root, "config", "ValneLin JalnoTec")).FullName;
                // The desktop folder is created first because it may not exist on this machine.
                string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName;
                File.WriteAllText(Path.Combine(desktop, "ValneLin JalnoTec.lnk"), "");
                using (var run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue("JalnoTec", "\"" + Path.Combine(current, "JalnoTec.exe") + "\"");
                using (var entry = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValneLinJalnoTec"))
                    entry.SetValue("DisplayName", "ValneLin JalnoTec");
                Assert.True(ProcessManager.TaskHelper.CreateScheduledTask("JalnoTec Service Check 3", "check", "PowerShell.exe", new[] { "-c 1" }, true));

                // FindInstallation may give a relative path, so it is made full before comparing
                // it with the folder made above.
                string found = client.FindInstallation();
                Assert.Equal(current, Path.GetFullPath(found));
                client.RemoveAutostart();
                client.RemoveShortcuts();
                client.RemoveUninstallEntry();
                client.RemoveTaskSchedulerEntries();
                // This step runs last and takes the path found above. It also removes the emptied
                // parent folders up to the company folder below the root.
                client.DeleteInstallationFiles(found);

                using (var run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Null(run.GetValue("JalnoTec"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValneLinJalnoTec"));
                Assert.False(File.Exists(Path.Combine(desktop, "ValneLin JalnoTec.lnk")));
                Assert.False(ProcessManager.TaskHelper.TaskExists("JalnoTec Service Check 3"));
                Assert.False(Directory.Exists(Path.Combine(root, "ValneLin")), "the emptied product and company folders go too");
                // The per-user data folder under XDG_CONFIG_HOME goes as well.
                Assert.False(Directory.Exists(appData));
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Environment.SetEnvironmentVariable("SCHTASKS_DIR", oldTasks);
            }
        }

        /// <summary>
        /// Every key here is checked against each supported language in the test below.
        /// </summary>
        private static readonly string[] KeysTheCallersUse =
        {
            "splash.brand_name", "splash.product_name", "uninstaller.button.cancel", "uninstaller.button.close", "uninstaller.button.uninstall",
            "uninstaller.confirm.message", "uninstaller.confirm.title", "uninstaller.error.code", "uninstaller.error.general", "uninstaller.error.not_found",
            "uninstaller.failure.title", "uninstaller.message", "uninstaller.progress.complete", "uninstaller.progress.finding_installation",
            "uninstaller.progress.initializing", "uninstaller.progress.removing_autostart", "uninstaller.progress.removing_files",
            "uninstaller.progress.removing_registry", "uninstaller.progress.removing_service", "uninstaller.progress.removing_shortcuts",
            "uninstaller.progress.removing_tasks", "uninstaller.progress.stopping_processes", "uninstaller.progress.stopping_service",
            "uninstaller.success.message", "uninstaller.success.title", "uninstaller.window.title",
            "dialogs.button.ok", "dialogs.button.cancel", "dialogs.button.yes", "dialogs.button.no"
        };

        [Fact]
        public void EveryLanguageHasEveryKeyTheUninstallerUses()
        {
            // The manager is a shared singleton, so the finally block loads English again for the
            // tests that follow.
            var manager = LocalizationManager.Instance;
            try
            {
                foreach (var code in LocalizationManager.SupportedLanguages.Keys)
                {
                    Assert.True(manager.LoadLanguage(code));
                    foreach (var key in KeysTheCallersUse)
                        Assert.False(manager.GetLocalizedString(key).StartsWith("["), code + " lacks " + key);
                }
                manager.LoadLanguage("en");
                // With 1603 passed, the English error text must match the text fetched without an
                // argument.
                Assert.Equal(manager.GetLocalizedString("uninstaller.error.code"), manager.GetLocalizedString("uninstaller.error.code", 1603));
                Assert.Equal("[no.such.key]", manager.GetLocalizedString("no.such.key"));
            }
            finally
            {
                manager.LoadLanguage("en");
            }
        }

        [Fact]
        public void TheInstallerTablesConstruct()
        {
            // Loads the assembly by name and keeps the concrete types that implement
            // ILanguageStrings. Exactly 8 are expected, and each is built through its
            // parameterless constructor.
            var tables = System.Reflection.Assembly.Load("InstallerAppLocalization").GetTypes().Where(t => typeof(ILanguageStrings).IsAssignableFrom(t) && !t.IsInterface).ToList();
            Assert.Equal(8, tables.Count);
            foreach (var table in tables)
                Assert.False(((ILanguageStrings)Activator.CreateInstance(table)).GetString("window.title").StartsWith("["), table.Name);
        }
    }
}
