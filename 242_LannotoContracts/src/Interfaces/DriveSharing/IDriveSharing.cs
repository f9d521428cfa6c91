/*
 * Declares how a local backup location is made reachable for a host. The steps are deciding
 * whether sharing is needed, sharing the location under a user account, checking whether it is
 * already shared, and removing a temporary restore share.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;

namespace Lannoto.Contracts.Interfaces.DriveSharing
{
    public interface IDriveSharing
    {
        /// <summary>
        /// Takes the same isPrimary and isRestore flags as ShareLocation and returns a
        /// BackupLocation instead of the LocalBackupLocation it was given.
        /// </summary>
        BackupLocation PerformSharingIfNecessaryAndGetAccessibleLocation(LocalBackupLocation localLocation, HostType hostType,
            HostOperatingSystemType hostOperatingSystemType, string hostId, string hostAddress, bool isPrimary, bool isRestore);
        void DeleteTemporaryRestoreShare(LocalBackupLocation localLocation, HostOperatingSystemType hostOperatingSystemType);
        bool RequiresSharing(HostType hostType, string requesterHostId, string requesterHostAddress, LocalBackupLocation localBackupLocation);
        bool IsLocalBackupLocationShared(HostOperatingSystemType hostOperatingSystemType, LocalBackupLocation location, string agentIp);
        /// <summary>
        /// Returns the NetworkCredential from the shared config contracts, picked by the alias
        /// above, not the System.Net type of that name.
        /// </summary>
        NetworkCredential CheckAndCreateUser(LannotoUser lannotoUser);
        ShareDetails ShareLocation(HostOperatingSystemType hostOperatingSystemType, LocalBackupLocation localBackupLocation, LannotoUser lannotoUser, string ownerHbaIpAddress,
            bool isPrimary, bool isRestore, bool includeRootFolderName);
        void NetUserClear();
    }
}
