/*
 * Three severity levels for error messages, ordered Info 0, Warning 1, Error 2.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum ErrorMessageSeverity
    {
        Info,
        Warning,
        Error
    }
}
