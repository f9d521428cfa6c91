/*
 * Converts drive descriptions from the agent into BackupLocationBrief items for the WelleRix
 * backup location API. The list method converts each drive with ToBackupLocationBrief and then
 * orders the result by id.
 */
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class DriveInfoMapper
    {
        /// <summary>
        /// The device id fills both Id and LocationPath, so the two fields always carry the same
        /// string. A null drive yields null.
        /// </summary>
        public static BackupLocationBrief ToBackupLocationBrief(
            this Contracts.Data.DriveInfo driveInfo)
        {
            if (driveInfo == null)
            {
                return null;
            }
            return new BackupLocationBrief
            {
                Id = driveInfo.DeviceId,
                FreeSpace = driveInfo.FreeSpace,
                VolumeName = driveInfo.VolumeName,
                LocationPath = driveInfo.DeviceId,
                Description = driveInfo.Description,
                FileSystemType = driveInfo.FileSystem,
                VolumeSerialNumber = driveInfo.VolumeSerialNumber
            };
        }

        public static List<BackupLocationBrief> ToBackupLocationBriefList(
            this List<Contracts.Data.DriveInfo> driveInfoList)
        {
            if (driveInfoList == null)
            {
                return null;
            }

            // The sort uses OrderBy with the default string comparer and is stable, so drives with
            // equal ids keep their input order. For example, ids D: and C: come out as C: then D:.
            List<BackupLocationBrief> backupLocationBriefList = new List<BackupLocationBrief>();
            foreach (var driveInfo in driveInfoList)
            {
                // Null drives are skipped before sorting, so OrderBy never reads Id from a null
                // element.
                if (driveInfo != null)
                {
                    backupLocationBriefList.Add(driveInfo.ToBackupLocationBrief());
                }
            }

            // CMC needs the locations sorted by id (Name)
            backupLocationBriefList = backupLocationBriefList.OrderBy(driveInfo => driveInfo.Id).ToList();

            return backupLocationBriefList;
        }

    }
}
