using System;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using static Lannoto.Contracts.BackupServer.Data.Protocol.Session;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.BackupServer.Interfaces.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Providers.BackupServer.Proxy
{
    /// <summary>
    /// Proxy providing retention access at the remote level.
    /// </summary>
    public class WanRetentionProxy : IWanRetentionProxy
    {
        /// <summary>
        /// Performs the retention operation on a specific VM at a given host at the server level.
        /// </summary>
        /// <param name="connectionDetails">The details of connection to the service.</param>
        /// <param name="hostId">The host ID that the retention operation is occurring for.</param>
        /// <param name="sessionVm">Specifies the details of the VM for which retention has to be performed.</param>
        /// <param name="cutoffDate">Specifies the cutoff point of how far back retention should occur.</param>
        public RemoteReturn PerformRetention(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm, DateTime cutoffDate)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // The remote operation is named RunRetention; backups older than cutoffDate for
                // this VM and host are in its scope, and the client type is fixed to Hyper-V.
                return remoteProtocol.RunRetention(connectionDetails.AuthToken, hostId, sessionVm, cutoffDate, ClientTypes.BackupServerHyperV);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Deletes a folder at the remote level.
        /// </summary>
        /// <param name="connectionDetails">The details of connection to the service.</param>
        /// <param name="hostId">The host ID that the delete operation is occurring for.</param>
        /// <param name="sessionVm">Specifies the details of the VM for which the folder needs to be deleted.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn DeleteFolder(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // Deletes the server folder for this VM on this host; the result is only reported
                // back, nothing local is changed.
                return remoteProtocol.DeleteFolder(connectionDetails.AuthToken, hostId, sessionVm, ClientTypes.BackupServerHyperV);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Gets the folder size at the remote level.
        /// </summary>
        /// <param name="connectionDetails">The details of connection to the service.</param>
        /// <param name="hostId">The host ID that the folder's size is needed for.</param>
        /// <param name="sessionVm">Specifies the details of the VM whose folder size is needed.</param>
        /// <param name="folderSize">Returns the size of the folder to this parameter.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn GetFolderSize(ConnectionDetail connectionDetails, string hostId, SessionVm sessionVm, out long folderSize)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            // Zero until the server returns a size, so a thrown call never leaves the caller an
            // unassigned value.
            folderSize = 0;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.GetFolderSize(connectionDetails.AuthToken, hostId, sessionVm, out folderSize, ClientTypes.BackupServerHyperV);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
    }
}
