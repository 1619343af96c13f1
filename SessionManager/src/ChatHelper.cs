/*
 * Decides whether a chat request may go ahead, and hands out the session token when it may.
 * ChatSecureToken asks AILimit first; AILimit posts to the "/chat" endpoint and keeps a usage
 * counter, a limit and several flags in static properties that persist across calls. When AILimit
 * reports a limit, ChatSecureToken returns the code string that LimitReached or AIBlocked last
 * stored, not a token. The useSQL flag marks when the server's own usage figures should be
 * adopted. It starts true, is cleared after the first adopted response, and is set again by
 * LimitReached on a later day.
 */
using System;
using System.Collections.Generic;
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

namespace SessionManager
{
    public static class ChatHelper
    {
        /// <summary>
        /// When true, the next successful response's usage and limit replace the local counter. It
        /// starts true so the first call syncs with the server.
        /// </summary>
        private static bool useSQL {  get; set; } = true;
        private static int currentAICount { get; set; } = 0;
        /// <summary>
        /// Local ceiling compared against currentAICount; it is overwritten by the server's limit
        /// on a 429 response and whenever useSQL is true.
        /// </summary>
        private static int accountLimit { get; set; } = 50;
        private static bool aiBlocked { get; set; } = false;
        /// <summary>
        /// Value ChatSecureToken returns in place of a token: "-1" for limit reached, "-2" for
        /// blocked, "-3" for a limit set before today. It stays empty until one of those paths
        /// runs.
        /// </summary>
        private static string resultCode { get; set; } = "";
        
        private static bool alreadyLimited { get; set; } = false;
        private static DateTime? limitedAt { get; set; }
        /// <summary>
        /// Returns resultCode when AILimit reports a limit. Otherwise it returns the stored jwt,
        /// but only for a logged-in, unexpired account with ULTIMATE access, and an empty string
        /// for anyone else.
        /// </summary>
        public static async Task<string> ChatSecureToken()
        {
            
            if (await AILimit())
            {

                return resultCode;
            }
            else
            {
                if (!(User.UserStatus.IsLoggedIn && User.UserDeviceLicenceInfo.Access == "ULTIMATE" && User.UserStatus.Expired == false))
                {
                    return "";
                }
                return User.UserStatus.jwt;

            }
            
        }
        
        /// <summary>
        /// The first call only records the limit and sets "-1". Later calls check limitedAt and,
        /// when its date is before today, switch to "-3" and re-enable useSQL so the next AILimit
        /// call refreshes the counts from the server.
        /// </summary>
        private static void LimitReached()
        {
            if (!alreadyLimited)
            {
                alreadyLimited = true;
                // Stored as one day before the moment of limiting, so on any later call
                // limitedAt.Value.Date is earlier than today's date and the "-3" branch is taken.
                limitedAt = DateTime.Now.AddDays(-1);
            }
            else
            {
                Console.WriteLine("AI is already limited, checking date...");
                if (limitedAt != null)
                {
                    if (limitedAt.Value.Date < DateTime.Now.Date)
                    {
                        Console.WriteLine("AI Limit Reached. Limit was set before today, using SQL for next request");
                        useSQL = true;
                        resultCode = "-3";
                        return;
                    }
                }
            }
            
            Console.WriteLine("AI Limit Reached ");
            resultCode = "-1";

        }
        private static void AIBlocked()
        {
            Console.WriteLine("AI is blocked on this account");
            resultCode = "-2";
        }

        /// <summary>
        /// Returns true when the request must be refused and false when it may proceed. Any
        /// exception, such as a failed request or an unparseable response, is logged and ends in
        /// the final return true.
        /// </summary>
        public static async Task<bool> AILimit()
        {

            try {
                if (aiBlocked)
                {
                    AIBlocked();
                    return true;
                }
                // Local short-circuit: once the counter has reached the limit and no server sync
                // is pending, no request is sent.
                if (currentAICount >= accountLimit && !useSQL)
                {
                    LimitReached();
                    return true;
                }
                var requestParams = new Dictionary<string, string> {
                    { "email", User.UserDeviceLicenceInfo.Email},
                    { "device_id", User.UserDeviceLicenceInfo.DeviceID},
                    { "client", Custom.Data.Client},
                    { "api_key", Validator.CopyMemoryData()},
                    { "usesql", useSQL.ToString() },
                    { "timestamp", Validator.GetUnixTimestamp().ToString() }
                 };
                var result = await httplib.HttpLoader.HttpPostRequest(datalib.Env.ActiveAPIUrl + "/chat", requestParams);
                //debug
                Console.WriteLine(result);
                var AILimitResponse = JsonConvert.DeserializeObject<User.ServerResponse>(result);


                if (AILimitResponse.Status == "error")
                {
                    
                    // On 429 the server's usage and limit replace the local ones, and useSQL is
                    // cleared so later calls are refused by the local check above.
                    if (AILimitResponse.Code == 429)
                    {
                        LimitReached();
                        currentAICount = AILimitResponse.Data.CurrentAIInfo.usage;
                        accountLimit = AILimitResponse.Data.CurrentAIInfo.limit;
                        useSQL = false;
                        return true;
                    }
                    if (AILimitResponse.Code == 403)
                    {
                        AIBlocked();
                        aiBlocked = true;
                        useSQL = false;
                        return true;
                    }
                };
                if (useSQL)
                {
                    // The +1 counts the current request. For example, a server usage of 10 with a
                    // limit of 50 gives 11/50, and the request is allowed.
                    currentAICount = AILimitResponse.Data.CurrentAIInfo.usage + 1;
                    accountLimit = AILimitResponse.Data.CurrentAIInfo.limit;
                    Console.WriteLine(currentAICount.ToString() + "/" + accountLimit.ToString());
                    useSQL = false;
                    return false;
                }
                Console.WriteLine(currentAICount.ToString() + "/" + accountLimit.ToString());
                // Example: at 49/50 the counter becomes 50 and this request is allowed. The next
                // call then stops at the local check near the top.
                if (currentAICount < accountLimit)
                {
                    currentAICount += 1;
                    return false;
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return true;
        }
    }
}
