/*
 * Maps a shared-contract backup location to the store's BackupLocationType by its LocationType.
 * For S3 and Cloud, the IsImmutable flag picks the immutable variant; unmatched types give Unknown
 * rather than throwing.
 */
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using BackupLocationType = Lannoto.Store.Contracts.BackupLocationType;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;

namespace Lannoto.Providers.SblStore.Mappers
{
    public static class BackupLocationTypeMapper
    {
        public static BackupLocationType GetSblBackupLocationType(this BackupLocation backupLocation)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    return BackupLocationType.Local;
                case LocationType.Network:
                    return BackupLocationType.Network;
                case LocationType.S3:
                    // The same LocationType.S3 maps to two results: S3Immutable when IsImmutable
                    // is true, S3 when it is false.
                    return backupLocation.IsImmutable ? BackupLocationType.S3Immutable : BackupLocationType.S3;
                case LocationType.Cloud:
                    return backupLocation.IsImmutable ? BackupLocationType.AzureImmutable : BackupLocationType.Azure;
                case LocationType.Server:
                    return BackupLocationType.Server;
                default:
                    return BackupLocationType.Unknown;
            }
        }
    }
}
