/*
 * Data-contract enum of task priorities: Unknown takes the default value 0, then Urgent through
 * Low are 1 to 4.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	[Serializable]
	[DataContract]
	public enum TaskPriority
	{
		[EnumMember]
		Unknown,

		[EnumMember]
		Urgent,

		[EnumMember]
		Important,

		[EnumMember]
		Medium,

		[EnumMember]
		Low
	}
}
