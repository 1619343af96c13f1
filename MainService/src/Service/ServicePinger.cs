/*
 * Runs a repeating timer that, on each tick, loads the device ID from Device.conf into shared
 * session state if it is still empty, then sends a test message over the named pipe. Only when no
 * "test_received" reply arrives within 30 seconds does it call Pinger.SendPing with the
 * user-service flag set. StartPingServer creates the timer once; later calls do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Config;
using datalib;
using logmanager;
using PipeComunicator;
using SessionManager;

namespace Service
{
    internal static class ServicePinger
    {
        private static Timer sendPingTimer;
        private static bool isPingerInitialized;

        public static async Task StartPingServer()
        {
            try
            {
                // Initialize the ping server if not already initialized
                if (!isPingerInitialized)
                {
                    // PingServerFrequency is taken as minutes: a value of 5 gives 5 * 60 * 1000 =
                    // 300000 ms between ticks, and AutoReset keeps the timer firing after the
                    // first tick.
                    sendPingTimer = new Timer(Config.GetEnvironment.PingServerFrequency() * 60 * 1000);//* 60 * 1000 Convert to miliseconds
                    sendPingTimer.Elapsed += SendPingFromService;
                    sendPingTimer.AutoReset = true;
                    sendPingTimer.Enabled = true;
                    isPingerInitialized = true;
                }
            }
            catch (Exception exception)
            {
                Logfunctions.Log("ERROR", "Error in StartPingServer (service) " + exception.Message, ConsoleColor.White);
            }
        }

        private static async void SendPingFromService(object source, ElapsedEventArgs e)
        {
            // An exception here would end the service, as nothing awaits this handler.
            try
            {
                // The file is read only while the shared ID is empty, so after one successful read
                // the disk is not touched again; its whole text, untrimmed, becomes the ID.
                if (string.IsNullOrEmpty(SessionManager.enums.User.UserDeviceLicenceInfo.DeviceID))
                {
                    string path = Path.Combine(JalnoTecData.IGCommonDataFolder, "Device.conf");
                    if (File.Exists(path))
                    {
                        SessionManager.enums.User.UserDeviceLicenceInfo.DeviceID = File.ReadAllText(path);
                        Logfunctions.Service_Log("DEBUG", "Current Device ID: " + SessionManager.enums.User.UserDeviceLicenceInfo.DeviceID, ConsoleColor.White);
                    }
                    else
                    {
                        Logfunctions.Service_Log("DEBUG", path + " does not exist", ConsoleColor.White);
                    }
                }

                var sendMessageTask = PipeClient.SendMessageToPipe("test", "JalnoTecPipe", 5000);

                // A timeout or any reply other than exactly "test_received" falls through to the
                // ping, while an exception from the pipe call lands in the catch below and skips
                // the ping.
                var completedTask = await Task.WhenAny(sendMessageTask, Task.Delay(30000));
                if (completedTask == sendMessageTask)
                {
                    var result = await sendMessageTask;
                    if (result == "test_received")
                        return;
                }

                bool isCurrentUserService = true;
                await Pinger.SendPing(isCurrentUserService);
            }
            catch (Exception ex)
            {
                Logfunctions.Service_Log("ERROR", "Error in SendPingFromService: " + ex.Message, ConsoleColor.White);
            }


        }
    }
}
