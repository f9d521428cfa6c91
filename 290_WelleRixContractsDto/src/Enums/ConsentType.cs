using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: The available granting methods.
	/// </summary>
	[Serializable()]
	[DataContract]
	public enum ConsentType
	{
		/// <summary>
		/// Values are pinned explicitly, so members can be added without shifting existing numbers.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Mea = 1,
		[EnumMember]
		Dea = 2,
		[EnumMember]
		Adapr = 3,
		[EnumMember]
		MultiTenant = 4
	}
}
