/*
 * Declares the restore-side counterpart of the backup operations. It starts a session, works
 * through each VM and file keyed by string identifiers, records jobs in history and then closes
 * the session.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.BackupServer.Interfaces.Proxies
{
    public interface IWanRestoreOperationsProxy
    {
        RemoteReturn StartRestoreSession(ConnectionDetail connectionDetails, Session session, out Session processedSession, out DisallowStartSessionReason cannotStartSessionReason);

        RemoteReturn StartVmRestore(ConnectionDetail connectionDetails, string sessionId, string vmId);

        RemoteReturn StartFileRestore(ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, bool seeding, out bool allowResumeBackup);

        /// <summary>
        /// Unlike EndFileBackup, this call also reports blockReceivedCount.
        /// </summary>
        RemoteReturn EndFileRestore(ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, long blockReceivedCount, string clientResult);

        RemoteReturn EndVmRestore(ConnectionDetail connectionDetails, string sessionId, string vmId);

        RemoteReturn AddJobToHistory(ConnectionDetail connectionDetails, SessionJob sessionJob);

        RemoteReturn UpdateJobInHistory(ConnectionDetail connectionDetails, SessionJob sessionJob);

        RemoteReturn CloseRestoreSession(ConnectionDetail connectionDetails, string sessionId);
    }
}
