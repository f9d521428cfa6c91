/*
 * Holds the outcome of the V6 migrate check: whether migration is required, the V6 location and
 * repository id, and its last history.
 */
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Services.OffsiteServer.Library.Helpers.V7Migrate {
    public class MigrateCheckResult {
        public bool MigrateRequired;
        public string V6BackupLocation;
        public bool V6LocationIsUnc;
        public string V6RepositoryId;
        public BackupHistory V6LastHistory;
    }
}
