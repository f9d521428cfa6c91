/*
 * Flags enum of backup outcomes for a tenant item, serialized through data contracts.
 */
using System;
using System.Runtime.Serialization;
namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Represents Tenant Item Status.
	/// </summary>
	[Serializable, DataContract]
	[Flags]
	public enum TenantItemStatus
	{
		[EnumMember]
		Unknown = 0,
		[EnumMember]
		NotBackedUp = 1,
		[EnumMember]
		Failed = 2,
		/// <summary>
		/// As a bit pattern, 3 equals NotBackedUp | Failed, so HasFlag(Failed) returns true for
		/// Successful.
		/// </summary>
		[EnumMember]
		Successful = 3,
		[EnumMember]
		WithWarnings = 4
	}
}
