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
		/// <summary>
		/// Values are pinned explicitly from 0 to 4.
		/// </summary>
		Unknown = 0,
		NotBackedUp = 1,
		Failed = 2,
		Successful = 3,
		WithWarnings = 4
	}
}
