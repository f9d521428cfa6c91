/*
 * Backup-specific record of the host, VM, backup location, realm, and replication location and
 * user. Clone returns a new instance typed as the base retrospective. The referenced Host,
 * VirtualMachine and BackupLocation objects are shared rather than copied, so a change to one of
 * them shows through both instances.
 */
using System;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Data.Jobs.OperationRetrospective
{
	public class BackupRetrospective : BaseOperationRetrospective
	{
		public Host Host { get; set; }
		public VirtualMachine VirtualMachine { get; set; }
		public BackupLocation BackedUpToLocation { get; set; }
		public Guid RealmId { get; set; }

		public BackupLocation ReplicationLocation { get; set; }
		public string ReplicationUserId { get; set; }
		public string ReplicationUserName { get; set; }
		
		public BaseOperationRetrospective Clone()
		{
			return new BackupRetrospective
			{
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
