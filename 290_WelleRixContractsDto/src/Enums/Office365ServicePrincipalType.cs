using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Enum for sharepoint principal types
	/// </summary>
	[Serializable]
	[Flags]
	[DataContract]
	public enum Office365ServicePrincipalType
	{
		/// <summary>
		/// Flags enum; User | Group is 3.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		User = 1,
		[EnumMember]
		Group = 2,
	}
}
