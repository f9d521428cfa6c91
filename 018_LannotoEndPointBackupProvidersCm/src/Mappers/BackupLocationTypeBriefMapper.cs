/*
 * Converts between three backup-location enums: the SDK brief type, the internal
 * BackupLocationType and the agent's LocationType. Each switch maps the known members one to one
 * and sends anything else to a fallback, so the conversions are not all reversible.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class BackupLocationTypeBriefMapper
    {
        /// <summary>
        /// Removed is kept as its own value. Any brief value not listed here becomes Unknown.
        /// </summary>
        public static BackupLocationType ToBackupLocationType(this BackupLocationTypeBrief locationType)
        {
            switch (locationType)
            {
                case BackupLocationTypeBrief.Removed:
                    return BackupLocationType.Removed;

                case BackupLocationTypeBrief.Usb:
                    return BackupLocationType.Usb;

                case BackupLocationTypeBrief.OffsiteVirtual:
                    return BackupLocationType.OffsiteVirtual;

                case BackupLocationTypeBrief.Nas:
                    return BackupLocationType.Nas;

                case BackupLocationTypeBrief.OffsiteLocal:
                    return BackupLocationType.OffsiteLocal;

                default:
                    return BackupLocationType.Unknown;
            }
        }

        /// <summary>
        /// Removed and Unknown have no LocationType counterpart, so both fall through to
        /// MemoryDevice.
        /// </summary>
        public static LocationType ToLocationType(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.Usb: return LocationType.USB;
                case BackupLocationType.Nas: return LocationType.NAS;
                case BackupLocationType.OffsiteVirtual: return LocationType.Cloud;
                case BackupLocationType.OffsiteLocal: return LocationType.Remote;
            }

            return LocationType.MemoryDevice;
        }

        /// <summary>
        /// Inverse of ToLocationType for the four shared members; MemoryDevice and any other value
        /// give Unknown. For example, Usb → USB → Usb round-trips, but Removed → MemoryDevice →
        /// Unknown does not.
        /// </summary>
        public static BackupLocationType ToBackupLocationType(this LocationType locationType)
        {
            switch (locationType)
            {
                case LocationType.USB: return BackupLocationType.Usb;
                case LocationType.NAS: return BackupLocationType.Nas;
                case LocationType.Remote: return BackupLocationType.OffsiteLocal;
                case LocationType.Cloud: return BackupLocationType.OffsiteVirtual;
            }

            return BackupLocationType.Unknown;
        }

    }
}
