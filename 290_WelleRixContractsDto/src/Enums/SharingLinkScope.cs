namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: The available SharePoint and OD4B sharing link types
	/// </summary>
	public enum SharingLinkScope
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0, the default.
		/// </summary>
		Unknown,
		Organization,
		Users,
		Anonymous,
		ExistingAccess
	}
}
