/*
 * Validates registration form input and sends the account, password-reset, device-registration and
 * licence-activation requests to the active API. Each request method builds a string dictionary of
 * form fields and logs a copy through MaskSecrets with the secret values hidden. It then posts the
 * fields with HttpLoader, and three of the methods replace a response that carries a token with
 * the result of Validator.VerifySecureToken. State is shared through UserDeviceLicenceInfo and
 * JalnoTecData: registerDevice stores the device ID that addLicence sends, and ResetPassword reads
 * an email and code that must be set before it runs. Failures are returned as strings rather than
 * thrown, except in addLicence, which has no catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using registrylib;
using logmanager;
using datalib;
using httplib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Custom;
using cipherlib;
using static SessionManager.enums.User;

namespace SessionManager
{
    public static class RegisterHelper
    {
        /// <summary>
        /// Needs one or more digits and nothing else, so "0123" passes while "" and "12a" fail; in
        /// .NET, \d also matches non-ASCII Unicode digits.
        /// </summary>
        public static bool IsValidNumber(string input)
        {
            var regex = new System.Text.RegularExpressions.Regex(@"^\d+$");
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Shared by every caller and written only when a check fails, so it describes the input
        /// only right after IsValidPassword returns false.
        /// </summary>
        public static string ValidPasswordError { get; set; } = "";
        /// <summary>
        /// Checks run in a fixed order (lowercase, uppercase, digit, length) and the first failure
        /// sets the message, so "abc" reports the uppercase rule and "Abc1" reports the length
        /// rule.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            
        // The character classes are ASCII only, so accented letters do not meet the lowercase or
        // uppercase rule.
        if (!System.Text.RegularExpressions.Regex.IsMatch(password, @"[a-z]"))
        {
            ValidPasswordError = "Password must contain at least one lowercase letter.";
            return false;
        }

        // Check for at least one uppercase letter
        if (!System.Text.RegularExpressions.Regex.IsMatch(password, @"[A-Z]"))
            {
                ValidPasswordError = "Password must contain at least one uppercase letter.";
                return false;
        }

        // Check for at least one digit
        if (!System.Text.RegularExpressions.Regex.IsMatch(password, @"\d"))
            {
                ValidPasswordError = "Password must contain at least one number.";
                return false;
        }

                // Check for minimum length of 8 characters
                if (password.Length < 8)
            {
                // Length is tested last, so a short password that also lacks a letter class gets
                // the letter message first.
                ValidPasswordError = "Password must be at least 8 characters long.";
                return false;
        }
            
            // If all checks passed, return true
            return true;
        }
        public static bool isValidEmail(string email)
        {

            return System.Text.RegularExpressions.Regex.IsMatch(email, @"^[a-zA-Z0-9._-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,14}$");
        }
        public static bool isValidName(string name)
        {
            // Only ASCII letters, dots and spaces are accepted, so names with hyphens, apostrophes
            // or accents fail, and so does an empty string.
            return System.Text.RegularExpressions.Regex.IsMatch(name, @"^[a-zA-Z. ]+$");
        }

        /// <summary>
        /// Returns indented JSON for logging only; the request itself still sends the real values.
        /// </summary>
        private static string MaskSecrets(Dictionary<string, string> postparams)
        {
            // Copies the dictionary so that masking does not change the fields that are posted
            // afterwards.
            var masked = new Dictionary<string, string>(postparams);
            // Keys that are absent are skipped, so registerDevice, which sends no password or
            // code, has only api_key and licence_key masked.
            foreach (var key in new[] { "password", "api_key", "code", "licence_key" })
            {
                if (masked.ContainsKey(key))
                {
                    masked[key] = "***";
                }
            }
            return JsonConvert.SerializeObject(masked, Formatting.Indented);
        }


        /// <summary>
        /// Posts a new account to /register with patch "0" and returns the server's reply, or the
        /// token check's result, as a string.
        /// </summary>
        public static async Task<string> RegisterAccount(string name, string email, string phone, string password, string country, string birthdate, string chatid, string verificationCode, string driveserial, string windowsguid)
        {
            try
            {
                // The device ID is whatever UserDeviceLicenceInfo holds when this is called;
                // registerDevice is the method in this class that stores it.
                string deviceId = UserDeviceLicenceInfo.DeviceID;
                var postparams = new Dictionary<string, string>()
                {
                    { "email" , email},
                    { "device_id", deviceId },
                    { "driveserial", driveserial },
                    { "windowsguid", windowsguid },
                    { "client", Custom.Data.Client },
                    { "name", name},
                    { "password", password},
                    { "birthdate", birthdate},
                    { "country", country},
                    { "chatid", chatid},
                    { "code", verificationCode},
                    { "patch", "0"},
                    { "api_key", Validator.CopyMemoryData()}
            };
            // The phone number is optional, and the telephone field is sent only when it is
            // non-empty.
            if(!String.IsNullOrEmpty(phone))
            {
                postparams.Add("telephone", phone);
            }
            string logsString = MaskSecrets(postparams);
            Logfunctions.Log($"INFO", $"POST Params sent to /register: {logsString}");
            // The password goes out exactly as passed in; ResetPassword, by contrast, hashes it
            // before sending.
            var responseString = await HttpLoader.HttpPostRequest($"{Env.ActiveAPIUrl}/register", postparams);

            // The response is read dynamically, so a body that is not a JSON object, or that has
            // no token member, is handled by the catch or skips the token step.
            var jsonResponse = JsonConvert.DeserializeObject<dynamic>(responseString);
            if (jsonResponse.token != null)
            {
            string token = jsonResponse.token.ToString().Trim();
                // When a token is present, the string returned to the caller is the verifier's
                // output, not the raw server body.
                responseString = await Validator.VerifySecureToken(token);
            }
            Logfunctions.Log($"INFO", "Register Account Response from Server");
            Logfunctions.Log($"INFO", $"{responseString}");
            // Sets the Register flag under the application's CurrentUser key after any reply that
            // parsed without throwing, whatever status the server returned.
            Regfunctions.AddRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, @"SOFTWARE\ValneLin JalnoTec", "Register", "1", RegistryView.Default);
            
                return responseString;
            }
            catch (Exception ex)
            {
                // Any exception becomes a JSON object with a single error field holding the
                // exception message, so callers always receive a string.
                var response = new
                {
                    error = ex.Message
                };
                Logfunctions.Log($"ERROR", $"Error in RegisterAccount: {ex.Message}");
                return JsonConvert.SerializeObject(response);
            }

        }

        /// <summary>
        /// Sends a new password for the account whose email and code are already in JalnoTecData;
        /// no registry value is written here.
        /// </summary>
        public static async Task<string> ResetPassword(string password)
        {
            try
            {
                // The password is hashed twice, first by Hash.ComputeSha256Hash and then by
                // PasswordSecurity.HashPassword, and only the second result is sent.
                var sha256password = Hash.ComputeSha256Hash(password);
                string hashedPassword = PasswordSecurity.HashPassword(sha256password);
                // An empty result from either hash step stops the reset with code 9400 before any
                // request is made.
                if (sha256password == "" || hashedPassword == "")
                {
                    return await ServerResponder.ReplyToServer("error", "unsafe password", 9400, "");
                }
                // The email and verification code come from JalnoTecData, so the reset flow
                // must set them before this is called. patch "1" marks this as a reset on
                // /register.
                var postparams = new Dictionary<string, string>()
                {
                    { "email" , JalnoTecData.resetemail},
                    { "client", Custom.Data.Client },
                    { "password", hashedPassword},
                    { "patch", "1"},
                    { "code", JalnoTecData.verificationcode},
                    { "api_key", Validator.CopyMemoryData()}
            };
                string logsString = MaskSecrets(postparams);
                Logfunctions.Log($"INFO", $"POST Params sent to /register (reset): {logsString}");
                var responseString = await HttpLoader.HttpPostRequest($"{Env.ActiveAPIUrl}/register", postparams);

                var jsonResponse = JsonConvert.DeserializeObject<dynamic>(responseString);
                if (jsonResponse.token != null)
                {
                    string token = jsonResponse.token.ToString().Trim();
                    responseString = await Validator.VerifySecureToken(token);
                }
                Logfunctions.Log($"INFO", "Reset Password Response from Server");
                Logfunctions.Log($"INFO", $"{responseString}");
                // Returns the verified token result when a token came back, otherwise the raw
                // reply.
                return responseString;
            }
            catch (Exception ex)
            {
                var response = new
                {
                    error = ex.Message
                };
                Logfunctions.Log($"ERROR", $"Error in ResetPassword: {ex.Message}");
                return JsonConvert.SerializeObject(response);
            }

        }

        /// <summary>
        /// Registers this computer at /mydevice and, on success, stores the returned device ID in
        /// memory and on disk, then starts the pinger.
        /// </summary>
        public static async Task<string> registerDevice(string licencekey)
{
    try
    {
        // With no signed-in account, a fixed placeholder address is sent instead.
        string email = UserDeviceLicenceInfo.Email;
        if (email == null)
        {
            email = "noaccount@noaccount.com";
        }

        // computer_name joins machine and user names with a slash, for example "PC01/user1".
        var postparams = new Dictionary<string, string>()
        {
            { "action", "POST" },
            { "client", Custom.Data.Client },
            { "licence_key", licencekey },
            { "email", email },
            { "device_language", ComputerData.deviceLanguage },
            { "domain", ComputerData.connectedADDomain },
            { "ig_version", JalnoTecData.IGversion },
            { "computer_name", $"{ComputerData.ComputerName}/{Environment.UserName}" },
            { "operating_system", ComputerData.CurrentOS },
            { "cpu", ComputerData.systemCPU },
            { "memory", ComputerData.systemMemoryGB },
            { "model", ComputerData.systemModel },
            { "manufacturer", ComputerData.systemManifacturer },
            { "api_key", Validator.CopyMemoryData() },
            { "timestamp", Validator.GetUnixTimestamp().ToString() }
        };
        // Serialize the parameters to JSON for better debugging
        string logsString = MaskSecrets(postparams);
        Logfunctions.Log($"DEBUG", $"POST Params sent: {logsString}");
        // JObject.Parse below throws on a reply that is not a JSON object, and that exception
        // leads to code 8004.
        var responseString = await HttpLoader.HttpPostRequest($"{Env.ActiveAPIUrl}/mydevice", postparams);

        var jsonResponse = JsonConvert.DeserializeObject<dynamic>(responseString);
        // Token replies are verified first, so all of the status checks that follow read the
        // verifier's output.
        if (jsonResponse.token != null)
        {
            Logfunctions.Log($"ERROR", "JWT Register Device Response from Server");
            Logfunctions.Log($"ERROR", $"{responseString}");
            string token = jsonResponse.token.ToString().Trim();
            responseString = await Validator.VerifySecureToken(token);
        }
        Logfunctions.Log($"ERROR", "Register Device Response from Server");
        Logfunctions.Log($"ERROR", $"{responseString}");
        
        JObject jsonObj = JObject.Parse(responseString);
        // A missing code or timestamp becomes 0, so those fields alone never cause a failure.
        ServerResponse response = new ServerResponse
        {
            Status = jsonObj["status"]?.ToString(),
            Message = jsonObj["message"]?.ToString(),
            Code = jsonObj["code"]?.Value<int>() ?? 0,
            timestamp = jsonObj["timestamp"]?.Value<long>() ?? 0
        };
        // Code 505 is tested before status, so it wins even when status is empty.
        if(response.Code == 505)
        {
                    return await ServerResponder.ReplyToServer("error", "Only Secured connections are allowed", 505, null);
        }
        if (string.IsNullOrEmpty(response.Status)) {
                    return await ServerResponder.ReplyToServer("error", "No response returned from server", 8000, null);
                }
         
        // A server error is reported with a fixed message and code 8001; the server's own message
        // is not passed on.
        if (response.Status == "error")
            {
                    return await ServerResponder.ReplyToServer("error", "unexpected device register error", 8001, null);
                    
            }          
        // Chack if we have a device ID
         if (jsonObj["data"] is JToken dataObject)
                    {
            // CurrentDeviceInfo must be a JSON object; a missing key, null or an array returns
            // 8005.
            if (dataObject["CurrentDeviceInfo"] is JToken deviceInfoToken && deviceInfoToken.Type == JTokenType.Object)
                        {
                DeviceInfo currentDevice = deviceInfoToken.ToObject<DeviceInfo>();
                            if (currentDevice != null)
                            {
                                // The in-memory ID and date are set before saving, so they stay
                                // updated even when saving later fails with 8003.
                                UserDeviceLicenceInfo.DeviceID = currentDevice.device_id;
                                UserDeviceLicenceInfo.DeviceDateRegistered = currentDevice.registration_date;
                                string deviceidpath = Path.Combine(JalnoTecData.IGCommonDataFolder, "Device.conf");
                                try
                                {
                                    // A write failure is only logged here, and the File.Exists
                                    // check below decides whether the registry fallback runs.
                                    System.IO.File.WriteAllText(deviceidpath, currentDevice.device_id);
                                }
                                catch (Exception ex)
                                {
                                    Logfunctions.Log("ERROR", "Could not write Device.conf: " + ex.Message);
                                }
                                if (!System.IO.File.Exists(deviceidpath))
                                {
                                    Logfunctions.Log($"ERROR", $"Failed to save Device ID to configuration, will try to save to registry: '{currentDevice.device_id}'");
                                    // The fallback writes DeviceID to the 64-bit registry view,
                                    // while RegisterAccount writes its flag with the default view.
                                    if (!Regfunctions.AddRegistryValue(RegistryHive.CurrentUser, @"SOFTWARE\ValneLin JalnoTec", "DeviceID", currentDevice.device_id, RegistryView.Registry64))
                                    {
                                        Logfunctions.Log($"ERROR", $"Failed to save Device ID to registry, will try to save to localStorage when in App: '{currentDevice.device_id}'");
                                        // Code 8003 is returned only when both the file and the
                                        // registry saves have failed.
                                        return await ServerResponder.ReplyToServer("error", "Could not save Device ID", 8003, null);
                                    }
                                }

                            }
                            else
                            {
                                Logfunctions.Log("ERROR", "CurrentDeviceInfo is null after deserialization");
                                return await ServerResponder.ReplyToServer("error", "Device info not available", 8005, null);
                            }
                        }
                        else
                        {
                            Logfunctions.Log($"ERROR", "CurrentDeviceInfo is not a valid object in the response");
                            return await ServerResponder.ReplyToServer("error", "Device info not available", 8005, null);
                        }
                        
            }
                    else
                    {
                        Logfunctions.Log($"ERROR", "Data section not found in response");
                        return await ServerResponder.ReplyToServer("error", "Invalid server response", 8006, null);
                    }

                    // The pinger is started only after the ID has been saved; if starting it
                    // throws, the caller gets 8004 instead of the reply.
                    await Pinger.StartPingServer();
                    return responseString;
                
                
                
            }
            catch (Exception ex)
            {
                
                // The stack trace and any inner exception are logged at DEBUG level, but the
                // caller receives only the generic 8004 reply.
                Logfunctions.Log($"ERROR", $"Error in registerDevice: {ex.Message}");
                Logfunctions.Log($"DEBUG", $"Stack Trace: {ex.StackTrace}");
                if (ex.InnerException != null)
                {
                    Logfunctions.Log($"DEBUG", $"Inner Exception: {ex.InnerException.Message}");
                    Logfunctions.Log($"DEBUG", $"Inner Exception Stack Trace: {ex.InnerException.StackTrace}");
                }
        return await ServerResponder.ReplyToServer("error", "A critical error occurred during device registration", 8004, null);
            }
    }



        /// <summary>
        /// Activates a licence for the stored device ID at /mydevice, with no token verification,
        /// and lets exceptions propagate to the caller.
        /// </summary>
        public static async Task<string> addLicence(string licencekey, string email)
        {
            var postparams = new Dictionary<string, string>()
            {
                { "action", "ACTIVATE"},
                { "client", Custom.Data.Client },
                { "device_id", UserDeviceLicenceInfo.DeviceID },
                { "licence_key", licencekey},
                { "email", email},
                { "api_key", Validator.CopyMemoryData() },
                { "timestamp", Validator.GetUnixTimestamp().ToString() }
            };
            string logsString = MaskSecrets(postparams);
            Logfunctions.Log($"INFO", $"POST Params sent to /mydevice (activate): {logsString}");
            var responseString = await HttpLoader.HttpPostRequest($"{Env.ActiveAPIUrl}/mydevice", postparams);

            Logfunctions.Log($"INFO", $"AddLicence Function:");
            Logfunctions.Log($"INFO", $"{responseString}");

        ServerResponse response = new ServerResponse();
        // An empty reply is not deserialized, so the default ServerResponse is checked instead.
        if (!string.IsNullOrEmpty(responseString))
        {
                response = JsonConvert.DeserializeObject<ServerResponse>(responseString);
        }
        // The null-conditional keeps this check from throwing when deserialization produced null,
        // for example from a JSON "null" body.
        if (response?.Code == 505)
        {
            return await ServerResponder.ReplyToServer("error", "Only Secured connections are allowed", 505, null);
        }
        // A null ServerResponse, which deserializing the literal null gives, returns code 8000.
        if (response == null)
        {
            return await ServerResponder.ReplyToServer("error", "unexpected error (add licence)", 8000, null);
        }
            // Every other reply, including an error status other than 505, is returned raw for the
            // caller to inspect.
            return responseString;
        }
    }
}
