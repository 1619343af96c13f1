/*
 * Sends verification-code, verification and promo requests to the active API and turns the replies
 * into JSON strings for the caller. Each request carries the client name, the api_key from
 * Validator.CopyMemoryData and the current Unix timestamp, and the logged copy masks the key.
 * SendCode and Verify take the token field from the reply and pass it through
 * Validator.VerifySecureToken, while checkPromo reads the reply body directly. Verify and
 * checkPromo then check the 505 code, timestamp freshness and status in that order. A successful
 * Verify that is not a reset continues straight into LoginHelper.LoginUser.
 */
using CommonLib;
using cipherlib;
using httplib;
using logmanager;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using static SessionManager.enums.User;
using datalib;
using Microsoft.Win32;

namespace SessionManager
{
    public static class VerifyHelper
    {
        /// <summary>
        /// Asks the server to send a code. For the email type, the username replaces the device ID
        /// as the identifier, and code is sent as 0.
        /// </summary>
        public static async Task<string> SendCode(string username, string type, string lang)
        {
            string deviceid = UserDeviceLicenceInfo.DeviceID;

            if (type == "email")
            {
                deviceid = username;
            }

            var postparams = new Dictionary<string, string>
        {
            {"email", username },
            {"identifier", deviceid},
            {"lang", lang },
            {"type", type },
            {"client", Custom.Data.Client },
            {"code", "0" },
            {"api_key", Validator.CopyMemoryData()},
            {"timestamp", Validator.GetUnixTimestamp().ToString()},
        };

            // Log POST request
            var logparams = new Dictionary<string, string>(postparams) { ["api_key"] = "***" };
            // The parameters are copied with api_key replaced by asterisks before logging, so the
            // key is never written to the log.
            string jsonparams = JsonConvert.SerializeObject(logparams, Formatting.Indented);
            Logfunctions.Log("INFO", "POST Params sent to /verify (sendcode): " + jsonparams);

            string response = await HttpLoader.HttpPostRequest(Env.ActiveAPIUrl + "/verify", postparams);

            dynamic outerJson = JsonConvert.DeserializeObject<dynamic>(response);
            // The server wraps its reply in a JWT under token, and nothing else in the outer JSON
            // is read.
            string token = outerJson.token;
            // This result is returned as is; SendCode applies none of the 505, timestamp or status
            // checks that Verify performs.
            response = await Validator.VerifySecureToken(token.Trim());
            // Log the error or response
            Logfunctions.Log("INFO", "Send Code Response from Server");
            Logfunctions.Log("INFO", response);

            return response;
        }



