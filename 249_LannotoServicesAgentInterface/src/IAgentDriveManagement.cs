/*
 * Declares the WCF contract an agent exposes for drives and backup locations. It covers listing
 * the local drives attached to a host, checking a location's status and sharing a local location.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using S3BackupLocation = Lannoto.Contracts.Data.Config.S3BackupLocation;

namespace Lannoto.Services.Agent.Interface
{
    /// <summary>
    /// Drive and location operations. Each call reports its outcome through the returned
    /// ServiceReturn.
    /// </summary>
    [ServiceContract]
    public interface IAgentDriveManagement
    {
        [OperationContract]
        ServiceReturn GetConnectedLocalDrives(HostBase host, out List<LocalBackupLocation> driveList);

        /// <summary>
        /// CanDoPartialValidation defaults to false. Callers compiled against this interface
        /// therefore get full validation unless they ask otherwise, and the status arrives through
        /// the out parameter.
        /// </summary>
        [OperationContract]
        ServiceReturn GetBackupLocationStatus(HostBase host, BackupLocation backupLocation, out Lannoto.Contracts.Data.LocationManagement.BackupLocationStatus backupLocationStatus, bool CanDoPartialValidation = false);

        /// <summary>
        /// Unlike the two calls above, this one is keyed by a session token rather than a HostBase.
        /// </summary>
        [OperationContract]
        ServiceReturn<ShareDetails> ShareLocation(string sessionToken, LocalBackupLocation localBackupLocation, bool isRestore, bool includeRootFolderName);
    }
}
