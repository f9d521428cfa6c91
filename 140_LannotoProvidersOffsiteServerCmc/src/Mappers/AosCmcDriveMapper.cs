/*
 * Converts backup locations between local drive records, the WelleRix API BackupLocationBrief and
 * the offsite-server BackupLocationBrief, with list overloads built on ConvertAll. The
 * WelleRix-to-offsite direction has two shapes. UNC paths carry credentials and sizes. Everything
 * else is split into a volume root and a relative directory with Path.GetPathRoot.
 * ToBackupLocationBriefUpdate builds the same two shapes without an Id. Both directions map
 * location types by name and send unknown values to a fallback value instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Lannoto.Base.IO.Paths;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Providers.OffsiteServer.CmcLink.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using AosLocationType = WelleRix.Contracts.Dto.Enums.Common.BackupLocationType;
using AosBackupLocationBrief = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.BackupLocationBrief;
using LocationType = Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosCmcDriveMapper
    {
        /// <summary>
        /// Always tagged LocalDrive. LocationPath is whatever LocalBackupLocation.ToString returns,
        /// and ConnectedToHostId is null when no host is attached.
        /// </summary>
        public static BackupLocationBrief ToBackupLocationBrief(this LocalBackupLocation localBackupLocation)
        {
            return new BackupLocationBrief
            {
                Id = localBackupLocation.ID,
                LocationType = BackupLocationType.LocalDrive,
                ConnectedToHostId = localBackupLocation.ConnectedToHost?.ID,
                VolumeName = localBackupLocation.VolumeName,
                VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
                FileSystemType = localBackupLocation.FileSystem,
                Size = localBackupLocation.Size,
                FreeSpace = localBackupLocation.FreeSpace,
                LocationPath = localBackupLocation.ToString()
            };
        }

        public static List<BackupLocationBrief> ToBackupLocationBrief(this List<LocalBackupLocation> localBackupLocations)
        {
            return localBackupLocations
                .ConvertAll(ToBackupLocationBrief)
                .ToList();
        }

        /// <summary>
        /// Nullable Size and FreeSpace become 0 when absent, because the offsite-server type holds
        /// them as plain values.
        /// </summary>
        public static AosBackupLocationBrief ToBackupLocationBrief(this BackupLocationBrief backupLocationBrief)
        {
            // For UNC paths the incoming LocationPath is stored as UncPath, together with Domain,
            // Username and Password.
            if (backupLocationBrief.LocationType == BackupLocationType.UncPath)
            {
                return new AosBackupLocationBrief
                {
                    Id = backupLocationBrief.Id,
                    Description = backupLocationBrief.Description,
                    LocationType = LocationType.UncNetworkShare,
                    Domain = backupLocationBrief.Domain,
                    Username = backupLocationBrief.Username,
                    Password = backupLocationBrief.Password,
                    Size = backupLocationBrief.Size ?? 0,
                    FreeSpace = backupLocationBrief.FreeSpace ?? 0,
                    UncPath = backupLocationBrief.LocationPath,
                };
            }
            else
            {
                // Example: a LocationPath of "D:\Backups\Store" gives the root "D:\". Description
                // becomes that root, replacing the incoming Description, and Directory becomes
                // "Backups\Store", the remainder after the root's length. FreeSpace and Password
                // are not set here. A null LocationPath throws at the Substring call.
                string cmcVolumeMountPath = Path.GetPathRoot(backupLocationBrief.LocationPath);
                return new AosBackupLocationBrief
                {
                    Id = backupLocationBrief.Id,
                    Description = cmcVolumeMountPath,
                    DeviceId = BasicPathOps.RemoveSlash(cmcVolumeMountPath),
                    Name = BasicPathOps.RemoveSlash(cmcVolumeMountPath),
                    Directory = backupLocationBrief.LocationPath.Substring(Path.GetPathRoot(backupLocationBrief.LocationPath).Length),
                    FileSystem = backupLocationBrief.FileSystemType,
                    LocationPath = backupLocationBrief.LocationPath,
                    LocationType = backupLocationBrief.LocationType.ToAosLocationType(),
                    Size = backupLocationBrief.Size ?? 0,
                    Username = backupLocationBrief.Username,
                    VolumeName = backupLocationBrief.VolumeName,
                    VolumeSerialNumber = backupLocationBrief.VolumeSerialNumber
                };
            }
        }

        /// <summary>
        /// Each element goes through the WelleRix-to-offsite overload above, so the UNC and
        /// root-splitting rules apply to each entry.
        /// </summary>
        public static List<AosBackupLocationBrief> ToBackupLocationBrief(this List<BackupLocationBrief> backupLocationBriefs)
        {
            return backupLocationBriefs
                .ConvertAll(ToBackupLocationBrief)
                .ToList();
        }

        /// <summary>
        /// The alias is the WelleRix BackupLocationType. Example: Server becomes NetworkStore and
        /// UncPath becomes UncNetworkShare; NA or any unlisted value becomes NotAvailable.
        /// </summary>
        private static LocationType ToAosLocationType(this AosLocationType cmcLocationType)
        {
            switch (cmcLocationType)
            {
                case AosLocationType.LocalDrive:
                    return LocationType.LocalDrive;
                case AosLocationType.UncPath:
                    return LocationType.UncNetworkShare;
                case AosLocationType.Server:
                    return LocationType.NetworkStore;
                default:
                    return LocationType.NotAvailable;
            }
        }

        /// <summary>
        /// Builds the same two shapes as ToBackupLocationBrief, but Id is never set in either
        /// branch, so only the descriptive and path fields are sent.
        /// </summary>
        public static AosBackupLocationBrief ToBackupLocationBriefUpdate(this BackupLocationBrief backupLocationBrief)
        {
            //If the backup location is UNC, we also need to submit the username, passwordDecrypted and domain
            if (backupLocationBrief.LocationType == BackupLocationType.UncPath)
            {
                return new AosBackupLocationBrief
                {
                    Description = backupLocationBrief.Description,
                    LocationType = LocationType.UncNetworkShare,
                    Domain = backupLocationBrief.Domain,
                    Username = backupLocationBrief.Username,
                    Password = backupLocationBrief.Password,
                    Size = backupLocationBrief.Size ?? 0,
                    FreeSpace = backupLocationBrief.FreeSpace ?? 0,
                    UncPath = backupLocationBrief.LocationPath
                };
            }
            else
            {
                string cmcVolumeMountPath = Path.GetPathRoot(backupLocationBrief.LocationPath);
                return new AosBackupLocationBrief
                {
                    Description = cmcVolumeMountPath,
                    DeviceId = BasicPathOps.RemoveSlash(cmcVolumeMountPath),
                    Name = BasicPathOps.RemoveSlash(cmcVolumeMountPath),
                    Directory = backupLocationBrief.LocationPath.Substring(Path.GetPathRoot(backupLocationBrief.LocationPath).Length),
                    FileSystem = backupLocationBrief.FileSystemType,
                    LocationPath = backupLocationBrief.LocationPath,
                    LocationType = backupLocationBrief.LocationType.ToAosLocationType(),
                    Size = backupLocationBrief.Size ?? 0,
                    Username = backupLocationBrief.Username,
                    VolumeName = backupLocationBrief.VolumeName,
                    VolumeSerialNumber = backupLocationBrief.VolumeSerialNumber
                };
            }
        }
    }
}
