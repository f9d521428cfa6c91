using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Provides different Office365 group types.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum Office365GroupType
	{
		/// <summary>
		/// Values are pinned explicitly from 0 to 5.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		CommunicationSite = 1,
		[EnumMember]
		Group = 2,
		[EnumMember]
		Team = 3,
		[EnumMember]
		Planner = 4,
		[EnumMember]
		EntraId = 5
	}
}
