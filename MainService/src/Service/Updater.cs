/*
 * Wires the update machinery into the service: InitUpdater routes UpdateHelper's stop request to
 * RequestStopService and starts a scheduler that runs UpdateHelper.checkUpdates after up to 5
 * minutes and then at the configured interval. StopUpdater shuts that scheduler down.
 */
using System;
using System.Threading.Tasks;

namespace Service
{
    internal static class Updater
    {
        private static UpdateScheduler _updateScheduler;
        /// <summary>
        /// Set by the host and read when an update fires, not when InitUpdater runs, so it may be
        /// assigned afterwards.
        /// </summary>
        public static Action RequestStopService { get; set; }

        public static void InitUpdater()
        {
            logmanager.Logfunctions.Service_Log("DEBUG", "Initializing updater with UpdateScheduler", ConsoleColor.White);

            var isTest = CommonLib.CheckEnv.isTesting();

            logmanager.Logfunctions.Service_Log("INFO", "The testing environment is: " + (isTest ? "enabled" : "disabled (set to production)") + ".", ConsoleColor.White);

            // Set up the callback to request service stop when updates are ready
            UpdateHelper.RequestStop = () =>
            {
                logmanager.Logfunctions.Service_Log("INFO", "Update requires service restart - stopping service", ConsoleColor.White);
                RequestStopService?.Invoke();
            };

            // The frequency comes in whole minutes. Example: 60 gives one hour between the end of
            // one check and the start of the next.
            int checkFrequencyMinutes = Config.GetEnvironment.GetUpdateCheckFrequency();
            TimeSpan checkFrequency = TimeSpan.FromMinutes(checkFrequencyMinutes);

            // Start the UpdateScheduler with a random initial delay up to 5 minutes
            _updateScheduler = new UpdateScheduler(
                checkUpdatesAsync: UpdateHelper.checkUpdates,
                initialMaxDelay: TimeSpan.FromMinutes(5),
                period: checkFrequency
            );
            // Returns immediately; the first check runs on a thread-pool task.
            _updateScheduler.Start();

            logmanager.Logfunctions.Service_Log("INFO", $"Update scheduler started successfully (checking every {checkFrequencyMinutes} minutes)", ConsoleColor.White);
        }

        public static async Task StopUpdater()
        {
            // Does nothing if InitUpdater never ran. Exceptions are logged, not propagated, and
            // the success line is logged even after a timeout.
            if (_updateScheduler != null)
                try
                {
                    logmanager.Logfunctions.Service_Log("DEBUG", "Stopping update scheduler", ConsoleColor.White);
                    // A check still running after the 10 seconds keeps its scheduler undisposed.
                    if (await _updateScheduler.StopAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false)) // Wait up to 10 seconds for graceful shutdown
                        _updateScheduler.Dispose();
                    logmanager.Logfunctions.Service_Log("DEBUG", "Update scheduler stopped successfully", ConsoleColor.White);
                }
                catch (Exception ex)
                {
                    logmanager.Logfunctions.Service_Log("ERROR", "Error stopping update scheduler: " + ex.Message, ConsoleColor.White);
                }
        }
    }
}
