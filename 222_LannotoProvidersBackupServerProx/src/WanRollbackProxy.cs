using System;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.BackupServer.Interfaces.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.BackupServer.Proxy
{
    /// <summary>
    /// Proxy providing access to rollback operations on the server.
    /// </summary>
    public class WanRollbackProxy : IWanRollbackProxy
    {
        /// <summary>
        /// Protected variable to store reference to the poll manager.
        /// </summary>
        private readonly SessionPollManager pollManager;

        /// <summary>
        /// Initializes a new instance of the WanRollbackProxy class.
        /// </summary>
        /// <param name="pollManager">Accepts the poll manager to use.</param>
        public WanRollbackProxy(SessionPollManager pollManager)
        {
            // Same shared poll manager as the restore proxy; started on a successful rollback
            // start and stopped on close.
            this.pollManager = pollManager;
        }

        /// <summary>
        /// Starts a Rollback session on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="session">Specifies the session details for the rollback operation.</param>
        /// <param name="cannotStartSessionReason">Returns the reason if the session cannot be started straight away.</param>
        /// <param name="repositoryDetails">Specifies the details for the rollback operation.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn StartRollbackSession(ConnectionDetail connectionDetails, Contracts.BackupServer.Data.Protocol.Session session, 
            out DisallowStartSessionReason cannotStartSessionReason, SessionRepositoryDetails repositoryDetails = null)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                // repositoryDetails may be null because the parameter is optional; it is passed to
                // the server unchanged.
                RemoteReturn ret = remoteProtocol.StartRollbackSession(connectionDetails.AuthToken, session, repositoryDetails, out cannotStartSessionReason);

                // Polling begins only after the server accepts the rollback session.
                if (ret.ReturnResult == RemoteReturnResult.NoError)
                {
                    this.pollManager.StartPollingSessionAsync(connectionDetails, session.Id);
                }

                return ret;
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
        /// <summary>
        /// Starts the rollback operation if one is awaiting on the server for the identified session.
        /// </summary>
        /// <param name="connectionDetails">The details of the connection to use to send the operation.</param>
        /// <param name="sessionId">Identifies the session for which we need to check whether to start a rollback or not.</param>
        /// <param name="rollbackStarted">Returns a flag to the caller whether or not a rollback operation had started for the given session ID.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn StartRollbackIfNecessary(ConnectionDetail connectionDetails, string sessionId, out bool rollbackStarted)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.StartRollbackIfNecessary(connectionDetails.AuthToken, sessionId, out rollbackStarted);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }

        /// <summary>
        /// Polls the rollback status on the server.
        /// </summary>
        /// <param name="connectionDetails">The details of the connection to use to send the operation.</param>
        /// <param name="sessionId">The rollback session ID on which to poll rollback status information.</param>
        /// <param name="rollbackRunning">Returns whether or not an instance of rollback is currently running.</param>
        /// <param name="rollbackError">Returns whether there was an error with the rollback.</param>
        /// <param name="rollbackErrorCode">Returns the error code of the rollback error.</param>
        /// <param name="logProvider">The log provider to trace into.</param>
        /// <param name="retryCount">Number of times to retry</param>
        /// <param name="retryWait">The time to wait between retries</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn PollRollbackStatus(ConnectionDetail connectionDetails, string sessionId, out bool rollbackRunning, out bool rollbackError
                , out string rollbackErrorCode, ILogProvider logProvider = null, int retryCount = 0, int retryWait = 2000)
        {
            if (logProvider == null)
            {
                // A blank provider replaces null so the retry trace below never needs a null
                // check.
                logProvider = new Contracts.Interfaces.Logging.BlankLogProvider();
            }

            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            rollbackRunning = false;
            rollbackError = false;
            rollbackErrorCode = "";

            // Counts attempts made, including the first; with retryCount 0 exactly one attempt
            // runs and its error is rethrown.
            int retriedCount = 0;

            // The first pass always runs and skips the sleep; later passes run while attempts are
            // fewer than retryCount. Example: retryCount 3 gives up to 3 attempts with 2 waits of
            // retryWait each.
            bool retryAttempt = true;
            while (retryAttempt || retriedCount < retryCount)
            {
                retriedCount++;
                if (!retryAttempt)
                {
                    System.Threading.Thread.Sleep(retryWait);
                }
                retryAttempt = false;

                try
                {
                    channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                    remoteProtocol = channelFactory.CreateChannel();
                    return remoteProtocol.PollRollbackStatus(connectionDetails.AuthToken, sessionId, out rollbackRunning, out rollbackError, out rollbackErrorCode);
                }
                catch (Exception ex)
                {
                    // Once the attempt count reaches retryCount the exception is rethrown to the
                    // caller instead of retried.
                    if (retriedCount >= retryCount)
                    {
                        throw ex;
                    }
                    logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Failed Attempt - Will Retry. ERROR: {ex.Message}");
                    continue;
                }
                finally
                {
                    // Runs after every attempt, so each retry opens a fresh factory and channel.
                    ClientManager.DisposeConnection(channelFactory, remoteProtocol);
                }
            }

            // Reached only if the loop ends without a return or a throw; the message text names a
            // different call.
            return new RemoteReturn(RemoteReturnResult.Error_General, "Failed Proxy Call - PollServerSideFileReady");
        }

        /// <summary>
        /// Closes a rollback session on the server.
        /// </summary>
        /// <param name="connectionDetails">Specifies the details required to connect to the service.</param>
        /// <param name="sessionId">Specifies the ID of the session being closed.</param>
        /// <returns>Returns the result of the operation.</returns>
        public RemoteReturn CloseRollbackSession(ConnectionDetail connectionDetails, string sessionId)
        {
            ChannelFactory<IWanProtocolService> channelFactory = null;
            IWanProtocolService remoteProtocol = null;
            try
            {
                // Stopping the poller first avoids polling a rollback session while it is being
                // closed.
                this.pollManager.StopPollingSession(sessionId);
            }
            catch (Exception)
            {
                // A failure to stop polling is ignored so the session close on the server still
                // goes ahead.
                ;
            }
            try
            {
                channelFactory = ClientManager.GetChannelFactory(connectionDetails);
                remoteProtocol = channelFactory.CreateChannel();
                return remoteProtocol.CloseRollbackSession(connectionDetails.AuthToken, sessionId);
            }
            finally
            {
                ClientManager.DisposeConnection(channelFactory, remoteProtocol);
            }
        }
    }
}
