/*
 * Hosts a Windows service that, on start, registers an event log source, picks the production web
 * and API URLs, launches the pinger, watchdog, updater and a series of delayed data checks, and
 * then starts two cancellable background jobs: an ML advisor engine that begins after a 45-second
 * delay, and a loop that keeps restarting a named-pipe server. Both jobs share one
 * CancellationTokenSource, which OnStart must create before either job starts. OnStop writes an
 * event log entry chosen by why the service is stopping, cancels that token, shuts down and
 * disposes the ML engine, disposes the token source, and waits up to 10 seconds for the updater to
 * stop.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using logmanager;
using PipeComunicator;
using datalib;
using System.Management;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using JalnoTec.ML;

namespace MainService
{
    public class Service1 : ServiceBase
    {

        // Using a ManualResetEvent to block the main thread until stop signal is received.
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        // Async CancellationTokenSource
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Stays null until the bootstrap task's delay has passed. StopMlAdvisor takes it and
        /// resets it to null.
        /// </summary>
        private MLAdvisorEngine _mlAdvisorEngine;
        private Task _mlAdvisorBootstrapTask;
        /// <summary>
        /// If the service is stopped within these 45 seconds, the delay is cancelled and no engine
        /// is created.
        /// </summary>
        private readonly TimeSpan _mlAdvisorBootstrapDelay = TimeSpan.FromSeconds(45);
        // Flags stop no restart
        private bool stopNoRestart = false;

        // The designer's component container
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs the same OnStart and OnStop that the service control manager would call, blocking
        /// between them until the Ctrl+C handler sets _shutdownEvent.
        /// </summary>
        public void TestStartupAndStop(string[] args)
        {
            DebugConsole.DebugWindow.AttachConsole();
            // Ctrl+C in the console is the stop request here.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; _shutdownEvent.Set(); };
            OnStart(args);
            // Simulate waiting until the service is told to stop
            _shutdownEvent.WaitOne();  // This will block, simulating the service's operation

            // Call OnStop to clean up pipe and other resources
            OnStop();
        }
        /// <summary>
        /// The service control manager only passes commands in the range 128 to 255 to this method,
        /// so 128 is the lowest custom code.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            switch (command)
            {
                case 128: // Custom command received from APP to stop service.
                    Logfunctions.Service_Log("INFO", "128 code received from App to stop service",ConsoleColor.White);
                    // Set before Stop so that OnStop takes the user-stop branch when choosing its
                    // event log message.
                    stopNoRestart = true;
                    ProcessManager.TaskHelper.SetTaskStatus("JalnoTec Service Check 3", false);
                    this.Stop(); // Trigger the OnStop method
                    break;
                    
                default:
                    // Handle other custom commands
                    Console.WriteLine($"Unknown custom command received: {command}");
                    break;
            }
        }
        protected override void OnStop()
        {
            // An installer-driven stop is checked first, so it wins over stopNoRestart when both
            // apply.
            if (ProcessManager.ProcessUtil.IsStoppedByInstaller())
            {
                EventLog.WriteEntry("JalnoTec Service", $"Service stopped due to installer upgrade.", EventLogEntryType.Warning);
            }
            else if (stopNoRestart)
            {
                EventLog.WriteEntry("JalnoTec Service", $"Service stopped due to user choosing to stop the service. Watchdog will be stopped.", EventLogEntryType.Warning);
            }
            else
            {
                EventLog.WriteEntry("JalnoTec Service", $"Service stopped", EventLogEntryType.Warning);
            }

            try
            {
                // Cancelling first ends the ML bootstrap delay and the pipe loop early, so the
                // waits that follow return quickly. Exceptions thrown by cancellation callbacks
                // are swallowed here.
                _cancellationTokenSource?.Cancel();
            }
            catch { }
            StopMlAdvisor();
            try
            {
                // Disposed only after StopMlAdvisor, because the bootstrap task may still be
                // awaiting this token.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
            catch { }

            try
            {
                // Wait with a timeout returns false after 10 seconds without throwing. A faulted
                // updater task surfaces as an AggregateException, which the catch below logs.
                Service.Updater.StopUpdater().Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("ERROR", $"Error stopping updater: {ex.Message}", System.ConsoleColor.White);
            }
        }
        protected override void OnStart(string[] args)
        {
            if (!EventLog.SourceExists("JalnoTec Service"))
            {
                EventLog.CreateEventSource("JalnoTec Service", "Application");
            }

            Logfunctions.Service_Log("INFO", "JalnoTec Service Started",ConsoleColor.White);

            JalnoTecData.IGversion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The production URLs are set before the environment check and before they are logged.
            Env.ActiveWebUIUrl = Env.ProdWebUIUrl;
            Env.ActiveAPIUrl = Env.ProdAPIUrl;

            CommonLib.CheckEnv.checkEnvironment();
            
            Logfunctions.Service_Log("DEBUG", $"API Url: {Env.ActiveAPIUrl}",System.ConsoleColor.White);
            Logfunctions.Service_Log("DEBUG", $"UI Url: {Env.ActiveWebUIUrl}",System.ConsoleColor.White);

            // Start pinger thread
            Service.ServicePinger.StartPingServer();
            Service.WatchDog.DelayedTaskCheck();

            //Service Updater thread
            //Normal update by application
            //The application will also use it for Service Stop
            Service.Updater.RequestStopService = () => { Stop(); }; // Delegate for stopping the service
            Service.Updater.InitUpdater();

            ///Build Data


            Service.BuildData.DelayedOSCheck();
            Service.BuildData.DelayedNetworkCheck();
            Service.BuildData.DelayedHardwareCheck();
            Service.BuildData.DelayedUserAccountCheck();
            Service.BuildData.DelayedUserAccountSecurityCheck();
            Service.BuildData.DelayedLoggedOnUsersCheck();
            Service.BuildData.DelayedSystemEventsCheck();
            Service.BuildData.DelayedSoftwareSecurityCheck();
            Service.BuildData.DelayedServicesCheck();
            // Created after all the delayed checks are scheduled. The ML bootstrap and the pipe
            // loop both observe this one token.
            _cancellationTokenSource = new CancellationTokenSource();
            StartMlAdvisorInBackground(_cancellationTokenSource.Token);
            // The task is not stored. Its errors are caught and logged inside RunAsyncWork.
            Task.Run(() => RunAsyncWork(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
        }

        private void StartMlAdvisorInBackground(CancellationToken cancellationToken)
        {
            _mlAdvisorBootstrapTask = Task.Run(async () =>
            {
                try
                {
                    // For example, a stop 10 seconds after start cancels this delay, which throws
                    // TaskCanceledException. That path logs at DEBUG level and skips creating the
                    // engine.
                    await Task.Delay(_mlAdvisorBootstrapDelay, cancellationToken).ConfigureAwait(false);
                    // The field is assigned before StartBackgroundLoop runs, so if that call
                    // throws, StopMlAdvisor still finds the engine and disposes it.
                    _mlAdvisorEngine = new MLAdvisorEngine(@"C:\ProgramData\ValneLin JalnoTec");
                    _mlAdvisorEngine.StartBackgroundLoop();
                    Logfunctions.Service_Log("INFO", "ML advisor background collection started.", ConsoleColor.White);
                }
                catch (TaskCanceledException)
                {
                    Logfunctions.Service_Log("DEBUG", "ML advisor bootstrap canceled.", ConsoleColor.White);
                }
                catch (Exception ex)
                {
                    Logfunctions.Service_Log("ERROR", $"Failed to start ML advisor background collection: {ex.Message}", ConsoleColor.White);
                }
            }, cancellationToken);
        }

        private void StopMlAdvisor()
        {
            try
            {
                // If the token was cancelled before Task.Run began, the task is in the cancelled
                // state, and Wait throws an AggregateException that wraps TaskCanceledException,
                // which the filtered catch handles. A 5-second timeout returns without an
                // exception.
                _mlAdvisorBootstrapTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException ex) when (ex.GetBaseException() is TaskCanceledException)
            {
                Logfunctions.Service_Log("DEBUG", "ML advisor bootstrap wait canceled.", ConsoleColor.White);
            }
            catch (TaskCanceledException)
            {
                Logfunctions.Service_Log("DEBUG", "ML advisor bootstrap wait canceled.", ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("WARN", $"ML advisor bootstrap wait warning: {ex.Message}", ConsoleColor.White);
            }

            // Taking the engine and clearing the field means a second call finds null and returns
            // without stopping or disposing it again.
            var engine = _mlAdvisorEngine;
            _mlAdvisorEngine = null;
            if (engine == null)
            {
                return;
            }

            try
            {
                // The engine's stop is given at most 10 seconds.
                engine.StopBackgroundLoopAsync().Wait(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("WARN", $"ML advisor stop warning: {ex.Message}", ConsoleColor.White);
            }
            finally
            {
                // Dispose runs even when the stop timed out or threw.
                engine.Dispose();
            }
        }

        /// <summary>
        /// Each pass builds a new logger and awaits the pipe server. When the server returns, the
        /// loop pauses 100 ms and starts it again. Cancellation from either await raises
        /// OperationCanceledException, which TaskCanceledException derives from, so a normal stop
        /// is logged at DEBUG level, not as an error.
        /// </summary>
        private async Task RunAsyncWork(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    ILogger logger = new ServiceLogger();
                    await PipeComunicator.PipeServer.StartServer("JalnoTecServicePipe", cancellationToken, logger);
                    await Task.Delay(100, cancellationToken);
                }
            }
            catch (OperationCanceledException ex)
            {
                Logfunctions.Service_Log("DEBUG", "RunAsyncWork (OperationCanceledException): " + ex.Message,ConsoleColor.White);
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("ERROR", "RunAsyncWork Error: " + ex.Message,ConsoleColor.White);
            }
        }



        // Disposes the component container with the service
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();  // Dispose of resources managed by IContainer
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service control manager uses ServiceName to identify this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "JalnoTec Service";
        }
    }
}