        /// <summary>
        /// Both the email and reset types use the username as the identifier, whereas SendCode does
        /// this only for email.
        /// </summary>
        public static async Task<string> Verify(string username, string password, string code, string lang, string type)
        {
            string deviceid = UserDeviceLicenceInfo.DeviceID;

            if (type == "email" || type == "reset")
            {
                deviceid = username;
            }

            var postparams = new Dictionary<string, string>
            {
                {"client", Custom.Data.Client },
                {"email", username },
                {"identifier", deviceid},
                {"code", code },
                {"type", type },
                {"lang", lang },
                {"api_key", Validator.CopyMemoryData()},
                {"timestamp", Validator.GetUnixTimestamp().ToString()},
            };

            // Log POST request
            var logparams = new Dictionary<string, string>(postparams) { ["api_key"] = "***" };
            string jsonparams = JsonConvert.SerializeObject(logparams, Formatting.Indented);
            Logfunctions.Log("INFO", "POST Params sent to /verify: " + jsonparams);

            string response = await HttpLoader.HttpPostRequest(Env.ActiveAPIUrl + "/verify", postparams);

            dynamic outerJson = JsonConvert.DeserializeObject<dynamic>(response);
            Console.WriteLine(response);
            string token = outerJson.token;
            response = await Validator.VerifySecureToken(token.Trim());
            Logfunctions.Log("INFO", "Verify Response from Server");
            Logfunctions.Log("INFO", response);

            // Parse the response and return proper JSON
            SessionManager.enums.User.ServerResponse responseobj = new();
            Console.WriteLine(response);

            // Check if the response is not empty
            if (!string.IsNullOrEmpty(response))
            {
                // Deserialize the response JSON string into the dynamic object
                responseobj = JsonConvert.DeserializeObject<SessionManager.enums.User.ServerResponse>(response);
            }

            // responseobj is null only if deserialization yields null. An empty response keeps the
            // default object, whose timestamp of 0 then fails the freshness check.
            if (responseobj == null)
            {
                // Handle the error or unexpected API response
                return await ServerResponder.ReplyToServer("error", "unexpected error", 9100);
            }

            // Code 505 is checked before the timestamp, so it is reported even when the reply has
            // no fresh timestamp.
            if (responseobj != null && responseobj.Code == 505)
            {
                return await ServerResponder.ReplyToServer("error", "Only Secured connections are allowed", 505);
            }

            // A token that failed validation arrives here with timestamp 0, so it is reported as
            // 9101 rather than with its 401 code.
            if (!Validator.IsTimestampValid(responseobj.timestamp, 60))
            {
                return await ServerResponder.ReplyToServer("error", "The payload was too old, possible replay attack mitigated", 9101);
            }

            // Handle the error or unexpected API response
            if (responseobj.Status == "error")
            {
                // Only the code is passed on here; the message is left blank.
                return await ServerResponder.ReplyToServer("error", "", responseobj.Code);
            }

            // For a reset, the code and email are kept in the shared JalnoTecData fields and no
            // login follows.
            if (type == "reset")
            {
                JalnoTecData.verificationcode = code;
                JalnoTecData.resetemail = username;
                return await ServerResponder.ReplyToServer("success", "OK", 200, "");
            }


            //we need to make sure we login straight after verifying.... so another method here to authenticate (login) the user with data obtained:
            return await LoginHelper.LoginUser(username, password, lang,"1", "");
        }



        /// <summary>
        /// Unlike SendCode and Verify, this reply is read directly as a ServerResponse rather than
        /// unwrapped from a token. On success, the raw server body is returned unchanged.
        /// </summary>
        public static async Task<string> checkPromo(string username, string driveserial, string windowsguid, string language)
        {

            var postparams = new Dictionary<string, string>
            {
                {"email", username },
                {"driveserial", driveserial },
                {"windowsguid", windowsguid},
                {"promo", "1" },
                {"language", language },
                {"client", Custom.Data.Client },
                {"api_key", Validator.CopyMemoryData()},
                {"timestamp", Validator.GetUnixTimestamp().ToString()},
            };

            // Log POST request
            var logparams = new Dictionary<string, string>(postparams) { ["api_key"] = "***" };
            string jsonparams = JsonConvert.SerializeObject(logparams, Formatting.Indented);
            Logfunctions.Log("INFO", "POST Params sent to /promo: " + jsonparams);

            // Send Request
            string response = await HttpLoader.HttpPostRequest(Env.ActiveAPIUrl + "/promo", postparams);

            // Log the error or response
            Logfunctions.Log("INFO", "checkPromo Response from Server");
            Logfunctions.Log("INFO", response);

            // Parse the response and return proper JSON
            SessionManager.enums.User.ServerResponse responseobj = new();

            // Check if the response is not empty
            if (!string.IsNullOrEmpty(response))
            {
                // Deserialize the response JSON string into the dynamic object
                responseobj = JsonConvert.DeserializeObject<SessionManager.enums.User.ServerResponse>(response);
            }

            if (responseobj == null)
            {
                // Handle the error or unexpected API response
                return await ServerResponder.ReplyToServer("error", "unexpected error", 9100);
            }

            if (responseobj != null && responseobj.Code == 505)
            {
                return await ServerResponder.ReplyToServer("error", "Only Secured connections are allowed", 505);
            }

            if (!Validator.IsTimestampValid(responseobj.timestamp, 60))
            {
                return await ServerResponder.ReplyToServer("error", "The payload was too old, possible replay attack mitigated", 9101);
            }

            // Handle the error or unexpected API response
            if (responseobj.Status == "error")
            {
                // Unlike Verify, this passes on the server's message along with the code.
                return await ServerResponder.ReplyToServer("error", responseobj.Message, responseobj.Code);
            }

            // Send response to client
            return response;


        }

    }
}
