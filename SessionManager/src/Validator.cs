/*
 * Wraps the native newmemory.dll exports and the time and token checks used when talking to the
 * server. Each native wrapper checks the DLL's signature first, then copies the returned ANSI
 * string and frees the native buffer, and returns an empty string on any failure.
 * VerifySecureToken validates a server JWT with the key from WriteMemoryData and flattens its
 * claims into a JSON reply. IsTimestampValid then checks freshness against either the system clock
 * or a network time, chosen by the shared JalnoTecData.useNetworkTimestamp flag that
 * CheckSystemClock sets. ResyncTime runs a PowerShell script either in-process or through a named
 * pipe when the process lacks admin rights.
 */
using CommonLib;
using cipherlib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using logmanager;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using static SessionManager.enums.User;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Diagnostics;
using System.Collections;
using System.IO;
using ProcessManager;
using PipeComunicator;
using datalib;

namespace SessionManager
{
    public static class Validator
    {

        /// <summary>
        /// The callers below treat each returned pointer as a null-terminated ANSI string and
        /// release it with FreeMemory once it has been copied.
        /// </summary>
        [DllImport("newmemory.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetMainMemory();

        [DllImport("newmemory.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SetMainMemory();

        [DllImport("newmemory.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr RemoveMainMemory();

        [DllImport("newmemory.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeMemory(IntPtr ptr);

        /// <summary>
        /// Returns the GetMainMemory string, which VerifyHelper sends as the api_key field. An
        /// unsigned DLL, a null pointer or an exception all give an empty string.
        /// </summary>
        public static string CopyMemoryData()
        {
            try
            {
                // The signature check runs before any export is called, so none of them runs
                // unless it passes.
                if (!CheckTrust.IsDllSignedAndTrusted("newmemory.dll"))
                {
                    Logfunctions.Log("DEBUG", "newmemory.dll does not have a valid signature. Aborting");
                    return "";
                }

                IntPtr messagePtr = GetMainMemory();

                if (messagePtr != IntPtr.Zero)
                {
                    // The text must be copied into managed memory before FreeMemory releases the
                    // buffer; reversing these two steps would read freed memory.
                    string message = Marshal.PtrToStringAnsi(messagePtr);
                    FreeMemory(messagePtr);
                    return message;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
            return "";
        }

        /// <summary>
        /// Same pattern as CopyMemoryData, but reads the SetMainMemory export.
        /// </summary>
        public static string AllocMemoryData()
        {
            try
            {
                if (!CheckTrust.IsDllSignedAndTrusted("newmemory.dll"))
                {
                    Logfunctions.Log("DEBUG", "newmemory.dll does not have a valid signature. Aborting");
                    return "";
                }

                IntPtr messagePtr = SetMainMemory();

                if (messagePtr != IntPtr.Zero)
                {
                    string message = Marshal.PtrToStringAnsi(messagePtr);
                    FreeMemory(messagePtr);
                    return message;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Exception: " + ex.Message + "\n" + ex.StackTrace);
            }
            return "";
        }
        /// <summary>
        /// Same pattern again for RemoveMainMemory; VerifySecureToken passes this string to
        /// Jwt.ValidateJwtToken as its key argument.
        /// </summary>
        public static string WriteMemoryData()
        {
            try
            {
                if (!CheckTrust.IsDllSignedAndTrusted("newmemory.dll"))
                {
                    Logfunctions.Log("DEBUG", "newmemory.dll does not have a valid signature. Aborting");
                    return "";
                }

                IntPtr messagePtr = RemoveMainMemory();

                if (messagePtr != IntPtr.Zero)
                {
                    string message = Marshal.PtrToStringAnsi(messagePtr);
                    FreeMemory(messagePtr);
                    return message;
                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Exception: " + ex.Message + "\n" + ex.StackTrace);
            }

            return "";
        }

        /// <summary>
        /// Seconds since the Unix epoch from the local UTC clock; each request in VerifyHelper
        /// sends this as its timestamp field.
        /// </summary>
        public static long GetUnixTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Returns true when timestamp lies within time seconds on either side of the reference
        /// clock. For example, with time 60 and a reference of 1000, values from 940 to 1060 pass
        /// and 1061 fails. The network time is the reference only if the shared flag is set and a
        /// value came back; otherwise the system clock is used.
        /// </summary>
        public static bool IsTimestampValid(long timestamp, int time)
        {
            long systemTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The network time is fetched on every call, even when the flag means it will not be
            // used.
            long? networkTimestamp = Jwt.GetNetworkUnixTimestamp();

            long currentTimestamp = datalib.JalnoTecData.useNetworkTimestamp && networkTimestamp.HasValue ? networkTimestamp.Value : systemTimestamp;
            
            return Math.Abs(currentTimestamp - timestamp) <= time; // Allow time s variance
        }

        /// <summary>
        /// Parses ExpiryDate with DateTime.TryParse under the current culture and compares it with
        /// local time. The expiry instant itself still counts as valid, and empty or unparseable
        /// text is invalid. A date-only string parses as midnight at the start of that day.
        /// </summary>
        public static bool isLicenceValid(string ExpiryDate)
        {
            if (DateTime.TryParse(ExpiryDate, out DateTime expiryDate))
            {
                if (DateTime.Now <= expiryDate)
                {
                    return true;
                }

                return false;
            }

            // Return false if ExpiryDate is not a valid date
            return false;
        }

        /// <summary>
        /// Validates the token and turns its status, message, code, data and timestamp claims into
        /// one JSON string. If validation returns null or throws, the defaults give status error,
        /// message Token Invalid, code 401, empty data and timestamp 0.
        /// </summary>
        public static async Task<string> VerifySecureToken(string payload)
        {
            string Status = "error";
            string Message = "Token Invalid";
            object Data = "";
            int Code = 401;
            long Timestamp = 0;

            try
            {
                // Validation and claim parsing share one try block, so a failure part way through
                // keeps the values already assigned. For example, if the data claim is not valid
                // JSON, the reply still carries the token's status, message, code and timestamp,
                // with empty data.
                var claimsPrincipal = Jwt.ValidateJwtToken(payload, Validator.WriteMemoryData());
                if (claimsPrincipal != null)
                {

                    // Missing claims fall back one field at a time: status to error, message to No
                    // Message, a missing or non-numeric code to 0 rather than 401, and timestamp
                    // to 0, which then fails any later freshness check.
                    var claims = claimsPrincipal.Claims;

                    // Get the status claim value
                    Status = claims.FirstOrDefault(c => c.Type == "status")?.Value ?? "error";

                    // Get the message claim value
                    Message = claims.FirstOrDefault(c => c.Type == "message")?.Value ?? "No Message";

                    // Get the code claim value
                    Code = int.TryParse(claims.FirstOrDefault(c => c.Type == "code")?.Value, out var code) ? code : 0;

                    // Get the data claim value
                    var nestedJson = claims.FirstOrDefault(c => c.Type == "data")?.Value;

                    // Get the timestamp claim value
                    if (long.TryParse(claims.FirstOrDefault(c => c.Type == "timestamp")?.Value, out var timeStamp))
                    {
                        Timestamp = timeStamp;
                    }
                    else
                    {
                        Timestamp = 0;
                    }

                    if (nestedJson != null)
                    {
                        // The data claim holds JSON text, so it is parsed back into a JSON object
                        // here rather than passed on as a quoted string.
                        Data = JsonConvert.DeserializeObject<object>(nestedJson);
                    }
                    else
                    {
                        // A reply without a data claim keeps the token's status and message.
                        Data = "";
                    }

                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in VerifySecureToken: " + ex.Message);
            }

            // The readers look these names up in a case-sensitive JObject.
            return JsonConvert.SerializeObject(new { status = Status, message = Message, data = Data, code = Code, timestamp = Timestamp });
        }


        /// <summary>
        /// Compares system and network time. A gap over 60 seconds, such as system 1000 against
        /// network 1075, starts ResyncTime and switches IsTimestampValid to network time. A gap of
        /// 60 or less, or no network time at all, keeps the system clock.
        /// </summary>
        public static async Task CheckSystemClock()
        {
            long? networkTimestamp = cipherlib.Jwt.GetNetworkUnixTimestamp();
            long systemTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

           const int acceptedVariance = 60;

            if (networkTimestamp.HasValue)
            {
                long timeDifference = Math.Abs(systemTimestamp - networkTimestamp.Value);

                if (timeDifference > acceptedVariance)
                {
                    Logfunctions.Log("ERROR", "System clock is out of sync. Will try to Resynchronize");
                   
                    // ResyncTime is not awaited, so the flag below is set without waiting for the
                    // resynchronisation to finish.
                    ResyncTime();
                    datalib.JalnoTecData.useNetworkTimestamp = true;
                }
                else
                {
                    Console.WriteLine("The system clock is synced");
                    datalib.JalnoTecData.useNetworkTimestamp = false;
                }
            }
            else
            {
                // Handle the case where we couldn't retrieve the network Unix timestamp
                Logfunctions.Log("DEBUG", "NTP server unavailable, using system timestamp.");

                datalib.JalnoTecData.useNetworkTimestamp = false;


            }
        }


        /// <summary>
        /// Builds the path to Helpers/reSyncTime.ps1 under the application base directory. Without
        /// admin rights, the path goes over the JalnoTecServicePipe pipe as a RunPowerShellScript
        /// request; with admin rights, the script runs here. Failures are logged and not rethrown.
        /// </summary>
        public static async Task ResyncTime()
        {
            try
            {
              

                var scriptpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Helpers", "reSyncTime.ps1");

                if (!ElevatedPrivileges.IsUserAdmin())
                {
                    // Send Through Pipe to run with high privileges:
                   string[] parameters = { scriptpath };
                   await PipeClient.SendFunctionToPipe("RunPowerShellScript", parameters, "JalnoTecServicePipe");
                  
                }
                else
                {
                    PowerShellHelper.RunPowerShellScript(scriptpath);

                }
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "An error occurred while resynchronizing time: " + ex.Message);
                Logfunctions.Log("DEBUG", "Stack Trace: " + ex.StackTrace);
            }
        }

    }
}
