/*
 * Label colour classes for job results; Unknown and Info both map to label-primary, so they render
 * alike.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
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
