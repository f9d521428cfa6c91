/*
 * Teamwork restore options with implicit values: Unknown 0, Html 1, TeamsChannel 2.
 */
namespace WelleRix.Contracts.Dto.Enums
{
	public enum Office365TeamworkRestoreType
	{
		Unknown,
		Html,
		TeamsChannel
	}
}
