/*
 * Routes ILogger calls to the service log, with white console output.
 */
using System;

namespace logmanager
{
    public class ServiceLogger : ILogger
    {
        public void Log(string level, string message)
        {
            Logfunctions.Service_Log(level, message, ConsoleColor.White);
        }
    }
}
