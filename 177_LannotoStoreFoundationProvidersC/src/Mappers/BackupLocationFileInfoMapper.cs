/*
 * Converts between backup location file info and object metadata, carrying only the plaintext
 * checksum across; a null ObjectMetadata yields a BackupLocationFileInfo built with a null
 * checksum instead of throwing.
 */
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Mappers
{
    public static class BackupLocationFileInfoMapper
    {
        public static ObjectMetadata ToObjectMetadata(this BackupLocationFileInfo fileInfo)
        {
            return new ObjectMetadata
            {
                PlaintextChecksum = fileInfo.PlaintextChecksum
            };
        }

        public static BackupLocationFileInfo ToBackupLocationFileInfo(ObjectMetadata metadata)
        {
            return new BackupLocationFileInfo(metadata?.PlaintextChecksum);
        }
    }
}
