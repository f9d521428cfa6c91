/*
 * Severity levels for license overview entries; only Success has a set value and a description.
 */
using System.ComponentModel;

namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public enum LicenseOverviewSeverity
    {
        Info,

        Warning,

        Error,

        [Description("success")]
        Success = 4
    }
}
