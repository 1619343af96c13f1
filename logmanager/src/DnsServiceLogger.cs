/*
 * Routes ILogger calls to the DNS service log, with white console output.
 */
using System;

namespace logmanager
{
    public class DnsServiceLogger : ILogger
    {
        public void Log(string level, string message)
        {
            Logfunctions.DNSService_Log(level, message, ConsoleColor.White);
        }
    }
}
