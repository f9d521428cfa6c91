/*
 * Lists the three ways an error can be surfaced to the user.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public enum ErrorDisplayType
    {
        PageAlert,

        AttemptReconnect,

        LogOut
    }
}
