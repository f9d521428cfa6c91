using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class BackupLocationTypeBriefMapper
    {
        /// <summary>
        /// Any brief value not listed falls to the default value of BackupLocationType, not to an
        /// explicit Unknown.
        /// </summary>
        public static BackupLocationType ToBackupLocationType(this BackupLocationTypeBrief locationType)
        {
            switch (locationType)
            {
                case BackupLocationTypeBrief.CloudStorage:
                    return BackupLocationType.CloudStorage;
                case BackupLocationTypeBrief.CommonShare:
                    return BackupLocationType.CommonShare;
                case BackupLocationTypeBrief.ExternalExchangeHost:
                    return BackupLocationType.ExternalExchangeHost;
                case BackupLocationTypeBrief.Unknown:
                    return BackupLocationType.Unknown;
                case BackupLocationTypeBrief.HyperVHost:
                    return BackupLocationType.HyperVHost;
                default:
                    return default(BackupLocationType);
            }
        }

        /// <summary>
        /// HyperVHost maps to Local, and the reverse method maps Local back to HyperVHost, so these
        /// two methods round-trip for the four named types.
        /// </summary>
        public static LocationType ToLocationType(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.CommonShare:
                    return LocationType.Network;
                case BackupLocationType.CloudStorage:
                    return LocationType.Cloud;
                case BackupLocationType.HyperVHost:
                    return LocationType.Local;
                case BackupLocationType.ExternalExchangeHost:
                    return LocationType.ExternalExchangehost;
                // Unknown and every unlisted value become LocationType.Unknown.
                default:
                    return LocationType.Unknown;
            }
        }

        public static BackupLocationType ToBackupLocationType(this LocationType locationType)
        {
            switch (locationType)
            {
                case LocationType.Network:
                    return BackupLocationType.CommonShare;
                case LocationType.Cloud:
                    return BackupLocationType.CloudStorage;
                case LocationType.Local:
                    return BackupLocationType.HyperVHost;
                case LocationType.ExternalExchangehost:
                    return BackupLocationType.ExternalExchangeHost;
                // Unknown and unlisted console values become the default BackupLocationType rather
                // than an explicit member.
                default:
                    return default(BackupLocationType);
            }
        }
    }
}
