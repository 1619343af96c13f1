/*
 * Main application window. It hosts a CefSharp browser that shows the web UI and starts the
 * background services the app relies on. The constructor sets the title and icon, hides the form
 * with zero opacity and starts InitializeAsync (folders, settings, Chromium) without awaiting it.
 * The Load handler then registers pipe commands and the tray icon, loads the UI, checks device
 * registration and starts the HTTP server, timers and service watchdog. The form only appears
 * after Chromium's first page load, which is also when _isResizingAllowed turns on the
 * aspect-ratio resizing in WndProc and WmSizing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using CefSharp;
using CommonLib;
using CefSharp.WinForms;
using datalib;
using DebugConsole;
using FileManager;
using httplib;
using JalnoTec.Classes;
using JalnoTec.enums;
using logmanager;
using Microsoft.Win32;
using Newtonsoft.Json;
using PipeComunicator;
using ProcessManager;
using registrylib;
using SecureFolder;
using SessionManager;
using static datalib.JalnoTecData;
using static logmanager.Logfunctions;

namespace JalnoTec.Forms
{
    public partial class frmMainNew : Form
    {
        #region Constructor

        /// <summary>
        /// Set by WndProc when an SC_CLOSE system command arrives, then read and cleared by
        /// frmMainNew_FormClosing. This lets a close from the title-bar X be handled differently
        /// from other closes such as Alt+F4.
        /// </summary>
        private bool isCloseButtonClicked;

        #endregion

        #region Init
        /// <summary>
        /// Constructor
        /// </summary>
        public frmMainNew()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;

            this.Text = "ValneLin JalnoTec (" + version + ")";

            // bIcon chooses the window icon: 1 and 2 each select their own resource, and any other
            // value uses the third. The tray icon copies this choice later, because InitTrayIcon
            // takes this.Icon.
            if (Custom.Data.bIcon == 1)
            {
                this.Icon = Properties.Resources.ATC;
            }
            else if (Custom.Data.bIcon == 2)
            {
                this.Icon = Properties.Resources.MMET;
            }
            else
            {
                this.Icon = Properties.Resources.PARTNERS;
            }

            // The window stays invisible until WaitForCefInit sets Opacity to 1 after the
            // browser's first load, so the user never sees an empty frame.
            this.Opacity = 0;
            InitializeComponent();
            Classes.DoubleBuffering.SetDoubleBuffering(this, true);

            // Not awaited because a constructor cannot await. The method runs synchronously up to
            // its first incomplete await and finishes later, so Load can start before Chromium is
            // ready. That is why WaitForCefInit polls Cef.IsInitialized.
            InitializeAsync();
        }

        
        /// <summary>
        /// Runs its steps in order, and a throw at any step skips the rest. Exceptions are only
        /// logged, so the constructor never fails from here. A Chromium start that never happens
        /// surfaces later as the timeout in WaitForCefInit.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                FileManager.FolderOperations.CreateFolder(datalib.JalnoTecData.IGDataFolder);

                // The shared data folder created here is where checkIsDeviceRegistered reads and
                // writes Device.conf.
                FileManager.FolderOperations.CreateFolder(datalib.JalnoTecData.IGCommonDataFolder, isPublicFolder:true);

                await Classes.Settings.checkSettings();

                // Receives the form so the browser can be created for it. LoadCefUI later uses
                // cefMain and assumes it exists.
                await CefSettingsCallbacks.InitChromiumMain(this);

            }
            catch (Exception ex)
            {
                // The message is logged at ERROR level and the stack trace at DEBUG level. Only
                // one level of inner exception is logged.
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in InitializeAsync: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        #endregion
        

        /// <summary>
        /// Each await finishes before the next step begins. A throw from any step that does not
        /// catch its own exceptions skips every later step, including the HTTP server, timers and
        /// service check. LoadCefUI catches its own errors, so a failed UI load does not stop the
        /// later steps.
        /// </summary>
        private async void frmMainNew_Load(object sender, EventArgs e)
        {
            try
            {
                if (datalib.Env.makeTopMost)
                {
                    this.TopMost = true;
                }

                // Dev settings start =========================

                datalib.Env.ActiveWebUIUrl = datalib.Env.ProdWebUIUrl;
                // The active URLs are set before LoadCefUI logs them and loads the web UI from
                // ActiveWebUIUrl.
                datalib.Env.ActiveAPIUrl = datalib.Env.ProdAPIUrl;

                // Dev settings close =========================

                if (CommonLib.CheckEnv.checkEnvironment() == 1)
                {
                    // A debug console is attached only when checkEnvironment returns 1.
                    DebugWindow.AttachConsole();
                }

                await SecureFolderCore.EncryptSecureFolderIfNeeded();

                // The pipe command handler is subscribed before the UI loads, so close_app and
                // update_app commands are handled even while the page is still loading.
                PipeListenAppCommands();

                InitTrayIcon();

                // Runs on a thread pool thread and is not awaited. Its result and any exception
                // are not observed here.
                _ = Task.Run(() => SessionManager.Validator.CheckSystemClock());

                await LoadCefUI();

                HttpServer.StartServer();
                // The check timer is created on the first call only, because setSCTimer tests for
                // null.
                setSCTimer();
                
                StartPingApp();

                // Starts after the ping-check timer in StartPingApp, so the timer's first tick
                // comes one full interval later.
                await Pinger.StartPingServer();

                LocalTaskScheduler.StartHourlyTaskChecker();

                // Start the delayed service check in the background without awaiting
                _ = DelayedServiceCheck();
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in frmMainNew_Load: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        /// <summary>
        /// An endless loop whose task is discarded by Load, so it runs until the process exits.
        /// Each cycle waits 1 minute, checks, then waits 30 minutes, giving checks at about 1, 32
        /// and 63 minutes after start.
        /// </summary>
        public static async Task DelayedServiceCheck()
        {
            while (true)
            {
                await Task.Delay(60000); // Wait for 1 minute
                try
                {
                    var serviceName = "JalnoTec Service";
                    // The status is read as follows: 1 means healthy, -1 means start the service,
                    // and any value above 1 is treated as a process ID to terminate before
                    // restarting. Other values, such as 0, cause no action even for an admin.
                    var status = ProcessManager.ServiceUtil.IsServiceActive(serviceName);

                    if (status != 1)
                    {
                        // Only an admin user tries to start or restart the service. Otherwise the
                        // failure is recorded in the Windows Application event log under the
                        // service name.
                        if (ProcessManager.ElevatedPrivileges.IsUserAdmin())
                        { 
                            var logger = new Logger();

                            // If there are no JalnoTec Service processes try to start the service
                            if (status == -1)
                            { 
                                await ProcessManager.ServiceUtil.ManageService(serviceName, ProcessManager.ServiceUtil.ServiceAction.Start, logger);
                            }

                            // kill process and start service again
                            if (status > 1)
                            {
                                // The restart only happens when terminating that process ID
                                // returns true.
                                if(ProcessManager.ProcessUtil.TerminateProcessID(status))
                                {
                                    await ProcessManager.ServiceUtil.ManageService(serviceName, ProcessManager.ServiceUtil.ServiceAction.Start, logger);
                                }
                            }
                            logger = null;
                        }
                        else
                        { 
                            // The event source is registered on first use so WriteEntry has a
                            // source to log under.
                            if (!EventLog.SourceExists(serviceName))
                            {
                                EventLog.CreateEventSource(serviceName, "Application");
                            }
                            EventLog.WriteEntry(serviceName, "Service is not running", EventLogEntryType.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop continues to the 30-minute wait, so one
                    // failed check does not end monitoring.
                    Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in DelayedServiceCheck: {ex.Message}", ConsoleColor.White);
                }

                await Task.Delay(TimeSpan.FromMinutes(30)); // Wait for 30 minutes before re-checking
            }
        }

        /// <summary>
        /// The order matters. The URL load needs Chromium to be initialized, and the registration
        /// and chat ID steps run after the page load has been requested. Any exception, including
        /// the timeout from WaitForCefInit, is logged here and not rethrown. The bool returned by
        /// checkIsDeviceRegistered is not used in this method.
        /// </summary>
        public async Task LoadCefUI()
        {
            try
            {
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), "Loading FrontEnd UI: " + datalib.Env.ActiveWebUIUrl, ConsoleColor.Red);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), "Loading BackEnd API: " + datalib.Env.ActiveAPIUrl, ConsoleColor.Red);

                await WaitForCefInit(); // Wait for CefSharp to fully initialize

                await CefSettingsCallbacks.cefMain.LoadUrlAsync(datalib.Env.ActiveWebUIUrl);

                await checkIsDeviceRegistered();

                await SetUserChatID();
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in LoadCefUI: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        /// <summary>
        /// Polls up to 50 times at 200 ms intervals, which allows about 10 seconds for Chromium to
        /// initialize.
        /// </summary>
        private async Task WaitForCefInit()
        {
            int retries = 0;
            while (!Cef.IsInitialized && retries < 50)
            {
                await Task.Delay(200); // Polling every 200ms
                retries++;
            }

            if (!Cef.IsInitialized)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"CefSharp failed to initialize within the expected time.", ConsoleColor.White);

                // Caught and logged by LoadCefUI, so the URL load and the steps after it are
                // skipped.
                throw new InvalidOperationException("CefSharp initialization timed out.");
            };

            // Await the task that completes when the initial load is done
            await CefSettingsCallbacks.cefMain.WaitForInitialLoadAsync();
            // The form becomes visible here. Until now, Opacity 0 from the constructor has hidden
            // it.
            this.Opacity = 1;
            // From this point, frmMainNew_Resize sends sizes to the page and WndProc applies the
            // aspect-ratio rules.
            _isResizingAllowed = true;
        }

        public async Task SetUserChatID()
        {
            try
            {
                // Returns null when the value is absent, and only null causes a new ID. An empty
                // string is kept as it is.
                string chat_uuid = registrylib.Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "chatid");

                // Check if chat_uuid is null, and generate a new UUID if needed
                if (chat_uuid == null)
                {
                    // A new nonce becomes the chat user ID and is stored under "chatid" in the
                    // current user's registry.
                    chat_uuid = cipherlib.Hash.GenerateNonce();
                    if (!registrylib.Regfunctions.AddRegistryValue(
                        Microsoft.Win32.RegistryHive.CurrentUser,
                        "SOFTWARE\\ValneLin JalnoTec",
                        "chatid",
                        chat_uuid))
                    {
                        // The generated ID is still used for this run even when the save fails,
                        // but the next start will generate a different one.
                        Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), "Could not save chat_id to registry, this can cause issues with intercom", ConsoleColor.White);
                    }
                }

                // Set the static property for CustomerlyUserData
                SupportChatHelper.CustomerlyUserData.user_id = chat_uuid;
            }
            catch (Exception ex)
            {
                // Any failure leaves the static user_id unchanged.
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in SetUserChatID: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }


        /// <summary>
        /// Checks if the device is registered and registers it if necessary.
        /// </summary>
        /// <returns>True if the device is registered or the registration succeeds; otherwise, false.</returns>
        private async Task<bool> checkIsDeviceRegistered()
        {
            try
            {
                // The device ID is looked up in Device.conf first, then in the registry. Whichever
                // is found first wins.
                string deviceID = "";

                // Try to read the DeviceID from the configuration file.
                string conFilePath = Path.Combine(IGCommonDataFolder, "Device.conf");
                // When Device.conf is missing but the registry has DeviceID, the ID is copied into
                // the file so later runs read it from there.
                if (!File.Exists(conFilePath))
                {
                    // Fallback: try to get the DeviceID from the registry.
                    deviceID = registrylib.Regfunctions.GetRegistryValue(RegistryHive.CurrentUser,
                                                             "SOFTWARE\\ValneLin JalnoTec",
                                                             "DeviceID");
                    if (!string.IsNullOrEmpty(deviceID))
                    {
                        File.WriteAllText(conFilePath, deviceID);
                    }
                }
                else
                {
                    // The whole file content is used as the ID without trimming.
                    deviceID = File.ReadAllText(conFilePath);
                }

                // If DeviceID is still empty, then this is a fresh installation.
                if (string.IsNullOrEmpty(deviceID))
                {
                    // Reached only when neither the file nor the registry yields an ID. In this
                    // path DeviceID is not set on UserDeviceLicenceInfo, and no ID is written to
                    // the file or registry here.
                    string sendResult = await SessionManager.RegisterHelper.registerDevice("00000000-0000-0000-0000-000000000000");

                    // Validate the JSON result. If it contains an error, log and return false.
                    dynamic jsonResult = JsonConvert.DeserializeObject(sendResult);
                    // A reply whose status is "error" is logged and returns false. A reply that is
                    // not JSON makes the parse throw, and the catch returns false.
                    if ((string)jsonResult.status == "error")
                    {
                        Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), "Error in checkIsDeviceRegistered - Result from registerDevice: " + sendResult, ConsoleColor.White);
                        return false;
                    }

                    // Update the local licence status.
                    SessionManager.enums.User.UserDeviceLicenceInfo.LicenceKey = "00000000-0000-0000-0000-000000000000";
                    // On a successful registration the static licence fields are filled with the
                    // fixed values below.
                    SessionManager.enums.User.UserDeviceLicenceInfo.LicenceStatus = "enabled";
                    SessionManager.enums.User.UserDeviceLicenceInfo.ExpiryDate = "2100-01-01";
                    SessionManager.enums.User.UserDeviceLicenceInfo.Access = "FREE";
                }
                else
                {
                    // Device already registered; assign the DeviceID.
                    SessionManager.enums.User.UserDeviceLicenceInfo.DeviceID = deviceID;
                }

                // True means either an ID was found or the registration reply was not an error.
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in checkIsDeviceRegistered: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
                return false;
            }
        }

        /// <summary>
        /// Writes each checkbox default only when its registry value does not exist yet, so a
        /// user's saved choice is never overwritten. autologin and remember_login default to "True"
        /// and sfremember to "False".
        /// </summary>
        public async Task checkLoginCheckBoxes()
        {
            try
            {
                //Default value for Auto Login Checkbox

                if (!registrylib.Regfunctions.IsValueExisting(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "autologin"))
                {
                    registrylib.Regfunctions.AddRegistryValue(

                    RegistryHive.CurrentUser,

                    "SOFTWARE\\ValneLin JalnoTec",

                    "autologin",

                    "True");
                }

                //Default value for Remember Me Checkbox

                if (!registrylib.Regfunctions.IsValueExisting(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "remember_login"))
                {
                    registrylib.Regfunctions.AddRegistryValue(

                    RegistryHive.CurrentUser,

                    "SOFTWARE\\ValneLin JalnoTec",

                    "remember_login",

                    "True");
                }

                //Default value for Secure Folder Remember Me Checkbox

                if (!registrylib.Regfunctions.IsValueExisting(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "sfremember"))
                {
                    registrylib.Regfunctions.AddRegistryValue(

                    RegistryHive.CurrentUser,

                    "SOFTWARE\\ValneLin JalnoTec",

                    "sfremember",

                    "False");
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in checkLoginCheckBoxes: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }


        /// <summary>
        /// A timer instance that checks whether the front end is still sending pings
        /// </summary>
        private static System.Timers.Timer checkTimer;

        /// <summary>
        /// Starts the timer that checks whether the front end is still sending pings
        /// </summary>
        public static void StartPingApp()
        {
            try
            {
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), "Ping App Frequency: " + Config.GetEnvironment.PingAppFrequency(), ConsoleColor.White);

                // The interval is PingAppFrequency minutes converted to milliseconds; a value of 2
                // gives 2 × 60 × 1000 = 120000 ms. AutoReset repeats the tick. Without a
                // SynchronizingObject, PingApp runs on a thread pool thread rather than the UI
                // thread.
                checkTimer = new System.Timers.Timer(Config.GetEnvironment.PingAppFrequency() * 60 * 1000);
                checkTimer.Elapsed += PingApp;
                checkTimer.AutoReset = true;
                checkTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in StartPingApp: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        /// <summary>
        /// Ping check trigger, restarts the app when the front end stopped pinging
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void PingApp(object source, ElapsedEventArgs e)
        {
            try
            {
                // The time since the last front-end ping, measured with the same GetUnixTimestamp
                // clock. For example, with lastPing 1000 and a current timestamp of 1095, the
                // result is 95, which is over 90 and triggers a restart unless the fallback HTML
                // page is shown.
                double timeElapsed = SessionManager.Validator.GetUnixTimestamp() - datalib.InitializedForms.lastPing;
                if (timeElapsed > 90 && !datalib.InitializedForms.infallbackHtml)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), "No ping received from Front End, reloading Front End UI", ConsoleColor.White);
                    // When the current address contains "data", the page's showError() is called
                    // first. That call is not awaited, so RestartApp can run before the script
                    // does.
                    if (CefSettingsCallbacks.cefMain.Address.Contains("data"))
                    {
                        CefSettingsCallbacks.cefMain.EvaluateScriptAsync("showError()");
                    }

                    ExitApp.RestartApp();
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in PingApp: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }

        /// <summary>
        /// Initialize the system tray icon.
        /// </summary>
        private void InitTrayIcon()
        {
            // The shared flag keeps the app to one tray icon. It is set only after every step
            // succeeds, so a failed attempt can be retried by a later call.
            if (!datalib.InitializedForms.isTrayIconInit)
            {
                try
                {
                    // Built with the classic ContextMenu and MenuItem types. Open restores the
                    // window, and Exit runs Exit_Click.
                    MenuItem miOpen = new MenuItem
                    {
                        Index = 0,
                        Text = "Open"
                    };

                    miOpen.Click += Open_Click;

                    MenuItem miExit = new MenuItem();
                    miExit.Index = 1;
                    miExit.Text = "E&xit";

                    miExit.Click += new System.EventHandler(this.Exit_Click);

                    ContextMenu formContextMenu = new ContextMenu();
                    formContextMenu.MenuItems.AddRange(new MenuItem[] { miOpen, miExit });

                    // The icon is held in a local variable. It is shown as soon as Visible is true
                    // and uses the form's icon chosen in the constructor.
                    NotifyIcon TrayIcon = new NotifyIcon()
                    {
                        Icon = this.Icon,
                        Visible = true
                    };

                    TrayIcon.DoubleClick += new EventHandler(trayIcon_DoubleClick);
                    TrayIcon.ContextMenu = formContextMenu;

                    datalib.InitializedForms.isTrayIconInit = true;
                }
                catch (Exception ex)
                {
                    Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in InitTrayIcon: {ex.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                    if (ex.InnerException != null)
                    {
                        Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                        Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                    }
                }

            }
        }

        /// <summary>
        /// Show the form again.
        /// </summary>
        private void trayIcon_DoubleClick(object sender, EventArgs e)
        {
            // Showing the taskbar button and setting Normal state undoes MinimizeToTray.
            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Normal;
        }

        // MenuItem click to re-show the form.
        void Open_Click(Object sender, EventArgs e)
        {
            this.ShowInTaskbar = true;
            this.WindowState = FormWindowState.Normal;
        }

        // Force quit the application.
        private async void Exit_Click(object sender, EventArgs e)
        {
            // When stopServiceOnExit is set, a stop message is sent on the service pipe with a
            // 5000 timeout before a forced exit. Otherwise the app keeps running and the page
            // shows its popup instead.
            if (datalib.JalnoTecData.stopServiceOnExit)
            {
                await PipeComunicator.PipeClient.SendMessageToPipe("stop_ig_service", "JalnoTecPipe", 5000);
                ExitApp.ForcefullyExit();
                return;
            }
            
            await CefSettingsCallbacks.cefMain.EvaluateScriptAsync("showdisableServiceOnExitPopup();");

            this.WindowState = FormWindowState.Normal;
            // Setting TopMost to true and then false brings the window to the front without
            // leaving it always on top.
            this.TopMost = true;
            this.BringToFront();
            this.TopMost = false;
            // BeginInvoke delays the taskbar change until the current message has been handled.
            this.BeginInvoke(new Action(() => {
                this.ShowInTaskbar = true;
            }));
        }

        /// <summary>
        /// The taskbar button is hidden only when a tray icon exists. Otherwise the minimized
        /// window would have no way back.
        /// </summary>
        public void MinimizeToTray()
        {
            try
            {
                this.WindowState = FormWindowState.Minimized;

                if (datalib.InitializedForms.isTrayIconInit)
                {
                    // Deferred with BeginInvoke, like the reverse change in Exit_Click, so the
                    // minimize is processed first.
                    this.BeginInvoke(new Action(() => {
                        this.ShowInTaskbar = false;
                    }));
                }
            }
            catch (Exception ex) { 
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), "MinimizeToTray: " + ex.Message, ConsoleColor.White);
            }
        }
        /// <summary>
        /// Resize scaling is paused while closing is handled. A close from the X button is
        /// cancelled and the page shows a notification. Any other close goes to HandleCloseMessage.
        /// The flag is cleared on both paths so the next close is judged on its own.
        /// </summary>
        private void frmMainNew_FormClosing(object sender, FormClosingEventArgs e)
        {

            _isResizingAllowed = false;

            if (isCloseButtonClicked)
            {
                // Prevent the form from closing
                e.Cancel = true;
                // Not awaited. The cancel takes effect whatever the script returns.
                CefSettingsCallbacks.cefMain.EvaluateScriptAsync("showCloseNotification();");
            }else
            {
                //The user clicked something else that caused the form to close (e.g. Alt+F4)
                ExitApp.HandleCloseMessage();
            }

            // Reset flag
            isCloseButtonClicked = false;
            _isResizingAllowed = true;
        }

        /// <summary>
        /// Uses the primary screen's full bounds rather than its working area. For example, a
        /// 1920x1080 screen and a 912x713 form give (960 - 456, 540 - 356) = (504, 184), with
        /// integer division.
        /// </summary>
        public void CenterFormOnScreen()
        {
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.Bounds.Height;

            int formWidth = this.Width;
            int formHeight = this.Height;

            this.Location = new Point((screenWidth / 2) - (formWidth / 2), (screenHeight / 2) - (formHeight / 2));
        }


        #region AppCommands
        // This method is for the JalnoTec Application to Listen to Pipe Commands
        private void PipeListenAppCommands()
        {
            try
            {
                // Subscribes a new handler on every call. Command names are compared ignoring
                // case, and any command other than the two below is ignored.
                PipeServer.CommandEvents.CommandReceived += (command, param) =>
                {
                    if (command.Equals("close_app", StringComparison.OrdinalIgnoreCase))
                    {
                        // Invoke runs the close on the form's thread and blocks the raising thread
                        // until it finishes.
                        this.Invoke(new Action(() =>
                        {
                            ExitApp.HandleCloseMessage();
                        }));
                    }
                    if (command.Equals("update_app", StringComparison.OrdinalIgnoreCase))
                    {
                        // First tries running msiexec with the received arguments directly. Only a
                        // return value of -100 triggers the fallback below. The log message sent
                        // over the pipe describes that result as a user cancellation.
                        if (ProcessUtil.ExecuteProcess("msiexec", param, false, false,true) == -100)
                        {
                            PipeClient.SendMessageToPipe("log_service=Update Cancelled by User", "JalnoTecServicePipe", 5000);

                            // Appends msiexec's verbose logging switch with a fixed log path
                            // before the service is asked to run the install.
                            param = param + " /L*V C:\\example.log";

                            // The arguments are passed as strings because the pipe function call
                            // takes a string array. The service's reply is written to the service
                            // log.
                            var updateResult = PipeClient.SendFunctionToPipe("ExecuteProcess", new string[] { "msiexec", param, false.ToString(), false.ToString(), false.ToString() }, "JalnoTecServicePipe");
                            
                            Logfunctions.Service_Log(LogType.INFO.ToString(), "The update from service result: " + updateResult, ConsoleColor.White);
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), $"Error in PipeListenAppCommands: {ex.Message}", ConsoleColor.White);
                Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Stack Trace: {ex.StackTrace}", ConsoleColor.White);
                if (ex.InnerException != null)
                {
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception: {ex.InnerException.Message}", ConsoleColor.White);
                    Logfunctions.Log(Logfunctions.LogType.DEBUG.ToString(), $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}", ConsoleColor.White);
                }
            }
        }
        #endregion

        // ScreenConnect

        private static void setSCTimer()
        {
            try
            {
                if (ScreenConnect.timerScreenConnectCheck == null)
                {
                    // ScreenConnectChecks is in seconds, so 30 would give 30000 ms. The timer is
                    // created and started only while the shared static is still null.
                    ScreenConnect.timerScreenConnectCheck = new System.Timers.Timer(Config.GetEnvironment.ScreenConnectChecks() * 1000);
                    ScreenConnect.timerScreenConnectCheck.Elapsed += ScreenConnect.Timer_ScreenConnectCheck;
                    ScreenConnect.timerScreenConnectCheck.Start();
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log(Logfunctions.LogType.ERROR.ToString(), "An error occurred while setting or resetting timers: " + ex.Message, ConsoleColor.White);
            }
        }
        private void frmMainNew_ResizeEnd(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Skipped while the window is minimized or disposed, and before the first load enables
        /// resizing. The page receives the client size, for example setAppScaleBasedOnSize(896,
        /// 645).
        /// </summary>
        private void frmMainNew_Resize(object sender, EventArgs e)
        {

            if (this.WindowState == FormWindowState.Minimized || this.IsDisposed)
                return;
            if (_isResizingAllowed)
            {
                var js = $"setAppScaleBasedOnSize({this.ClientSize.Width}, {this.ClientSize.Height})";
                CefSettingsCallbacks.cefMain.EvaluateScriptAsync(js);
            }
        }

        /// <summary>
        /// Messages are inspected before base.WndProc, so a WM_SIZING rectangle changed by WmSizing
        /// is what Windows applies. Every message still reaches the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // A private message in the WM_USER range that restores the window, shows its taskbar
            // button and brings it to the front. The TopMost true-then-false pair forces the
            // window in front without keeping it on top.
            if (m.Msg == WM_CUSTOM_RESTORE)
            {
                // Restore the window
                this.WindowState = FormWindowState.Normal;
                this.ShowInTaskbar = true;
                this.BringToFront();

                this.TopMost = true;
                this.TopMost = false;

                this.Refresh();
            }

            // Only records the click. The actual decision is made in frmMainNew_FormClosing.
            if (m.Msg == WM_SYSCOMMAND && (int)m.WParam == SC_CLOSE)
            {
                // The user clicked the close (X) button
                isCloseButtonClicked = true;
            }
            // _isResizing separates a resize drag from a plain move. The window is re-centred on
            // exit only when at least one WM_SIZING arrived since WM_ENTERSIZEMOVE.
            if (_isResizingAllowed)
            {
                if (m.Msg == WM_ENTERSIZEMOVE)
                {
                    _isResizing = false;
                }
                else if (m.Msg == WM_SIZING)
                {
                    WmSizing(ref m);
                    _isResizing = true;
                }
                else if (m.Msg == WM_EXITSIZEMOVE)
                {
                    if (_isResizing)
                    {
                        CenterWindow();
                    }
                    _isResizing = false;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Centres on the working area of the monitor that holds the window. For example, a
        /// 1920x1040 work area at (0, 0) and a 912x713 window give Left 504 and Top 163.
        /// </summary>
        private void CenterWindow()
        {
            Rectangle screen = Screen.FromHandle(this.Handle).WorkingArea;
            int windowWidth = this.Width;
            int windowHeight = this.Height;

            int centerX = screen.Left + (screen.Width - windowWidth) / 2;
            int centerY = screen.Top + (screen.Height - windowHeight) / 2;

            this.Left = centerX;
            this.Top = centerY;
        }

        private void WmSizing(ref Message m)
        {
            // For WM_SIZING, LParam points to the proposed window rectangle in screen coordinates,
            // which is edited in place. WParam names the dragged edge or corner.
            RECT rect = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));

            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            // The ratio 912 / 713 is about 1.279 and is kept for every resize.
            float aspectRatio = (float)defaultWidth / defaultHeight;

            // Calculate the new width and height based on the aspect ratio
            int newWidth = width;
            int newHeight = height;

            //Get screen width and screen height
            Rectangle screen = Screen.FromHandle(this.Handle).WorkingArea;
            int screenWidth = screen.Width;
            int screenHeight = screen.Height;

            // A side drag follows the dragged dimension, so dragging the right edge to a width of
            // 1200 gives a height of 1200 / 1.279, which is about 938. A corner drag follows
            // whichever dimension differs more from the default 912x713.
            switch (m.WParam.ToInt32())
            {
                case WMSZ_LEFT:
                case WMSZ_RIGHT:
                    newHeight = (int)(newWidth / aspectRatio);
                    break;
                case WMSZ_TOP:
                case WMSZ_BOTTOM:
                    newWidth = (int)(newHeight * aspectRatio);
                    break;
                case WMSZ_TOPLEFT:
                case WMSZ_TOPRIGHT:
                case WMSZ_BOTTOMLEFT:
                case WMSZ_BOTTOMRIGHT:
                    if (Math.Abs(width - defaultWidth) > Math.Abs(height - defaultHeight))
                        newHeight = (int)(newWidth / aspectRatio);
                    else
                        newWidth = (int)(newHeight * aspectRatio);
                    break;
            }

            // The minimum checks run width first, then height. A width of 400 becomes 500 with a
            // height of 390, then the height is raised to 500 and the width to 639. So the
            // smallest reachable size is about 639x500.
            if (newWidth < minWidth)
            {
                newWidth = minWidth;
                newHeight = (int)(newWidth / aspectRatio);
            }

            if (newHeight < minHeight)
            {
                newHeight = minHeight;
                newWidth = (int)(newHeight * aspectRatio);
            }

            //Constrict to fit within screen
            if (newWidth > screenWidth)
            {
                newWidth = screenWidth;
                newHeight = (int)(newWidth / aspectRatio);
                if (newHeight > screenHeight)
                {
                    newHeight = screenHeight;
                    newWidth = (int)(newHeight * aspectRatio);
                }
            }

            if (newHeight > screenHeight)
            {
                newHeight = screenHeight;
                newWidth = (int)(newHeight * aspectRatio);
                if (newWidth > screenWidth)
                {
                    newWidth = screenWidth;
                    newHeight = (int)(newWidth / aspectRatio);
                }
            }

            // Writes the new size back while keeping the opposite corner fixed. Left and top-left
            // keep the bottom-right corner, bottom-left keeps the top-right, top-right keeps the
            // bottom-left, and every other value keeps the top-left.
            switch (m.WParam.ToInt32())
            {
                case WMSZ_LEFT:
                case WMSZ_TOPLEFT:
                    rect.Left = rect.Right - newWidth;
                    rect.Top = rect.Bottom - newHeight;
                    break;
                case WMSZ_BOTTOMLEFT:
                    rect.Left = rect.Right - newWidth;
                    rect.Bottom = rect.Top + newHeight;
                    break;
                case WMSZ_TOPRIGHT:
                    rect.Right = rect.Left + newWidth;
                    rect.Top = rect.Bottom - newHeight;
                    break;
                default:
                    rect.Right = rect.Left + newWidth;
                    rect.Bottom = rect.Top + newHeight;
                    break;
            }

            // Copies the edited rectangle back into the message memory so Windows uses it. The
            // true argument releases the old structure's contents first.
            Marshal.StructureToPtr(rect, m.LParam, true);
        }

        #region FormDimtensions
        /// <summary>
        /// Matches the Win32 RECT layout of four ints in the order left, top, right, bottom, which
        /// PtrToStructure and StructureToPtr depend on.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Standard Win32 values for the system command message and its close command.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;
        private const int WM_USER = 0x0400;
        private const int WM_CUSTOM_RESTORE = WM_USER + 1;
        /// <summary>
        /// Standard Win32 IDs for the resize-in-progress message and for the start and end of a
        /// move or size loop.
        /// </summary>
        private const int WM_SIZING = 0x0214;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int WM_ENTERSIZEMOVE = 0x0231;

        /// <summary>
        /// True once a WM_SIZING has arrived in the current move or size loop, and reset when the
        /// loop begins or ends.
        /// </summary>
        private bool _isResizing = false;
        /// <summary>
        /// Off until WaitForCefInit completes, and briefly off during FormClosing. While it is off,
        /// no scaling is sent to the page and no aspect-ratio rule is applied.
        /// </summary>
        private bool _isResizingAllowed = false; // Declare the flag

        /// <summary>
        /// Standard WM_SIZING WParam codes naming the edge or corner being dragged.
        /// </summary>
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_RIGHT = 2;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_TOPLEFT = 4;
        private const int WMSZ_TOPRIGHT = 5;
        private const int WMSZ_BOTTOM = 6;
        private const int WMSZ_BOTTOMLEFT = 7;
        private const int WMSZ_BOTTOMRIGHT = 8;

        /// <summary>
        /// The default size defines the aspect ratio and the reference point for corner drags. The
        /// minimums are applied in WmSizing before the screen limits.
        /// </summary>
        private const int defaultWidth = 912;
        private const int defaultHeight = 713;
        private const int minWidth = 500;
        private const int minHeight = 500;

        #endregion
    }
}
