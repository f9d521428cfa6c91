/*
 * Manages session lifetime: starting with a refusal reason, heartbeat polling, staleness checks,
 * resuming, closing by session kind, and lookups that return session, VM and file details through
 * out parameters.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;

namespace Lannoto.Contracts.BackupServer.Interfaces.BackwardCompatibility
{
    public interface ISessionManager
    {
        bool StartSession(Session session, out DisallowStartSessionReason reason);

        bool PollSessionHeartbeat(string sessionId);

        bool CloseSession(string sessionId);

        Session ResumeSession(string sessionId);

        /// <summary>
        /// The 2-minute default is compiled into each caller, so changing it reaches only callers
        /// that are rebuilt; IsSessionStale carries the same default.
        /// </summary>
        void CloseStaleSessionsForUserHost(string userId, string hostId, int lastHeartbeatThresholdMinutes = 2);

        bool CloseBackupSession(string sessionId);

        bool CloseRestoreSession(string sessionId);

        bool CloseRollbackSession(string sessionId);

        /// <summary>
        /// Overloaded: this form checks a user on one host, and the next checks the user alone.
        /// </summary>
        bool IsSessionOpen(string userId, string hostId);

        bool IsSessionOpen(string userId);

        bool IsSessionStale(string sessionId, int lastHeartbeatThresholdMinutes = 2);

        Session GetSession(string sessionId);

        Session GetFileSessionInfo(string fileId);

        /// <summary>
        /// Six out values precede the fileId input, so every caller must supply them before the ID.
        /// </summary>
        SessionVmFile GetFileInfo(out string user, out string host, out string sessionId, out string vmId, out string repositoryId, out string transmissionEncryptionPassword, string fileId);

        SessionVm GetVmInfo(string sessionId, string vmId, out string user, out string host, out string repositoryId);

        bool GetVmDetails(string sessionId, string vmId, out string vmName, out int vmIndex, out int fileCount);
    }
}
