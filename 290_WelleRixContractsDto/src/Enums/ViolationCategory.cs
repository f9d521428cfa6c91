/*
 * Violation categories: Unknown 0, Internal 1, External 2, SiteConfiguration 4, GroupSharing 8.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum ViolationCategory
	{
		Unknown,
		Internal,
		External,
		SiteConfiguration = 4,
		GroupSharing = 8
	}
}
