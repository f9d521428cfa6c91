using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Each value represent a group of flags.
	/// </summary>
	[Serializable]
	[DataContract]
	[Flags]
	public enum FlagGroupType
	{
		/// <summary>
		/// Values are pinned explicitly from 0 to 5; each names one group of flags.
		/// </summary>
		[EnumMember]
		AccountAdmin = 0,
		[EnumMember]
		VmBackup = 1,
		[EnumMember]
		Office365 = 2,
		[EnumMember]
		EndpointBackup = 3,
		[EnumMember]
		Mpm = 4,
		[EnumMember]
		SupportPortal = 5
	}
}
