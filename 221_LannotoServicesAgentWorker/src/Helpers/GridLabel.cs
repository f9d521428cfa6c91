/*
 * CSS label class names for job result badges; JobUnknown and JobInfo share one class, so they
 * render alike.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public static class GridLabel
    {
        public const string JobSuccess = "label-success";
        public const string JobError = "label-danger";
        public const string JobWarning = "label-warning";
        public const string JobUnknown = "label-primary";
        public const string JobInfo = "label-primary";
    }
}
