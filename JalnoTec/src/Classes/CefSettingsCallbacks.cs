/*
 * Sets up the embedded Chromium browser that hosts the app's web interface and handles its page
 * events. InitChromiumMain initializes CEF once per process, creates the browser on an inline
 * loading animation, attaches request, lifespan, load-error and frame-load handlers, and docks it
 * in the given form. Main-frame load failures swap in an offline page whose script asks the bound
 * MainCallback object for a language and error code. Loads of the web UI address run
 * CustomerlyVarsScript, which gathers licence, device and contact details and injects them as
 * JavaScript globals. The static cefMain field is shared by the script helpers, so
 * InitChromiumMain has to run before any of them.
 */
using CefSharp;
using CefSharp.WinForms;
using CefSharp.Web;
using JalnoTec.Forms;
using logmanager;
using Newtonsoft.Json;
using SessionManager;
using SessionManager.enums;
using System;
using System.IO;
using System.Threading.Tasks;
using JalnoTec.enums;
using datalib;
using FileManager;
using Config;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JalnoTec.Classes
{
    public static class CefSettingsCallbacks
    {
        /// <summary>
        /// Read from Program.FrmN once, when the class is first touched; later changes to
        /// Program.FrmN do not reach this copy, which is what MainCallBackObject receives.
        /// </summary>
        private static frmMainNew FrmN = Program.FrmN;
        /// <summary>
        /// The single browser instance: null until InitChromiumMain creates it, and runJS,
        /// newSupportChat, CustomerlyVarsScript and FrameLoadEnd all dereference it.
        /// </summary>
        public static ChromiumWebBrowser cefMain;

        //Loading Url and HTML
        readonly static HtmlString initialText = new HtmlString("<html><style>*{overflow:hidden;}.loading-wave{width:100vw;height:100vh;display:flex;justify-content:center;align-items:center}.loading-bar{width:20px;height:10px;margin:0 5px;background-color:#3498db;border-radius:5px;animation:loading-wave-animation 1s ease-in-out infinite}.loading-bar:nth-child(2){animation-delay:.1s}.loading-bar:nth-child(3){animation-delay:.2s}.loading-bar:nth-child(4){animation-delay:.3s}@keyframes loading-wave-animation{0%{height:10px}50%{height:50px}100%{height:10px}}</style><div class=\"loading-wave\"><div class=\"loading-bar\"></div><div class=\"loading-bar\"></div><div class=\"loading-bar\"></div><div class=\"loading-bar\"></div></div></html>");
        /// <summary>
        /// Shown through LoadHtml on connection failures. Its script awaits
        /// MainCallback.loadingError() and splits the reply on '::' into a language and an error
        /// code, so 'es::2' picks the Spanish no-connection text. An unknown language or code falls
        /// back to 'Unknown error occurred.' and the 'Reload' label. The button calls
        /// MainCallback.reloadIG().
        /// </summary>
        readonly static string fallbackHtml = @"<html>
   <style>
   .blue-button{
    display: inline-flex;
    margin-bottom: 10px;
    min-width: 130px;
    max-width: 160px;
    min-height: 50px;
    padding-left: 10px;
    padding-right: 20px;
    background: #0667b4;
    color: white;
    border: none;
    font-size: 20px;
    font-weight: bold;
    cursor: pointer;
    text-align: center;
    text-decoration: none;
    border-radius: 5px;
    box-shadow: 4px 2px 8px -1px rgba(0, 0, 0, 0.3), -2px -2px 8px -1px rgba(0, 0, 0, 0.1);
    transition: all 0.3s ease 0s;
    outline: none;
    justify-content: center;
    align-items: center;
}
.blue-button:hover {
    background-color: #0667b4;
    box-shadow: 4px 2px 8px -1px rgb(10 41 155 / 70%), -2px -2px 8px -1px rgb(22 45 127 / 70%);
    transform: translateY(-2px);
}

.blue-button:active {
  transform: translateY(1px);
}

.error-message{
	font-size:14px;
    display: flex;
	display: flex;
    text-align: center;
    justify-content: center;
    align-items: center;
	color: red;
}

.container{
    height: 100%;
    display: flex;
    flex-direction: column;
    align-content: center;
    justify-content: center;
    align-items: center;
    flex-wrap: wrap;
}

</style>
   <div class='container'>
	  <div class='blue-button' onclick='MainCallback.reloadIG();'>
		<svg version='1.1' viewBox='0 0 50 50' width='50' height='50'>
			<style>.rfsh {fill: none;stroke: white;stroke-linecap: round;stroke-linejoin: round;}</style>
			  <path class='rfsh' d='M12.38,19.96c1.96-5.31,7.07-9.1,13.06-9.1,7.11,0,12.98,5.33,13.82,12.21'/>
			  <polyline class='rfsh' points='10.8 16.76 12.26 20.25 15.75 18.79'/>
			  <path class='rfsh' d='M38.51,29.61c-1.96,5.31-7.07,9.1-13.06,9.1-7.11,0-12.98-5.33-13.82-12.21'/>
			  <polyline class='rfsh' points='40.08 32.8 38.62 29.31 35.13 30.78'/>
		</svg>
		<span id='reloadtext'>Reload</span>
	  </div>
	  <div id='error' class='error-message'>Error Loading, please try to reload</div>
   </div>
<script async>
    document.addEventListener('DOMContentLoaded', async function() {
        try {
            let errormessage = await MainCallback.loadingError();            
            let [lang, errorCode] = errormessage.split('::');
            
            const errorMessages = {
                en: {
                    1: 'Error Loading, please try to reload.',
                    2: 'You need Internet connection to be able to use ValneLin JalnoTec.'
                },
                es: {
                    1: 'Error de carga, por favor intente recargar.',
                    2: 'Necesitas conexión a Internet para poder usar ValneLin JalnoTec.'
                },
                it: {
                    1: 'Errore di caricamento, per favore prova a ricaricare.',
                    2: 'È necessaria una connessione Internet per utilizzare ValneLin JalnoTec.'
                },
                fr: {
                    1: 'Erreur de chargement, veuillez réessayer.',
                    2: 'Vous avez besoin d\'une connexion Internet pour utiliser ValneLin JalnoTec.'
                },
                pt: {
                    1: 'Erro de carregamento, tente recarregar.',
                    2: 'É necessária uma conexão com a Internet para usar o ValneLin JalnoTec.'
                },
                de: {
                    1: 'Ladefehler, bitte versuchen Sie es erneut.',
                    2: 'Sie benötigen eine Internetverbindung, um ValneLin JalnoTec zu verwenden.'
                },
                nl: {
                    1: 'Fout bij laden, probeer opnieuw te laden.',
                    2: 'U heeft een internetverbinding nodig om ValneLin JalnoTec te gebruiken.'
                },
                no: {
                    1: 'Feil ved lasting, vennligst prøv å laste inn på nytt.',
                    2: 'Du trenger Internett-tilkobling for å bruke ValneLin JalnoTec.'
                },
                dk: {
                    1: 'Fejl ved indlæsning, prøv at genindlæse.',
                    2: 'Du har brug for internetforbindelse for at kunne bruge ValneLin JalnoTec.'
                },
                se: {
                    1: 'Fel vid inläsning, försök att ladda om.',
                    2: 'Du behöver internetanslutning för att kunna använda ValneLin JalnoTec.'
                }
            };

            const reloadMessages = {
                en: 'Reload',
                es: 'Refrescar',
                it: 'Ricaricare',
                fr: 'Recharger',
                pt: 'Recarregar',
                de: 'Neu laden',
                nl: 'Herladen',
                no: 'Last inn på nytt',
                dk: 'Genindlæse',
                se: 'Ladda om'
            };

            let message = (errorMessages[lang] && errorMessages[lang][errorCode]) || 'Unknown error occurred.';
            let reloadText = reloadMessages[lang] || 'Reload';

            document.getElementById('error').innerHTML = message;
            document.getElementById('reloadtext').innerHTML = reloadText;
        } catch (error) {
            console.error('Error processing the error message:', error);
            document.getElementById('error').innerHTML = 'An unexpected error occurred.';
        }
    });
</script>
</html>";
        /// <summary>
        /// When true, FrameLoadEnd opens the developer tools on every frame load, not just the
        /// first.
        /// </summary>
        readonly static bool ShowDevTools = false;
        /// <summary>
        /// Minimum severity written to Cef.log in the data folder.
        /// </summary>
        readonly static LogSeverity LogLevel = LogSeverity.Info;
        /// <summary>
        /// Declared async but holds no await, so it runs to completion synchronously and returns an
        /// already finished task.
        /// </summary>
        public static async Task InitChromiumMain(Form frmN)
        {

            // Makes CefSharp call Cef.Shutdown when the application exits, so the process does not
            // have to shut CEF down by hand.
            CefSharp.CefSharpSettings.ShutdownOnExit = true;
            // Cef.Initialize can only succeed once per process, so a second call skips this block
            // and reuses the settings from the first, including the mute choice.
            if (!Cef.IsInitialized)
            {
                // RootCachePath has to be equal to CachePath or a parent of it for CEF to accept
                // the cache; here both are the same data folder.
                var cefSettings = new CefSettings
                {
                    ChromeRuntime = false,
                    LogFile = Path.Combine(JalnoTecData.IGDataFolder, "Cef.log"),
                    LogSeverity = LogLevel,
                    RootCachePath = JalnoTecData.IGDataFolder, //https://github.com/cefsharp/CefSharp/issues/3484
                    CachePath = JalnoTecData.IGDataFolder,
                };

                //scaling issue
                cefSettings.CefCommandLineArgs.Add("force-device-scale-factor", "1");

                //Autoplay enabled
                cefSettings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");

                //Audio Watchdog
                if (datalib.InitializedForms.disableSound == true)
                {
                    // A command-line flag read only at initialization, so changing disableSound
                    // later has no effect until the process restarts.
                    cefSettings.CefCommandLineArgs.Add("mute-audio", "1");
                }

                // The subprocess executable is resolved from the install directory, not the
                // working directory.
                cefSettings.BrowserSubprocessPath = Path.Combine(JalnoTecData.IGexeDirectory, JalnoTecData.CEFBrowserProcess);

                //Needed to have better stability when closing the app.
                //https://github.com/cefsharp/CefSharp/wiki/Frequently-asked-questions#cef363-and-above
                CefSharp.CefSharpSettings.ConcurrentTaskExecution = true;
                // Lets the renderer and other helper processes end when this process dies, instead
                // of being left running.
                CefSharp.CefSharpSettings.SubprocessExitIfParentProcessClosed = true;
                // The settings and command-line arguments above are fixed from this call on.
                Cef.Initialize(cefSettings);
            }


            try
            {
                // Starts on the inline loading animation until another address is loaded into it.
                cefMain = new ChromiumWebBrowser(initialText)
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    RequestHandler = new CustomRequestHandler(),
                    LifeSpanHandler = new LifeSpanHandler()
                };
                //Vital for javascript callback to operate
                cefMain.FrameLoadEnd += cefMain_FrameLoadEnd;

                //Althought this JS version has been deprecated. its requirement
                cefMain.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                //https://github.com/cefsharp/CefSharp/issues/3050
                cefMain.JavascriptObjectRepository.ResolveObject += JavascriptObjectRepository_ResolveObject;

                //Error Loading
                cefMain.LoadError += (sender, args) =>
                {
                    // A failing subframe, such as an embedded iframe, leaves the loaded page as it is.
                    if (!args.Frame.IsMain)
                        return;
                    // The log text treats this as a wrong system clock; the process is ended
                    // rather than shown the offline page.
                    if (args.ErrorText.Contains("ERR_CERT_DATE_INVALID"))
                    {
                        Logfunctions.Log("ERROR", "System Time Invalid for Certificate, cant load WebApp, closing...", ConsoleColor.White);
                        ExitApp.ForcefullyExit();
                    }
                    if (args.ErrorText.Contains("ERR_CONNECTION_REFUSED"))
                    {
                        Logfunctions.Log("ERROR", "Cannot load URL: " + args.ErrorText, ConsoleColor.White);
                        // A refused connection stores code "1" and no connection code "2" before
                        // showing the offline page.
                        InitializedForms.fallbackError = "1";
                        // LoadHtml loads the page as a data: address, so the following
                        // FrameLoadEnd sets infallbackHtml to true.
                        cefMain.LoadHtml(fallbackHtml);
                    }
                    //DNS Resolution error or No Internet. Throw fallback HTML.
                    else if (args.ErrorText.Contains("ERR_NAME_NOT_RESOLVED") || args.ErrorText.Contains("ERR_INTERNET_DISCONNECTED") || args.ErrorText.Contains("ERR_NETWORK_IO_SUSPENDED"))
                    {
                        // Unlike the refused-connection branch, this one also logs the URL that
                        // failed.
                        Logfunctions.Log("ERROR", "Cannot load URL (" + args.FailedUrl + "): " + args.ErrorText, ConsoleColor.White);
                        InitializedForms.fallbackError = "2";
                        cefMain.LoadHtml(fallbackHtml);
                    }
                    else if (!args.ErrorText.Contains("ERR_ABORTED"))
                    {
                        Logfunctions.Log("ERROR", "Cannot load URL: " + args.ErrorText, ConsoleColor.White);
                    }
                };

                // Add it to the form and fill it to the form window.
                frmN.Controls.Add(cefMain);
            }
            catch (Exception e)
            {
                // The failure is only logged and the method returns normally, so callers cannot
                // tell whether cefMain was created and added to the form.
                Logfunctions.Log("ERROR", "Cannot initialize CefSharp: " + e.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Runs when page script asks for a bound object. The IsBound check registers MainCallback
        /// only on the first request, so later page loads reuse the same binding. Async binding
        /// makes its methods return promises in JavaScript, which is why the offline page awaits
        /// loadingError.
        /// </summary>
        private static void JavascriptObjectRepository_ResolveObject(object sender, CefSharp.Event.JavascriptBindingEventArgs e)
        {
            try
            {
                if (!e.ObjectRepository.IsBound("MainCallback"))
                {
                    e.ObjectRepository.Register("MainCallback", new MainCallBackObject(FrmN), isAsync: true, CefSharp.BindingOptions.DefaultBinder);
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "JavascriptObjectRepository_ResolveObject Error: " + ex.Message, ConsoleColor.White);
            }
        }

        private static void JavascriptObjectRepository_ObjectBoundInJavascript(object sender, CefSharp.Event.JavascriptBindingCompleteEventArgs e)
        {
        }

        /// <summary>
        /// FrameLoadEnd fires once per frame, including iframes; only a main-frame load with a live
        /// script context does any work here.
        /// </summary>
        public static async void cefMain_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            if (ShowDevTools == true)
            {
                cefMain.ShowDevTools();
            }
            // CanExecuteJavascriptInMainFrame is false until the page's script context exists;
            // scripts evaluated before then would fail.
            if (e.Frame.IsMain && cefMain.CanExecuteJavascriptInMainFrame)
            {
                string thisUrl = cefMain.Address;
                //Checking fallbackhTML to ignore injecting javascript
                if (thisUrl.StartsWith("data:"))
                {
                    // The flag stays true until a web UI load clears it; addresses that match
                    // neither check leave it as it is.
                    InitializedForms.infallbackHtml = true;
                }

                // A substring match, so any address containing the active web UI URL qualifies,
                // such as a sub-path or one with a query string.
                if (thisUrl.Contains(Env.ActiveWebUIUrl))
                {
                    try
                    {
                        InitializedForms.infallbackHtml = false;
                        CustomerlyVarsScript();
                    }
                    catch (Exception er)
                    {
                        Logfunctions.Log("ERROR", "Cannot inject settings into Customerly on FrameLoadEnd: " + er.Message, ConsoleColor.White);
                    }
                }
            }
        }
        /// <summary>
        /// Chooses the chat app id, collects licence and device fields, settles on an email and
        /// name, and injects them all as JavaScript globals before calling the page's
        /// LoadCustomerly. reload becomes a JavaScript literal: true gives "True", lowercased to
        /// "true".
        /// </summary>
        public static void CustomerlyVarsScript(bool reload = false)
        {
            // The default id is reset on every call, so turning use247LiveChat back off takes
            // effect on the next injection.
            SupportChatHelper.CustomerlyID.SetAppId = SupportChatHelper.CustomerlyAppIDs.atc_prod;

            if (Custom.Data.use247LiveChat == 1)
            {
                SupportChatHelper.CustomerlyID.SetAppId = SupportChatHelper.CustomerlyAppIDs.live247;
            }

            var customerly_app_id = SupportChatHelper.CustomerlyID.AppId;

            var int_email = User.UserDeviceLicenceInfo.Email;
            var name = User.UserDeviceLicenceInfo.Name;
            var user_id = SupportChatHelper.CustomerlyUserData.user_id;
            var birthdate = User.UserDeviceLicenceInfo.BirthDate;
            var phone = User.UserDeviceLicenceInfo.Phone;
            var licence_type = User.UserDeviceLicenceInfo.Access;
            var licence_expire = User.UserDeviceLicenceInfo.ExpiryDate;
            var device_count = User.UserDeviceLicenceInfo.DeviceCount;
            var licence_count = User.UserDeviceLicenceInfo.LicenceCount;
            var current_antivirus = ComputerData.InstalledAntivirus;
            var current_os = ComputerData.CurrentOS;
            var device_id = User.UserDeviceLicenceInfo.DeviceID;
            var customerly_file = Path.Combine(JalnoTecData.IGDataFolder, "customerly.dat");

            // When either a name or an email is known, both are cached to customerly.dat, but only
            // if the file doesn't exist yet; an existing file is never overwritten. When both are
            // empty, the file, then the backup email file, then the computer name supply them.
            if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(int_email))
            {
                if (!IOChecks.FileExists(customerly_file))
                {
                    // Only email and name are stored; the other fields are read again from the
                    // licence info on every call.
                    var customData = new Dictionary<string, string> { { "email", int_email }, { "name", name } };
                    var jsonData = JsonConvert.SerializeObject(customData);
                    FileWriteRead.WriteToFile(customerly_file, jsonData);
                }
            }
            else
            {
                if (IOChecks.FileExists(customerly_file))
                {
                    var jsonFileData = FileWriteRead.ReadFromFile(customerly_file);
                    // Newtonsoft matches the lowercase keys written above to the email and name
                    // members of CustomerlyUserData.
                    var c_data = JsonConvert.DeserializeObject<SupportChatHelper.CustomerlyUserData>(jsonFileData);
                    int_email = c_data.email;
                    name = c_data.name;
                }
                else
                {
                    if (string.IsNullOrEmpty(int_email))
                    {
                        //External config
                        try
                        {
                            // The backup file's whole content becomes both name and email; a
                            // missing or unreadable file drops into the catch below.
                            name = int_email = File.ReadAllText(InitializedForms.backupEmailFile);
                            Logfunctions.Log("DEBUG", "Load customerly with external email config: " + int_email, ConsoleColor.White);

                        }
                        catch
                        {
                            //Backup Email file doesnt not exist, fallback to ComputerName to keep it unique
                            Logfunctions.Log("DEBUG", "Backup Email file doesnt not exist, ComputerName will be used instead of email to register", ConsoleColor.White);

                            // The computer name then fills both the email and the name.
                            int_email = ComputerData.ComputerName;
                            name = ComputerData.ComputerName;
                        }
                    }
                }
            }

            // Each value sits inside single quotes, so all of them go through JsEscape; a null
            // becomes an empty string under concatenation, giving ''.
            var script = "var app_id = '" + JsEscape(customerly_app_id) + "'; var int_email = '" + JsEscape(int_email) + "' ; var user_id = '" + JsEscape(user_id) + "'; var name = '" + JsEscape(name) + "'; var licence_expire = '" + JsEscape(licence_expire) + "'; var licence_type = '" + JsEscape(licence_type) + "'; var birthdate = '" + JsEscape(birthdate) + "'; var phone = '" + JsEscape(phone) + "'; var device_count = '" + JsEscape(device_count) + "'; var licence_count = '" + JsEscape(licence_count) + "'; var current_antivirus = '" + JsEscape(current_antivirus) + "'; var current_os = '" + JsEscape(current_os) + "'; var device_id = '" + JsEscape(device_id) + "'; LoadCustomerly(" + reload.ToString().ToLower() + ");";
            // Not awaited: the method returns before the script runs, and a script failure is not
            // seen here.
            cefMain.EvaluateScriptAsync(script);
        }

        private static string JsEscape(string value)
        {
            // Backslashes are doubled first, so the backslashes added for quotes and line breaks
            // are not doubled again; "O'Brien" becomes O\'Brien and C:\x becomes C:\\x. A null
            // value is returned as null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public static async Task runJS(string script)
        {
            #region ResolveAsync
            var response = await cefMain.EvaluateScriptAsync(script);
            #endregion
            // Only successful evaluations write output; a failed response produces nothing.
            if (response.Success)
            {
                Console.WriteLine("RunJS Success: " + response.Result?.ToString());
            }
        }

        /// <summary>
        /// Each script is awaited before the next, so the message is sent, then ToggleAI runs, and
        /// the chat widget opens last.
        /// </summary>
        public static async Task newSupportChat()
        {
            string script = "customerly.sendNewMessage('&#x1F44B');";
            await cefMain.EvaluateScriptAsync(script);
            script = "ToggleAI();";
            await cefMain.EvaluateScriptAsync(script);
            script = "customerly.open();";
            await cefMain.EvaluateScriptAsync(script);
        }

        static void Beep(int frequency, int duration)
        {
            // Console.Beep is synchronous and blocks for the duration; frequencies outside
            // 37–32767 Hz raise ArgumentOutOfRangeException.
            Console.Beep(frequency, duration);
        }

        public static void NotificationSound()
        {
            // Play a sequence of beeps with different frequencies
            Beep(500, 200);
            // The three 200 ms beeps run back to back and block the calling thread for about 600
            // ms in total.
            Beep(700, 200);
            Beep(500, 200);
        }
    }
}
