using System.ServiceModel;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.CustomAuth.Interface
{
    /// <summary>
    /// Shares a local backup location of the agent's machine for a host (drive sharing, 129);
    /// DeleteShare removes such a share again.
    /// </summary>
    [ServiceContract]
    public interface IAgentCustomAuthDriveManagement
    {
        [OperationContract]
        ServiceReturn<Lannoto.Contracts.Data.DriveSharing.ShareDetails> ShareLocation(Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation localBackupLocation, bool isPrimary, bool isRestore, bool includeRootFolderName);

        [OperationContract]
        ServiceReturn DeleteShare(Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation localBackupLocation);
    }
}
