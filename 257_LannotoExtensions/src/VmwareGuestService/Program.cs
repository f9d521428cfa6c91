using System.ServiceProcess;

namespace Lannoto.Extensions.VmwareGuestService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new VmwareGuestService()
            };
            // Run blocks until the service stops; the array lets more services share this process
            // later.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
