/*
 * Classifies a BackupLocationType three ways, each with its own switch: by storage medium, by
 * mutability, and by whether it is cloud-based. The three switches list different sets of types. A
 * type missing from a switch throws NotSupportedException from that method, so a new enum value
 * must be added to every switch that should accept it.
 */
using System;

namespace Lannoto.Store.Contracts
{
    public static class BackupLocationTypeExtensions
    {
        /// <summary>
        /// Maps types onto four media: Local and Network to Folder, Server to AosV7, the Azure
        /// types including AzureArchive to Azure, and the S3 types including S3StandardIA to S3.
        /// </summary>
        public static StorageMedium GetStorageMedium(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.Local:
                case BackupLocationType.Network:
                    return StorageMedium.Folder;

                case BackupLocationType.Azure:
                case BackupLocationType.AzureSas:
                case BackupLocationType.AzureImmutable:
                case BackupLocationType.AzureArchive:
                    return StorageMedium.Azure;

                case BackupLocationType.Server:
                    return StorageMedium.AosV7;

                case BackupLocationType.S3:
                case BackupLocationType.S3Immutable:
                case BackupLocationType.S3StandardIA:
                    return StorageMedium.S3;

                default:
                    throw new NotSupportedException($"Cannot get {nameof(StorageMedium)} for {backupLocationType}");
            }
        }

        /// <summary>
        /// Only AzureImmutable and S3Immutable are Immutable. AzureArchive and S3StandardIA are not
        /// listed here, so they throw.
        /// </summary>
        public static BackupLocationMutability GetMutability(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.Local:
                case BackupLocationType.Network:
                case BackupLocationType.Server:
                case BackupLocationType.Azure:
                case BackupLocationType.S3:
                case BackupLocationType.AzureSas:
                    return BackupLocationMutability.Mutable;

                case BackupLocationType.AzureImmutable:
                case BackupLocationType.S3Immutable:
                    return BackupLocationMutability.Immutable;

                default:
                    throw new NotSupportedException($"Backup location type {backupLocationType} not supported");
            }
        }

        /// <summary>
        /// Local, Network and Server count as non-cloud. AzureArchive and S3StandardIA throw here
        /// even though GetStorageMedium accepts them.
        /// </summary>
        public static bool IsCloud(this BackupLocationType backupLocationType)
        {
            switch (backupLocationType)
            {
                case BackupLocationType.Local:
                case BackupLocationType.Network:
                case BackupLocationType.Server:
                    return false;

                case BackupLocationType.Azure:
                case BackupLocationType.S3:
                case BackupLocationType.AzureSas:
                case BackupLocationType.AzureImmutable:
                case BackupLocationType.S3Immutable:
                    return true;

                default:
                    throw new NotSupportedException($"Backup location type {backupLocationType} not supported");
            }
        }
    }
}
