using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Unknown is the default 0, so an unset mode never selects creation or update.
	/// </summary>
	[Serializable]
	[DataContract]
	public enum GrantMode
	{
		/// <summary>
		/// A default value that will prevent tenant creation
		/// </summary>
		[EnumMember]
		Unknown = 0,

		/// <summary>
		/// should mean we create new tenant
		/// </summary>
		[EnumMember]
		FirstTimeGrant = 1,

		/// <summary>
		/// should mean we want to update an existing tenant
		/// </summary>
		[EnumMember]
		ReGrant = 2
	}
}
