/*
 * Text colour classes keyed by job outcome; Unknown gets a gray class, not the primary one Info
 * uses.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class JobTextClass
    {
        public const string Error = "text-danger";

        public const string Info = "text-primary";

        public const string Warning = "text-warning";

        public const string Success = "text-success";

        public const string Unknown = "text-dark-gray";
    }
}
