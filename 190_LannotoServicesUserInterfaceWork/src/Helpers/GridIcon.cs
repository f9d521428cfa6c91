/*
 * Font icon and background colour class pairs that mark a job's result in a grid row.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class GridIcon
    {
        public const string JobSuccess = "fa-check bg-success";
        public const string JobError = "fa-warning bg-danger";
        public const string JobWarning = "fa-warning bg-warning";
        /// <summary>
        /// Unknown and Info hold the same string, so the two results look identical.
        /// </summary>
        public const string JobUnknown = "fa-warning bg-primary";
        public const string JobInfo = "fa-warning bg-primary";
    }
}
