/*
 * Describes one upcoming event for display, with its start as a DateTime plus two string forms,
 * and the names of the machines involved.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
	[DataContractAttribute]
	public class UpcomingEventBrief
	{
		[DataMemberAttribute]
		public DateTime EventStart { get; set; }
		[DataMemberAttribute]
		public string EventStartString { get; set; }
		[DataMemberAttribute]
		public string EventStartHumanize { get; set; }
		[DataMemberAttribute]
		public string EventOperation { get; set; }
		[DataMemberAttribute]
		public string EventSummary { get; set; }
		[DataMemberAttribute]
		public bool Highlighted { get; set; }
		[DataMemberAttribute]
		public List<string> VirtualMachineNames { get; set; }

		/// <summary>
		/// Starts the name list empty so names can be appended directly.
		/// </summary>
		public UpcomingEventBrief()
		{
			VirtualMachineNames = new List<string>();
		}
	}
}
