/*
 * Holds CSS text-colour class names per severity, the same strings ErrorNotificationMapper returns
 * as literals from its text-class mappers.
 */
namespace Lannoto.Providers.OffsiteServer.CmcLink.Helpers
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
