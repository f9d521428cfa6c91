/*
 * Ranks message severity in order, from Info at zero up to Error.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public enum ErrorMessageSeverity
    {
        Info,

        Warning,

        Error
    }
}
