namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Represents the possible results of a operation
	/// </summary>
	public enum PeterOperationResult
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		Unknown,
		Success,
		Warnings,
		Failed
	}
}
