/*
 * Hosts the DNS forwarder as a Windows service, or in a console when run interactively or under a
 * debugger. OnStart starts the listener. InitializeSettings can call CurrentInstance.StopService,
 * which releases the console wait and stops the service. OnStop hands the two upstream DNS servers
 * back to SetDNSServers.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using DebugConsole;
using logmanager;
using ServiceNet;

namespace ServiceNet
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Set by each constructor so that static code in Dns can reach the service; it holds the
        /// most recently created instance.
        /// </summary>
        public static Service1 CurrentInstance { get; private set; }
        private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);

        public Service1()
        {
            InitializeComponent();
            Service1.CurrentInstance = this;
        }

        public void TestStartupAndStop(string[] args)
        {            
            DebugWindow.AttachConsole();
            this.OnStart(args);            
            // Blocks until StopService sets the event, then runs the stop steps directly.
            _shutdownEvent.WaitOne(); // Wait for the service to stop
            this.OnStop();            
        }


        /// <summary>
        /// Because this is async void, the caller regains control at the listener's first real
        /// await, after settings are loaded and the cache is flushed, while the receive loop keeps
        /// running.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            Logfunctions.DNSService_Log("DEBUG", "DNS Service Starting", ConsoleColor.White);            
            await Dns.StartListening();            
        }

        protected override void OnStop()
        {
            Logfunctions.DNSService_Log("DEBUG", "DNS Service Stopping", ConsoleColor.White);                        
            Dns.SetDNSServers(datalib.DnsData.PrimaryDNSServer, datalib.DnsData.SecondaryDNSServer);
        }

        public void StopService()
        {
            _shutdownEvent.Set();
            this.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Console mode bypasses the service manager and waits for StopService instead.
            if (Environment.UserInteractive || Debugger.IsAttached)
            {
                var service = new Service1();
                service.TestStartupAndStop(args);            
            }
            else
            {
                Service1 service = new Service1();
                ServiceBase.Run(service);
            }
        }
    }
}
