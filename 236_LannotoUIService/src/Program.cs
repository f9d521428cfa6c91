/*
 * Runs Service as a console process when started interactively, stopping it on a key press, and
 * otherwise hands a Service to the Windows service control manager.
 */
using System;
using System.ServiceProcess;

namespace Lannoto.UI.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Service service = new Service();
            if (Environment.UserInteractive)
            {
                // Start is called directly rather than through OnStart, so its startup wait also
                // happens in console mode.
                service.Start(new string[] { });

                Console.WriteLine("Press any key to terminate the server");
                Console.ReadKey();

                service.Stop();
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new Service() };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
