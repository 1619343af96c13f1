using System.ServiceProcess;
using datalib;

namespace MainService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Interactive or debugger runs take the console path, which attaches the console.
            if (System.Environment.UserInteractive || System.Diagnostics.Debugger.IsAttached)
            {
                Service1 service = new Service1();                    
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[]
                {
                    new Service1()
                });
            }
        }
    }
}
