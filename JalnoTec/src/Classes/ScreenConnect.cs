using CefSharp;
using datalib;
using httplib;
using logmanager;
using Newtonsoft.Json;
using ProcessManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using static datalib.ScreenConnectData;
using static ProcessManager.ProcessUtil;

namespace JalnoTec.Classes
{
    /// <summary>
    /// Static holder for the remote-support session. All state lives in static fields and in
    /// ScreenConnectData, so the process tracks one session at a time.
    /// </summary>
    static class ScreenConnect
    {
        /// <summary>
        /// Set by StartSC from the code lookup. It is empty until the first lookup and null after a
        /// lookup that finds nothing.
        /// </summary>
        public static string SessionID { get; set; } = "";
        private static readonly string SESSION_URL = Config.GetEnvironment.GetSetting("sessionUrl", "https://help.remote-desk.example/Services/PageService.ashx/GetLiveData?");
        private const string RELAY_SERVER = "relay.remote-desk.example";
        private const string PORT = "443";
        private const string RELAY_KEY = "RELAY_PUBLIC_KEY_PLACEHOLDER";
        private const string SC_EXE_NAME = "ScreenConnect.WindowsClient.exe";

        public static System.Timers.Timer timerRemote;
        public static System.Timers.Timer timerScreenConnectCheck;

        /// <summary>
        /// Technician names seen on the last successful poll. ConnectedAgents diffs against this to
        /// find who left, then replaces it.
        /// </summary>
        private static List<string> _previousParticipantNames = new List<string>();

        /// <summary>Uninstalls ScreenConnect Client Service and stops the process</summary>
        /// <param name="partialServiceName"></param>
        /// <returns></returns>
        public static async Task<bool> PerformStopAndUninstallService(string partialServiceName) 
        {
            // Without admin rights, removal is handed to the service over the named pipe. Only the
            // exact reply "delete_service_success" counts as success; any other reply leaves the
            // session flags as they were.
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                Logfunctions.Log("ERROR", "Not Admin so will try pipe", ConsoleColor.White);
                string result = await PipeComunicator.PipeClient.SendMessageToPipe($"delete_service={partialServiceName}", "JalnoTecServicePipe", 5000);
                if (result == "delete_service_success")
                {
                    Logfunctions.Log("ERROR", "Service Reported Service Delete Success", ConsoleColor.White);
                    // All three flags are cleared together so the timers stop treating the session
                    // as active.
                    ScreenConnectData.IsScreenConnectRunning = false;
                    ScreenConnectData.ScreenConnectWasRunLocally = false;
                    ScreenConnectData.lastCode = string.Empty;
                    return true;
                }
                else
                {
                    Logfunctions.Log("ERROR", "Service Reported Service Delete Failed, maybe an issue with the pipe.", ConsoleColor.White);
                    return false;
                }
            }
            else
            {
                // Admin path stops the service directly. lastCode is kept when removal fails, so
                // polling can still use it.
                ILogger logger = new logmanager.Logger();
                var result = await ServiceUtil.StopAndUninstallService(partialServiceName, logger);
                ScreenConnectData.IsScreenConnectRunning = !result;
                ScreenConnectData.ScreenConnectWasRunLocally = false;
                if(result)
                    ScreenConnectData.lastCode = string.Empty;
                return result;
            }
        }

        /// <summary>Stops the ScreenConnect Process</summary>
        /// <returns></returns>
        public static async Task<bool> StopSC()
        {
            // "ScreenConnect Client" is passed as a partial service name, not an exact one.
            return await PerformStopAndUninstallService("ScreenConnect Client");
        }

