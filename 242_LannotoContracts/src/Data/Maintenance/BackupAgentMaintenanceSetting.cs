/*
 * Serializable maintenance progress for one backup agent: start time, job completion flags, status
 * timestamps and current status.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Maintenance
{
	[DataContract]
	public class BackupAgentMaintenanceSetting
	{
		public BackupAgentMaintenanceSetting()
		{
			// Starts empty and with the Idle status; the serializer bypasses this for deserialized
			// objects.
			JobCompletionPairs = new Dictionary<string, bool>();
			MaintenanceStatus = MaintenanceStatus.Idle;
		}

		[DataMember]
		public DateTime? StartTime { get; set; }

		[DataMember]
		public Dictionary<string, bool> JobCompletionPairs { get; set; }

		/// <summary>
		/// LastStatusChange and LastSuccessfulStatusCheck are not nullable, so they read
		/// DateTime.MinValue until they are set.
		/// </summary>
		[DataMember]
		public DateTime LastStatusChange { get; set; }


		[DataMember]
		public DateTime LastSuccessfulStatusCheck { get; set; }


		[DataMember]
		public MaintenanceStatus MaintenanceStatus { get; set; }
	}
}
