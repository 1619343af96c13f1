using Config;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoTec.Classes
{
    public static class LocalTaskScheduler
    {
        private static Timer _timer;

        public static void StartHourlyTaskChecker()
        {
            var now = DateTime.Now;
            // Next full hour plus one minute. For example, at 14:20 the first run is at 15:01, a
            // 41-minute delay.
            var initialDelay =
                 new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0)
                     .AddHours(1)
                     .AddMinutes(1) - now;

            //Initial check is 1hr, 1 minute
            //Override from config service
            int overrideFrequency = global::Config.GetEnvironment.overrideTaskCheckFrequency();

            if (overrideFrequency > 0)
            {
                // A positive override replaces this with a fixed delay of that many minutes.
                initialDelay = now.AddMinutes(overrideFrequency) - now;
            }

            Console.WriteLine(initialDelay);
            // Set up a timer that first fires at the next hour, then every hour.
            _timer = new Timer(async (state) => await OnHourChange(), null, initialDelay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// A cleanup that throws is logged, and the next run is still set up.
        /// </summary>
        private static async Task OnHourChange()
        {
            // Perform tasks
            try
            {
                await performSystemCleanerTasks();
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", "Scheduled system cleanup failed: " + ex.Message);
            }

            // Repeat the timer logic
            StartHourlyTaskChecker();
        }

        public static async Task performSystemCleanerTasks()
        {
            //Adding runtime system cleanup
            await SystemCleaner.performTasks();
        }
    }
}
