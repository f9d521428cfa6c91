/*
 * One extension method carries an operation type from the engine's enum to the contract's, using a
 * switch on member names. Nineteen listed operations cross as the member of the same name. Any
 * other value, named or cast from an int, becomes ContractOp.Unknown.
 */
using VmbOp = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using ContractOp = Lannoto.Contracts.Data.Jobs.JobOperationType;

namespace Lannoto.Services.Agent.Worker.Mappers {
    // The REST layer names 100's operation types, the archived-job query (242's JobType) takes
    // 242's, which numbers them differently past Restore: an operation crosses by its meaning.
    public static class JobOperationTypeMapper {
        /// <summary>
        /// Callers use it as type.ToContract(). The input is taken by value and isn't checked for
        /// being a defined member.
        /// </summary>
        public static ContractOp ToContract(this VmbOp type) {
            switch (type) {
                case VmbOp.Backup: return ContractOp.Backup;
                case VmbOp.SimulateBackup: return ContractOp.SimulateBackup;
                case VmbOp.SeedToDisk: return ContractOp.SeedToDisk;
                case VmbOp.Restore: return ContractOp.Restore;
                case VmbOp.Retention: return ContractOp.Retention;
                case VmbOp.Migrate: return ContractOp.Migrate;
                case VmbOp.OffsiteBackup: return ContractOp.OffsiteBackup;
                case VmbOp.OffsiteRestore: return ContractOp.OffsiteRestore;
                case VmbOp.Verification: return ContractOp.Verification;
                case VmbOp.DedupRebuild: return ContractOp.DedupRebuild;
                case VmbOp.InstantBoot: return ContractOp.InstantBoot;
                case VmbOp.SeedImport: return ContractOp.SeedImport;
                case VmbOp.DiskRestore: return ContractOp.DiskRestore;
                case VmbOp.RetentionCleanup: return ContractOp.RetentionCleanup;
                case VmbOp.HostDisconnected: return ContractOp.HostDisconnected;
                case VmbOp.ConfigBackup: return ContractOp.ConfigBackup;
                case VmbOp.Replication: return ContractOp.Replication;
                case VmbOp.ReplicationImport: return ContractOp.ReplicationImport;
                case VmbOp.AOSConfigBackup: return ContractOp.AOSConfigBackup;
                // An operation in the engine's enum without a case here arrives as Unknown on the
                // contract side, not as an error.
                default: return ContractOp.Unknown;
            }
        }
    }
}