        /// <summary>Launches ScreenConnect Client</summary>
        /// <param name="code"></param>
        /// <returns>0 - Success | 1 - Invaild Code | 2 - Failed to launch process</returns>
        public static async Task<int> StartSC(string code)
        {
            // The client executable is expected in the SC2 subfolder of the app's directory.
            string SC_FOLDER = Path.Combine(JalnoTecData.IGexeDirectory, "SC2");

            // The code is resolved before anything is launched, so an unknown code returns 1
            // without starting a process.
            SessionID = await GetSessionID(code);
            if (string.IsNullOrEmpty(SessionID))
                return 1;

            string exePath = Path.Combine(SC_FOLDER, SC_EXE_NAME);
            // With SessionID "abc" the arguments end in "&s=abc&e=Support&y=Guest".
            // ParseCommandLineForSessionValue reads the ID back from "&s=", so s must stay between
            // ampersands.
            string exeArgs = $"?h={RELAY_SERVER}&p={PORT}&k={RELAY_KEY}&s={SessionID}&e=Support&y=Guest";

            int procId = ExecuteProcess(exePath, exeArgs, false, true, true);

            // Both 0 and -1 from ExecuteProcess mean the launch failed. Any other value is taken
            // as a process ID.
            if (procId != 0 && procId != -1) 
            {
                ScreenConnectData.IsScreenConnectRunning = true;
                ScreenConnectData.ScreenConnectWasRunLocally = true;
                // Stored so ConnectedAgents polls with the code this session was started from.
                ScreenConnectData.lastCode = code;
                return 0;
            } else
                return 2;
        }

        /// <summary>Gets the Session ID</summary>
        /// <param name="code"></param>
        /// <returns>The session ID for the code | null if not found or on error.</returns>
        public static async Task<string> GetSessionID(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                Logfunctions.Log("WARN", "GetSessionID called with empty code.", ConsoleColor.White);
                return null;
            }

            // The body is a two-element array: the filter and 0. Code "123456" gives
            // [{"GuestSessionInfo":{"sessionCodes":["123456"],"sessionIDs":[]}},0].
            string req = JsonConvert.SerializeObject(new object[] { new { GuestSessionInfo = new { sessionCodes = new string[] { code }, sessionIDs = Array.Empty<string>() } }, 0 });
            string res = await HttpLoader.HttpPostRequest(SESSION_URL, req, "application/json");

            // Guardrail: empty/invalid server response
            if (string.IsNullOrWhiteSpace(res))
            {
                Logfunctions.Log("WARN", "GetSessionID received null or empty response from server.", ConsoleColor.White);
                return null;
            }

