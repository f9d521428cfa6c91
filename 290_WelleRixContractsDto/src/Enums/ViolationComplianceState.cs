namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Violation compliance state. Controls system logic.
	/// </summary>
	public enum ViolationComplianceState
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		Unknown,
		Compliant,
		Warning,
		NonCompliant,
		FullAuditRequired,
		FirstApproval
	}

}
