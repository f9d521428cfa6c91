/*
 * Pairs a backup location with its location type in one settable object.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public class ConfigBackupLocation
    {
        public BackupLocation BackupLocation { get; set; }

        public BackupLocationType BackupLocationType { get; set; }
    }
}