            try
            {
                var root = JsonConvert.DeserializeObject<Root>(res);
                // Only the first returned session is used. A missing level anywhere in the chain
                // gives null instead of throwing.
                return root?.ResponseInfoMap?.GuestSessionInfo?.Sessions?.FirstOrDefault()?.SessionID;
            }
            catch (JsonException ex)
            {
                Logfunctions.Log("WARN", $"GetSessionID failed to parse response JSON: {ex.Message}", ConsoleColor.White);
                return null;
            }
        }

        /// <summary>Gets the Code from existing session</summary>
        /// <param name="sessionID"></param>
        /// <returns>The code of the session | null if not found or on error.</returns>
        public static async Task<string> GetCode(string sessionID)
        {
            // Same request shape as GetSessionID, but filtered by session ID instead of code.
            string req = JsonConvert.SerializeObject(new object[] { new { GuestSessionInfo = new { sessionCodes = Array.Empty<string>(), sessionIDs = new string[] { sessionID } } }, 0 });
            string res = await HttpLoader.HttpPostRequest(SESSION_URL, req, "application/json");

            // Guardrail: empty/invalid server response
            if (string.IsNullOrEmpty(res))
            {
                Logfunctions.Log("WARN", "GetCode received null or empty response from server", ConsoleColor.White);
                return null;
            }

            try
            {
                var root = JsonConvert.DeserializeObject<Root>(res);
                return root?.ResponseInfoMap?.GuestSessionInfo?.Sessions?.FirstOrDefault()?.Code;
            }
            catch (JsonException ex)
            {
                Logfunctions.Log("WARN", $"GetCode failed to parse response JSON: {ex.Message}", ConsoleColor.White);
                return null;
            }
        }

        /// <summary>Executes JS to update GUI on agents that have disconnected</summary>
        /// <param name="currentParticipantNames"></param>
        private static void DisconnectedAgents(List<string> currentParticipantNames)
        {
            // Names present last poll but not now. Except also drops duplicates, so a name listed
            // twice is reported once; a name still present under another connection is not
            // reported.
            List<string> disconnected = _previousParticipantNames.Except(currentParticipantNames).ToList();

            // Print or handle the disconnected participants
            if (disconnected.Count > 0)
            {
                foreach (var participant in disconnected)
                {
                    {
                        // One dashboard call per departed name, with the name as the argument.
                        CefSettingsCallbacks.cefMain.ExecuteScriptAsync("ShowDisconnectedAgent", participant);
                    }
                }
            }

            // If none are connected now but some were before, show 0 connected
            if (currentParticipantNames.Count == 0 && _previousParticipantNames.Count > 0)
            {
                // When the last technician leaves, the page is also told the count is now 0.
                CefSettingsCallbacks.cefMain.ExecuteScriptAsync($"ShowDisconnectedAgent('0')");
            }
        }

        /// <summary>Gets and returns string of connected agents and executes JS to update GUI</summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static async Task<string> ConnectedAgents(string code)
        {
            // Each early return skips DisconnectedAgents and keeps the previous list, so
            // departures show on the next successful poll.
            if (string.IsNullOrWhiteSpace(code))
                return string.Empty;

            string req = JsonConvert.SerializeObject(new object[] { new { GuestSessionInfo = new { sessionCodes = new string[] { code }, sessionIDs = Array.Empty<string>() } }, 0 });
            string res = await HttpLoader.HttpPostRequest(SESSION_URL, req, "application/json");

            // Guardrail: check for null / invalid response
            if (string.IsNullOrWhiteSpace(res))
            {
                Logfunctions.Log("WARN", "ConnectedAgents received null or empty response from server.", ConsoleColor.White);
                return string.Empty;
            }

            Root root;
            try
            {
                root = JsonConvert.DeserializeObject<Root>(res);
            }
            catch (JsonException ex)
            {
                Logfunctions.Log("WARN", $"ConnectedAgents failed to parse response JSON: {ex.Message}", ConsoleColor.White);
                return string.Empty;
            }

            var sessions = root?.ResponseInfoMap?.GuestSessionInfo?.Sessions;
            if (sessions == null || sessions.Count == 0)
                return string.Empty;

            List<string> currentParticipantNames = new List<string>();

            foreach (var session in sessions)
            {
                if (session?.ActiveConnections == null)
                    continue;

                foreach (var connection in session.ActiveConnections)
                {
                    // Only connections with ProcessType 1 are counted. Names aren't deduplicated,
                    // so two connections under one name count as 2.
                    if (connection.ProcessType == 1)
                        currentParticipantNames.Add(connection.ParticipantName);
                }
            }

            // Must run before the stored list is replaced below, since it compares against the
            // previous poll.
            DisconnectedAgents(currentParticipantNames);
            // Stored as a copy, so the local list and the stored one stay independent.
            _previousParticipantNames = new List<string>(currentParticipantNames);

            int count = currentParticipantNames.Count;
            string participantsString = string.Join(",", currentParticipantNames);

            // Names "Tech1" and "Tech2" give "[2] - Tech1,Tech2". No names give an empty string,
            // which ShowConnectedAgents never sends to the page.
            return count > 0 ? $"[{count}] - {participantsString}" : string.Empty;
        }


        /// <summary>Parses the current command line and pulls out the SessionID</summary>
        /// <param name="cmdArgs"></param>
        /// <returns></returns>
        public static string ParseCommandLineForSessionValue(string cmdArgs)
        {
            // Resets the stored session ID on every call, whatever the result.
            ScreenConnectData.LastCheckedSessionId = string.Empty;
            
            // cmdArgs must not be null. "&k=K&s=abc&e=x" gives "abc", a trailing "&s=" gives an
            // empty string, and no "&s=" gives null.
            int index = cmdArgs.IndexOf("&s=");
            if (index != -1)
            {
                // Move past the "&s=" portion
                index += 3;

                // Find the next ampersand after "&s="
                int nextIndex = cmdArgs.IndexOf('&', index);

                // If there's no next ampersand, treat the end of the string as the end index
                if (nextIndex == -1)
                    nextIndex = cmdArgs.Length;
                
                return cmdArgs.Substring(index, nextIndex - index);
            }

            // If "&s=" wasn't found, return null
            return null;
        }

        /// <summary>Starts the screenconnect process with a specified code and sets up a timer to check if the user has disconnected</summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static async Task<int> StartScreenConnect(string code)
        {
            ScreenConnectData.LastConnectedAgents = string.Empty;
            int result =  await StartSC(code);

            if(result == 0)
            {
                // Polls every 10000 ms and repeats until StopScreenConnect stops it.
                timerRemote = new System.Timers.Timer(10000);
                timerRemote.Elapsed += SCSessionChecker;
                timerRemote.AutoReset = true;
                timerRemote.Start();

                // Process detection is off while this app runs the session. StopScreenConnect
                // turns it back on.
                timerScreenConnectCheck.Enabled = false;
                timerScreenConnectCheck.Stop();
            }

            return result;
        }

        /// <summary>Attached method to timerRemote for SC Remote sessions</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void SCSessionChecker(object sender, EventArgs e)
        {
            // The work runs on the thread pool and exceptions are only logged. Runs can overlap
            // when a poll takes longer than the interval, and they share the static state.
            Task.Run(async () =>
            {
                try
                {
                    Logfunctions.Log("DEBUG", "SCSessionChecker was run", ConsoleColor.White);
                    if (ScreenConnectData.IsScreenConnectRunning)
                    {
                        // Checks the ClientService process, not the WindowsClient executable that
                        // StartSC launched.
                        ScreenConnectData.IsScreenConnectRunning = IsProcessRunning("ScreenConnect.ClientService");

                        // Guardrail: Timers run in the background, the only way to exit it currently is by exiting the client.
                        // But since we properly uninstall the service we need to properly show it as disconnected here.
                        if (ScreenConnectData.IsScreenConnectRunning == false)
                        {
                            Logfunctions.Log("DEBUG", "IsScreenConnectRunning detected as not running (check your process list) will now show as disconnected", ConsoleColor.White);
                            ShowAsDisconnected(removeCode: true);
                            return;
                        }

                        await ShowConnectedAgents();
                    }
                    else
                        ShowAsDisconnected(removeCode: true);
                }
                catch (Exception ex)
                {
                    Logfunctions.Log("WARN", $"SCSessionChecker guardrail caught exception: {ex.Message}", ConsoleColor.White);
                }
            });
        }


        /// <summary>Stops the screenconnect process and updates the GUI</summary>
        /// <returns></returns>
        public static async Task<bool> StopScreenConnect()
        {
            // Cleared first, so the first agent list of the next session always differs from it
            // and gets sent.
            ScreenConnectData.LastConnectedAgents = string.Empty;

            var result = await StopSC();
            // On failure the timers are left as they are and the dashboard is not changed.
            if (result == false)
                return false;

            if(timerRemote != null)
                timerRemote.Stop();

            // Resumes watching for a client started outside this app.
            timerScreenConnectCheck.Enabled = true;
            timerScreenConnectCheck.Start();
            ShowAsDisconnected();
            return true;
        }

        /// <summary>Method for timer to attempt and validate if SC is running</summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void Timer_ScreenConnectCheck(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                try
                {
                    // -1 means no client process was found. Any other value is a process ID.
                    int pid = IsSCProcessRunning();
                    if (pid != -1)
                    {
                        Logfunctions.Log("DEBUG", "IsSCProcessRunning detected a running ScreenConnect Process", ConsoleColor.White);

                        string cmdArgs = GetCommandLineOfProcess(pid);
                        // An empty command line skips this tick without changing any state.
                        if (cmdArgs != string.Empty)
                        {
                            // Guardrail: Command handling should be above... If the user is connected with us and running under our folder
                            // which the LocalPath comparision is then we just check the session value from the command and ignore the other stuff
                            // Initial checks at startup should handle the edge cases...
                            ScreenConnectData.LastCheckedSessionId = ParseCommandLineForSessionValue(cmdArgs);

                            string code = await GetCode(ScreenConnectData.LastCheckedSessionId);
                            ScreenConnectData.lastCode = code;
                            Logfunctions.Log("DEBUG", $"Current ScreenConnect SessionID: {ScreenConnectData.LastCheckedSessionId} from code: {code}", ConsoleColor.White);

                            // Shows connected at most once while ScreenConnectData.ShowAsConnected
                            // is set.
                            ShowAsConnected(code);
                            await ShowConnectedAgents();
                            ScreenConnectData.IsScreenConnectRunning = true;
                        }
                    }
                    else
                    {
                        ScreenConnectData.IsScreenConnectRunning = false;
                        // A client this app launched that is no longer running still has its
                        // service removed. Externally started clients are left alone.
                        if (ScreenConnectData.ScreenConnectWasRunLocally)
                        {
                            await StopSC();
                        }
                        Logfunctions.Log("DEBUG", "Timer_ScreenConnectCheck was run", ConsoleColor.White);
                    }
                } catch (Exception ex)
                {
                    Logfunctions.Log("WARN", $"Timer_ScreenConnectCheck guardrail caught exception: {ex.Message}", ConsoleColor.White);
                }
            });
        }

        /// <summary>Executes JS to display currently connected agents to the Dashboard.</summary>
        /// <returns></returns>
        private static async Task ShowConnectedAgents()
        {
            string connectedAgents = await ConnectedAgents(ScreenConnectData.lastCode);
            // The page updates only when the text changes. An empty result is stored but not sent,
            // so departures reach the page only through DisconnectedAgents.
            if (connectedAgents != ScreenConnectData.LastConnectedAgents)
            {
                ScreenConnectData.LastConnectedAgents = connectedAgents;
                Logfunctions.Log("DEBUG", $"Checking Connected Agents from Code: {ScreenConnectData.lastCode}", ConsoleColor.White);
                Logfunctions.Log("DEBUG", $"connectedAgents: {connectedAgents}", ConsoleColor.White);
                if (connectedAgents != "")
                    CefSettingsCallbacks.cefMain.ExecuteScriptAsync("ShowConnectedAgents", connectedAgents);
            }
        }

        /// <summary>Executes JS to show disconnected screenconnect GUI on dashboard</summary>
        private static void ShowAsDisconnected(bool removeCode = false)
        {
            // The bool is written into the script text as the script's true or false.
            CefSettingsCallbacks.cefMain.EvaluateScriptAsync($"ShowAsDisconnected({(removeCode ? "true" : "false")})");
            Logfunctions.Log("DEBUG", "ShowAsDisconnected was performed", ConsoleColor.White);
        }

        /// <summary>Executes JS to shows connected screenconnect GUI on dashboard</summary>
        /// <param name="currentcode">The target code currently running</param>
        private static void ShowAsConnected(string currentcode)
        {
            // This class only ever sets this flag and never clears it.
            if (!ScreenConnectData.ShowAsConnected)
            {
                CefSettingsCallbacks.cefMain.EvaluateScriptAsync("ShowAsConnected", currentcode);
                ScreenConnectData.ShowAsConnected = true; //Only show as connected once for performance sake.
                Logfunctions.Log("DEBUG", "ShowAsConnected was performed", ConsoleColor.White);
            }
        }
    }
}
