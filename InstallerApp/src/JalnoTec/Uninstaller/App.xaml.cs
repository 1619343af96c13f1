/*
 * Starts the uninstaller in one of two modes: with its window, or, when a silent switch is passed,
 * with no window at all. In silent mode it runs every removal step in a fixed order and ends the
 * process with an exit code. The silent path drives UninstallerClient. It first locates the
 * install, then stops processes and the service, deletes the service, and clears autostart values,
 * shortcuts, the uninstall registry entry and scheduled tasks. It then deletes the files and
 * finally schedules a cleanup script. Progress lines are appended to a log file in the temp
 * folder.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace JalnoTec.Uninstaller
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once during startup, before either mode begins. Any of the three switches turns it
        /// on, compared without regard to case, so "/SILENT" also counts.
        /// </summary>
        public static bool SilentMode { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Check for command-line arguments
            if (e.Args != null && e.Args.Length > 0)
            {
                foreach (var arg in e.Args)
                {
                    if (arg.Equals("-s", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                        arg.Equals("/silent", StringComparison.OrdinalIgnoreCase))
                    {
                        SilentMode = true;
                        break;
                    }
                }
            }

            // ShutdownMode.OnExplicitShutdown keeps the application alive with no window open. In
            // silent mode the process ends only through the Environment.Exit calls in
            // RunSilentUninstall.
            if (SilentMode)
            {
                // No window; start silent uninstallation
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                RunSilentUninstall();
            }
            else
            {
                // Normal mode - show GUI
                var mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }

        /// <summary>
        /// This is async void, so OnStartup returns at the first await and the work continues on
        /// the dispatcher. Each step runs on a thread-pool thread through Task.Run, and the awaits
        /// keep the steps strictly one after another. Exit codes are 10 when no install is found, 0
        /// on success and 3 when any exception escapes a step.
        /// </summary>
        private async void RunSilentUninstall()
        {
            try
            {
                var uninstaller = new UninstallerClient();
                var logPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "JalnoTec_Uninstaller.log");

                // Appends one timestamped line per call. Any failure to write is swallowed, so
                // logging can never stop the uninstall.
                void Log(string message)
                {
                    try
                    {
                        System.IO.File.AppendAllText(logPath,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
                    }
                    catch { }  // Ignore logging errors
                }

                Log("Starting silent uninstallation");

                // The returned path is the "current" folder. This call also stores the product
                // folder inside the client, which ScheduleDelayedCleanup reads later, so it has to
                // run first.
                var installPath = await Task.Run(() => uninstaller.FindInstallation());
                if (string.IsNullOrEmpty(installPath))
                {
                    Log("ERROR: Installation not found");
                    Environment.Exit(10);
                    return;
                }

                Log($"Found installation at: {installPath}");

                // Stop processes
                await Task.Run(() => uninstaller.StopJalnoTecProcesses());
                Log("Stopped JalnoTec processes");

                // Stop service
                await Task.Run(() => uninstaller.StopService());
                Log("Stopped service");

                // Delete service
                await Task.Run(() => uninstaller.DeleteService());
                Log("Deleted service");

                // Remove autostart entries
                await Task.Run(() => uninstaller.RemoveAutostart());
                Log("Removed autostart entries");

                // Remove shortcuts
                await Task.Run(() => uninstaller.RemoveShortcuts());
                Log("Removed shortcuts");

                // Remove uninstall entry from registry
                await Task.Run(() => uninstaller.RemoveUninstallEntry());
                Log("Removed uninstall entry");

                // Remove Task Scheduler entries
                await Task.Run(() => uninstaller.RemoveTaskSchedulerEntries());
                Log("Removed scheduled tasks");

                // Delete installation files
                await Task.Run(() => uninstaller.DeleteInstallationFiles(installPath));
                // Reached only when DeleteInstallationFiles returns. That method rethrows its
                // errors, so a folder that cannot be removed sends control to the catch block and
                // exit code 3.
                Log("Deleted installation files");

                // Schedule delayed cleanup script to delete the uninstaller's folder
                // after this process exits.
                await Task.Run(() => uninstaller.ScheduleDelayedCleanup());
                Log("Scheduled delayed cleanup");

                Log("Uninstallation completed successfully");

                // Exit successfully
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                try
                {
                    // The path is built again because logPath and Log are scoped to the try block.
                    // The message and the stack trace go to the same file.
                    var logPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "JalnoTec_Uninstaller.log");
                    System.IO.File.AppendAllText(logPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR: {ex.Message}\n");
                    System.IO.File.AppendAllText(logPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] STACK TRACE: {ex.StackTrace}\n");
                }
                catch { }  // Ignore logging errors

                // Exit with error code
                Environment.Exit(3);
            }
        }
    }
}
