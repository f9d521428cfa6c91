/*
 * Holds what a backup run recorded: host, VM, target location, realm id, and replication location
 * and user; Job.ToReplicationJob clones it into the replication job.
 */
namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective {
    using Lannoto.Contracts.Data.Config;
    using System;

    public class BackupRetrospective : BaseOperationRetrospective {

        public Host Host { get; set; }
        public VirtualMachine VirtualMachine { get; set; }
        public BackupLocation BackedUpToLocation { get; set; }

        public Guid RealmId { get; set; }
        public BackupLocation ReplicationLocation { get; set; }
        public string ReplicationUserId { get; set; }
        public string ReplicationUserName { get; set; }

        /// <summary>
        /// Builds a new BackupRetrospective with the same seven property values assigned directly;
        /// nested values are assigned, not cloned, by this method.
        /// </summary>
        public BaseOperationRetrospective Clone() {
            return new BackupRetrospective {
                Host = this.Host,
                VirtualMachine = this.VirtualMachine,
                BackedUpToLocation = this.BackedUpToLocation,
                RealmId = this.RealmId,
                ReplicationLocation = this.ReplicationLocation,
                ReplicationUserId = this.ReplicationUserId,
                ReplicationUserName = this.ReplicationUserName
            };
        }
    }
}
