/*
 * Sends one line of text to a local named pipe and returns the first line of the reply, turning
 * connection failures and other errors into the sentinel strings "pipe_closed" and "".
 * SendFunctionToPipe builds a "runfunction" request for the server's reflection dispatcher and
 * sends it through SendMessageToPipe. PerformServiceAction starts, stops or restarts a Windows
 * service. When the current user is not an administrator it asks the pipe server to do it and
 * checks the reply text. Otherwise it calls ServiceUtil directly.
 */
using logmanager;
using ProcessManager;
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;


namespace PipeComunicator
{
    public static class PipeClient
    {
        /// <summary>
        /// Parameters are joined to match the server's parsing: "Foo" with {"a","b"} becomes
        /// "runfunction=Foo:a::b". The server splits on the first '=', then the first ':', then on
        /// "::". A parameter that itself contains "::" therefore arrives as two parameters. Each
        /// connect attempt here waits only 200 ms.
        /// </summary>
        public static async Task<string> SendFunctionToPipe(string functionName, string[] parameters = null, string pipeName = "JalnoTecServicePipe")
        {
            string message = $"runfunction={functionName}";
            if (parameters != null && parameters.Length > 0)
                message += $":{string.Join("::", parameters)}";
            return await SendMessageToPipe(message, pipeName, 200);
        }

        /// <summary>
        /// Only a TimeoutException from ConnectAsync leads to another attempt. Any other exception,
        /// during connect or during the exchange, is logged and yields "".
        /// </summary>
        public static async Task<string> SendMessageToPipe(string message, string pipename = "JalnoTecPipe", int timeout = 5000)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(".", pipename, PipeDirection.InOut);

                bool isConnected = false;
                int retryCount = 0;

                // Retry connecting to pipe up to 5 times
                while (!isConnected && retryCount < 5)
                {
                    try
                    {
                        await pipeClient.ConnectAsync(timeout);
                        isConnected = true;
                    }
                    catch (TimeoutException)
                    {
                        // With five attempts, each waiting timeout ms plus a 100 ms pause, the
                        // default 5000 ms gives up after about 25.5 s, and the 200 ms used by
                        // SendFunctionToPipe after about 1.5 s.
                        retryCount++;
                        await Task.Delay(100); // Retry after a delay
                    }
                }

                if (!isConnected)
                {
                    logmanager.Logfunctions.Log("DEBUG", "Failed to connect to pipe server after multiple attempts.");
                    return "pipe_closed";
                }

                // AutoFlush pushes the request through as soon as WriteLineAsync completes,
                // because the server replies only after it reads a whole line.
                var sw = new System.IO.StreamWriter(pipeClient) { AutoFlush = true };
                try
                {

                    var sr = new System.IO.StreamReader(pipeClient);


                    await sw.WriteLineAsync(message);

                    // Only the first reply line is read. If the server closes without replying,
                    // this returns null rather than a sentinel string.
                    return await sr.ReadLineAsync();
                }
                finally
                {
                    // Closing here ends the connection, so the server's read loop for this client
                    // ends and it can accept the next one.
                    pipeClient.Close(); // Ensure the pipe is closed after communication
                }
                
            }
            catch (Exception ex)
            {
                logmanager.Logfunctions.Log("ERROR", "Error Sending Pipe Message: " + ex.Message);
                return "";
            }
        }


        /// <summary>
        /// Returns true only when the server's reply is exactly "&lt;action&gt;_service_success",
        /// such as "stop_service_success" for a stop.
        /// </summary>
        public static async Task<bool> PerformServiceAction(string ServiceName, ServiceUtil.ServiceAction action)
        {
            string takeAction = "";
            // Any other enum value leaves takeAction empty, so the message sent would be
            // "_service=Name".
            switch (action)
            {
                case ServiceUtil.ServiceAction.Start:
                    takeAction = "start";
                    break;
                case ServiceUtil.ServiceAction.Stop:
                    takeAction = "stop";
                    break;
                case ServiceUtil.ServiceAction.Restart:
                    takeAction = "restart";
                    break;
            }



            // Non-admin callers go through the pipe, expected to be served by a process that can
            // control services. The message has the form "start_service=Name".
            if (!ElevatedPrivileges.IsUserAdmin())
            {
                logmanager.Logfunctions.Log("DEBUG", "Sending Message " + takeAction + "_service=" + ServiceName + " to pipe JalnoTecServicePipe");
                string pipeResponse = await PipeClient.SendMessageToPipe(takeAction + "_service=" + ServiceName, "JalnoTecServicePipe");
                
                logmanager.Logfunctions.Log("DEBUG","Pipe Response: " + pipeResponse);
                // "pipe_closed", "" or a null reply all fail this comparison and count as failure.
                if (pipeResponse == takeAction+"_service_success")
                {
                    logmanager.Logfunctions.Log("INFO", "Service Reported Service " + takeAction + " Success");
                    return true;
                }
                else
                {
                    logmanager.Logfunctions.Log("ERROR", "Service Reported Service " + takeAction + " Failed, maybe an issue with the pipe.");
                    return false;
                }


            }
            else
            {
                // Admin callers act directly, with a fresh Logger for ServiceUtil's messages.
                logmanager.ILogger logger = new logmanager.Logger();
                return await ServiceUtil.ManageService(ServiceName, action, logger);
            }
        }
    }

}
