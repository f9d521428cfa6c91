/*
 * Creates the bus TCP server by handing the job manager, listen backlog, connection details and
 * logger unchanged to the BusTcpServer constructor. This class adds no configuration of its own,
 * so whatever BusTcpServer does with these values decides how the bus listens.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Data.Bus;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.BusTcpServer;

namespace Lannoto.Services.OffsiteServer
{
    public static class BusServiceManager
    {
        public static BusTcpServer BuildService(IJobManager jobManager,
                                                int backlog,
                                                BusConnectionDetails connectionDetails,
                                                ILogProvider logProvider)
        {
            return new BusTcpServer(jobManager,
                                    backlog,
                                    connectionDetails,
                                    logProvider);
        }
    }
}
