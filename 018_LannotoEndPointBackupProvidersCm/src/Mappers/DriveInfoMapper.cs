/*
 * Maps SDK drive descriptions to the agent's drive info. It translates the file-system name into
 * the FileSystemType enum and returns lists sorted by device id.
 */
using System;
using System.Collections.Generic;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.DriveManagement;
using Lannoto.EndPointBackup.Contracts.Data;
using System.Linq;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class DriveInfoMapper
    {
        /// <summary>
        /// The SDK DeviceId becomes Id, which is also the sort key in ToLannotoDriveInfoList. A
        /// null drive gives null.
        /// </summary>
        public static LannotoDriveInfo ToBackupLocationBrief(this DriveInfo driveInfo)
        {
            return driveInfo == null ? null : new LannotoDriveInfo
            {
                Id = driveInfo.DeviceId,
                VolumeName = driveInfo.VolumeName,
                Description = driveInfo.Description,
                VolumeSerialNumber = driveInfo.VolumeSerialNumber,
                FileSystemType = ToFileSystemType(driveInfo.FileSystem)
            };
        }

        /// <summary>
        /// The match is exact and case-sensitive: "NTFS" maps, but "ntfs" or "exFAT" give Unknown.
        /// A null string matches no case and also gives Unknown.
        /// </summary>
        public static FileSystemType ToFileSystemType(this String fileSystemType)
        {
            switch (fileSystemType)
            {
                case "NTFS":
                    return FileSystemType.NTFS;

                case "FAT32":
                    return FileSystemType.FAT32;

                case "ReFS":
                    return FileSystemType.ReFS;
            }

            return FileSystemType.Unknown;
        }

        public static List<LannotoDriveInfo> ToLannotoDriveInfoList(this List<DriveInfo> driveInfoList)
        {
            if (driveInfoList == null)
            {
                return null;
            }
            var result = new List<LannotoDriveInfo>();

            foreach (var driveInfo in driveInfoList)
            {
                if (driveInfo != null)
                {
                    result.Add(driveInfo.ToBackupLocationBrief());
                }
            }

            // OrderBy uses the default string comparer and is stable, so drives sharing an Id keep
            // their input order. Null entries were already skipped above.
            result = result.OrderBy(driveInfo => driveInfo.Id).ToList();
            return result;
        }


    }
}
