using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: An enum describing operation state
	/// </summary>
	public enum PeterOperationState
	{
		/// <summary>
		/// Unknown is the default 0; the others follow in lifecycle order.
		/// </summary>
		[EnumMember]
		Unknown,
		/// <summary>
		/// When an operation has just started;
		/// </summary>
		[EnumMember]
		Started,
		/// <summary>
		/// When an operation is still in progress;
		/// </summary>
		[EnumMember]
		InProgress,
		/// <summary>
		/// When an operation is done;
		/// </summary>
		[EnumMember]
		Finished
	}
}
