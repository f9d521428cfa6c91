/*
 * Declares the rollback session calls: start a session, start the rollback if needed, poll its
 * state and close the session. Every call after the first is keyed by the sessionId string.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.BackupServer.Interfaces.Proxies
{
    public interface IWanRollbackProxy
    {
        /// <summary>
        /// Unlike StartBackupSession, this call returns no processed session, only the disallow
        /// reason.
        /// </summary>
        RemoteReturn StartRollbackSession(
            ConnectionDetail connectionDetails, Session session, out DisallowStartSessionReason cannotStartSessionReason,
            SessionRepositoryDetails repositoryDetails = null);

        RemoteReturn StartRollbackIfNecessary(
            ConnectionDetail connectionDetails, string sessionId, out bool rollbackStarted);

        /// <summary>
        /// Reports whether the rollback is running and whether it has failed, plus an error code.
        /// Here logProvider defaults to null.
        /// </summary>
        RemoteReturn PollRollbackStatus(
            ConnectionDetail connectionDetails, string sessionId, out bool rollbackRunning,
            out bool rollbackError, out string rollbackErrorCode, ILogProvider logProvider = null, int retryCount = 0, int retryWait = 2000);

        RemoteReturn CloseRollbackSession(ConnectionDetail connectionDetails, string sessionId);
    }
}
