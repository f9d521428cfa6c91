namespace WelleRix.Contracts.Dto.Enums
{
	/// <summary>
	/// Description: The available SharePoint and OD4B siteCollection external sharing levels
	/// </summary>
	public enum ExternalSharingState
	{
		Unknown,
		Organization,
		ExistingGuests,
		NewAndExistingGuests,
		Anyone
	}
}
