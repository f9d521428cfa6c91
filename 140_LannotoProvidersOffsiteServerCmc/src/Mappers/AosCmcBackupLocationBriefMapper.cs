/*
 * Converts an offsite-server BackupLocationBrief into the WelleRix public API BackupLocationBrief.
 * The entry method picks one of two shapes from the location type. A UNC network share is sent as
 * a path plus its credentials. Every other type is sent as server, port and volume details. Two
 * private helpers translate the location type and the server backup type, and both fall back to NA
 * for values they do not list, so this mapping never throws on an unknown enum.
 */
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using ServerBackupLocationType = WelleRix.Contracts.Dto.Enums.Common.ServerBackupLocationType;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosCmcBackupLocationBriefMapper
    {
        public static BackupLocationBrief ToCmcBackupLocationBrief(this Lannoto.Contracts.OffsiteServer.Service.Data.Dto.BackupLocationBrief aosBackupLocationBrief)
        {
            // UNC shares take their LocationPath from UncPath and carry Username, Password and
            // Domain. Name, ServerAddress, the ports and the volume fields stay at their defaults.
            if (aosBackupLocationBrief.LocationType == LocationType.UncNetworkShare)
            {
                return new BackupLocationBrief
                {
                    Id = aosBackupLocationBrief.Id,
                    LocationPath = aosBackupLocationBrief.UncPath,
                    Description = aosBackupLocationBrief.Description,
                    Username = aosBackupLocationBrief.Username,
                    Password = aosBackupLocationBrief.Password,
                    Domain = aosBackupLocationBrief.Domain,
                    Size = aosBackupLocationBrief.Size,
                    LocationType = aosBackupLocationBrief.LocationType.ToCmcLocationType(),
                    FreeSpace = aosBackupLocationBrief.FreeSpace
                };
            }
            else
            {
                // Non-UNC locations take LocationPath from LocationPath rather than UncPath.
                // ControlPort and DataPort go into the V9 port fields, and CloudType is always NA.
                // Password is not copied in this branch, though Username and Domain are.
                return new BackupLocationBrief
                {
                    ControlPortV9 = aosBackupLocationBrief.ControlPort,
                    DataPortV9 = aosBackupLocationBrief.DataPort,
                    CloudType = CloudBackupLocationType.NA,
                    Description = aosBackupLocationBrief.Description,
                    Domain = aosBackupLocationBrief.Domain,
                    FileSystemType = aosBackupLocationBrief.FileSystem,
                    FreeSpace = aosBackupLocationBrief.FreeSpace,
                    Id = aosBackupLocationBrief.Id,
                    LocationPath = aosBackupLocationBrief.LocationPath,
                    LocationType = aosBackupLocationBrief.LocationType.ToCmcLocationType(),
                    Name = aosBackupLocationBrief.Name,
                    ServerAddress = aosBackupLocationBrief.ServerAddress,
                    ServerType = aosBackupLocationBrief.ServerType.ToCmcServerBackupType(),
                    Size = aosBackupLocationBrief.Size,
                    Username = aosBackupLocationBrief.Username,
                    VolumeName = aosBackupLocationBrief.VolumeName,
                    VolumeSerialNumber = aosBackupLocationBrief.VolumeSerialNumber
                };
            }
        }

        /// <summary>
        /// Example: NetworkStore becomes Server and UncNetworkShare becomes UncPath. Any value not
        /// listed, such as an unset or unknown type, becomes NA instead of throwing.
        /// </summary>
        private static BackupLocationType ToCmcLocationType(this Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.LocationType aosLocationType)
        {
            switch (aosLocationType)
            {
                case LocationType.LocalDrive:
                    {
                        return BackupLocationType.LocalDrive;
                    }
                case LocationType.UncNetworkShare:
                    {
                        return BackupLocationType.UncPath;
                    }
                case LocationType.NetworkStore:
                    {
                        return BackupLocationType.Server;
                    }
                default:
                    {
                        return BackupLocationType.NA;
                    }
            }
        }

        /// <summary>
        /// Only General and IscsiBackUp have counterparts; every other source value, including new
        /// ones, is reported as NA.
        /// </summary>
        private static ServerBackupLocationType ToCmcServerBackupType(this Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.ServerBackupLocationType aosServerBackupLocationType)
        {
            switch (aosServerBackupLocationType)
            {
                case Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.ServerBackupLocationType.General:
                    return ServerBackupLocationType.General;

                case Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums.ServerBackupLocationType.IscsiBackUp:
                    return ServerBackupLocationType.IscsiBackUp;

                default:
                    return ServerBackupLocationType.NA;
            }
        }
    }
}
