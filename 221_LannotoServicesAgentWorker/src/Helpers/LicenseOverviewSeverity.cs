/*
 * License overview severities; Success is set to 4, so value 3 has no name.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum LicenseOverviewSeverity
    {
        Info,
        Warning,
        Error,
        Success = 4
    }
}
