namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Actions for a violation to be remediated
	/// </summary>
	public enum RequestedAction
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		Unknown,
		Remediated,
		Approved,
		RemediationRequested,
		ApprovalRequested
	}
}
