using System.ServiceModel;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.BackupAgent.Interface
{
    /// <summary>
    /// Exposes a local backup location as a share for the given user.
    /// </summary>
    [ServiceContract]
    public interface IBackupAgentDriveManagement
    {
        /// <summary>
        /// Uses the LocalBackupLocation from the Vmb.SharedContracts namespace, not the one in
        /// Lannoto.Contracts.Data.Config.
        /// </summary>
        [OperationContract]
        ServiceReturn<ShareDetails> ShareLocation(Vmb.SharedContracts.Data.Config.LocalBackupLocation localBackupLocation, LannotoUser lannotoUser, bool isPrimary, bool isRestore, bool includeRootFolderName);
    }
}
