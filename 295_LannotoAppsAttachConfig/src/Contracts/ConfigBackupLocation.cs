/*
 * Pairs a backup location with its location type so both travel together as one value.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public class ConfigBackupLocation
    {
        public BackupLocation BackupLocation { get; set; }
        public BackupLocationType BackupLocationType { get; set; }
    }
}
