/*
 * Records what a backup ran against: host, VM, target backup location, realm, and the replication
 * location and user.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationRetrospective
{
    public class BackupRetrospective : BaseOperationRetrospective
    {
        public HostBase Host { get; set; }
        public VirtualMachineBase VirtualMachine { get; set; }
        public BackupLocation BackedUpToLocation { get; set; }
        public Guid RealmId { get; set; }
        public BackupLocation ReplicationLocation { get; set; }
        public string ReplicationUserId { get; set; }
        public string ReplicationUserName { get; set; }

        /// <summary>
        /// Declared only on this class, since the base has no Clone, so it can be called only
        /// through a BackupRetrospective reference. The copy shares its host, VM and location
        /// objects with the original.
        /// </summary>
        public BaseOperationRetrospective Clone()
        {
            return new BackupRetrospective
            {
                Host = Host,
                VirtualMachine = VirtualMachine,
                BackedUpToLocation = BackedUpToLocation,
                RealmId = RealmId,
                ReplicationLocation = ReplicationLocation,
                ReplicationUserId = ReplicationUserId,
                ReplicationUserName = ReplicationUserName
            };
        }
    }
}
