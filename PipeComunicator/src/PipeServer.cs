/*
 * Hosts a named pipe that reads line-based text commands and writes one reply line per command.
 * StartServer waits for a client and hands the connection to HandleConnectionAsync, which feeds
 * each line to ProcessMessage until the client disconnects. It then disconnects the stream so the
 * same instance can serve the next client. ProcessMessage splits "command=parameter" and
 * dispatches to Windows service control through ServiceUtil, window and message-box actions,
 * events raised through CommandEvents for the hosting app, or RunFunction. RunFunction finds a
 * public static method by name among the types from GetSearchableTypes, converts the string
 * arguments, invokes it and turns the result into text.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using logmanager;
using System.Collections.Generic;
using registrylib;
using FileManager;
using SecureFolder;
using System.Text;
using ProcessManager;
using System.Windows.Forms;
using System.Reflection;
using System.Linq;
namespace PipeComunicator
{
    public class PipeServer
    {
        #region Externals
        /// <summary>
        /// Win32 imports used by the app_restore_window command to post a message to a window and
        /// bring it to the foreground.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll",
           EntryPoint = "PostMessage",
           SetLastError = true)]
        private static extern bool PostMessage(
       IntPtr hWnd,
       UInt32 Msg,
       IntPtr wParam,
       IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern IntPtr FindWindow(
System.String lpClassName,
System.String lpWindowName );
        /// <summary>
        /// ShowWindow code used with ShowWindowAsync.
        /// </summary>
        const int SW_RESTORE = 9;
        const int WM_USER = 0x0400;
        /// <summary>
        /// Private window message number WM_USER + 1, i.e. 0x0401, posted to the target window in
        /// app_restore_window.
        /// </summary>
        const int WM_CUSTOM_RESTORE = WM_USER + 0x0001;
        #endregion
        /// <summary>
        /// Lets the hosting app react to close_app and update_app. Handlers run synchronously
        /// inside ProcessMessage, before the reply is written. With no subscribers nothing happens,
        /// but the reply is still sent.
        /// </summary>
        public static class CommandEvents
        {
            public static event Action<string, string> CommandReceived;

            public static void RaiseCommandReceived(string command, string parameter = null)
            {
                CommandReceived?.Invoke(command, parameter);
            }
        }
        /// <summary>
        /// Runs until the token is cancelled. Cancellation is observed while waiting for a client
        /// and between clients, but not during an open connection, because HandleConnectionAsync
        /// does not receive the token.
        /// </summary>
        public static async Task StartServer(string pipeName, CancellationToken cancellationToken, ILogger logger)
        {
            logger.Log("DEBUG", "Starting PIPE server [" + pipeName + "]");

            // Add access rule to allow authenticated users to read and write to the pipe
            PipeSecurity pipeSecurity = new();
            // The ACL grants read/write to any authenticated user, so non-elevated user processes
            // such as PipeClient can connect to a pipe owned by a service.
            SecurityIdentifier authenticatedUsersSID =
                new(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.AddAccessRule(
                new PipeAccessRule(authenticatedUsersSID,
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow)
            );

            // Create a new named pipe server stream with security set
            NamedPipeServerStream pipeServer = CreatePipeServer(pipeName, pipeSecurity);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    logger.Log("DEBUG", "Waiting for PIPE messages");
                    // Cancelling the token while waiting throws OperationCanceledException, which
                    // leaves the loop below.
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                    // Returns only after the client disconnects or an error occurs there. The
                    // following Disconnect makes the instance ready for WaitForConnectionAsync
                    // again.
                    await HandleConnectionAsync(pipeServer, logger);

                    // Ensure that the pipe is properly disconnected and ready for reuse
                    pipeServer.Disconnect();
                }
                catch (OperationCanceledException ex)
                {
                    // Handle cancellation gracefully
                    logger.Log("DEBUG", "PIPE OperationCanceledException: " + ex.Message);
                    // Leaving the loop skips the throttle delay and goes straight to disposal.
                    break; // Exit the loop when cancellation is requested
                }
                catch (Exception ex)
                {
                    // Log the error and try to recreate the pipe server
                    logger.Log("ERROR", "Pipe Error: " + ex.Message);
                    // The broken instance is released before a replacement is created under the
                    // same name, and listening resumes on the next iteration.
                    pipeServer.Dispose();
                    pipeServer = CreatePipeServer(pipeName, pipeSecurity);  // Recreate pipe and continue listening
                }

                // Throttle if necessary to prevent CPU overuse
                await Task.Delay(100);
            }

            // Cleanup after task completion
            pipeServer?.Dispose();
        }



        /// <summary>
        /// On non-Windows platforms the security object is dropped, so the pipe is created without
        /// the authenticated-users rule.
        /// </summary>
        private static NamedPipeServerStream CreatePipeServer(string pipeName, PipeSecurity pipeSecurity)
        {
            // PipeOptions.Asynchronous is what lets WaitForConnectionAsync and the reader and
            // writer run as true overlapped I/O. Byte mode suits the newline-delimited protocol.
            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0,0,
                // Pipe ACLs are Windows': mono elsewhere refuses any security object.
                Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
        }

        /// <summary>
        /// leaveOpen keeps the pipe stream alive after the reader and writer are disposed, because
        /// StartServer still calls Disconnect and reuses it. The writer uses UTF-8 without a BOM,
        /// so the client's first reply line starts with plain text. Exceptions are logged and
        /// swallowed, so StartServer continues with the next client.
        /// </summary>
        private static async Task HandleConnectionAsync(NamedPipeServerStream pipeServer, ILogger logger)
        {
            try
            {
                using StreamReader sr = new(pipeServer, encoding: Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1024, leaveOpen: true);
                using StreamWriter sw = new StreamWriter(pipeServer, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };

                string message;

                // Continuously read messages until the client disconnects
                while ((message = await sr.ReadLineAsync()) != null)
                {
                    logger.Log("DEBUG","Received PIPE Message: " + message);
                    string response = ProcessMessage(message);
                    // A reply is written for every line, and AutoFlush sends it at once to a
                    // client that waits for exactly one line per request.
                    await sw.WriteLineAsync(response);
                }
            }
            catch (IOException ex)
            {
                logger.Log("INFO", "Pipe Error (IOException) in HandleConnectionAsync: " + ex.Message);
                // Handle any potential IO exceptions (e.g., unexpected client disconnect)
            }
            catch (Exception ex)
            {
                logger.Log("INFO", "Pipe Error (Exception) in HandleConnectionAsync: " + ex.Message);
            }
        }

        #region Function Calls

        /// <summary>
        /// Order matters: RunFunction takes the first type in this list that has a matching method
        /// name, so an earlier type shadows a same-named method in a later one.
        /// </summary>
        public static List<Type> GetSearchableTypes()
        {
            return new List<Type>
                {
                    typeof(registrylib.Startup),
                    typeof(CommonLib.StartupOptimizer),
                    typeof(SecureFolder.SecureFolderFunctions),
                    typeof(SecureFolder.SecureFolderCore),
                    typeof(FileManager.IOChecks),
                    typeof(ProcessManager.ProcessUtil),
                    typeof(ProcessManager.ProcessExtensions),
                    typeof(ProcessManager.PowerShellHelper)
                };
        }

        /// <summary>
        /// Expects "Name" or "Name:arg1::arg2". Splitting on the first ':' only keeps later single
        /// colons inside the argument text. For example, "Foo:a::b" gives name "Foo" and arguments
        /// ["a","b"].
        /// </summary>
        private static string RunFunction(string functionCall)
        {
            if (string.IsNullOrEmpty(functionCall))
                return "invalid_function_call";

            // Parse function call into functionName and parameters
            var parts = functionCall.Split(new[] { ':' }, 2);
            var functionName = parts[0];
            var paramString = parts.Length > 1 ? parts[1] : null;

            try
            {

                // Search all classes for the method
                MethodInfo method = null;
                foreach (var type in GetSearchableTypes())
                {
                    // Matching ignores case and considers only public static methods. A name with
                    // several public static overloads makes GetMethod throw
                    // AmbiguousMatchException, which ends in "function_execution_failed".
                    method = type.GetMethod(functionName, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                    if (method != null)
                    {
                        break;
                    }
                }

                if (method == null)
                {
                    Console.WriteLine("Unkown Function");
                    return "unknown_function";
                }


                // No argument text gives an empty array. "Foo:" gives one empty string, so it only
                // matches a one-parameter method. Each argument is trimmed.
                string[] parameters = paramString?.Split(new[] { "::" }, StringSplitOptions.None).Select(p => p.Trim()).ToArray() ?? new string[0];

                var methodParams = method.GetParameters();

                // Make sure number of params matches the needed params
                if (methodParams.Length != parameters.Length)
                {
                    // The count must match exactly, so optional parameters must still be sent. For
                    // example, a two-parameter method called with one argument yields
                    // "parameter_mismatch: expected 2, received 1".
                    return $"parameter_mismatch: expected {methodParams.Length}, received {parameters.Length}";
                }

                object[] paramObjects = new object[methodParams.Length];
                for (int i = 0; i < methodParams.Length; i++)
                {
                    // bool.Parse accepts "true" or "false" in any case and throws on anything
                    // else, which ends in "function_execution_failed".
                    if (methodParams[i].ParameterType == typeof(bool))
                    {
                        paramObjects[i] = bool.Parse(parameters[i]);
                    }
                    else
                    {
                        // Other types are converted by Convert.ChangeType, so types without
                        // IConvertible support, or unparsable text, throw here.
                        paramObjects[i] = Convert.ChangeType(parameters[i], methodParams[i].ParameterType);
                    }
                }


                // The null target is valid only because the lookup was restricted to static
                // methods.
                var result = method.Invoke(null, paramObjects);
                // bool is mapped by hand to lowercase "true"/"false", since bool.ToString gives
                // "True"/"False".
                if (result is bool)
                {
                    return (bool)result ? "true" : "false";
                }
                else if (result is string)
                {
                    return (string)result;
                }
                else if (result is int)
                {
                    return result.ToString();
                }
                else
                {
                    // Everything else, including a void method's null result, is JSON-serialised,
                    // so a void call returns "null".
                    return Newtonsoft.Json.JsonConvert.SerializeObject(result);
                }

            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the invoked method reach here wrapped by reflection,
                // and the caller sees only "function_execution_failed".
                logmanager.Logfunctions.Log("ERROR", "Error running function " + functionName + ": " + ex.Message);
                return "function_execution_failed";
            }
        }

        #endregion
        #region Procesing messges
        /// <summary>
        /// Only the command name is lowercased. The parameter keeps its case and may contain
        /// further '=' characters. For example, "Test=A=b" gives command "test" and the reply
        /// "test_received_with_param: A=b". A message without '=' gets a null parameter.
        /// </summary>
        public static string ProcessMessage(string message)
        {
            // Messages are sent via pipe like this, "command=parameters" or "command" with no params
            var parts = message.Split(new[] { '=' }, 2);
            string command = parts[0].ToLower();
            string parameter = parts.Length > 1 ? parts[1] : null;

            switch (command)
            {

                case "runfunction":
                    // Call a predefined function with optional parameters
                    return RunFunction(parameter);
                case "delete_service":
                    if (parameter != null)
                    {
                        ILogger logger = new ServiceLogger();
                        // The async service call is blocked on, so the pipe reply is sent only
                        // after the operation finishes. Exceptions from ServiceUtil leave
                        // ProcessMessage and are logged by HandleConnectionAsync without a reply.
                        bool success = ServiceUtil.StopAndUninstallService(parameter, logger).GetAwaiter().GetResult();
                        if(!success)
                            return "delete_service_failed";

                        return "delete_service_success";
                    }
                    else
                        return "delete_service_param_missing";

                case "stop_service":
                    if (parameter != null)
                    {
                        ILogger logger = new ServiceLogger();
                        // The "<action>_service_success" strings returned by these service cases
                        // are what PipeClient.PerformServiceAction compares against.
                        bool success = ServiceUtil.ManageService(parameter, ServiceUtil.ServiceAction.Stop, logger).GetAwaiter().GetResult();
                        if (!success)
                            return "stop_service_failed";

                        return "stop_service_success";
                    }
                    else
                        return "stop_service_param_missing";

                case "start_service":
                    if (parameter != null)
                    {
                        ILogger logger = new ServiceLogger();
                        bool success = ServiceUtil.ManageService(parameter, ServiceUtil.ServiceAction.Start, logger).GetAwaiter().GetResult();
                        if (!success)
                            return "start_service_failed";

                        return "start_service_success";
                    }
                    else
                        return "start_service_param_missing";
                case "restart_service":
                    if (parameter != null)
                    {
                        ILogger logger = new ServiceLogger();
                        bool success = ServiceUtil.ManageService(parameter, ServiceUtil.ServiceAction.Restart, logger).GetAwaiter().GetResult();
                        if (!success)
                            return "restart_service_failed";

                        return "restart_service_success";
                    }
                    else
                        return "restart_service_param_missing";
                case "test":
                    return parameter == null ? "test_received" : "test_received_with_param: " + parameter;
                case "messagebox":
                    // If a parameter is given output to messagebox to confirm function execute with parameter
                    // Useful for bi-directional confirmation / testing
                    if (parameter != null)
                    {
                        // MessageBox.Show blocks until the box is dismissed, so the client waits
                        // for the reply until then.
                        MessageBox.Show( parameter );
                        return "messagebox_displayed";
                    }
                    else
                        return "messagebox_param_missing";

                case "stop_ig_service":
                    // Sends custom control code 128 to the service named "JalnoTec Service" and
                    // waits for it. The reply "closed" does not depend on the outcome.
                    ServiceUtil.SendCustomMessage("JalnoTec Service",128).GetAwaiter().GetResult();
                    
                    return "closed";
                case "close_app":

                    // Raised without a parameter, even if one was supplied.
                    CommandEvents.RaiseCommandReceived(command);
                    return "app_closing";
                case "update_app":
                    // The parameter is passed through to subscribers unchanged, possibly null.
                    CommandEvents.RaiseCommandReceived(command, parameter);

                    return "app_updating";
                case "log_service":
                    // Write to Service Log Files
                    Logfunctions.Service_Log("INFO", parameter);
                    return parameter == null ? "message_logged_in_service_log" : "message_logged_in_service_log: " + parameter;
                case "app_restart_elevated":
                    // Only reports whether the process already has admin rights. No restart
                    // happens in this method.
                    if (ElevatedPrivileges.GotAdminPermissions())
                        return "already_admin";
                    else
                        return "restarting_as_admin";
                        
                case "app_restore_window":

                    // A missing or non-numeric parameter makes Int32.Parse throw. The exception
                    // leaves ProcessMessage, and HandleConnectionAsync ends the connection without
                    // a reply.
                    int handle = Int32.Parse(parameter);
                    IntPtr hWnd = new IntPtr(handle);

                    // A parameter of "0" skips the window calls but still reports success below.
                    if (hWnd != IntPtr.Zero)
                    {
                        PostMessage(hWnd, WM_CUSTOM_RESTORE, IntPtr.Zero, IntPtr.Zero);

                        // Bring it to the foreground as well (optional)
                        SetForegroundWindow(hWnd);
                    }
                    // Returned whether or not PostMessage and SetForegroundWindow succeeded.
                    return "app_window_restored";
                default:
                    return "unknown_command";
            }
        }

        /// <summary>
        /// Looks up a top-level window by exact title only, with no class filter. FindWindow
        /// returns IntPtr.Zero when no such window exists.
        /// </summary>
        private static IntPtr FindExistingWindowHandle()
        {

            string title = "JalnoTec2";
            // Find the window by its title
           return FindWindow(null, title);

        }

        #endregion
    }
}
