/*
 * Converts a LocationType into the matching BackupLocationTypeBrief through an extension method.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts.Mappers
{
    public static class BackupLocationTypeBriefMapper
    {
        public static BackupLocationTypeBrief ToBackupLocationTypeBrief(this LocationType locationType)
        {
            // Each of the four known types maps to the member with the same name; any other value,
            // such as an integer cast to the enum, falls through to Unknown.
            switch (locationType)
            {
                case LocationType.Cloud:
                    return BackupLocationTypeBrief.Cloud;
                case LocationType.Local:
                    return BackupLocationTypeBrief.Local;
                case LocationType.Network:
                    return BackupLocationTypeBrief.Network;
                case LocationType.Server:
                    return BackupLocationTypeBrief.Server;
            }

            return BackupLocationTypeBrief.Unknown;
        }
    }
}
