/*
 * Teamwork restore permission choices, serialized as a data contract: Unknown 0, Inherited 1,
 * AdminOnly 2.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	[Serializable]
	[DataContract]
	public enum TeamworkRestorePermissionType
	{
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		Inherited,
		[EnumMember]
		AdminOnly
	}
}
