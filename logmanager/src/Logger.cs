/*
 * Routes ILogger calls to the main log, with white console output.
 */
using System;

namespace logmanager
{
    public class Logger : ILogger
    {
        public void Log(string level, string message)
        {
            Logfunctions.Log(level, message, ConsoleColor.White);
        }
    }
}
