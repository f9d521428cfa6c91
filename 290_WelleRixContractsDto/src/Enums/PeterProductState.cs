using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Peter product state.
	/// </summary>
	public enum PeterProductState
	{
		/// <summary>
		/// Unknown is pinned at 0; later states follow by position, so CachedToken is 5.
		/// </summary>
		[EnumMember]
		Unknown = 0,
		/// <summary>
		/// Peter product is auto discovering changes
		/// </summary>
		[EnumMember]
		InProgress,
		/// <summary>
		/// We don't know of any issues
		/// </summary>
		[EnumMember]
		OK,
		/// <summary>
		/// We know of some issues
		/// </summary>
		[EnumMember]
		HasIssues,
		/// <summary>
		/// Admin started offboarding
		/// </summary>
		[EnumMember]
		PendingOffboard,
		/// <summary>
		/// DA couldn't discover any changes in a long time and it is using cached information
		/// </summary>
		[EnumMember]
		CachedToken,
	}
}
