/*
 * Data-contract enum of task progress: Unknown is the default 0, then NotStarted, InProgress and
 * Completed are 1 to 3.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	[Serializable]
	[DataContract]
	public enum TaskProgress
	{
		[EnumMember]
		Unknown,

		[EnumMember]
		NotStarted,

		[EnumMember]
		InProgress,

		[EnumMember]
		Completed

	}
}
