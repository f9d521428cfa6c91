/*
 * Serializable maintenance state for agents: an optional routine, the trigger type and per-agent
 * settings keyed by string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Maintenance
{
	[DataContract]
	public class AgentMaintenanceState
	{
		public AgentMaintenanceState()
		{
			// Explicitly null, which is already the default for a reference, so no routine is set
			// at first.
			MaintenanceRoutine = null;
			// Starts with an empty dictionary, so callers can add entries without a null check on
			// new instances.
			BackupAgentMaintenanceSetting = new Dictionary<string, BackupAgentMaintenanceSetting>();
			TriggerType = TriggerType.Manual;
		}

		[DataMember]
		public MaintenanceRoutine MaintenanceRoutine { get; set; }

		[DataMember]
		public TriggerType TriggerType { get; set; }

		[DataMember]
		public Dictionary<string, BackupAgentMaintenanceSetting> BackupAgentMaintenanceSetting { get; set; }
	}
}
