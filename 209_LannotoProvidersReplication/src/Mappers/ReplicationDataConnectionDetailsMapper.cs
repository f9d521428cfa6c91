/*
 * Converts offsite-server control connection details into replication data connection details by
 * copying the server address and credentials.
 */
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using ControlConnectionDetails = Lannoto.Contracts.OffsiteServer.Service.Data.Connection.ControlConnectionDetails;

namespace Lannoto.Providers.Replication.Mappers
{
    public static class ReplicationDataConnectionDetailsMapper
    {
        /// <summary>
        /// A null control throws NullReferenceException when its first property is read.
        /// </summary>
        public static ReplicationDataConnectionDetails ToReplicationDataConnectionDetails(this ControlConnectionDetails control)
        {
            // Each call builds a new object, and only these three values carry over.
            return new ReplicationDataConnectionDetails
            {
                ServerAddress = control.ServerAddress,
                UserName = control.UserName,
                Password = control.Password
            };
        }
    }
}
