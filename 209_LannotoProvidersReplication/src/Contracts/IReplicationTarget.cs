using System;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Providers.Replication.Contracts
{
    /// <summary>
    /// The generic replica interface, which provides the functions needed to:
    /// 1. Start a session
    /// 2. Destroy a session
    /// 3. Add a version to a session
    /// </summary>
    public interface IReplicationTarget : IDisposable
    {
        /// <summary>
        /// Starts a replication session from the server side.
        /// </summary>
        /// <param name="customerId">The customer id of the backup source.</param>
        /// <param name="customerAccountName">The customer's account name.</param>
        /// <param name="customerDisplayName">The display name for the customer, for use in displaying to admins/support techs</param>
        /// <param name="backupLocationDetails">Backup location configuration.</param>
        /// <param name="sessionDetails">Session configuration.</param>
        /// <returns>A <see cref="ReplicationStartSessionResponse"/> response.</returns>
        ReplicationStartSessionResponse StartSession(string customerId, string customerAccountName, string customerDisplayName,
            BackupLocation backupLocationDetails, StartReplicationSessionDetails sessionDetails);

        /// <summary>
        /// Destroys a previously opened, non-attached session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="abort">Whether the session should be destroyed in the middle of a transfer.</param>
        /// <returns>A <see cref="ReplicationDestroyResponse"/> response.</returns>
        ReplicationDestroyResponse Destroy(Guid sessionId, bool abort);

        /// <summary>
        /// Starts a replication session from the server side.  This method includes target host details
        /// </summary>
        /// <param name="customerId">The customer id of the backup source.</param>
        /// <param name="customerAccountName">The customer's account name.</param>
        /// <param name="customerDisplayName">The display name for the customer, for use in displaying to admins/support techs</param>
        /// <param name="replicationHost">The replication host configured for this session.</param>
        /// <param name="backupLocationDetails">Backup location configuration.</param>
        /// <param name="sessionDetails">Session configuration.</param>
        /// <returns>A <see cref="ReplicationStartSessionResponse"/> response.</returns>
        ReplicationStartSessionResponse StartSession(string customerId, string customerAccountName, string customerDisplayName, ReplicationHostDetails replicationHost,
            BackupLocation backupLocationDetails, StartReplicationSessionDetails sessionDetails);

        /// <summary>
        /// Adds a version.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="fileDescriptors">The files to replicate.</param>
        /// <param name="versionTimestamp">The time this version is being taken at.</param>
        /// <param name="isMilestone">Whether this version is a milestone.</param>
        /// <param name="isAppConsistent">Whether this version is app consistent.</param>
        /// <param name="restoreOSExtraDetails">RestoreOSExtraDetails json serialsed into a string</param>
        /// <returns>A <see cref="ReplicationAddVersionResponse"/> response.</returns>
        ReplicationAddVersionResponse AddVersion(Guid sessionId, ReplicationFileDescriptor[] fileDescriptors,
            DateTime versionTimestamp, bool isMilestone, bool isAppConsistent, string restoreOSExtraDetails, string configurationVersion, string vmConfiguration);

        /// <summary>
        /// Attach the given session and the created version. The client side have to call this function only 1 time per session.
        /// This function will update the latest content & start the VM when the cataster tells us to do so.
        /// After the VM start, this function will detach automatically.
        /// </summary>
        /// <param name="sessionId">A session id</param>
        /// <param name="versionTimestamp">Session version timestamp. Usually this value will be provided by cataster.</param>
        /// <param name="attachVmName">The name that the attached vm should be renamed to if the original vm name is over 100 chars long.</param>
        /// <param name="abort">Should attach be aborted</param>
        /// <returns>The success of trying to startup a attached VM</returns>
        ReplicationAttachResponse Attach(Guid sessionId, DateTime versionTimestamp, string attachVmName, bool abort);

        /// <summary>
        /// Detach the VM after the attach process.
        /// </summary>
        /// <param name="sessionId">A session id</param>
        /// <param name="leaveVm">If this is true, this function will not delete the replica OOS VM when this method called.</param>
        /// <param name="makeLive">When you call this with leaveVm=true and makeLive=true, this function will keep object (not VM) from changes.</param>
        /// <param name="abort">True if the detach is aborting an unfinished "Attach" operation.</param>
        ReplicationDetachResponse Detach(Guid sessionId, bool leaveVm, bool makeLive, bool abort);

        /// <summary>
        /// Obtain the progress data for this session's replication progress. The progress
        /// data includes: 
        /// progress state 
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>A <see cref="ReplicationGetProgressResponse"/> response.</returns>
        ReplicationGetProgressResponse GetProgress(Guid sessionId);

        /// <summary>
        /// Transfers raw data for the session's replication.
        /// </summary>
        /// <param name="blocks">The blocks to transfer.</param>
        /// <param name="sessionId">The session id.</param>
        /// <param name="fileId">The file id.</param>
        /// <returns>A <see cref="BaseResponse"/> response.</returns>
        BaseResponse TransferVmData(Guid sessionId, ulong fileId, ReplicationBlockDetails[] blocks);

        /// <summary>
        /// Sets a mapping path for the previously provided file id.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="path">The path relative to the base folder of this session.</param>
        /// <param name="crc">A CRC-32 checksum.</param>
        /// <returns>A <see cref="BaseResponse"/> response.</returns>
        BaseResponse SetMappingPath(Guid sessionId, string path, uint crc);

        /// <summary>
        /// Gets the latest mapping path for this session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>A <see cref="ReplicationGetLatestMappingPathResponse"/> response.</returns>
        ReplicationGetLatestMappingPathResponse GetLatestMappingPath(Guid sessionId);

        /// <summary>
        /// Ends the currently active session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="clientStatus">Whether the status the client received is corrupt, so the client will be destroyed. If this is
        /// true, the subsequent destroy request will remove all the appropriate files.</param>
        /// <param name="errorCode">An error code to store in case the session is corrupt.</param>
        /// <param name="errorMessage">An error message to store in case the session is corrupt.</param>
        /// <returns>A <see cref="ReplicationEndSessionResponse"/> response.</returns>
        ReplicationEndSessionResponse EndSession(Guid sessionId, ReplicationClientStatus clientStatus,
            string errorCode, string errorMessage);

        /// <summary>
        /// Rolls back a session if the admin cancels an on-going replication.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="abort">Whether this rollback is being done within an abort. If rolling back as part of an abort, then no roll-forward is run</param>
        /// <returns>A <see cref="ReplicationPerformRollbackResponse"/> response.</returns>
        ReplicationPerformRollbackResponse PerformRollback(Guid sessionId, bool abort);

        /// <summary>
        /// Gets the current configured progress, limited to single session.   
        /// </summary>
        /// <returns>A <see cref="ReplicationGetProgressResponse"/> response.</returns>
        ReplicationGetProgressResponse GetProgress();

        /// <summary>
        /// Makes sure that the target OOS does not destroy a session when idle for extended periods of time
        /// and the calling code might not have the time/ability to query for progress every X minutes
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>A <see cref="BaseResponse"/> response.</returns>
        BaseResponse Keepalive(Guid sessionId);

        /// <summary>
        /// Query the target OOS to return the list of previously stored versions, for verification purposes
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>A <see cref="ReplicationGetAvailableVersionsResponse"/> response.</returns>
        ReplicationGetAvailableVersionsResponse GetAvailableVersions(Guid sessionId);

        /// <summary>
        /// Fired when a session is starting.
        /// </summary>
        event EventHandler<ReplicationSessionEventArgs> OnSessionStarted;

        /// <summary>
        /// Fired when a session is completing.
        /// </summary>
        event EventHandler<ReplicationSessionEventArgs> OnSessionEnded;
    }
}
