/*
 * Extension methods that turn a shared-contract backup location into the matching store-contract
 * location. The method switches on LocationType, casts to the concrete model for that type and
 * copies its path, credentials or bucket fields across. For S3 and Azure, the target type comes
 * from BackupLocationTypeMapper, so the immutable flag picks the plain or immutable variant.
 * Immutable retention days are turned into a TimeSpan. A location type with no case throws.
 */
using Lannoto.Store.Contracts.Locations;
using System;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using VmbData = Lannoto.Vmb.SharedContracts.Data;

namespace Lannoto.Providers.SblStore.Mappers
{
    public static class BackupLocationMapper
    {
        /// <summary>
        /// Each case casts the argument to the subclass that matches its LocationType. If the
        /// LocationType does not match the runtime type, the cast throws InvalidCastException.
        /// </summary>
        public static Lannoto.Store.Contracts.Locations.BackupLocation ToSblBackupLocation(this BackupLocation backupLocation)
        {
            switch (backupLocation.LocationType)
            {
                case VmbData.Config.LocationType.Local:
                {
                    var backupLocationModel = (LocalBackupLocation)backupLocation;
                    // Local and network locations carry only a path, and that path is taken from
                    // the model's ToString.
                    var result = new DriveBackupLocation
                    {
                        Path = backupLocationModel.ToString(),
                    };

                    return result;
                }
                case VmbData.Config.LocationType.Network:
                {
                    var backupLocationModel = (NetworkBackupLocation)backupLocation;
                    var result = new Store.Contracts.Locations.NetworkBackupLocation
                    {
                        Path = backupLocationModel.ToString(),
                    };

                    return result;
                }
                case VmbData.Config.LocationType.S3:
                {
                    var backupLocationModel = (S3BackupLocation)backupLocation;
                    // GetSblBackupLocationType returns S3Immutable when IsImmutable is set and S3
                    // otherwise. ImmutableRetentionDays of null gives a null RetentionPeriod; a
                    // value of 30 becomes TimeSpan.FromDays(30.0). The service URL is built from
                    // the whole model by S3ServiceUrlHelper.
                    var result = new Store.Contracts.Locations.S3BackupLocation(backupLocation.GetSblBackupLocationType())
                    {
                        AccessKey = backupLocationModel.Credential.AccessKey,
                        Secret = backupLocationModel.Credential.SecretAccessKey,
                        BucketName = backupLocationModel.BucketName,
                        ServiceURL = VmbData.Config.S3ServiceUrlHelper.Build(backupLocationModel),
                        RetentionPeriod = backupLocationModel.ImmutableRetentionDays == null ? (TimeSpan?)null : TimeSpan.FromDays((double) backupLocationModel.ImmutableRetentionDays)
                    };

                    return result;
                }
                case VmbData.Config.LocationType.Cloud:
                {
                    var backupLocationModel = (CloudBackupLocation)backupLocation;
                    // For Azure, the connection string is read from the credential's Password, and
                    // the container name goes into BucketName. Retention follows the same
                    // null-or-days rule as S3.
                    var result = new AzureBackupLocation(backupLocation.GetSblBackupLocationType())
                    {
                        ConnectionString = backupLocationModel.Credential.Password,
                        BucketName = backupLocationModel.ContainerName,
                        RetentionPeriod = backupLocationModel.ImmutableRetentionDays == null ? (TimeSpan?)null : TimeSpan.FromDays((double) backupLocationModel.ImmutableRetentionDays)
                    };

                    return result;
                }
                case VmbData.Config.LocationType.Server:
                {
                    var backupLocationModel = (VmbData.Config.ServerBackupLocation) backupLocation;
                    // Server locations copy the credentials, address and both ports. AosVersion is
                    // always set to Version7, whatever the model holds.
                    var result = new Store.Contracts.Locations.ServerBackupLocation
                    {
                        Username = backupLocationModel.Credential.Username,
                        Password = backupLocationModel.Credential.Password,
                        ServerAddress = backupLocationModel.ServerAddress,
                        AosVersion = Store.Contracts.Locations.ServerBackupLocation.AosVersions.Version7,
                        ControlPort = backupLocationModel.ControlPort,
                        DataPort = backupLocationModel.DataPort
                    };

                    return result;
                }
                default:
                    // Any LocationType without a case, for example a future enum value, raises
                    // NotImplementedException. Its message is the parameter name.
                    throw new NotImplementedException(nameof(backupLocation));
            }
        }
    }
}
