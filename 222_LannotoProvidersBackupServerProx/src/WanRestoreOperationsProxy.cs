using System;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.BackupServer.Interfaces.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Providers.BackupServer.Proxy
{
    /// <summary>
    /// Proxy providing access to restore operations on the server.
    /// </summary>
    public class WanRestoreOperationsProxy : IWanRestoreOperationsProxy
    {
        /// <summary>
        /// Protected variable to store reference to the poll manager.
        /// </summary>
        private readonly SessionPollManager pollManager;

        /// <summary>
        /// Initializes a new instance of the WanRestoreOperationsProxy class.
        /// </summary>
        /// <param name="pollManager">Accepts the poll manager</param>
        public WanRestoreOperationsProxy(SessionPollManager pollManager)
        {
            // Shared with the session start and close calls below; the restore proxy does not
            // create or own the poll manager.
            this.pollManager = pollManager;
        }

        #region Session Setup

        /// <summary>
        /// Starts a restore session on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="session">Specifies the session object to be processed.</param>
        /// <param name="processedSession">Returns the processed session object.</param>
        /// <param name="cannotStartSessionReason">Returns a reason if the session cannot be started straight away.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn StartRestoreSession(ConnectionDetail connectionDetails, Session session, out Session processedSession, out DisallowStartSessionReason cannotStartSessionReason)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // The reason and processed session come back from the server and are assigned even
                // when the session is refused.
                RemoteReturn ret = remoteProtocol.StartRestoreSession(connectionDetails.AuthToken, session, out processedSession, out cannotStartSessionReason);

                // Polling starts only when the server accepted the session; a refused or failed
                // start leaves nothing to poll and nothing to stop later.
                if (ret.ReturnResult == RemoteReturnResult.NoError)
                {
                    // The method name suggests it starts in the background; the channel disposed
                    // in finally is only this call's own, not the one the poller uses.
                    this.pollManager.StartPollingSessionAsync(connectionDetails, session.Id);
                }

                return ret;
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
        #endregion

        #region Server VM and File Control Functions
        /// <summary>
        /// Starts an individual VM restore
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the backup session ID under which this VM restore is starting.</param>
        /// <param name="vmId">Specifies the VM ID for the VM which is starting restore.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn StartVmRestore(ConnectionDetail connectionDetails, string sessionId, string vmId)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.StartVmRestore(connectionDetails.AuthToken, sessionId, vmId);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Starts a file restore on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the backup session ID that this VM file restore is occurring under.</param>
        /// <param name="vmId">Specifies the VM ID on the backup.</param>
        /// <param name="fileId">Specifies the file being restored.</param>
        /// <param name="seeding">Specifies whether the file can be seeded or not.</param>
        /// <param name="allowResumeBackup">Specifies whether the client can backup and resume pending backups when the filee restore is complete.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn StartFileRestore(ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, bool seeding, out bool allowResumeBackup)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // allowResumeBackup is assigned by the remote call only; if it throws, the
                // exception propagates and the out value is never read.
                return remoteProtocol.StartFileRestore(connectionDetails.AuthToken, sessionId, vmId, fileId, seeding, out allowResumeBackup);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Ends a file restore on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the session ID of the server.</param>
        /// <param name="vmId">Specifies the VM ID under which we are working.</param>
        /// <param name="fileId">Specifies the file restore that is being ended.</param>
        /// <param name="blockReceivedCount">Specifies the number of blocks received by the client for the file.</param>
        /// <param name="clientResult">Specifies the result provided by the client for the restore of this file.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn EndFileRestore(ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, long blockReceivedCount, string clientResult)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // blockReceivedCount is the client's own count, passed so the server can check it
                // against what it sent for this file.
                return remoteProtocol.EndFileRestore(connectionDetails.AuthToken, sessionId, vmId, fileId, blockReceivedCount, clientResult);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Ends a VM restore on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the session ID of the server.</param>
        /// <param name="vmId">Specifies the VM ID of the client's VM.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn EndVmRestore(ConnectionDetail connectionDetails, string sessionId, string vmId)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.EndVmRestore(connectionDetails.AuthToken, sessionId, vmId);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
        #endregion

        #region Session History methods for Single VM Restore

        /// <summary>
        /// The single VM restore can be the first operation to be performed, therefore it will have to create the 
        /// session job as well as the session history job at server side.
        /// </summary>
        /// <param name="connectionDetails">accepts the connection egg to connect to the server</param>
        /// <param name="sessionJob">contains the details of the session job that has to be sent over to the server for updation in the job history table</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn UpdateJobInHistory(ConnectionDetail connectionDetails, SessionJob sessionJob)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // No AuthToken is sent for job history calls, unlike the restore operations; the
                // connection details are used only to reach the endpoint.
                return remoteProtocol.UpdateJobInHistory(sessionJob);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        #endregion

        /// <summary>
        /// Closes a restore session on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the ID of the session being closed.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn CloseRestoreSession(ConnectionDetail connectionDetails, string sessionId)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                // Polling is stopped before the server session is closed so the poller does not
                // query a session that is being removed.
                this.pollManager.StopPollingSession(sessionId);
            }
            catch (Exception)
            {
                // Any failure to stop polling is swallowed on purpose so the server-side close
                // below is still attempted.
                ;
            }

            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.CloseRestoreSession(connectionDetails.AuthToken, sessionId);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// To add a job to the client database soonest, else it would be out of sync with the centralized history database
        /// </summary>
        /// <param name="connectionDetails">accepts the connection egg to connect to the server</param>
        /// <param name="sessionJob">contains the details of the session job that has to be sent over to the server for updation in the job history table</param>
        public RemoteReturn AddJobToHistory(ConnectionDetail connectionDetails, SessionJob sessionJob)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // Like UpdateJobInHistory, this sends only the job and no AuthToken.
                return remoteProtocol.AddJobToHistory(sessionJob);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
    }
}
