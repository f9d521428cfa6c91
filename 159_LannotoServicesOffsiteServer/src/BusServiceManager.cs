/*
 * Builds a BusTcpServer by passing the job manager, listen backlog and connection details straight
 * to its constructor, adding no configuration or start-up of its own.
 */
using Lannoto.Contracts.OffsiteServer.Data.Bus;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Services.OffsiteServer.Library.ServicesImplementation.BusTcpServer;

namespace Lannoto.Services.OffsiteServer
{
    public static class BusServiceManager
    {
        #region Public Methods

        public static BusTcpServer BuildService(IJobManager jobManager, int backlog, BusConnectionDetails connectionDetails)
        {
            return new BusTcpServer(jobManager, backlog, connectionDetails);
        }

        #endregion
    }
}
