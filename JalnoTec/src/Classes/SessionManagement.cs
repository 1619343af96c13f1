/*
 * Small process-level helpers: closing and restarting the app, showing captioned message boxes,
 * detecting session 0, and holding shared performance counters. HandleCloseMessage and RestartApp
 * both end in ForcefullyExit, so nothing after their call in a caller ever runs. The counters are
 * built once, on the first read of Instance, and then shared by every caller.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using datalib;
using logmanager;
using ProcessManager;
using SessionManager;

namespace JalnoTec.Classes
{
    public static class ExitApp
    {
        /// <summary>
        /// Logs the request through the service log; a CEF shutdown error is only logged, so the
        /// pipe is still cancelled and the process still exits.
        /// </summary>
        public static void HandleCloseMessage()
        {
            Logfunctions.Service_Log("ERROR", "Received a CLOSE_APP request. Closing.", ConsoleColor.White);
            // CEF is shut down first, then the pipe operations are cancelled and the process exits.
            try
            {
                CefSharp.Cef.Shutdown();
            }
            catch (Exception e)
            {
                Logfunctions.Log("ERROR", "Error shutting down CEF: " + e.Message, ConsoleColor.White);
            }
            Program.CancelPipeOperations();
            ForcefullyExit();
        }

        /// <summary>Restarts the app</summary>
        public static void RestartApp()
        {
            // The new copy is started before this one exits, so for a moment both processes run;
            // it receives the literal argument /skipmutex.
            ProcessUtil.ExecuteProcess(JalnoTecData.IGExePath, "/skipmutex", false, true, false);
            ForcefullyExit();
        }


        public static void ForcefullyExit()
        {
            //Has to be a complete exit to avoid double CEF shutdown error back from app exit.
            Environment.Exit(0);
        }
    }

    public static class MessageBoxes
    {
        /// <summary>
        /// Every box uses the same caption; only Message_Question returns which button was pressed.
        /// </summary>
        public static void Message_Error(string message, MessageBoxButtons btns = MessageBoxButtons.OK)
        {
            MessageBox.Show(message, "ValneLin JalnoTec", btns, MessageBoxIcon.Error);
        }

        public static void Message_Info(string message, MessageBoxButtons btns = MessageBoxButtons.OK)
        {
            MessageBox.Show(message, "ValneLin JalnoTec", btns, MessageBoxIcon.Information);
        }

        public static void Message_Warning(string message, MessageBoxButtons btns = MessageBoxButtons.OK)
        {
            MessageBox.Show(message, "ValneLin JalnoTec", btns, MessageBoxIcon.Warning);
        }

        public static DialogResult Message_Question(string message, MessageBoxButtons btns = MessageBoxButtons.YesNo)
        {
            return MessageBox.Show(message, "ValneLin JalnoTec", btns, MessageBoxIcon.Question);
        }
    }

    internal static class SessionIsolation
    {
        public static bool IsRunningInSession0()
        {
            // Session 0 is the Windows session that services run in, apart from any interactive
            // desktop.
            return Process.GetCurrentProcess().SessionId == 0;
        }
    }

    public class SystemPerformanceCounters
    {
        /// <summary>
        /// Lazy defers construction to the first read of Instance; in its default mode only one
        /// instance is built even if threads race.
        /// </summary>
        private static readonly Lazy<SystemPerformanceCounters> instance
            = new Lazy<SystemPerformanceCounters>(() => new SystemPerformanceCounters());

        public static SystemPerformanceCounters Instance
        {
            get { return instance.Value; }
        }

        public PerformanceCounter CpuCounter { get; private set; }
        public PerformanceCounter AvailableMemoryCounter { get; private set; }
        public PerformanceCounter DiskIOCounter { get; private set; }

        private SystemPerformanceCounters()
        {
            CpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            AvailableMemoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            DiskIOCounter = new PerformanceCounter("LogicalDisk", "Disk Bytes/sec", "_Total");
        }
    }

}
