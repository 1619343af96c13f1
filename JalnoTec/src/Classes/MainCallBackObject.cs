/*
 * Exposes the desktop host's functions to the embedded web page: each public method is a callback
 * that reads or writes the per-user registry key, delegates to helper libraries for login,
 * licences, system scans, software updates, startup items, passwords, web filtering and the secure
 * folder, or drives the main form and the CefSharp browser. Many feature methods first check the
 * shared User state and return an empty, false or zero value when the user is logged out, has FREE
 * access or is expired. Operations needing elevation are sent over a pipe when this process is not
 * admin, and run in-process when the pipe replies pipe_closed or the reply is not accepted.
 * Progress and results go back to the page by evaluating named script functions in the browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using SessionManager;
using SessionManager.enums;
using FileManager;
using logmanager;
using CefSharp;
using System.Text.RegularExpressions;
using Config;
using JalnoTec.enums;
using JalnoTec.Forms;
using Microsoft.Win32;
using PipeComunicator;
using Custom;
using System.Management;
using ServiceNet;
using registrylib;
using ProcessManager;
using CommonLib;
using cipherlib;
using PasswordManager = httplib.PasswordManager;
using datalib;
using SecureFolder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;

namespace JalnoTec.Classes
{
    /// <summary>
    /// Class to define all callbacks from HTML and Javascript
    /// </summary>
    public class MainCallBackObject
    {
        /// <summary>
        /// Captures Program.FrmN once, when the type is first initialized; showToast and setZoom
        /// use this copy, while other methods read Program.FrmN directly each time.
        /// </summary>
        private static frmMainNew FrmN = Program.FrmN;
        private readonly frmMainNew _mainFormNew;

        /// <summary>
        /// Constructor for the main call back object class
        /// </summary>
        /// <param name="mainFormNew">Main Form</param>
        public MainCallBackObject(frmMainNew mainFormNew)
        {
            _mainFormNew = mainFormNew;
        }


        /// <summary>
        /// Win32 call returning the handle of the window that has focus now; showToast compares it
        /// with the main form's handle to decide whether the app is already in front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Play sound notification in the app
        /// </summary>
        public void notificationSound()
        {
            CefSettingsCallbacks.NotificationSound();
        }

        /// <summary>
        /// Gets the last known username
        /// </summary>
        public string getStoredUsername()
        {
            // Returns the raw registry string written by saveCreds; the value stays unchanged
            // whenever saveCreds is called with an empty username.
            return Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "username");
        }

        /// <summary>
        /// Gets the last known password
        /// </summary>
        public string getStoredPassword()
        {
            // Read the encrypted password from storage
            string encryptedPassword = Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "password");

            // A missing value gives null, which the page must treat as no stored password; a
            // present value goes through DecryptPassword with its default options, unlike
            // getDecryptedPassword, which asks for the Shared entropy option.
            if (encryptedPassword != null)
            {
                // Decrypt the password
                return PasswordSecurity.DecryptPassword(encryptedPassword);
            }
            else
            {
                // No stored password, return null or appropriate error message
                return null;
            }
        }

        /// <summary>
        /// Checks if the remember me option is checked
        /// </summary>
        public bool checkRememberMe()
        {
            // Defaults to true when the value is absent, so a fresh install reports remember-me as
            // on; any stored text other than "True" in some letter case, such as "False" or "1",
            // reads as false.
            return Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "autologin")?.Equals("True", StringComparison.OrdinalIgnoreCase) ?? true;
        }

        /// <summary>
        /// Sets the remember me option
        /// </summary>
        public void setRememberMe(bool enabled)
        {
            // string.Format of a bool writes "True" or "False", which the case-insensitive compare
            // in checkRememberMe reads back.
            Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "autologin", string.Format("{0}", enabled));
        }

        /// <summary>
        /// Checks if the remember login option is checked
        /// </summary>
        public bool checkStoreCreds()
        {
            // Same rule as checkRememberMe: an absent value means true, and only "True" in any
            // letter case counts as enabled.
            return Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "remember_login")?.Equals("True", StringComparison.OrdinalIgnoreCase) ?? true;
        }

        /// <summary>
        /// Sets the remember login option
        /// </summary>
        public void setStoreCreds(bool enabled)
        {
            // Writes "True" or "False" under remember_login for checkStoreCreds to read back.
            Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "remember_login", string.Format("{0}", enabled));
        }

        /// <summary>
        /// Stores the username and the encrypted password
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        public void saveCreds(string username, string password = "")
        {
            // Empty or null input skips the write, so an earlier value is kept; saving only a
            // username leaves the previously stored encrypted password in place.
            if (!string.IsNullOrEmpty(username))
                Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "username", username);

            if (!string.IsNullOrEmpty(password))
            {
                // Encrypt the password before storing it
                string encryptedPassword = PasswordSecurity.EncryptPassword(password);
                // Only the encrypted form is written; getStoredPassword decrypts it on the way
                // back out.
                Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "password", encryptedPassword);
            }
        }

        /// <summary>
        /// Main login function from the UI
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="lang">Language</param>
        public async Task<string> login(string username, string password, string jwttoken = "", string lang = "en")
        {
            // Passes "0" as a fixed fourth argument to LoginHelper.LoginUser, with lang before the
            // token, and returns the helper's result string to the page unchanged.
            try
            {
                return await LoginHelper.LoginUser(username, password, lang, "0", jwttoken);
            }
            catch (Exception e)
            {
                // The error is written to standard error and then rethrown, so the caller sees the
                // failure instead of an empty string.
                await Console.Error.WriteLineAsync($"Error during login: {e}");
                throw;
            }
        }

        /// <summary>
        /// Resend a verification code to email or sms
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="type">SMS or Email</param>
        /// <param name="lang">Language</param>
        public async Task<string> sendCode(string username, string type, string lang = "en")
        {
            try
            {
                // Returns the helper's response string as is; type is passed through to
                // VerifyHelper.SendCode to select the channel.
                return await VerifyHelper.SendCode(username, type, lang);
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync($"Error during resend code: {e}");
                throw;
            }
        }

        /// <summary>
        /// Verify and log in to the app
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="code">2FA Code</param>
        /// <param name="type">SMS or Email</param>
        /// <param name="lang">Language</param>
        public async Task<string> verify(string username, string password, string code, string type = "device", string lang = "en")
        {
            try
            {
                // The helper takes lang before type, the reverse of this method's parameter order.
                return await VerifyHelper.Verify(username, password, code, lang, type);
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync($"Error during verify: {e}");
                throw;
            }
        }

        /// <summary>
        /// Reset the user password
        /// </summary>
        /// <param name="password">User password</param>
        public async Task<string> resetPassword(string password)
        {
            try
            {
                // Passes the password straight to RegisterHelper.ResetPassword without hashing it
                // here, unlike register.
                return await RegisterHelper.ResetPassword(password);
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync($"Error during reset password: {e}");
                throw;
            }
        }

        /// <summary>
        /// Activate a new licence
        /// </summary>
        /// <param name="licence">Licence Code</param>
        /// <param name="email">User Email</param>
        public async Task<string> addLicence(string licence, string email)
        {
            try
            {
                // Returns the licence helper's response string unchanged; failures are logged and
                // rethrown.
                var response = await RegisterHelper.addLicence(licence, email);
                return response;
            }
            catch (Exception e)
            {
                await Console.Error.WriteLineAsync($"Error during verify: {e}");
                throw;
            }
        }

        /// <summary>
        /// Check for active promos
        /// </summary>
        /// <param name="language">Language</param>
        public async Task<string> promoCheck(string language = "en")
        {
            try
            {
                // Inside a virtual machine no promo lookup is made and the page gets an empty
                // string, the same value used for logged out users and for failures.
                if (Fingerprint.IsRunningInVirtualMachine())
                    return "";

                // checkLogin reads User.UserStatus.IsLoggedIn, so this gate matches what the page
                // itself can query.
                if (!await checkLogin())
                    return "";

                // The physical drive serial and machine GUID identify this device to the promo
                // check, together with the licence email.
                string hdd1 = Fingerprint.GetPhysicalDriveSerialNumber();
                string hdd2 = Fingerprint.GetMachineGuid();
                string deviceID = User.UserDeviceLicenceInfo.DeviceID;
                string email = User.UserDeviceLicenceInfo.Email;

                var promoData = await VerifyHelper.checkPromo(email, hdd1, hdd2, language);

                return promoData;
            }
            catch (Exception e)
            {
                // Any exception inside the try block, including one from the fingerprint calls, is
                // logged and turned into an empty string for the page.
                Logfunctions.Log("ERROR", $"Could not perform promoCheck: {e.Message}", ConsoleColor.White);
                return "";
            }
        }

        /// <summary>
        /// Register the new user
        /// </summary>
        /// <param name="name">Your Name</param>
        /// <param name="email">Email</param>
        /// <param name="number">Phone number</param>
        /// <param name="password">Password</param>
        public async Task<string> register(
            string name,
            string email,
            string number,
            string password,
            string country,
            string birthdate,
            string verificationCode)
        {
            try
            {
                // The password is hashed twice: first a SHA-256 of the plain text, then
                // PasswordSecurity.HashPassword over that hash, and only the second value is
                // passed to RegisterAccount.
                string password1 = cipherlib.Hash.ComputeSha256Hash(password);

                // Hash the password)
                string sPassword = PasswordSecurity.HashPassword(password1);

                // An empty result from either hashing step stops registration with an error box
                // and an empty return value, before any device data is read.
                if (password1 == "" || sPassword == "")
                {
                    MessageBoxes.Message_Error("The system could not secure your password to be able to register. Try again or contact support.", MessageBoxButtons.OK);
                    return "";
                }

                string hdd1 = Fingerprint.GetPhysicalDriveSerialNumber();
                string hdd2 = Fingerprint.GetMachineGuid();

                // Device fingerprints and the support chat user id from
                // SupportChatHelper.CustomerlyUserData are sent along with the account fields and
                // the verification code.
                var responseStatus = await RegisterHelper.RegisterAccount(name, email, number, sPassword, country, birthdate, SupportChatHelper.CustomerlyUserData.user_id, verificationCode, hdd1, hdd2);

                return responseStatus;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Error during login: {e}");

                throw;
            }
        }

        /// <summary>
        /// Registration counts only when the Register value exists and equals exactly "1"; both
        /// registry reads run on the thread pool.
        /// </summary>
        public async Task<bool> isRegistered()
        {
            return await Task.Run(() =>
            {
                return Regfunctions.IsValueExisting(Microsoft.Win32.RegistryHive.CurrentUser, @"SOFTWARE\ValneLin JalnoTec", "Register")
                    && Regfunctions.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, @"SOFTWARE\ValneLin JalnoTec", "Register") == "1";
            });
        }

        /// <summary>
        /// Returns whatever string LoginHelper builds for the current user.
        /// </summary>
        public async Task<string> getUserInfo()
        {
            return await LoginHelper.GetUserInfo();
        }

        public async Task resetUserInfo()
        {
            await LoginHelper.ResetUserVariables();
        }

        /// <summary>
        /// Check if the user is logged in
        /// </summary>
        public async Task<bool> checkLogin()
        {
            // Marked async without awaiting anything, so it returns an already completed task
            // holding the current flag; checkExpired, checkAccess and checkClient behave the same
            // way.
            return User.UserStatus.IsLoggedIn;
        }

        public async Task<bool> checkExpired()
        {
            return User.UserStatus.Expired;
        }
        public async Task<string> checkAccess()
        {
            // The feature gates below compare this value with "FREE"; here the raw access value is
            // returned to the page.
            return User.UserDeviceLicenceInfo.Access;
        }
        public async Task<string> checkClient()
        {
            return User.UserStatus.client;
        }

        /// <summary>
        /// Logs out the current user
        /// </summary>
        public async Task logOut()
        {
            try
            {
                // User variables are reset before the browser refreshes, so the reload happens
                // after the reset; a failure in either step is only logged, never thrown.
                Logfunctions.Log("DEBUG", "Logging Out", ConsoleColor.White);
                await LoginHelper.ResetUserVariables();
                CefSettingsCallbacks.cefMain.Refresh();
            }
            catch (Exception e)
            {
                Logfunctions.Log("ERROR", "Error on Logout: " + e.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Let the user change the current profile image
        /// </summary>
        public async Task<string> changeProfileImage()
        {
            // Create a TaskCompletionSource to represent the result of the dialog
            var tcs = new TaskCompletionSource<string>();

            // Run the dialog in an STA thread
            Thread staThread = new Thread(() =>
            {
                // Each path inside this thread ends in SetResult or SetException, which completes
                // the task the caller awaits.
                try
                {
                    using OpenFileDialog openFileDialog = new()
                    {
                        Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp",
                        Title = "Select a Profile Image"
                    };
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The page's loader is started before the image is converted, since
                        // conversion and the file write run on this thread before the result is
                        // delivered.
                        CefSettingsCallbacks.cefMain.ExecuteScriptAsync("showPictureLoader();");
                        // The image becomes a data URL string, which is saved to profileImage.dat
                        // in the data folder and also returned; checkProfileImage later reads this
                        // same file.
                        var imageData = CommonLib.Imaging.ImageToDataUrl(openFileDialog.FileName);
                        FileWriteRead.WriteToFile(Path.Combine(datalib.JalnoTecData.IGDataFolder, "profileImage.dat"), imageData);
                        tcs.SetResult(imageData);
                    }
                    else
                    {
                        // Cancelling the dialog yields null and leaves any previously saved image
                        // untouched.
                        tcs.SetResult(null); // No file selected
                    }
                }
                catch (Exception ex)
                {
                    // A failure, such as an unreadable image, is rethrown to whoever awaits the
                    // returned task.
                    tcs.SetException(ex); // Handle exceptions
                }
            });

            // The apartment state must be set before Start; OpenFileDialog needs a single-threaded
            // apartment, which is why the dialog gets its own thread.
            staThread.SetApartmentState(ApartmentState.STA); // Set STA
            staThread.Start();

            // Awaiting the completion source lets the calling thread continue while the dialog is
            // open.
            return await tcs.Task;
        }


        /// <summary>
        /// Bring User to the JalnoTec WebUI
        /// </summary>
        public async Task BackToHome()
        {
            // Navigates the browser to the web UI address held in datalib.Env.ActiveWebUIUrl.
            await CefSettingsCallbacks.cefMain.LoadUrlAsync(datalib.Env.ActiveWebUIUrl);
        }

        /// <summary>
        /// Save the settings in the config file
        /// </summary>
        public async Task saveSettings(string jsonSettings)
        {
            // The new settings are written first, and checkSettings runs only after that write
            // completes.
            await Settings.saveSettings(jsonSettings);
            await Settings.checkSettings();
        }

        /// <summary>
        /// Read the settings in the config file
        /// </summary>
        public async Task<string> readSettings()
        {
            // Returns the settings text that saveSettings stored; loadingError parses it as JSON.
            return await Settings.readSettings();
        }

        /// <summary>
        /// Check if the profile image is already saved in the app data
        /// </summary>
        public async Task<string> checkProfileImage()
        {
            // Reads back the data URL written by changeProfileImage; a missing file or a read
            // error both give null.
            string configFile = Path.Combine(datalib.JalnoTecData.IGDataFolder, "profileImage.dat");
            if (FileManager.IOChecks.FileExists(configFile))
            {
                try
                {
                    // Asynchronously read the file
                    using (StreamReader reader = new StreamReader(configFile))
                    {
                        return await reader.ReadToEndAsync(); // Read asynchronously
                    }
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error reading the file: " + ex.Message, ConsoleColor.White);
                    return null;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Display a windows system tray toast notification
        /// </summary>
        /// <param name="title">Notification Title</param>
        /// <param name="message">Notification Message</param>
        public void showToast(string title, string message, int type = 0, string agent = "", bool bypassSnooze = false)
        {
            // Line break tags and closing paragraph tags become newlines before every remaining
            // tag is removed. Example: "Hi<br/>there <b>x</b></p>" becomes "Hi\nthere x\n".
            string plainMessage = Regex.Replace(message, "(?i)<(br\\s*/?|/p\\s*)>", "\n");
            plainMessage = Regex.Replace(plainMessage, "<.*?>", String.Empty);

            // The snooze flag is honoured unless bypassSnooze is passed; the disable flag is
            // checked regardless of bypass.
            bool snoozed = datalib.InitializedForms.snoozeMessages;

            if (bypassSnooze)
                snoozed = false;

            if (!datalib.InitializedForms.disableToastNotifications && !snoozed)
            {
                // Runs on the UI thread because the toast form is created and shown there; Invoke
                // makes the caller wait until it finishes.
                FrmN.Invoke(new Action(() =>
                {
                    try
                    {
                        frmToast frmT = new frmToast();
                        IntPtr foregroundWindowHandle = GetForegroundWindow();
                        IntPtr appWindowHandle = Program.FrmN.Handle;

                        // A toast appears only when the app is minimized or another window has
                        // focus, so nothing is shown while the user is looking at the app.
                        if (Program.FrmN.WindowState == FormWindowState.Minimized || foregroundWindowHandle != appWindowHandle)
                        {
                            frmT.SetMessage(title, plainMessage, type, agent);
                            frmT.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logfunctions.Log("ERROR", "Toast Notification form could not open: " + ex.Message, ConsoleColor.White);
                    }
                }));
            }
        }

        /// <summary>
        /// Fix the CEF Browser zoom
        /// </summary>
        /// <param name="scale">Desired zoom level</param>
        public void setZoom(float scale, int setWidth, int setHeight)
        {
            FrmN.Invoke(new Action(() =>
            {
                try
                {
                    // Offsets are added to the requested size to get the outer form size;
                    // DeviceDpi 144 and 168 use larger fixed values, and any other DPI keeps these
                    // defaults.
                    int widthOffset = 16;
                    int heightOffset = 39;

                    if (FrmN.DeviceDpi == 144)
                    {
                        widthOffset = 22;
                        heightOffset = 50;
                    }
                    if (FrmN.DeviceDpi == 168)
                    {
                        widthOffset = 25;
                        heightOffset = 65;
                    }

                    // Example: setWidth 1200 and setHeight 800 at DeviceDpi 144 give a form of
                    // 1222 by 850; at DeviceDpi 96 they give 1216 by 839.
                    int appWidth = widthOffset + setWidth;
                    int appHeight = heightOffset + setHeight;
                    FrmN.Size = new Size(appWidth, appHeight);
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("ERROR", "Error setting appsize: " + ex.Message, ConsoleColor.White);
                }
            }));
        }

        /// <summary>
        /// Output a log file for errors.
        /// </summary>
        /// <param name="message">Error Message</param>
        /// <param name="from">Error Source</param>
        public async Task errorLog(string message, string from)
        {
            // The source is appended in brackets, so message "Timeout" from "dashboard" is logged
            // as "Timeout in [dashboard]".
            Logfunctions.Log("ERROR", message + " in [" + from + "]", ConsoleColor.White);
        }

        /// <summary>
        /// Get CPU Load In Percentage
        /// </summary>
        public async Task<int> getCpuLoad()
        {
            // Returns the CPU percentage computed by BasicHardwareUsage, with no login check.
            return await BasicHardwareUsage.GetCPULoad();
        }

        /// <summary>
        /// Get RAM Percentage Used
        /// </summary>
        public async Task<int> getRamLoad()
        {
            // Returns the RAM usage percentage from BasicHardwareUsage.
            return await BasicHardwareUsage.GetRAMLoad();
        }

        /// <summary>
        /// Get Disk C: Percentage Used
        /// </summary>
        public async Task<int> getDiskLoad()
        {
            // Returns the disk usage percentage from BasicHardwareUsage.
            return await BasicHardwareUsage.GetDiskLoad();
        }

        /// <summary>
        /// Get a list of the device information: device name, processor name, OS name and Windows Role.
        /// </summary>
        public async Task<string> getDeviceData()
        {
            // Returns the device details string from LoadDeviceDetails; no login check is made.
            return await LoadDeviceDetails.LoadDeviceDetailsAsync();
        }

        /// <summary>
        /// Get a list of software installed on the device
        /// </summary>
        public async Task<string> getInstalledPrograms()
        {
            // Logged out callers get an empty string rather than an empty JSON array.
            if (!User.UserStatus.IsLoggedIn)
                return "";

            var result = await LoadInstalledSoftware.GetInstalledSoftware();
            // The list is sorted by DisplayName before it is serialized as indented JSON for the
            // page.
            return JsonConvert.SerializeObject(
                result.OrderBy(s => s.DisplayName).ToList(),
                Formatting.Indented
            );
        }

        /// <summary>
        /// Execute program or folder path
        /// </summary>
        public async Task<string> modifySoftware(string modifypath)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            string arguments = string.Empty;
            string exePath;
            int result;

            if (modifypath.StartsWith("\""))
            {
                int closingQuoteIndex = modifypath.IndexOf('"', 1);
                if (closingQuoteIndex > 0)
                {
                    exePath = modifypath.Substring(1, closingQuoteIndex - 1);
                    // With nothing after the closing quote the arguments stay empty; with exactly
                    // one character after it, Substring at the string's length also gives an empty
                    // string.
                    if (closingQuoteIndex + 1 < modifypath.Length)
                    {
                        arguments = modifypath.Substring(closingQuoteIndex + 2);
                    }
                }
                else
                {
                    // A quote with no closing partner is rejected by throwing, which reaches the
                    // caller as a failed call.
                    throw new ArgumentException("Modify string has an opening quote but no closing quote.");
                }
            }
            else
            {
                // Unquoted text is first tried as a whole path, so an existing path that contains
                // spaces is used without splitting.
                if (File.Exists(modifypath))
                {
                    exePath = modifypath;
                }
                else
                {
                    int firstSpaceIndex = modifypath.IndexOf(' ');
                    if (firstSpaceIndex > 0)
                    {
                        exePath = modifypath.Substring(0, firstSpaceIndex);
                        arguments = modifypath.Substring(firstSpaceIndex + 1);

                        if (!File.Exists(exePath))
                        {
                            exePath = modifypath;
                            arguments = string.Empty;
                        }
                    }
                    else
                    {
                        exePath = modifypath;
                    }
                }
            }

            bool showGUI = true;
            // Any path containing msiexec, in any letter case, is run through cmd with no window;
            // the command line becomes /c followed by exePath.
            if (exePath.ToLower().Contains("msiexec"))
            {
                arguments = $"/c {exePath}";
                exePath = "cmd";
                showGUI = false;
            }

            result = -3;

            // When this process is not admin the request goes over the pipe as ExecuteProcessAsync
            // with all four arguments as strings, and the reply's Result is returned as text.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("ExecuteProcessAsync", new string[] { exePath, arguments, showGUI.ToString(), true.ToString() });

                // A reply of pipe_closed falls through to starting the process here; any other
                // reply must be JSON carrying a Result field.
                if (pipeResult != "pipe_closed")
                {
                    dynamic response = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(pipeResult);
                    result = response.Result;
                    return result.ToString();
                }
            }

            // Admins, and non-admins whose pipe replied pipe_closed, start the process from this
            // process; the numeric result is returned as a string.
            result = await ProcessUtil.ExecuteProcessAsync(exePath, arguments, showGUI, true);
            return result.ToString();
        }

        public async Task<string> uninstallSoftware(string uninstallpath)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            string arguments = string.Empty;
            string exePath;
            int result;

            // Parsing follows the same rules as modifySoftware: quoted path first, then the whole
            // string as a path, then a split at the first space.
            if (uninstallpath.StartsWith("\""))
            {
                int closingQuoteIndex = uninstallpath.IndexOf('"', 1);
                if (closingQuoteIndex > 0)
                {
                    exePath = uninstallpath.Substring(1, closingQuoteIndex - 1);
                    if (closingQuoteIndex + 1 < uninstallpath.Length)
                    {
                        arguments = uninstallpath.Substring(closingQuoteIndex + 2);
                    }
                }
                else
                {
                    throw new ArgumentException("Uninstall string has an opening quote but no closing quote.");
                }
            }
            else
            {
                if (File.Exists(uninstallpath))
                {
                    exePath = uninstallpath;
                }
                else
                {
                    int firstSpaceIndex = uninstallpath.IndexOf(' ');
                    if (firstSpaceIndex > 0)
                    {
                        exePath = uninstallpath.Substring(0, firstSpaceIndex);
                        arguments = uninstallpath.Substring(firstSpaceIndex + 1);

                        if (!File.Exists(exePath))
                        {
                            exePath = uninstallpath;
                            arguments = string.Empty;
                        }
                    }
                    else
                    {
                        exePath = uninstallpath;
                    }
                }
            }

            bool showGUI = true;
            // Example: "MsiExec.exe /I{id}" is run as "cmd /c MsiExec.exe /X{id}"; String.Replace
            // is case-sensitive, so only an uppercase /I is switched to /X.
            if (exePath.ToLower().Contains("msiexec"))
            {
                // The whole uninstall string is run, so switches after a quoted msiexec path stay.
                arguments = $"/c {uninstallpath.Replace("/I", "/X")}";
                exePath = "cmd";
                showGUI = false;
            }

            result = -3;

            // Elevation follows the same order as modifySoftware: pipe first when not admin, local
            // start on pipe_closed or when admin.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("ExecuteProcessAsync", new string[] { exePath, arguments, showGUI.ToString(), true.ToString() });

                if (pipeResult != "pipe_closed")
                {
                    dynamic response = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(pipeResult);
                    result = response.Result;
                    return result.ToString();
                }
            }

            result = await ProcessUtil.ExecuteProcessAsync(exePath, arguments, showGUI, true);
            return result.ToString();
        }

        public async Task pingApp()
        {
            Logfunctions.Log("DEBUG", "Received ping from Front End", ConsoleColor.White);
            // Each ping stores the current Unix timestamp in InitializedForms.lastPing, so that
            // field always holds the latest ping time.
            datalib.InitializedForms.lastPing = SessionManager.Validator.GetUnixTimestamp();
        }

        public async Task<bool> isWingetInstalled()
        {
            // The check itself is synchronous; the async wrapper returns it as a completed task.
            return LoadSoftwareUpdates.IsWingetInstalled();
        }

        public async Task<bool> installWinget()
        {
            // Returns the helper's success flag for the winget installation.
            return await LoadSoftwareUpdates.InstallWinget();
        }

        /// <summary>
        /// Update All Software from winget [Premium]
        /// </summary>
        public async Task upgradeAll()
        {
            // Premium gate: logged out, FREE access or an expired licence end the call silently,
            // with nothing sent to the page.
            if (!User.UserStatus.IsLoggedIn)
                return;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return;

            if (User.UserStatus.Expired)
                return;

            string finalScript = "";
            int errorCount = 0;
            // Each output chunk from the upgrade is escaped and passed to the page's
            // receiveProgress function; chunks holding either of two specific codes are also
            // written to the console.
            await LoadSoftwareUpdates.UpgradeAllPackages(async (output) =>
            {
                string escapedOutput = EscapeJsString(output);

                finalScript = "receiveProgress(\"" + escapedOutput + "\")";
                if (escapedOutput.Contains("Error"))
                    errorCount++;
                if (escapedOutput.Contains("-1978335129") || escapedOutput.Contains("-1978335210"))
                    Console.WriteLine("ERROR: " + escapedOutput);

                // Each callback awaits its own script evaluation before returning.
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(finalScript);
            });
        }

        /// <summary>
        /// Update software package from winget [Premium]
        /// </summary>
        public async Task upgradePackage(string id, string name)
        {
            if (!User.UserStatus.IsLoggedIn)
                return;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return;

            if (User.UserStatus.Expired)
                return;

            string finalScript = "";
            int errorCount = 0;
            // runWithId records whether any output from the run by name contained either of two
            // specific codes.
            bool runWithId = false;
            // The first attempt upgrades by display name, streaming its progress to
            // receiveProgress like upgradeAll.
            await LoadSoftwareUpdates.UpgradePackage(name, async (output) =>
            {
                string escapedOutput = EscapeJsString(output);

                finalScript = "receiveProgress(\"" + escapedOutput + "\")";
                if (escapedOutput.Contains("Error"))
                    errorCount++;
                if (escapedOutput.Contains("-1978335129") || escapedOutput.Contains("-1978335210"))
                    runWithId = true; // needs another run with the package ID

                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(finalScript);
            });
            // When flagged, a second upgrade runs by package id and streams its progress the same
            // way.
            if (runWithId)
            {
                // The run by ID decides the result, so its own errors are counted from zero.
                errorCount = 0;
                await LoadSoftwareUpdates.UpgradePackagebyId(id, async (output) =>
                {
                    string escapedOutput = EscapeJsString(output);

                    finalScript = "receiveProgress(\"" + escapedOutput + "\")";
                    if (escapedOutput.Contains("Error"))
                        errorCount++;

                    await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(finalScript);
                });
            }

            // The name sits inside single quotes in the script, so besides EscapeJsString's
            // escapes single quotes are escaped too: A'B becomes A\'B, and a null name becomes an
            // empty string.
            string safeName = EscapeJsString(name ?? "").Replace("'", "\\'");
            // The page hears the outcome once: updateSuccess when no counted chunk held "Error",
            // otherwise updateError. Example: one chunk containing "Error" during the run by id
            // makes errorCount 1 and sends updateError.
            if (errorCount == 0)
                finalScript = $"updateSuccess('{safeName}')";
            else
                finalScript = $"updateError('{safeName}')";

            await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(finalScript);
        }

        private string EscapeJsString(string input)
        {
            // Backslashes are doubled first so that backslashes added by later steps are not
            // doubled again. Example: C:\a "b" becomes C:\\a \"b\", which fits inside the double
            // quoted receiveProgress argument; single quotes are left as they are.
            return input.Replace("\\", "\\\\")  // Escape backslashes
                        .Replace("\"", "\\\"")  // Escape double quotes
                        .Replace("\n", "\\n")   // Escape newlines
                        .Replace("\r", "\\r");  // Escape carriage returns
        }


        /// <summary>
        /// Gets a list of software with available updates [Premium]
        /// </summary>
        public async Task<string> checkAvailableSoftwareUpdates()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Same premium gate as upgradeAll, returning an empty string; the update list string
            // comes from LoadSoftwareUpdates as is.
            return await LoadSoftwareUpdates.CheckSoftwareForUpdates();
        }

        /// <summary>
        /// Gets a list of software that start with PC startup [Premium]
        /// </summary>
        public async Task<string> getStartupData()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Returns StartupOptimizer's JSON for startup items, behind the premium gate.
            return await StartupOptimizer.GetStartupItemsAsJson();
        }

        /// <summary>
        /// Gets a list of services that start with PC startup [Premium]
        /// </summary>
        public async Task<string> getStartupServicesData()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            return await StartupOptimizer.GetServiceItemsAsJson();
        }

        /// <summary>
        /// Gets a list of tasks that start with PC startup [Premium]
        /// </summary>
        public async Task<string> getStartupTasksData()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            return await StartupOptimizer.GetTasksItemsAsJson();
        }

        /// <summary>
        /// disable startup program [Premium]
        /// </summary>
        public async Task<string> setStartupFolder(string filepath, string path, bool enable)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Runs on the thread pool without any pipe or admin step, unlike the registry, service
            // and task variants below.
            return await Task.Run(() => StartupOptimizer.ManageFolderItem(filepath, path, enable));
        }

        /// <summary>
        /// disable startup program [Premium]
        /// </summary>
        public async Task<string> setRegistryEntry(string regName, string regHive, string regPath, string origValue, string regView, bool enable)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // When not admin the registry change is first asked of the pipe, and any reply
            // containing "success" is returned as is.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("ManageRegistryItem", new string[] { regName, regHive, regPath, origValue, regView, enable.ToString() });

                if (pipeResult.Contains("success"))
                    return pipeResult;
            }

            // Otherwise, including any pipe reply without "success", this process must hold admin
            // permissions itself or the page gets "not_admin".
            if (!ElevatedPrivileges.GotAdminPermissions())
                return "not_admin";

            return await Task.Run(() => StartupOptimizer.ManageRegistryItem(regName, regHive, regPath, origValue, regView, enable));
        }

        /// <summary>
        /// disable service startup [Premium]
        /// </summary>
        public async Task<string> setServiceEntry(string serviceName, bool enable)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Same pipe first, local second order as setRegistryEntry, returning not_admin when
            // GotAdminPermissions is false.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("ManageServiceItem", new string[] { serviceName, enable.ToString() });

                if (pipeResult.Contains("success"))
                    return pipeResult;
            }

            if (!ElevatedPrivileges.GotAdminPermissions())
                return "not_admin";

            return await Task.Run(() => StartupOptimizer.ManageServiceItem(serviceName, enable));
        }

        /// <summary>
        /// disable task startup [Premium]
        /// </summary>
        public async Task<string> setTaskEntry(string taskName, bool enable)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Same order as setServiceEntry: a pipe reply containing "success" wins, then the
            // admin check, then the local change.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("ManageTaskItem", new string[] { taskName, enable.ToString() });

                if (pipeResult.Contains("success"))
                    return pipeResult;
            }


            if (!ElevatedPrivileges.GotAdminPermissions())
                return "not_admin";

            return await Task.Run(() => StartupOptimizer.ManageTaskItem(taskName, enable));
        }

        /// <summary>
        /// Gets a list of saved passwords [Premium]
        /// </summary>
        public async Task<string> getPasswordManagerData()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Retrieves the saved password list on the thread pool behind the premium gate.
            return await Task.Run(() => PasswordManager.GetPasswords());
        }

        /// <summary>
        /// Gets the decrypted password [Premium]
        /// </summary>
        public async Task<string> getDecryptedPassword(string pwd)
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Decrypts with the Shared entropy option, which differs from the default used for the
            // stored login password in getStoredPassword.
            return await Task.Run(() => PasswordSecurity.DecryptPassword(pwd, PasswordSecurity.EntropyOption.Shared));
        }

        /// <summary>
        /// Gets a strength level for the password
        /// </summary>
        public async Task<int> getPasswordStrength(string pwd, bool needdecrypting)
        {
            // No login or licence check here; needdecrypting tells the checker whether pwd arrives
            // encrypted.
            return await Task.Run(() => PasswordVulnerabilities.CheckPasswordStrength(pwd, needdecrypting));
        }

        /// <summary>
        /// Checks if a password has been leaked
        /// </summary>
        public async Task<int> getLeakedAmount(string pwd, bool needdecrypting)
        {
            // Same inputs as getPasswordStrength, returning the leak count from
            // PasswordVulnerabilities.
            return await Task.Run(() => PasswordVulnerabilities.GetPasswordLeakCount(pwd, needdecrypting));
        }

        /// <summary>
        /// Opens a website in the default browser
        /// </summary>
        public void openWebsite(string url)
        {
            // Delegates to PasswordManager.OpenUrl with the URL as given.
            PasswordManager.OpenUrl(url);
        }

        /// <summary>
        /// Add new password [Premium]
        /// </summary>
        public async Task<bool> addNewPassword(string name, string user, string password, string website, string notes)
        {
            if (!User.UserStatus.IsLoggedIn)
                return false;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return false;

            if (User.UserStatus.Expired)
                return false;

            // The gate cases also return false, so a false result does not tell the page whether
            // the gate or the save refused.
            return await Task.Run(() => PasswordManager.AddNewPassword(name, user, password, website, notes));
        }

        /// <summary>
        /// update password [Premium]
        /// </summary>
        public async Task<bool> editPassword(string id, string name, string user, string password, string website, string notes)
        {
            // Runs PasswordManager.EditPassword on the thread pool and returns its flag.
            return await Task.Run(() => PasswordManager.EditPassword(id, name, user, password, website, notes));
        }


        /// <summary>
        /// deletes a password [Premium]
        /// </summary>
        public async Task<bool> deletePassword(string id)
        {
            // Runs PasswordManager.DeletePassword on the thread pool and returns its flag.
            return await Task.Run(() => PasswordManager.DeletePassword(id));
        }

        /// <summary>
        /// Enable or disable Web Filter
        /// </summary>
        public async Task<bool> enableWebFilter(bool enable)
        {
            if (!User.UserStatus.IsLoggedIn)
                return false;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return false;

            if (User.UserStatus.Expired)
                return false;

            // Gated users get false; otherwise WebFilter's result for the requested state.
            return await WebFilter.EnableWebFilter(enable);
        }

        /// <summary>
        /// Gets the filters list
        /// </summary>
        public async Task<string> getFilters()
        {
            if (!User.UserStatus.IsLoggedIn)
                return "";

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return "";

            if (User.UserStatus.Expired)
                return "";

            // Returns the filter list string from Dns.GetFilters behind the premium gate.
            return await Dns.GetFilters();
        }

        /// <summary>
        /// Check if Web Filter is Active
        /// </summary>
        public async Task<bool> isWebFilterActive()
        {
            // Reads Dns.isProxyServerEnabled on the thread pool.
            return await Task.Run(() => Dns.isProxyServerEnabled());
        }

        /// <summary>
        /// Adds a domain to the web filter
        /// </summary>
        public async Task<int> addWebFilter(string domain, string ruletype)
        {
            // Returns WebFilter's integer code; domain and ruletype pass through unchanged.
            return await WebFilter.AddWebFilter(domain, ruletype);
        }

        /// <summary>
        /// Deletes a domain from the web filter
        /// </summary>
        public async Task<int> deleteWebFilter(string domain, string ruletype)
        {
            // Mirrors addWebFilter, returning WebFilter's integer code for the removal.
            return await WebFilter.DeleteWebFilter(domain, ruletype);
        }



        /// <summary>
        /// Check if Secure Folder is Set
        /// </summary>
        public async Task<bool> checkSecureFolderExist()
        {
            // Checks on the thread pool whether SecureFolderCore finds its VHD.
            return await Task.Run(() => SecureFolderCore.CheckIfVHDExists());
        }

        /// <summary>
        /// Enables or Disables the Secure Folder
        /// </summary>
        public async Task<int> enableSecureFolder(bool enable, string password = "")
        {
            // Return codes: 0 when gated, -2 when the local path is taken and GotAdminPermissions
            // is false, otherwise the Result from the pipe or from the local call.
            if (!User.UserStatus.IsLoggedIn)
                return 0;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return 0;

            if (User.UserStatus.Expired)
                return 0;

            if (!ElevatedPrivileges.IsUserAdmin())
            {
                // Arguments cross the pipe as strings: the flag as True or False and the password
                // as given, empty when omitted.
                string pipeResult = await PipeClient.SendFunctionToPipe("enableSecureFolder", new string[] { enable.ToString(), password });

                if (pipeResult != "pipe_closed")
                {
                    dynamic response = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(pipeResult);
                    return response.Result;
                }
            }

            if (!ElevatedPrivileges.GotAdminPermissions())
                return -2;

            return await Task.Run(() => SecureFolderFunctions.enableSecureFolder(enable, password));
        }

        /// <summary>
        /// Checks if Secure Folder is Mounted
        /// </summary>
        public async Task<bool> checkIfSecureFolderMounted()
        {
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                string pipeResult = await PipeClient.SendFunctionToPipe("isAttached", new string[] { });

                if (pipeResult != "pipe_closed")
                {
                    // The pipe reply must be "True" or "False" in any letter case, with optional
                    // surrounding whitespace; Boolean.Parse throws on anything else.
                    return Boolean.Parse(pipeResult);
                }
            }

            return await Task.Run(() => SecureFolderCore.isAttached());
        }

        /// <summary>
        /// Mounts Secure Folder
        /// </summary>
        public async Task<int> mountSecureFolder(bool mount, string password = "", bool remember = false)
        {
            if (!User.UserStatus.IsLoggedIn)
                return 0;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return 0;

            if (User.UserStatus.Expired)
                return 0;

            if (!ElevatedPrivileges.IsUserAdmin())
            {
                // Same pipe then local pattern as enableSecureFolder, with remember sent as True
                // or False.
                string pipeResult = await PipeClient.SendFunctionToPipe("mountSecureFolder", new string[] { mount.ToString(), password, remember.ToString() });

                if (pipeResult != "pipe_closed")
                {
                    dynamic response = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(pipeResult);
                    return response.Result;
                }
            }

            if (!ElevatedPrivileges.GotAdminPermissions())
                return -2;

            // Unlike enableSecureFolder, the local mount call is awaited directly instead of being
            // wrapped in Task.Run.
            return await SecureFolderFunctions.mountSecureFolder(mount, password, remember);
        }

        /// <summary>
        /// Checks if the Secure Folder has Password
        /// </summary>
        public async Task<bool> checkIfSecureFolderProtected()
        {
            // Reports on the thread pool whether the secure folder has a password set.
            return await Task.Run(() => SecureFolderFunctions.checkProtectionStatus());
        }

        /// <summary>
        /// Validate Secure Folder Password
        /// </summary>
        public async Task<bool> checkSecureFolderPassword()
        {
            return await Task.Run(() => SecureFolderFunctions.checkProtectionPassword());
        }

        /// <summary>
        /// Sets Secure Folder Password
        /// </summary>
        public async Task<bool> setSecureFolderPassword(string password)
        {
            if (!User.UserStatus.IsLoggedIn)
                return false;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return false;

            if (User.UserStatus.Expired)
                return false;

            // Gated like the other secure folder changes, but returning false instead of 0.
            return await Task.Run(() => SecureFolderFunctions.setProtectionPassword(password));
        }

        /// <summary>
        /// Gets the if remember is selected
        /// </summary>
        public async Task<bool> getRememberSecurePassword()
        {
            // Reads the in-memory flag held by SecureFolderData, not the registry value that
            // checkSecureFolderRememberChk reads.
            return await Task.Run(() => SecureFolderData.rememberSecureFolderPassword);
        }

        /// <summary>
        /// Check if remember checkbox is checked (otherwise asks for passwords everytime)
        /// </summary>
        public async Task<bool> checkSecureFolderRememberChk()
        {
            // An absent sfremember value reads as true; only "True" in any letter case counts as
            // checked.
            return await Task.Run(() => Regfunctions.GetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "sfremember")?.Equals("True", StringComparison.OrdinalIgnoreCase) ?? true);
        }

        /// <summary>
        /// Sets the checkbox status for remember secure folder
        /// </summary>
        public async Task setSecureFolderRememberChk(bool enabled)
        {
            // Writes "True" or "False" under sfremember, the value checkSecureFolderRememberChk
            // reads.
            await Task.Run(() =>
                Regfunctions.AddRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "sfremember", string.Format("{0}", enabled))
            );
        }

        /// <summary>
        /// Enables or Disables Secure Folder Protection
        /// </summary>
        public async Task<int> protectSecureFolder(bool protect, string password = "")
        {
            if (!User.UserStatus.IsLoggedIn)
                return 0;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return 0;

            if (User.UserStatus.Expired)
                return 0;

            // Gated like enableSecureFolder, returning 0, but with no pipe or admin step before
            // the local call.
            return await Task.Run(() => SecureFolderFunctions.protectSecureFolder(protect, password));
        }

        /// <summary>
        /// Opens the Secure Folder in Explorer
        /// </summary>
        public async Task openSecureFolder()
        {
            // Opens the folder on the thread pool without any login or licence check.
            await Task.Run(() => { SecureFolderFunctions.openSecureFolder(); });
        }


        /// <summary>
        /// Attempts to establish a ScreenConnect connection
        /// </summary>
        /// <param name="code">4-5 digit code provided by support agent</param>
        public async Task<int> startScreenConnect(string code)
        {
            // Returns the integer status from ScreenConnect for the given code.
            return await ScreenConnect.StartScreenConnect(code);
        }

        /// <summary>
        /// Stops an existing ScreenConnect session
        /// </summary>
        public async Task<bool> stopScreenConnect()
        {
            // Returns the helper's flag for stopping the session.
            return await ScreenConnect.StopScreenConnect();
        }

        public async Task resetIntercom()
        {
        }

        /// <summary>
        /// Reset the customerly variables
        /// </summary>
        public async Task resetCustomerly()
        {
            // Passes true to CustomerlyVarsScript to reset the chat variables.
            CefSettingsCallbacks.CustomerlyVarsScript(true);
        }

        public async Task setSystemScannerCategories(string[] categories)
        {
            if (!User.UserStatus.IsLoggedIn)
                return;

            // Only logged in users can set the categories; there is no licence check.
            SystemCleaner.setCategories(categories);
        }

        public async Task closeToTray()
        {
            // Delegates to the form's MinimizeToTray.
            Program.FrmN.MinimizeToTray();
        }


        public async Task setStopService(bool setStatus)
        {
            // Only stores the flag in JalnoTecData.stopServiceOnExit; nothing acts on it here.
            datalib.JalnoTecData.stopServiceOnExit = setStatus;
        }

        public async Task exitApp(bool exitSvc)
        {
            // The stop message is awaited before the forced exit, so the pipe call finishes before
            // the process ends.
            if(exitSvc)
                await PipeClient.SendMessageToPipe("stop_ig_service", "JalnoTecPipe", 5000);
            ExitApp.ForcefullyExit();
        }

        public async Task<string> loadLastSystemScanHeaders()
        {
            return await Task.Run(() =>
            {
                string directoryPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans");

                if (!Directory.Exists(directoryPath))
                    return null;

                // The newest report by creation time is chosen; an existing but empty folder also
                // yields null.
                var binFiles = Directory.EnumerateFiles(directoryPath);
                var fileInfos = binFiles.Select(file => new FileInfo(file));
                var mostRecentFile = fileInfos.OrderByDescending(f => f.CreationTime).FirstOrDefault();

                if (mostRecentFile != null)
                {
                    string backupData = FileWriteRead.ReadFromFile(mostRecentFile.FullName);

                    // Invalid JSON makes JObject.Parse throw out of the awaited task; fields are
                    // turned into strings, so a numeric itemsFound of 5 is sent as "5", and the
                    // file name is added to the result.
                    JObject report = JObject.Parse(backupData);
                    string date = report["date"]?.ToString();
                    string scantime = report["scantime"]?.ToString();
                    string itemsFound = report["itemsFound"]?.ToString();
                    string itemsCleaned = report["itemsCleaned"]?.ToString();
                    string itemsSkipped = report["itemsSkipped"]?.ToString();
                    string totalSize = report["totalSize"]?.ToString();

                    // Serialize the object to JSON
                    return JsonConvert.SerializeObject(new
                    {
                        date = date,
                        scantime = scantime,
                        itemsFound = itemsFound,
                        itemsCleaned = itemsCleaned,
                        itemsSkipped = itemsSkipped,
                        totalSize = totalSize,
                        logFile = mostRecentFile.Name
                    });
                }
                else
                    return null;
            });
        }

        public async Task<string> loadSystemScan(string logFile = "")
        {
            // Delegates to SystemCleaner.getLogfile; an empty logFile is passed through as is.
            return await SystemCleaner.getLogfile(logFile);
        }

        public async Task<string> loadAllSystemScansFileNames()
        {
            return await Task.Run(() =>
            {
                string directoryPath = Path.Combine(datalib.JalnoTecData.IGDataFolder, "SystemScans");

                if (!Directory.Exists(directoryPath))
                    return null;

                var binFiles = Directory.EnumerateFiles(directoryPath);
                var fileInfos = binFiles.Select(file => new FileInfo(file));
                // Only files created within the last 14 days are listed, newest first, as full
                // paths in a JSON array; an empty folder gives "[]" and a missing folder gives
                // null.
                var lastFourteenDays = DateTime.Now.AddDays(-14);
                    
                var mostRecentFiles = fileInfos
                    .Where(f => f.CreationTime >= lastFourteenDays)
                    .OrderByDescending(f => f.CreationTime);

                List<string> result = new List<string>();
                foreach (var file in mostRecentFiles)
                {
                    result.Add(file.FullName);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            });
        }

        public async Task<string> loadSystemScanReportHeaders(string logFile)
        {
            return await Task.Run(() =>
            {
                // Expects a full path such as those listed by loadAllSystemScansFileNames; a
                // missing file gives null.
                if (!File.Exists(logFile))
                    return null;

                string backupData = FileWriteRead.ReadFromFile(logFile);

                JObject report = JObject.Parse(backupData);
                string date = report["date"]?.ToString();
                string scantime = report["scantime"]?.ToString();
                // Counts stay JTokens, so they keep their JSON type: itemsFound 5 is sent as 5,
                // not "5" as in loadLastSystemScanHeaders, and absent fields serialize as null.
                JToken itemsFound = report["itemsFound"];
                JToken itemsCleaned = report["itemsCleaned"];
                JToken itemsSkipped = report["itemsSkipped"];
                JToken totalSize = report["totalSize"];

                // Serialize the object to JSON
                return JsonConvert.SerializeObject(new
                {
                    date = date,
                    scantime = scantime,
                    itemsFound = itemsFound,
                    itemsCleaned = itemsCleaned,
                    itemsSkipped = itemsSkipped,
                    totalSize = totalSize
                });
            });
        }

        /// <summary>
        /// Deletes a system scan report from the user's device
        /// </summary>
        public async Task<bool> deleteSystemScanReport(string logName)
        {
            // A file that is already gone counts as deleted and returns true without starting a
            // task.
            if (!File.Exists(logName))
                return true;

            return await Task.Run(() =>
            {
                // File.Delete throws on a file it cannot remove, and that exception reaches the
                // caller; the existence check afterwards confirms removal.
                File.Delete(logName);
                if (File.Exists(logName))
                    return false;

                return true;
            });
        }

        public async Task<bool> cleanFile(string filePath)
        {
            // Only logged in users may clean; there is no licence check.
            if (!User.UserStatus.IsLoggedIn)
                return false;

            return await SystemCleaner.CleanFile(filePath);
        }

        public async Task updateLogFile(string logPath, int itemsCleaned, int itemsSkipped, int itemsFailed, long sizeCleaned, string fileStatusesJson)
        {
            try
            {
                // Log the values
                Console.WriteLine("Log Path: " + logPath);
                Console.WriteLine($"Items Cleaned: {itemsCleaned}");
                Console.WriteLine($"Items Skipped: {itemsSkipped}");
                Console.WriteLine($"Items Failed: {itemsFailed}");
                Console.WriteLine($"Size Cleaned: {sizeCleaned}");

                // Deserialize the JSON data into a List of Dictionaries
                List<Dictionary<string, string>> fileStatuses = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(fileStatusesJson);

                // The page sends file statuses as a JSON array of string maps, which is
                // deserialized before the cleaner updates the log at logPath.
                await SystemCleaner.updateLogFile(logPath, itemsCleaned, itemsSkipped, itemsFailed, sizeCleaned, fileStatuses);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in updateLogFile: {ex.Message}");
                // The error is printed and rethrown to the caller.
                throw;
            }

            
        }

        public async Task stopScanning()
        {
            // Signals SystemCleaner to stop the running scan.
            SystemCleaner.StopScanning();
        }

        public async Task<string> loadAllSystemScanTasks()
        {
            // Returns SystemCleaner's list of scheduled scan tasks, with no gate.
            return await SystemCleaner.LoadAllSystemScanTasks();
        }

        public async Task<bool> isAllowedNewSystemTask()
        {
            if (!User.UserStatus.IsLoggedIn)
                return false;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return false;

            if (User.UserStatus.Expired)
                return false;

            // Premium gate first, then SystemCleaner decides whether another scheduled task is
            // allowed.
            return await SystemCleaner.IsAllowedNewSystemTask();
        }

        public async Task<bool> createNewSystemTask(string frecuency, string onday, string tasktime, string scantype, string autoclean)
        {
            if (!User.UserStatus.IsLoggedIn)
                return false;

            if (User.UserDeviceLicenceInfo.Access == "FREE")
                return false;

            if (User.UserStatus.Expired)
                return false;

            // The schedule fields pass through as the strings the page sent.
            return await SystemCleaner.CreateNewSystemTask(frecuency, onday, tasktime, scantype, autoclean);
        }

        public async Task<bool> deleteSystemTask(string taskId)
        {
            // Deletion is not gated; returns SystemCleaner's result for the id.
            return await SystemCleaner.DeleteSystemTask(taskId);
        }


        public async Task showDevTools()
        {
            // Dev tools open only when Env.debugConsole is set; otherwise the call does nothing.
            if (Env.debugConsole)
                CefSettingsCallbacks.cefMain.ShowDevTools();
        }

        public async Task<string> chatSecureToken()
        {
            string response = await ChatHelper.ChatSecureToken();
            // "-1" and "-2" call the page's chatError with the code and "-3" calls chatReload; in
            // every case the raw response is also returned.
            if (response == "-1" || response == "-2")
            {
                string script = $"chatError('{response}');";
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(script);
            }
            if (response == "-3")
            {
                string script = $"chatReload();";
                await CefSettingsCallbacks.cefMain.EvaluateScriptAsync(script);
            }
            return response;
        }

        public void showWindow()
        {
            // With popups disabled the window is neither restored nor raised.
            if (datalib.InitializedForms.disablePopups)
                return;

            if (Program.FrmN.WindowState == FormWindowState.Minimized)
            {
                // Run the form activation in a background task to avoid blocking the UI thread
                Task.Run(() =>
                {
                    Program.FrmN.Invoke((MethodInvoker)delegate
                    {
                        // Opacity 0 hides the form while it is restored, refocused and repainted
                        // together with the browser; Opacity 1 shows it again at the end.
                        Program.FrmN.Opacity = 0;
                        Program.FrmN.WindowState = FormWindowState.Normal;
                        Program.FrmN.BringToFront();
                        Program.FrmN.Focus();
                        Program.FrmN.Invalidate();
                        Program.FrmN.Refresh();

                        CefSettingsCallbacks.cefMain.BringToFront();
                        CefSettingsCallbacks.cefMain.Focus();
                        CefSettingsCallbacks.cefMain.Invalidate();

                        Program.FrmN.Opacity = 1;
                    });
                });
            }
            else
            {
                // The page calls on its own thread, so the form is changed on the UI thread.
                Program.FrmN.Invoke((MethodInvoker)delegate
                {
                    // Setting TopMost on and back off raises the form above other windows without
                    // leaving it always on top.
                    Program.FrmN.TopMost = true;
                    Program.FrmN.BringToFront();

                    Program.FrmN.TopMost = false;
                });
            }
        }


        /// <summary>
        /// Conversation ids already announced by this instance; ids are only added, so each id
        /// opens the chat at most once per instance.
        /// </summary>
        HashSet<int> conversationIds = new HashSet<int>();

        public void checkConversations(int convId, string message, string userId)
        {
            // A known conversation shows a toast when minimized or else raises the window; a new
            // one restores the window, opens the chat in the page and records the id.
            if (conversationIds.Contains(convId))
            {
                if (Program.FrmN.WindowState == FormWindowState.Minimized)
                {
                    string plainMessage = Regex.Replace(message, "(?i)<(br\\s*/?|/p\\s*)>", "\n");
                    plainMessage = Regex.Replace(plainMessage, "<.*?>", String.Empty);
                    // showToast strips tags again and applies its own snooze and disable rules;
                    // its focus check passes here because the form is minimized.
                    showToast("New Support Chat Message", plainMessage, 1);
                }
                else
                {
                    Program.FrmN.TopMost = true;
                    Program.FrmN.BringToFront();
                    Program.FrmN.TopMost = false;
                }
            }
            else
            {
                showWindow();
                CefSettingsCallbacks.cefMain.EvaluateScriptAsync("customerly.open()");
                // The id is recorded after the chat opens, so later messages in the same
                // conversation take the toast or raise path.
                conversationIds.Add(convId);
            }
        }

        public async Task openAgentChat()
        {
            // Delegates to CefSettingsCallbacks.newSupportChat.
            await CefSettingsCallbacks.newSupportChat();
        }

        public async Task openCalculator()
        {
            // Starts calc through ProcessUtil with the given flags; nothing is returned to the
            // page.
            ProcessUtil.ExecuteProcess("calc", "", false, true, false);
        }

        public void restartApp()
        {
            // Delegates to ElevatedPrivileges.RestartAsAdmin.
            ElevatedPrivileges.RestartAsAdmin();
        }

        public async Task<bool> popupsDisabled()
        {
            // Returns the same disablePopups flag that showWindow checks.
            return datalib.InitializedForms.disablePopups;
        }

        public async Task<string> loadingError()
        {
            string errorCode = datalib.InitializedForms.fallbackError;
            dynamic settingsObj = JsonConvert.DeserializeObject<dynamic>(await Settings.readSettings());
            // Joins the settings' LanguageCode and the fallback error with "::": LanguageCode en
            // and error E1 give "en::E1"; the settings text must be JSON for this to work.
            return (string)settingsObj.LanguageCode + "::" + errorCode;
        }

        public async Task reloadIG()
        {
            // The fallback flag is cleared before the web UI reloads.
            datalib.InitializedForms.infallbackHtml = false;
            await CefSettingsCallbacks.cefMain.LoadUrlAsync(datalib.Env.ActiveWebUIUrl);
        }

        public async Task<string> getLocale()
        {
            // Two letter code of the current culture, for example "en" for English.
            return System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        }

        public async Task<string> getDeviceID()
        {
            // Returns the device id from the current licence info, with no login check.
            return User.UserDeviceLicenceInfo.DeviceID;
        }

        public void paymentSuccess()
        {
        }

        public void paymentFailed()
        {
        }
    }
}
