/*
 * Reports this device's state to the server's /ping endpoint and returns the server's reply.
 * StartPingServer sends one ping right away, then starts a repeating timer whose handler calls
 * SendPing; static flags make this setup run once, and only when a device id is set. SendPing
 * builds form values from shared static data and probes the service pipe. It adds hardware details
 * only on the first non-service ping, logs a masked copy and posts the values. A token in the
 * reply is handed to Validator.VerifySecureToken, and that result is returned instead; any error
 * is logged and gives an empty string.
 */
using datalib;
using httplib;
using SessionManager.enums;
using logmanager;
using Newtonsoft.Json;
using PipeComunicator;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using wmilb;
using static SessionManager.enums.User;

namespace SessionManager
{
    public static class Pinger
    {
        /// <summary>
        /// Set only after the timer is running, so later calls, or calls made while DeviceID is
        /// empty, create no second timer.
        /// </summary>
        static bool isPingerInitialized = false;

        /// <summary>
        /// Cleared by the first non-service ping, so the hardware fields go out once per process.
        /// </summary>
        static bool isFirstPing = true;

        private static Timer sendPingTimer;

        public static async Task StartPingServer()
        {
            try
            {
                Logfunctions.Log("DEBUG", "Ping Server Frequency: " + Config.GetEnvironment.PingServerFrequency().ToString(), ConsoleColor.White);

                if (isPingerInitialized == false && UserDeviceLicenceInfo.DeviceID != "")
                {
                    // The first ping finishes before the timer exists. A frequency of 5 gives
                    // 300000 ms between pings, while zero or less makes the Timer constructor
                    // throw; the catch logs that and leaves the flag false.
                    await SendPing();

                    // Frequency is in minutes, timer interval in ms
                    sendPingTimer = new Timer(Config.GetEnvironment.PingServerFrequency() * 60 * 1000);
                    sendPingTimer.Elapsed += SendPingFromApp;
                    // AutoReset keeps the timer firing every interval instead of once.
                    sendPingTimer.AutoReset = true;
                    sendPingTimer.Enabled = true;

                    isPingerInitialized = true;
                }
            }
            catch (Exception ex) {
                Logfunctions.Log("ERROR", "Error in StartPingServer " + ex.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Elapsed handlers must return void. SendPing catches its own exceptions, so none escape
        /// onto the timer thread.
        /// </summary>
        private static async void SendPingFromApp(Object source, ElapsedEventArgs e)
        {
            await SendPing();
        }


        public static async Task<string> SendPing(bool asService = false)
        {
            // Declared outside the try so the catch can log whatever raw reply arrived.
            string responseString = "";
            try
            {
                ComputerData.systemUptime = WMIFunctions.GetUptime();
                Dictionary<string, string> pingvalues = new Dictionary<string, string>(){
                    { "device_id", User.UserDeviceLicenceInfo.DeviceID },
                    { "client", Custom.Data.Client },
                    { "antivirus", ComputerData.InstalledAntivirus },
                    { "computer_name", ComputerData.ComputerName + "/" + Environment.UserName },
                    { "device_language", ComputerData.deviceLanguage },
                    { "domain", ComputerData.connectedADDomain },
                    { "ig_version", JalnoTecData.IGversion},
                    { "uptime", ComputerData.systemUptime },
                    { "pending_windows_updates", ComputerData.Pending_Windows_Updates.ToString() },
                    { "pending_software_updates", ComputerData.Pending_Software_Updates.ToString() },
                    { "api_key", Validator.CopyMemoryData() }
                };


                if (asService == false)
                {
                    pingvalues.Add("app_available", "1");
                    Task<string> sendMessageTask = PipeClient.SendMessageToPipe("test", "JalnoTecServicePipe", 5000);
                    // Task.Delay caps the wait at 30 s whatever the pipe call does; a timed-out
                    // probe reports the service as unavailable.
                    if (await Task.WhenAny(sendMessageTask, Task.Delay(30000)) == sendMessageTask)
                    {
                        // Obtiene el resultado del Task si no se ha alcanzado el tiempo de espera
                        string result = await sendMessageTask;
                        // Only the exact reply "test_received" counts as the service being
                        // reachable.
                        pingvalues.Add("service_available", result == "test_received" ? "1" : "0");
                    }
                    else
                    {
                        // Si se alcanza el tiempo de espera, establece el valor como "0"
                        pingvalues.Add("service_available", "0");
                    }
                }
                else
                {
                    // Service-mode pings skip the pipe probe and report the service present and
                    // the app absent.
                    pingvalues.Add("service_available", "1");
                    pingvalues.Add("app_available", "0");
                }
                
                if (isFirstPing && !asService)
                {
                    pingvalues.Add("operating_system", ComputerData.CurrentOS);
                    pingvalues.Add("cpu", ComputerData.systemCPU);
                    pingvalues.Add("memory", ComputerData.systemMemoryGB);
                    pingvalues.Add("model", ComputerData.systemModel);
                    pingvalues.Add("manufacturer", ComputerData.systemManifacturer);
                    isFirstPing = false;
                }


                // A copy, so masking the key leaves the posted values untouched.
                var loggedValues = new Dictionary<string, string>(pingvalues);
                loggedValues["api_key"] = "***";
                var json = JsonConvert.SerializeObject(loggedValues, Formatting.Indented);
                if (!asService)
                {
                    Logfunctions.Log("DEBUG", "POST Params sent to PING: " + json, ConsoleColor.White);
                }
                // Posts the original values, including the real api_key.
                responseString = await HttpLoader.HttpPostRequest(Env.ActiveAPIUrl + "/ping", pingvalues);

                // Verify if token is ok
                var responsejson = JsonConvert.DeserializeObject<dynamic>(responseString);
                // Non-JSON or empty replies make this dynamic access throw, which the catch turns
                // into an empty result.
                if(responsejson.token != null)
                {
                    Logfunctions.Log("ERROR", responseString, ConsoleColor.White);
                    responseString = await Validator.VerifySecureToken((string)responsejson.token.ToString().Trim());
                }

                Logfunctions.Log("DEBUG", "Ping - " + responseString, ConsoleColor.White);
                return responseString;
            }
            catch(Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in SendPing: " + ex.Message, ConsoleColor.White);
                Logfunctions.Log("ERROR", "RAW Result: " + responseString, ConsoleColor.White);
                // An empty string is the only failure signal callers get.
                return "";
            }
        }

    }
}
