using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalnoTec.Forms;
using logmanager;
using PipeComunicator;

namespace JalnoTec
{
    internal static class Program
    {
        /// <summary>The main window; set before it runs.</summary>
        public static frmMainNew FrmN { get; private set; }

        private static readonly CancellationTokenSource PipeCancellation = new CancellationTokenSource();

        /// <summary>
        /// One instance per user session; /skipmutex (used by restarts) starts another anyway.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            bool skipMutex = args.Any(a => a.Equals("/skipmutex", StringComparison.OrdinalIgnoreCase));
            using (var mutex = new Mutex(true, "JalnoTecClientMutex", out bool createdNew))
            {
                if (!createdNew && !skipMutex)
                    return;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // The service and the tools reach the app through this pipe (close_app, update_app,
                // app_restore_window...).
                _ = PipeServer.StartServer("JalnoTecPipe", PipeCancellation.Token, new Logger());

                wmilb.WMIFunctions.SetComputerData();

                FrmN = new frmMainNew();
                _ = FrmN.checkLoginCheckBoxes();
                Application.Run(FrmN);
            }
        }

        /// <summary>Stops the app's pipe server.</summary>
        public static void CancelPipeOperations()
        {
            PipeCancellation.Cancel();
        }
    }
}
