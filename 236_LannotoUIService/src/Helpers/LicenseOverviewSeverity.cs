/*
 * License overview severities; Success is set to 4, so values are 0, 1, 2, 4.
 */
namespace Lannoto.UI.Service.Helpers
{
	public enum LicenseOverviewSeverity
	{
		Info,
		Warning,
		Error,
        Success = 4
	}
}
