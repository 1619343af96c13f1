/*
 * Opens a new Win32 console for the process and points the .NET Console output, input and error
 * streams at it, after setting the shared Env.debugConsole flag. Console text written before
 * AttachConsole runs is not sent to the new window.
 */
using datalib;
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace DebugConsole {
    public static class DebugWindow {
        /// <summary>
        /// Win32 standard-device identifiers passed to GetStdHandle and SetStdHandle.
        /// </summary>
        private const int STD_OUTPUT_HANDLE = -11;
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_ERROR_HANDLE = -12;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetStdHandle")]
        private static extern IntPtr GetStdHandle(int nStdHandle);


        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetStdHandle")]
        private static extern bool SetStdHandle(int nStdHandle, IntPtr handle);

        public static void AttachConsole() {
            Env.debugConsole = true;
            // Creates the console whose handles the GetStdHandle calls below read.
            AllocConsole();

            // 表示忽略原有的默认输出，让控制台进行打印r
            IntPtr currentStdout = GetStdHandle(DebugWindow.STD_OUTPUT_HANDLE);
            SetStdHandle(DebugWindow.STD_OUTPUT_HANDLE, currentStdout);

            // AutoFlush makes each write appear in the window at once, without an explicit Flush.
            TextWriter writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(writer);

            IntPtr stdInHandle = GetStdHandle(DebugWindow.STD_INPUT_HANDLE);
            SetStdHandle(DebugWindow.STD_INPUT_HANDLE, stdInHandle);
            // Console.ReadLine now reads keystrokes typed into the new window.
            System.Console.SetIn(new StreamReader(System.Console.OpenStandardInput()));

            IntPtr stdErrorHandle = GetStdHandle(DebugWindow.STD_ERROR_HANDLE);
            SetStdHandle(DebugWindow.STD_ERROR_HANDLE, stdErrorHandle);
            // Error output also auto-flushes, so errors are not held in a buffer.
            System.Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

            // This banner confirms that output reaches the window.
            Console.WriteLine("Debug Console");
        }
    }
}
