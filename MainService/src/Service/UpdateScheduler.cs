/*
 * Runs a supplied async check on a repeating timer: after a random start delay it calls the check,
 * then waits the period, and repeats until cancelled. A zero-wait semaphore keeps checks from
 * overlapping, and one cancellation source ends both delays. Start launches the loop once,
 * StopAsync cancels it and waits a bounded time, and Dispose releases the token source and
 * semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Service
{
    public class UpdateScheduler : IDisposable
    {
        private readonly Func<Task> _checkUpdatesAsync;
        private readonly TimeSpan _period;
        private readonly TimeSpan _initialMaxDelay;
        /// <summary>
        /// Shared by both delays and the gate wait; cancelling it ends the loop at its next await.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private Task _runner;
        /// <summary>
        /// Seeded from the tick count and shared by all instances; it only spreads out the first
        /// checks.
        /// </summary>
        private static readonly Random _rng = new Random(Environment.TickCount);

        public UpdateScheduler(Func<Task> checkUpdatesAsync, TimeSpan initialMaxDelay, TimeSpan period)
        {
            _checkUpdatesAsync = checkUpdatesAsync ?? throw new ArgumentNullException(nameof(checkUpdatesAsync));
            _initialMaxDelay = initialMaxDelay;
            _period = period;
        }

        public void Start()
        {
            // A second Start does nothing, so only one loop runs per instance.
            if (_runner != null) return;
            _runner = Task.Run(RunLoopAsync);
        }

        private async Task RunLoopAsync()
        {
            try
            {
                // Random delay in [0, max). Example: 5 minutes gives 0 to 299,999 ms. A zero or
                // negative maximum starts the first check immediately.
                int ms = _initialMaxDelay <= TimeSpan.Zero ? 0 : _rng.Next(0, (int)_initialMaxDelay.TotalMilliseconds);
                if (ms > 0)
                    await Task.Delay(ms, _cts.Token).ConfigureAwait(false);

                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        // Skips the run rather than queueing if the previous check still holds the
                        // gate.
                        if (await _gate.WaitAsync(0, _cts.Token).ConfigureAwait(false))
                        {
                            try { await _checkUpdatesAsync().ConfigureAwait(false); }
                            finally { _gate.Release(); }
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        logmanager.Logfunctions.Service_Log("ERROR", "checkUpdates error: " + ex.Message, ConsoleColor.White);
                        logmanager.Logfunctions.Service_Log("ERROR", ex.ToString(), ConsoleColor.White);
                    }
                    // The period counts from the end of the check, so check duration adds to the
                    // interval. A cancellation here throws to the outer catch and ends the loop.
                    await Task.Delay(_period, _cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Service_Log("ERROR", "UpdateScheduler loop error: " + ex.Message, ConsoleColor.White);
                logmanager.Logfunctions.Service_Log("ERROR", ex.ToString(), ConsoleColor.White);
            }
        }

        /// <summary>
        /// Returns when the runner finishes or wait elapses, whichever comes first, and never
        /// throws on timeout: true once the runner has finished. After a timeout the runner keeps
        /// going.
        /// </summary>
        public async Task<bool> StopAsync(TimeSpan wait)
        {
            // Cancels first, so with no runner started the method returns true at once.
            _cts.Cancel();
            var t = _runner;
            if (t == null) return true;

            using (var timeout = new CancellationTokenSource(wait))
            {
                // The delay never completes on its own; the timeout cancels it, and WhenAny treats
                // that cancelled task as finished without throwing.
                var finished = await Task.WhenAny(t, Task.Delay(Timeout.Infinite, timeout.Token)).ConfigureAwait(false);
                return finished == t;
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
            _gate.Dispose();
        }
    }
}
