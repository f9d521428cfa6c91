/*
 * Serializable maintenance mode description: status, operation type, an exclusive flag, allowed
 * operations and sub-operations, and trigger type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Maintenance
{
	[DataContract]
	public class MaintenanceModeState
	{
		/// <summary>
		/// Exclusive stays false and TriggerType stays at its enum zero value, since neither is set
		/// here.
		/// </summary>
		public MaintenanceModeState()
		{
			MaintenanceStatus = MaintenanceStatus.Idle;
			JobOperationType = JobOperationType.Unknown;
			// Both allowed lists start empty, so a new state allows no operation until entries are
			// added.
			AllowedOperations = new List<JobOperationType>();
			AllowedSubOperations = new List<JobSubOperationType>();
		}

		[DataMember]
		public MaintenanceStatus MaintenanceStatus { get; set; }

		[DataMember]
		public JobOperationType JobOperationType { get; set; }

		[DataMember]
		public bool Exclusive { get; set; }

		[DataMember]
		public List<JobOperationType> AllowedOperations { get; set; }

		[DataMember]
		public List<JobSubOperationType> AllowedSubOperations { get; set; }

		[DataMember]
		public TriggerType TriggerType { get; set; }
	}
}
