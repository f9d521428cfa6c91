/*
 * Serializable maintenance state of a backup agent: its status, the maintenance operation type and
 * the operations and sub-operations still allowed.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Maintenance
{
	[DataContract]
	public class BackupAgentMaintenanceState
	{
		public BackupAgentMaintenanceState()
		{
			// A new instance starts as Idle with an Unknown operation and empty allowed lists, so
			// no operation is allowed until a caller adds entries.
			MaintenanceJobType = JobOperationType.Unknown;
			AllowedOperations = new List<JobOperationType>();
			AllowedSubOperations = new List<JobSubOperationType>();
			MaintenanceStatus = MaintenanceStatus.Idle;
		}

		[DataMember]
		public MaintenanceStatus MaintenanceStatus { get; set; }

		[DataMember]
		public JobOperationType MaintenanceJobType { get; set; }

		/// <summary>
		/// The lists are created by the constructor, but a deserialized payload can still set them
		/// to null.
		/// </summary>
		[DataMember]
		public List<JobOperationType> AllowedOperations { get; set; }

		[DataMember]
		public List<JobSubOperationType> AllowedSubOperations { get; set; }
	}
}
