/*
 * WCF contract for restore support: fetching restore details for a backup location and request,
 * reporting the status of mounted drives, and unmounting drives.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentRestoreOperations
    {
        [OperationContract]
        ServiceReturn GetRestoreDetails(string sessionToken, 
                                        BackupLocation backupLocation, 
                                        RestoreDetailsRequest restoreDetailsRequest, 
                                        out EntityRestoreDetails[] restoreDetails);

        /// <summary>
        /// Takes no arguments and returns the status list inside the generic ServiceReturn rather
        /// than through an out parameter.
        /// </summary>
        [OperationContract]
        ServiceReturn<List<MountedDriveStatus>> GetMountedDriveStatus();

        /// <summary>
        /// Accepts status entries of the same type that GetMountedDriveStatus returns.
        /// </summary>
        [OperationContract]
        ServiceReturn UnmountDrives(List<MountedDriveStatus> mountedDriveStatuses);
    }
}
