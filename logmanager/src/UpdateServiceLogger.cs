/*
 * Routes ILogger calls to the main log, the same target and threshold that Logger uses.
 */
using System;

namespace logmanager
{
    public class UpdateServiceLogger : ILogger
    {
        public void Log(string level, string message)
        {
            Logfunctions.Log(level, message, ConsoleColor.White);
        }
    }
}
