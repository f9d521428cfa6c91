/*
 * CSS class pairs naming an icon and a background colour for each job state; JobUnknown and
 * JobInfo share the same classes.
 */
namespace Lannoto.Providers.OffsiteServer.CmcLink.Helpers
{
    public static class GridIcon
    {
        public const string JobSuccess = "fa-check bg-success";
        public const string JobError = "fa-warning bg-danger";
        public const string JobWarning = "fa-warning bg-warning";
        public const string JobUnknown = "fa-warning bg-primary";
        public const string JobInfo = "fa-warning bg-primary";
    }
}
