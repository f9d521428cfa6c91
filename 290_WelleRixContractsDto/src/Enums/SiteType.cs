namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: Enum defining Site Types for validation
	/// </summary>
	public enum SiteType
	{
		/// <summary>
		/// Values are implicit by position; Unknown is 0 and Irrelevant is 5.
		/// </summary>
		Unknown,
		Site,
		TeamSite,
		OneDrive,
		Subsite,
		Irrelevant
	}
}
