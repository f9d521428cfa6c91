/*
 * Translates backup location kinds between three enums: the brief cloud-contract
 * BackupLocationTypeBrief, the WelleRix DTO BackupLocationType and the agent LocationType. Each
 * method is a single switch with no shared state, so the methods can be chained in either
 * direction. A value outside the explicit cases falls through to a default branch instead of
 * throwing.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class BackupLocationTypeBriefMapper
    {
        /// <summary>
        /// Maps each of the five named brief values one to one. Any other value, such as an
        /// undefined integer cast to the enum, yields default(BackupLocationType), which is the
        /// enum's zero value.
        /// </summary>
        public static BackupLocationType ToBackupLocationType(this BackupLocationTypeBrief locationType)
        {
            switch (locationType)
            {
                case BackupLocationTypeBrief.Cloud:
                    return BackupLocationType.Cloud;
                case BackupLocationTypeBrief.Network:
                    return BackupLocationType.Network;
                case BackupLocationTypeBrief.Server:
                    return BackupLocationType.Server;
                case BackupLocationTypeBrief.Unknown:
                    return BackupLocationType.Unknown;
                case BackupLocationTypeBrief.Local:
                    return BackupLocationType.Local;
                default:
                    return default(BackupLocationType);
            }
        }

        /// <summary>
        /// Unknown has no case of its own here. It and every other unlisted value reach the default
        /// branch, which returns LocationType.Unknown.
        /// </summary>
        public static LocationType ToLocationType(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.Network:
                    return LocationType.Network;
                case BackupLocationType.Cloud:
                    return LocationType.Cloud;
                case BackupLocationType.Local:
                    return LocationType.Local;
                case BackupLocationType.Server:
                    return LocationType.Server;
                default:
                    return LocationType.Unknown;
            }
        }

        /// <summary>
        /// Only four values are listed. LocationType.Unknown and anything else return
        /// default(BackupLocationType), not BackupLocationType.Unknown, so the two Unknown members
        /// are not paired by this method.
        /// </summary>
        public static BackupLocationType ToBackupLocationType(this LocationType locationType)
        {
            switch (locationType)
            {
                case LocationType.Network:
                    return BackupLocationType.Network;
                case LocationType.Cloud:
                    return BackupLocationType.Cloud;
                case LocationType.Local:
                    return BackupLocationType.Local;
                case LocationType.Server:
                    return BackupLocationType.Server;
                default:
                    return default(BackupLocationType);
            }
        }
    }
}
