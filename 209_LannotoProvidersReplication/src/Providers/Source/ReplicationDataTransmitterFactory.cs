/*
 * Creates and disposes replication data transmitters. The create method hands every argument
 * unchanged to the ReplicationDataTransmitter constructor, and Release disposes the instance it is
 * given.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Replication;
using System.Threading;

namespace Lannoto.Providers.Replication.Providers.Source
{
    public class ReplicationDataTransmitterFactory : IReplicationDataTransmitterFactory
    {
        public IReplicationDataTransmitter CreateReplicationDataTransmitter(string sessionId, System.Guid replicationSessionId, IReplicationControllerOptions replicationControllerOptions, string serverAddress, string userName, string password, int serverPort, CancellationToken cancellationToken, ILogProvider logger)
        {
            return new ReplicationDataTransmitter(sessionId, replicationSessionId, replicationControllerOptions, serverAddress, userName, password, serverPort, cancellationToken, logger);
        }

        public void Release(IReplicationDataTransmitter replicationDataTransmitter)
        {
            // The transmitter is released by disposing it, so it must not be used after this call.
            replicationDataTransmitter.Dispose();
        }
    }
}
