namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Values that represent the sites issues
	/// </summary>
	public enum ComplianceState
	{
		/// <summary>
		/// Values are implicit by position; persisted numbers shift if members are reordered or
		/// inserted.
		/// </summary>
		Unknown,
		Compliant,
		Warning,
		NonCompliant,
		NoPolicyAssigned,
		NotChecked,
		PendingCheck,
		/// <summary>
		/// Compliance state that requires issues that where skipped for security reasons to be reconsidered
		/// </summary>
		FullAuditRequired,
		/// <summary>
		/// Compliance state that mimics non-compliant but sets DAOps into force investigation of sharing levels
		/// </summary>
		InvestigationRequired,
		/// <summary>
		/// Value used when running first audits for a new path to be added
		/// </summary>
		NewNoPolicyAssigned,
		/// <summary>
		/// Value to be used for excluding paths from audits
		/// </summary>
		ExcludedFromPolicyAssignment
	}
}
