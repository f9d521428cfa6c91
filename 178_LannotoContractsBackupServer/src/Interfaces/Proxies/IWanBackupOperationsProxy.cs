/*
 * Declares the remote calls a backup client makes against a WAN backup server. Each call takes a
 * ConnectionDetail, reports its status as a RemoteReturn and hands any further results back
 * through out parameters. Most calls after StartBackupSession are keyed by plain string
 * identifiers for the session, virtual machine and file, so callers must carry these strings from
 * one call to the next. The two polling calls take an ILogProvider plus retryCount and retryWait,
 * which default to 0 and 2000.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;

namespace Lannoto.Contracts.BackupServer.Interfaces.Proxies
{
    public interface IWanBackupOperationsProxy
    {
        /// <summary>
        /// Takes the host and the session's VMs and fills vmGuidHasMismatch with strings.
        /// repositoryDetails defaults to null, so callers may leave it out.
        /// </summary>
        RemoteReturn VerifyEcHash(
            ConnectionDetail connectionDetails, string host, List<SessionVm> vms, out List<string> vmGuidHasMismatch,
            SessionRepositoryDetails repositoryDetails = null);

        /// <summary>
        /// Takes a Session and hands back both processedSession and cannotStartSessionReason. C#
        /// requires every out parameter to be assigned before a normal return, so callers can read
        /// both whatever the RemoteReturn says.
        /// </summary>
        RemoteReturn StartBackupSession(
            ConnectionDetail connectionDetails, Session session, out Session processedSession,
            out DisallowStartSessionReason cannotStartSessionReason, SessionRepositoryDetails repositoryDetails = null);

        /// <summary>
        /// Returns RetentionResults, the same out type that EndVmBackup returns.
        /// </summary>
        RemoteReturn StartVmBackup(
            ConnectionDetail connectionDetails, string sessionId, string vmId,
            out RetentionResults retentionResults);

        /// <summary>
        /// The seeding flag goes in and allowResumeBackup comes out. StartFileRestore in the
        /// restore proxy has the same shape.
        /// </summary>
        RemoteReturn StartFileBackup(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, bool seeding,
            out bool allowResumeBackup);

        /// <summary>
        /// The required size and the free space are both long values, so they can be compared
        /// directly. For example, a request of 500 against 400 free leaves a shortfall of 100.
        /// </summary>
        RemoteReturn PrepareforfileDataTransfer(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            long sizeOfTransferRequired, out long freeSpaceAvailable);

        RemoteReturn EndFileBackup(ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, string clientResult);

        /// <summary>
        /// Keyed by fileId alone, with no session or VM identifier.
        /// </summary>
        RemoteReturn FinalizeFileBackup(ConnectionDetail connectionDetails, string fileId);

        RemoteReturn EndVmBackup(
            ConnectionDetail connectionDetails, string sessionId, string vmId,
            out RetentionResults retentionResults);

        RemoteReturn AddJobToHistory(ConnectionDetail connectionDetails, SessionJob sessionJob);

        RemoteReturn UpdateJobInHistory(ConnectionDetail connectionDetails, SessionJob sessionJob);

        RemoteReturn CloseBackupSession(ConnectionDetail connectionDetails, string sessionId);

        /// <summary>
        /// Takes an aborted flag and returns readiness, a float percentage, a message and an
        /// ErrorMessage. The logProvider parameter is required here, while PollRollbackStatus
        /// defaults it to null.
        /// </summary>
        RemoteReturn PollServerSideFileReady(
            ConnectionDetail connectionDetails, string fileId, bool aborted, out bool ready, out float percentage,
            out string message, out ErrorMessage completeResult, ILogProvider logProvider, int retryCount = 0,
            int retryWait = 2000
            );

        /// <summary>
        /// The verificationJobToken it returns is the token that PollVerificationReady takes as
        /// input.
        /// </summary>
        RemoteReturn PerformVerification(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string encryptionKey,
            out string verificationJobToken);

        /// <summary>
        /// Unlike PollServerSideFileReady, this call reports percentage as an int and its status as
        /// a VerificationStatus.
        /// </summary>
        RemoteReturn PollVerificationReady(
            ConnectionDetail connectionDetails, string sessionId, string verificationJobToken,
            out VerificationStatus status, out int percentage, out string message, ILogProvider logProvider,
            int retryCount = 0, int retryWait = 2000);

        /// <summary>
        /// Returns a remotePath and a transferAuthId, as do the other signature, change-list and
        /// database-file calls.
        /// </summary>
        RemoteReturn SendNewSignatureFile(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, out string remotePath,
            out string transferAuthId);

        /// <summary>
        /// Takes a local destinationPath in addition to the identifiers.
        /// </summary>
        RemoteReturn GetSignatureFile(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            string destinationPath, out string remotePath, out string transferAuthId);

        RemoteReturn GetSignatureFileForSeedingThreshold(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            string destinationPath, out string remotePath, out string transferAuthId);

        RemoteReturn SendDeltaDB_ChangeList(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            out string remotePath, out string transferAuthId);

        RemoteReturn GetRestoreDbFile(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            string destinationPath, out string remotePath, out string transferAuthId);

        /// <summary>
        /// Here remotePath is an input rather than an out value.
        /// </summary>
        RemoteReturn SendDatabaseFile(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, string remotePath,
            out string transferAuthId);

        /// <summary>
        /// Takes the same plainTextHash and treatedHash pair that GetDatabaseFile returns.
        /// </summary>
        RemoteReturn SendDatabaseFileCompleted(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            string remotePath, string plainTextHash, string treatedHash);

        /// <summary>
        /// The restoreMode flag is the only input besides the identifiers and remotePath.
        /// </summary>
        RemoteReturn GetDatabaseFile(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId, string remotePath,
            bool restoreMode, out string plaintextHash, out string treatedHash, out string transferAuthId);

        /// <summary>
        /// Swaps a client descriptor for a server descriptor.
        /// </summary>
        RemoteReturn ExchangeDataTransferDescriptors(
            ConnectionDetail connectionDetails, string sessionId, string vmId, string fileId,
            ClientDataTransferDescriptor clientDescriptor, out ServerDataTransferDescriptor serverDescriptor);
    }
}
