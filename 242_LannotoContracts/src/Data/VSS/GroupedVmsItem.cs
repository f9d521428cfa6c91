/*
 * Data contract holding a list of grouped VM details under one timestamp for the whole group; the
 * list starts null unless set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS
{
	[DataContract]
	public class GroupedVmsItem
	{
		[DataMember] public List<GroupedVmDetail> GroupedVmDetails { get; set; }

		[DataMember] public DateTime Timestamp { get; set; }
	}
}
