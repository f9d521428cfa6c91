/*
 * Entry point that hosts a single VmwareGuestService under the Windows service control manager.
 */
using System.ServiceProcess;

namespace Lannoto.Extensions.VmwareGuestService
{
    static class Program
    {
        static void Main()
        {
            // Run blocks until the service stops.
            ServiceBase.Run(new ServiceBase[] { new VmwareGuestService() });
        }
    }
}
