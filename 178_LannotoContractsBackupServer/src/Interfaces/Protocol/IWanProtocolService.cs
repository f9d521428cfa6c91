/*
 * Declares the WCF service contract that clients call on the backup server. TestConnection,
 * OpenConnection, Authenticate, AddJobToHistory and UpdateJobInHistory take no auth token; every
 * other operation takes one as its first argument. Every operation except Authenticate returns a
 * RemoteReturn status and sends its data back in out parameters, which WCF places in the reply
 * message. Parameter names and order define the messages, so renaming or reordering them breaks
 * clients built against the current contract.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.BackupServer.Data.Config;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;

using Lannoto.Contracts.Data.Controllers.Retention;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Contracts.BackupServer.Interfaces.Protocol
{
    /// <summary>
    /// Main WAN Protocol Service.
    /// This interface defines only the contract. It should be implemented on the Backup Server.
    /// </summary>

    [ServiceContract]
    public interface IWanProtocolService
    {
        /// <summary>
        /// Needs no token or version, so a client can call it before opening a connection or
        /// authenticating.
        /// </summary>
        [OperationContract]
        RemoteReturn TestConnection();

        /// <summary>
        /// Sends the client version; requiredVersion comes back as an out value alongside the
        /// status.
        /// </summary>
        [OperationContract]
        RemoteReturn OpenConnection(string clientVersion, out string requiredVersion);

        /// <summary>
        /// The only operation that returns AuthenticationResult instead of RemoteReturn, and it
        /// takes credentials rather than a token.
        /// </summary>
        [OperationContract]
        AuthenticationResult Authenticate(string username, string password);

        /// <summary>
        /// Returns the userAccountId for the given token as an out value.
        /// </summary>
        [OperationContract]
        RemoteReturn VerifyAuthenticationToken(string authToken, out string userAccountId);

        /// <summary>
        /// The session state comes back in sessionOpen, separate from the call's own status.
        /// </summary>
        [OperationContract]
        RemoteReturn PollSession(string authToken, string sessionId, out bool sessionOpen);

        /// <summary>
        /// Takes a host but no session ID.
        /// </summary>
        [OperationContract]
        RemoteReturn ForceCloseOfUserHostSessions(string authToken, string host);

        /// <summary>
        /// serverDateTime is nullable, so callers must handle a missing value.
        /// </summary>
        [OperationContract]
        RemoteReturn GetServerDateTime(string authToken, out DateTime? serverDateTime);

        /// <summary>
        /// Unlike the backup and restore starts, it returns no processed session, only the refusal
        /// reason.
        /// </summary>
        [OperationContract]
        RemoteReturn StartRollbackSession(string authToken, Session session, SessionRepositoryDetails repositoryDetails, out DisallowStartSessionReason cannotStartSessionReason);

        /// <summary>
        /// rollbackStarted tells whether a rollback was started for the session.
        /// </summary>
        [OperationContract]
        RemoteReturn StartRollbackIfNecessary(string authToken, string sessionId, out bool rollbackStarted);

        /// <summary>
        /// Returns the running flag, the error flag and an error code in one reply.
        /// </summary>
        [OperationContract]
        RemoteReturn PollRollbackStatus(
            string authToken,
            string sessionId,
            out bool rollbackRunning,
            out bool rollbackError,
            out string rollbackErrorCode);

        [OperationContract]
        RemoteReturn CloseRollbackSession(string authToken, string sessionId);

        /// <summary>
        /// Returns the VM GUIDs from the hash check in vmGuidHashMismatch; clientType follows that
        /// out parameter, so it comes last in the call.
        /// </summary>
        [OperationContract]
        RemoteReturn VerifyEcHash(
            string authToken, 
            string host,
            List<SessionVm> vms,
            SessionRepositoryDetails repositoryDetails,
            out List<string> vmGuidHashMismatch,
            Session.ClientTypes clientType);

        /// <summary>
        /// Hands back a resumableSession for an existing session ID.
        /// </summary>
        [OperationContract]
        RemoteReturn ResumeSession(
            string authToken,
            string sessionId,
            out Session resumableSession);


        #region Backup Operations

        /// <summary>
        /// Returns a processedSession and a refusal reason alongside the status.
        /// </summary>
        [OperationContract]
        RemoteReturn StartBackupSession(
            string authToken,
            Session session,
            SessionRepositoryDetails repositoryDetails,
            out Session processedSession, out DisallowStartSessionReason cannotStartSessionReason);


        /// <summary>
        /// Both this and EndVMBackup return RetentionResults for the VM.
        /// </summary>
        [OperationContract]
        RemoteReturn StartVMBackup(
            string authToken,
            string sessionId,
            string vmid,
            out RetentionResults retentionResults);


        /// <summary>
        /// Hands back the verificationJobToken that PollVerificationReady takes.
        /// </summary>
        [OperationContract]
        RemoteReturn PerformVerification(
            string authToken,
            string sessionId,
            string vmid,
            string encKey,
            out string verificationJobToken);

        /// <summary>
        /// Reports percentage as an int, unlike the float in PollServerSideFileReady.
        /// </summary>
        [OperationContract]
        RemoteReturn PollVerificationReady(
            string authToken,
            string sessionId,
            string verificationJobToken,
            out VerificationStatus status,
            out int percentage,
            out string message);

        /// <summary>
        /// seeding is sent as a flag, and allowResumeBackup comes back as an out flag.
        /// </summary>
        [OperationContract]
        RemoteReturn StartFileBackup(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            bool seeding,
            out bool allowResumeBackup);

        /// <summary>
        /// The client states the size it needs and receives freeSpaceAvailable; both are longs.
        /// </summary>
        [OperationContract]
        RemoteReturn PrepareForFileDataTransfer(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            long sizeOftransferRequired,
            out long freeSpaceAvailable);

        /// <summary>
        /// clientResult carries the client's outcome as a string.
        /// </summary>
        [OperationContract]
        RemoteReturn EndFileBackup(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            string clientResult);

        /// <summary>
        /// Identified by fileId alone, with no session or VM ID.
        /// </summary>
        [OperationContract]
        RemoteReturn FinalizeFileBackup(
            string authToken,
            string fileId);

        [OperationContract]
        RemoteReturn EndVMBackup(
            string authToken,
            string sessionId,
            string vmid,
            out RetentionResults retentionResults);

        [OperationContract]
        RemoteReturn CloseBackupSession(
            string authToken,
            string sessionId);

        /// <summary>
        /// Keyed by fileId only. aborted goes in; ready, a float percentage, a message and an
        /// ErrorMessage come back.
        /// </summary>
        [OperationContract]
        RemoteReturn PollServerSideFileReady(
            string authToken,
            string fileId,
            bool aborted,
            out bool ready,
            out float percentage,
            out string message,
            out ErrorMessage result);

        /// <summary>
        /// Returns a remotePath and a transferAuthId for the signature file transfer.
        /// </summary>
        [OperationContract]
        RemoteReturn SendNewSignatureFile(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            out string remotePath,
            out string transferAuthId);

        /// <summary>
        /// Takes a destinationPath and returns a remotePath and a transferAuthId.
        /// </summary>
        [OperationContract]
        RemoteReturn GetSignatureFile(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            string destinationPath,
            out string remotePath,
            out string transferAuthId);

        /// <summary>
        /// Has the same parameter shape as GetSignatureFile.
        /// </summary>
        [OperationContract]
        RemoteReturn GetSignatureFileForSeedingThreshold(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            string destinationPath,
            out string remotePath,
            out string transferAuthId);


        /// <summary>
        /// Returns the same remotePath and transferAuthId pair as SendNewSignatureFile.
        /// </summary>
        [OperationContract]
        RemoteReturn SendDeltaDB_ChangeList(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            out string remotePath,
            out string transferAuthId);

        /// <summary>
        /// Abort and pause both take only the token and the session ID.
        /// </summary>
        [OperationContract]
        RemoteReturn AbortBackupSession(
            string authToken,
            string sessionId);


        [OperationContract]
        RemoteReturn PauseBackupSession(
            string authToken,
            string sessionId);

        #endregion Backup Operations

        #region Restore Operations
        /// <summary>
        /// Has the same parameter shape as GetSignatureFile.
        /// </summary>
        [OperationContract]
        RemoteReturn GetRestoreDBFile(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            string destinationPath,
            out string remotePath,
            out string transferAuthId);

        /// <summary>
        /// The client supplies remotePath and receives a transferAuthId.
        /// </summary>
        [OperationContract]
        RemoteReturn SendDatabaseFile(
            string authToken,
            string sessionId,
            string vmId,
            string fileId,
            string remotePath,
            out string transferAuthId);

		    /// <summary>
		    /// Takes the same remotePath as SendDatabaseFile plus two hashes of the file.
		    /// </summary>
		    [OperationContract]
        RemoteReturn SendDatabaseFileCompleted(
            string authToken,
            string sessionId,
            string vmId,
            string fileId,
            string remotePath,
            string plainTextHash,
            string treatedHash);

        /// <summary>
        /// Returns plainTextHash and treatedHash, the same pair SendDatabaseFileCompleted receives,
        /// plus a transferAuthId; restoreMode is a flag sent with the request.
        /// </summary>
        [OperationContract]
        RemoteReturn GetDatabaseFile(
            string authToken,
            string sessionId,
            string vmId,
            string fileId,
            string remotePath,
            bool restoreMode,
            out string plainTextHash,
            out string treatedHash,
            out string transferAuthId);

        /// <summary>
        /// Sends a ClientDataTransferDescriptor for one file and gets a
        /// ServerDataTransferDescriptor back.
        /// </summary>
        [OperationContract]
        RemoteReturn ExchangeDataTransferDescriptors(
            string authToken,
            string sessionId,
            string vmId,
            string fileId,
            ClientDataTransferDescriptor clientDescriptor,
            out ServerDataTransferDescriptor serverDescriptor);

        /// <summary>
        /// Has the same shape as ResumeSession.
        /// </summary>
        [OperationContract]
        RemoteReturn ResumeRestoreSession(string authToken, string sessionId, out Session resumableSession);

        /// <summary>
        /// Unlike StartBackupSession, it takes no SessionRepositoryDetails.
        /// </summary>
        [OperationContract]
        RemoteReturn StartRestoreSession(
            string authToken,
            Session session,
            out Session processedSession,
            out DisallowStartSessionReason cannotStartSessionReason);


        /// <summary>
        /// Returns no out values, unlike StartVMBackup.
        /// </summary>
        [OperationContract]
        RemoteReturn StartVmRestore(
            string authToken,
            string sessionId,
            string vmid);


        /// <summary>
        /// Mirrors StartFileBackup, with allowResumeRestore as the out flag.
        /// </summary>
        [OperationContract]
        RemoteReturn StartFileRestore(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            bool seeding,
            out bool allowResumeRestore);

        /// <summary>
        /// blockReceivedCount is passed as a long together with the client's result string.
        /// </summary>
        [OperationContract]
        RemoteReturn EndFileRestore(
            string authToken,
            string sessionId,
            string vmid,
            string fileId,
            long blockReceivedCount,
            string clientResult);

        /// <summary>
        /// Unlike EndVMBackup, it returns no RetentionResults.
        /// </summary>
        [OperationContract]
        RemoteReturn EndVmRestore(
            string authToken,
            string sessionId,
            string vmid);

        [OperationContract]
        RemoteReturn CloseRestoreSession(string authToken,  string sessionId);

        /// <summary>
        /// Abort and pause mirror the backup-side operations and take only the token and the
        /// session ID.
        /// </summary>
        [OperationContract]
        RemoteReturn AbortRestoreSession(string authToken, string sessionId);

        [OperationContract]
        RemoteReturn PauseRestoreSession(string authToken, string sessionId);

        #endregion Restore Operations

        #region Backup History

        /// <summary>
        /// The out vmRestoreDetails comes before clientType in the parameter list.
        /// </summary>
        [OperationContract]
        RemoteReturn GetVirtualMachineRestoreDetails(
            string authToken,
            SessionVm vm,
            string host,
            TimestampType timestampType,
            out VirtualMachineRestoreDetails vmRestoreDetails,
            Session.ClientTypes clientType);

        /// <summary>
        /// userAccountId is passed explicitly alongside the token.
        /// </summary>
        [OperationContract]
        RemoteReturn GetRepositoriesForUserAccount(
            string authToken,
            string userAccountId,
            out List<Repository> repositories);

        /// <summary>
        /// Add vms (as selected in agent idea) to configured repository... Not necessarily default repo.
        /// We do maintain a list of Repos configured on BkpSvr for each UserID.
        /// </summary>
        [OperationContract]
        RemoteReturn AddToRepository(
            string authToken,
            List<SessionVm> virtualMachines,
            string repositoryId,
            string host);

        /// <summary>
        /// Takes VM IDs as strings, where AddToRepository takes SessionVm objects; cleanup is sent
        /// as a flag.
        /// </summary>
        [OperationContract]
        RemoteReturn RemoveFromRepository(
            string authToken,
            List<string> virtualMachineIds,
            string host,
            string repositoryId,
            bool cleanup);

        /// <summary>
        /// Simply prepares the repository to be linked to.
        /// Will create table by talking to Manager...
        /// Will not throw error if already created/available.
        /// </summary>
        [OperationContract]
        RemoteReturn RegisterDefaultLocalRepository(
            string authToken,
            List<SessionRepositoryDetails> repositoryDetails,
            Session.ClientTypes clientType);

        /// <summary>
        /// This API is called bu backup agent as part of "Link VMs" user command.
        /// Will associate VMs in argument in active repository at server end.
        /// If VM is already part of an active repository and argument includes that repo,
        /// it will be ignored (and not throw error).
        /// Virtual Instance and VM if already exists will be ignored.
        /// </summary>
        [OperationContract]
        RemoteReturn LinkVmsToActiveRepository(
            string authToken,
            List<SessionVm> vms,
            string host,
            bool getBackupData,
            Session.ClientTypes clientType);


        /// <summary>
        /// Neither this nor UpdateJobInHistory takes an auth token.
        /// </summary>
        [OperationContract]
        RemoteReturn AddJobToHistory(SessionJob sessionJob);

        [OperationContract]
        RemoteReturn UpdateJobInHistory(SessionJob sessionJob);

        #endregion Backup History

        #region Brokering Calls to Backup Manager.

        /// <summary>
        /// since is nullable, and maxNumberOfEntries is unsigned, so it cannot be negative.
        /// </summary>
        [OperationContract]
        RemoteReturn GetBackupHistory(
            string authToken,
            List<SessionVm> virtualMachines,
            string host,
            DateTime? since,
            uint maxNumberOfEntries,
            bool includeGuestOsRestoreExtraInfo,
            out List<BackupHistory> backupHistory);

        /// <summary>
        /// Adds a hashCode input and a hashCodeMatch output to the GetBackupHistory shape.
        /// </summary>
        [OperationContract]
        RemoteReturn GetBackupHistoryUsingHash(
            string authToken,
            List<SessionVm> virtualMachines,
            string host,
            DateTime? since,
            uint maxNumberOfEntries,
            string hashCode,
            bool includeGuestOsRestoreExtraInfo,
            out bool hashCodeMatch,
            out List<BackupHistory> backupHistory);

        /// <summary>
        /// Returns total quota, account usage, host usage and balance as longs.
        /// </summary>
        [OperationContract]
        RemoteReturn GetAccountQuotaInformation(
            string authToken,
            string host,
            out long totalQuota,
            out long accountUsage,
            out long hostUsage,
            out long balance);

        /// <summary>
        /// Selects VMs through two ClusterVmIdentifier lists and two flags; the result comes back
        /// in vmList.
        /// </summary>
        [OperationContract]
        RemoteReturn GetVmsAvailableForRestore(string authToken, 
            List<ClusterVmIdentifier> configuredVms, 
            bool getConfiguredVms, 
            bool getUnconfiguredVms,
            List<ClusterVmIdentifier> configuredVmsToInclude,
            Session.ClientTypes clientType,
            out List<VirtualMachineRestoreDetails> vmList);

        /// <summary>
        /// Takes a cutoff date, like IOffsiteProvider.PerformRetention.
        /// </summary>
        [OperationContract]
        RemoteReturn RunRetention(
            string authToken, 
            string host,
            SessionVm vm,
            DateTime retentionCutOffDate,
            Session.ClientTypes clientType);

        /// <summary>
        /// Its parameters match RunRetention without the cutoff date.
        /// </summary>
        [OperationContract]
        RemoteReturn DeleteFolder(
            string authToken, 
            string host,
            SessionVm vm,
            Session.ClientTypes clientType);

        /// <summary>
        /// folderSize is a long, matching IOffsiteProvider.GetFolderSize.
        /// </summary>
        [OperationContract]
        RemoteReturn GetFolderSize(
            string authToken, 
            string host,
            SessionVm vm,
            out long folderSize,
            Session.ClientTypes clientType);

        #endregion Brokering Calls to Backup Manager.
    }
}
