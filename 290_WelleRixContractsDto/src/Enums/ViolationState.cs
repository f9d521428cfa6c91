namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Violation state that can be set by human operator.
	/// </summary>
	public enum ViolationState
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		Unknown,
		InReview,
		Accepted,
		Fixed,
		PendingFix
	}
}
