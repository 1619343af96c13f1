/*
 * Signs a user in, either against the "/login" endpoint with credentials or with a token already
 * held, and copies the returned account, device and licence data into the static User state that
 * GetUserInfo later reports. LoginUser posts the hashed credentials and passes the returned token
 * to Validator.VerifySecureToken. It rejects a decoded payload whose timestamp fails a 60-second
 * check, then hands the decoded JSON to loginLogic. loginLogic turns server error codes into
 * replies and verification-code requests, fills User.UserDeviceLicenceInfo and marks the user
 * logged in. ResetUserVariables clears those fields back to empty or FREE defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionManager.enums;
using registrylib;
using Microsoft.Win32;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using SessionManager;
using Newtonsoft.Json.Serialization;
using cipherlib;
using logmanager;
using System.Windows;

namespace SessionManager
{
    public static class LoginHelper
    {
        /// <summary>
        /// Takes the credential path when jwttoken is empty, and otherwise re-validates the given
        /// token without contacting "/login". Either way an error reply is returned unchanged, and
        /// success returns the full GetUserInfo JSON. skipverification is sent as the
        /// "verification" field.
        /// </summary>
        public static async Task<string> LoginUser(string username, string password, string lang, string skipverification = "0", string jwttoken = "")
        {
            string responseString;
            if (jwttoken == "") {
                // Only null counts as missing here; empty strings still go on to be hashed and
                // posted.
                if (username == null || password == null)
                {
                    return JsonConvert.SerializeObject(new { status = "error", error = "No credentials passed" });
                }
                
                // The server receives only the SHA-256 hash of the password, never the plain text.
                var hashedpassword = Hash.ComputeSha256Hash(password);
                var machineid = Hash.ComputeSha256Hash((datalib.ComputerData.ComputerName + httplib.NetInfo.GetMacAddress()));
                //Trying to get the saved deviceid. It is ok to get empty value, it means there is not deviceid set
                var regDevice = registrylib.Regfunctions.GetRegistryValue(RegistryHive.CurrentUser, "SOFTWARE\\ValneLin JalnoTec", "DeviceID", RegistryView.Default);
                // An empty or missing registry value leaves the DeviceID already held in User
                // state as it is.
                if (!string.IsNullOrEmpty(regDevice))
                {
                    User.UserDeviceLicenceInfo.DeviceID = regDevice;
                }
                var requestParams = new Dictionary<string, string>
                {
                    { "email", username},
                    { "device_id", User.UserDeviceLicenceInfo.DeviceID},
                    { "client", Custom.Data.Client},
                    { "verification", skipverification},
                    { "password", hashedpassword},
                    { "api_key", Validator.CopyMemoryData()},
                    { "timestamp", Validator.GetUnixTimestamp().ToString() }
                };
                var result = await httplib.HttpLoader.HttpPostRequest(datalib.Env.ActiveAPIUrl + "/login", requestParams);
                
                Console.WriteLine("Login URL: " + datalib.Env.ActiveAPIUrl + "/login");
                // The logged copy of the posted fields leaves out password and api_key.
                Console.WriteLine("Post Values: " + JsonConvert.SerializeObject(requestParams.Where(p => p.Key != "password" && p.Key != "api_key").ToDictionary(p => p.Key, p => p.Value)));
                Console.WriteLine(result);
                //Get data from server
                var serverResponse = JsonConvert.DeserializeObject<dynamic>(result ?? "");
                string token = serverResponse?.token;
                if (string.IsNullOrWhiteSpace(token))
                {
                    return await ServerResponder.ReplyToServer("error", "No response returned from server", 8000, null);
                }
                token = token.Trim();
                //Trying to dissect the hmac and encrpyted string
                result = await Validator.VerifySecureToken(token);
                
                logmanager.Logfunctions.Log("INFO", "Login Response from Server", ConsoleColor.White);
                logmanager.Logfunctions.Log("INFO", result, ConsoleColor.White);
                // A payload whose timestamp fails the 60-second check yields error 9001, and
                // loginLogic is not called.
                if (!IsPayloadFresh(result))
                {
                    responseString = await ServerResponder.ReplyToServer("error", "The payload was too old, possible replay attack mitigated", 9001);
                }
                else
                {
                    responseString = await loginLogic(result, username, token, lang);
                }

            }
            else
            {
                // This token path skips IsPayloadFresh, and loginLogic's own timestamp check never
                // rejects a non-empty token, so no freshness check applies here.
                var result = await Validator.VerifySecureToken(jwttoken);
                responseString = await loginLogic(result, username, jwttoken, lang);


            }
            // Both branches produce JSON with a status field. Anything other than "error" proceeds
            // to the user info reply.
            if (JsonConvert.DeserializeObject<User.ServerResponse>(responseString).Status == "error")
            {
                return responseString;
            }
            
            return await GetUserInfo();
                    

        }
        /// <summary>
        /// A missing timestamp becomes 0 and is judged by IsTimestampValid. Only a payload that
        /// cannot be parsed at all counts as fresh.
        /// </summary>
        private static bool IsPayloadFresh(string payload)
        {
            try
            {
                var timestamp = JObject.Parse(payload)["timestamp"]?.Value<long>() ?? 0;
                return Validator.IsTimestampValid(timestamp, 60);
            }
            catch (Exception)
            {
                // Malformed payloads are reported by loginLogic
                return true;
            }
        }
        /// <summary>
        /// Converts the decoded server JSON into a reply string and, on success, into User state.
        /// Errors return ServerResponder replies, and success returns {status: "success", message:
        /// "Logged In"}, which LoginUser checks by its status field.
        /// </summary>
        public static async Task<string> loginLogic(string responseString, string username, string token, string lang)
        {
            try
            {
                var parsedJson = JObject.Parse(responseString); // Parse the JSON object
                // Missing fields become null, or 0 for code and timestamp, so an absent status
                // falls into the 9000 reply below.
                var data = new User.ServerResponse
                {
                    Status = parsedJson["status"]?.ToString(),
                    Message = parsedJson["message"]?.ToString(),
                    Code = parsedJson["code"]?.Value<int>() ?? 0,
                    timestamp = parsedJson["timestamp"]?.Value<long>() ?? 0,
                    hmac = parsedJson["hmac"]?.ToString()
                };
                //If the data is empty or null, most probably the server did not reply
                    
                if (data == null || string.IsNullOrEmpty(data.Status))
                {
                    return await ServerResponder.ReplyToServer("error", "unexpected error", 9000);
                }
                
                if (data.Code == 505)
                {
                    return await ServerResponder.ReplyToServer("error", "Only Secured connections are allowed", 505);
                }
                // A stale timestamp only fails here when token is empty. Both LoginUser paths pass
                // a non-empty token, so for them this check lets the payload through.
                if (!Validator.IsTimestampValid(data.timestamp, 60))
                {
                    if (string.IsNullOrEmpty(token))
                    {
                        return await ServerResponder.ReplyToServer("error", "The payload was too old, possible replay attack mitigated", 9001);
                    };
                    
                }
                //REST API Server Error responses are handled here
                if (data.Status == "error")
                {
                    // Device is banned, shutdown software
                    if (data.Code == 440011)
                    {
                        logmanager.Logfunctions.Log("ERROR", "This device is blocked, shutting down", ConsoleColor.White);
                        // Exit is requested, but execution continues and the method still returns
                        // the error reply below.
                        System.Windows.Forms.Application.Exit();
                    }
                    // new device, request verification code to be sent
                    if (data.Code == 406)
                    {
                        // Code 406 sends a "device" verification code and 423 an "email" one. Both
                        // still end in the error reply with the server's code, so the caller
                        // learns that verification is pending.
                        VerifyHelper.SendCode(username, "device", lang);
                    }
                    // other device logged into the account, request verification code to be sent
                    if (data.Code == 423)
                    {
                        VerifyHelper.SendCode(username, "email", lang);
                        
                    }
                    
                    // Every error status, including the three codes above, is relayed with the
                    // server's message and code.
                    return await ServerResponder.ReplyToServer("error", data.Message, data.Code);
                }
                else if (data.Message != "Logged In")
                {
                    // A non-error status is accepted only when the message is exactly "Logged In".
                    return await ServerResponder.ReplyToServer("error", "Server returned 200, but message not Logged In. Something went wrong", 9004); ;
                }
                //Logged in
                var responseData = parsedJson["data"];

                // With no data object, the user is still marked logged in and keeps whatever User
                // values were already set.
                if (responseData != null)
                {
                    //Get User Info
                    var userInfoToken = responseData["UserInfo"];
                    // Each section is applied only when it is a JSON object. A missing section
                    // leaves the matching User fields unchanged, apart from licence access, which
                    // falls back to FREE.
                    if (userInfoToken != null && userInfoToken.Type == JTokenType.Object)
                    {
                        User.UserInfo userInfo = userInfoToken.ToObject<User.UserInfo>();
                        if (userInfo != null)
                        {
                            User.UserDeviceLicenceInfo.Email = userInfo.email;
                            User.UserDeviceLicenceInfo.Name = userInfo.name;
                            User.UserDeviceLicenceInfo.Phone = userInfo.telephone;
                            User.UserDeviceLicenceInfo.BirthDate = userInfo.birthdate;
                            User.UserDeviceLicenceInfo.Country = userInfo.country;
                            User.UserDeviceLicenceInfo.UserDateRegistered = userInfo.date_registered;
                            User.UserDeviceLicenceInfo.ChatID = userInfo.chat_id;
                        }
                    }
                    else
                    {
                        Logfunctions.Log("INFO", "No user data available.", ConsoleColor.White);
                    }

                    //Get Device Info
                    var deviceInfoToken = responseData["CurrentDeviceInfo"];
                    if (deviceInfoToken != null && deviceInfoToken.Type == JTokenType.Object)
                    {
                        User.DeviceInfo deviceInfo = deviceInfoToken.ToObject<User.DeviceInfo>();
                        if (deviceInfo != null)
                        {
                            User.UserDeviceLicenceInfo.LicenceKey = deviceInfo.licence_key;
                            User.UserDeviceLicenceInfo.DeviceDateRegistered = deviceInfo.registration_date;
                            User.UserDeviceLicenceInfo.IP = deviceInfo.IP;
                        }
                    }
                    else
                    {
                        Logfunctions.Log("INFO", "No device data available.", ConsoleColor.White);
                    }
                    //Get Licence Info
                    var licenceInfoToken = responseData["CurrentLicenceInfo"];
                    if (licenceInfoToken != null && licenceInfoToken.Type == JTokenType.Object)
                    {
                        User.LicenceInfo licenceInfo = licenceInfoToken.ToObject<User.LicenceInfo>();
                        if (licenceInfo != null)
                        {
                            User.UserDeviceLicenceInfo.ExpiryDate = licenceInfo.expiry;
                            User.UserDeviceLicenceInfo.Access = licenceInfo.access;
                        }
                    }
                    else
                    {
                        Logfunctions.Log("INFO", "No licence data available. Setting FREE parameters", ConsoleColor.White);
                        User.UserDeviceLicenceInfo.Access = "FREE";
                    }
                    //if user logged in in Legion Portable, set access to PRO ignore expiration date
                    if (User.UserStatus.client == "ATC" && User.UserDeviceLicenceInfo.Access == "FREE")
                    {
                        User.UserDeviceLicenceInfo.Access = "PRO";
                        User.UserDeviceLicenceInfo.ExpiryDate = "2034-01-01";
                    }

                    // Expired is recomputed on every login from the final ExpiryDate, so a stale
                    // true from an earlier session is cleared.
                    User.UserStatus.Expired = false;
                    if (!Validator.isLicenceValid(User.UserDeviceLicenceInfo.ExpiryDate))
                    {
                        User.UserStatus.Expired = true;
                    }

                    // Get All Devices Info
                    var allDevicesInfoToken = responseData["AllDeviceInfo"];
                    if (allDevicesInfoToken != null && allDevicesInfoToken.Type == JTokenType.Array)
                    {
                        User.DeviceInfo[] allDevices = allDevicesInfoToken.ToObject<User.DeviceInfo[]>();
                        // Counts are kept as strings, and the arrays are re-serialized so
                        // GetUserInfo can return them as JSON text.
                        User.UserDeviceLicenceInfo.DeviceCount = allDevices.Length.ToString();
                        User.UserDeviceLicenceInfo.AllDeviceInfo = JsonConvert.SerializeObject(allDevices);
                    }
                    else
                    {
                        User.UserDeviceLicenceInfo.DeviceCount = "0";
                        User.UserDeviceLicenceInfo.AllDeviceInfo = "[]";
                    }

                    // Get All Licences Info
                    var allLicencesInfoToken = responseData["AllLicenceInfo"];
                    if (allLicencesInfoToken != null && allLicencesInfoToken.Type == JTokenType.Array)
                    {
                        User.LicenceInfo[] allLicences = allLicencesInfoToken.ToObject<User.LicenceInfo[]>();
                        User.UserDeviceLicenceInfo.LicenceCount = allLicences.Length.ToString();
                        User.UserDeviceLicenceInfo.AllLicenceInfo = JsonConvert.SerializeObject(allLicences);
                    }
                    else
                    {
                        User.UserDeviceLicenceInfo.LicenceCount = "0";
                        User.UserDeviceLicenceInfo.AllLicenceInfo = "[]";
                    }
                }
                User.UserStatus.IsLoggedIn = true;
                // The token stored here is what ChatHelper.ChatSecureToken hands out later.
                User.UserStatus.jwt = token;
                return JsonConvert.SerializeObject(new { status = "success", message = "Logged In" });
            }
            catch(Exception ex)
            {
                // Any exception, including a malformed payload from IsPayloadFresh, ends in the
                // generic error reply below.
                Logfunctions.Log("ERROR", "Error in LoginUser: " + ex.Message, ConsoleColor.White);
            }
            return JsonConvert.SerializeObject(new { status = "error", message = "Error in LoginUser" });
        }
        /// <summary>
        /// Builds a snapshot of the static User state plus the local computer data. It includes the
        /// jwt and reports "success" even when no one is logged in.
        /// </summary>
        public static async Task<string> GetUserInfo()
        {
            return JsonConvert.SerializeObject(
                            new
                            {
                                status = "success",
                                isLoggedIn = User.UserStatus.IsLoggedIn,
                                name = User.UserDeviceLicenceInfo.Name,
                                email = User.UserDeviceLicenceInfo.Email,
                                birthdate = User.UserDeviceLicenceInfo.BirthDate,
                                telephone = User.UserDeviceLicenceInfo.Phone,
                                date_registered = User.UserDeviceLicenceInfo.UserDateRegistered,
                                country = User.UserDeviceLicenceInfo.Country,
                                licence_key = User.UserDeviceLicenceInfo.LicenceKey,
                                applicable_access = User.UserDeviceLicenceInfo.Access,
                                expiry_date = User.UserDeviceLicenceInfo.ExpiryDate,
                                device_id = User.UserDeviceLicenceInfo.DeviceID,
                                computer_name = datalib.ComputerData.ComputerName,
                                os = datalib.ComputerData.CurrentOS,
                                av = datalib.ComputerData.InstalledAntivirus,
                                ip = User.UserDeviceLicenceInfo.IP,
                                device_registration_date = User.UserDeviceLicenceInfo.DeviceDateRegistered,
                                device_count = User.UserDeviceLicenceInfo.DeviceCount,
                                device_list = User.UserDeviceLicenceInfo.AllDeviceInfo,
                                licence_count = User.UserDeviceLicenceInfo.LicenceCount,
                                licence_list = User.UserDeviceLicenceInfo.AllLicenceInfo,
                                jwt = User.UserStatus.jwt,
                                client = User.UserStatus.client,
                                expired = User.UserStatus.Expired
                            });
        }
        /// <summary>
        /// Clears account, licence and device fields after logout. DeviceID, client and Expired are
        /// not touched, so the next login reuses the stored DeviceID.
        /// </summary>
        public static async Task ResetUserVariables()
        {
            //Reset User Info
            User.UserStatus.IsLoggedIn = false;
            User.UserDeviceLicenceInfo.Name = string.Empty;
            User.UserDeviceLicenceInfo.Email = string.Empty;
            User.UserDeviceLicenceInfo.BirthDate = string.Empty;
            User.UserDeviceLicenceInfo.Phone = string.Empty;
            User.UserDeviceLicenceInfo.UserDateRegistered = string.Empty;
            User.UserDeviceLicenceInfo.Country = string.Empty;
            User.UserDeviceLicenceInfo.IP = string.Empty;
            User.UserStatus.jwt = string.Empty;

            //Reset Licence Info
            User.UserDeviceLicenceInfo.LicenceKey = "00000000-0000-0000-0000-000000000000";
            // Access returns to FREE rather than empty, matching the default loginLogic uses when
            // no licence data arrives.
            User.UserDeviceLicenceInfo.Access = "FREE";
            User.UserDeviceLicenceInfo.ExpiryDate = string.Empty;

            //Reset Device Info
            User.UserDeviceLicenceInfo.DeviceDateRegistered = string.Empty;

            //Reset Device Count
            User.UserDeviceLicenceInfo.DeviceCount = string.Empty;
            // Lists are reset to empty strings, not "[]", so GetUserInfo reports empty text until
            // the next login fills them.
            User.UserDeviceLicenceInfo.AllDeviceInfo = string.Empty;

            //Reset Licence Count
            User.UserDeviceLicenceInfo.LicenceCount = string.Empty;
            User.UserDeviceLicenceInfo.AllLicenceInfo = string.Empty;
        }

    }

}
