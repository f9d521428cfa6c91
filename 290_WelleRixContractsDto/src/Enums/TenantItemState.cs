using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: This tells the state of the item – it was discovered or it was protected is it was there during protection
	/// </summary>
	[Serializable, DataContract]
	public enum TenantItemState
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		[EnumMember] Unknown,
		[EnumMember] Exists,
		[EnumMember] NoItem,
		[EnumMember] NotDiscovered
	}
}
