/*
 * Names the five timeout sets held by ControlConnectionDetails, Short through Custom, for use in
 * data contracts.
 */
using System.Runtime.Serialization;

namespace Lannoto.Obs.SharedContracts.Service.Data.Connection
{
	[DataContract]
	public enum ServiceTimeoutType
	{
		[EnumMember]
		Short,
		[EnumMember]
		Medium,
		[EnumMember]
		Long,
		[EnumMember]
		Infinite,
		[EnumMember]
		Custom,
	}
}
