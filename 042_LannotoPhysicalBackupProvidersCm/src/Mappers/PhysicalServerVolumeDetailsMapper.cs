/*
 * Maps disk-protection data in both directions between the SDK's PhysicalServerVolumeDetails and
 * the local protected-disk contracts. ToProtectedDisks keeps only the volume ids of disks that are
 * both protected and supported. ToPhysicalServerVolumeDetails copies every disk's details and
 * sorts the result by device id. Null input gives null in both directions.
 */
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerVolumeDetailsMapper
    {
        public static ProtectedDisks ToProtectedDisks(this PhysicalServerVolumeDetails physicalServerVolumeDetails)
        {
            if (physicalServerVolumeDetails == null)
            {
                return null;
            }

            var protectedDisks = new ProtectedDisks()
            {
                BackupAllDisks = physicalServerVolumeDetails.BackUpAllDisks
            };

            // DisksToBackUp is enumerated without a null check, so the details passed in must
            // carry a list. A disk that fails either flag is dropped; for example, a protected but
            // unsupported disk is left out.
            foreach (var diskToBackup in physicalServerVolumeDetails.DisksToBackUp)
            {
                if (diskToBackup.IsProtected && diskToBackup.IsSupported)
                {
                    protectedDisks.DisksToBackup.Add(diskToBackup.VolumeId);
                }
            }

            return protectedDisks;
        }

        public static PhysicalServerVolumeDetails ToPhysicalServerVolumeDetails(this ProtectedDisksInfo protectedDisksInfo)
        {
            if (protectedDisksInfo == null)
            {
                return null;
            }

            var physicalServerVolumeDetails = new PhysicalServerVolumeDetails()
            {
                BackUpAllDisks = protectedDisksInfo.AllDisksBackedUp,
            };

            // Starts from a new empty list, so the output holds exactly the disks from the input.
            physicalServerVolumeDetails.DisksToBackUp = new System.Collections.Generic.List<PhysicalServerVolume>();

            // ProtectedDisks is enumerated without a null check. Disks are added in input order
            // and re-sorted by Id afterwards, and OrderBy keeps the input order among equal ids.
            foreach (var protectedDisk in protectedDisksInfo.ProtectedDisks)
            {
                // Name and VolumeName both take the source VolumeName. Id takes the DeviceId,
                // which the sort below uses.
                var physicalServerVolume = new PhysicalServerVolume()
                {
                    Description = protectedDisk.Description,
                    DiskSize = protectedDisk.DiskSize,
                    FileSystem = protectedDisk.FileSystem,
                    FreeSpace = protectedDisk.FreeSpace,
                    Id =  protectedDisk.DeviceId,
                    IsProtected = protectedDisk.IsProtected,
                    IsSupported = protectedDisk.IsSupported,
                    Name = protectedDisk.VolumeName,
                    VolumeId = protectedDisk.VolumeId,
                    VolumeName = protectedDisk.VolumeName,
                    VolumeSerialNumber = protectedDisk.VolumeSerialNumber
                };

                physicalServerVolumeDetails.DisksToBackUp.Add(physicalServerVolume);
            }

            // order by deviceId
            physicalServerVolumeDetails.DisksToBackUp = physicalServerVolumeDetails.DisksToBackUp.OrderBy(diskInfo => diskInfo.Id).ToList();

            return physicalServerVolumeDetails;
        }
    }
}
