/*
 * Ways an error is shown to the user; PageAlert, AttemptReconnect and LogOut take 0 to 2
 * implicitly.
 */
namespace Lannoto.Services.Agent.Worker.Helpers
{
    public enum ErrorDisplayType
    {
        PageAlert,
        AttemptReconnect,
        LogOut,
        // Appended: the controllers name them.
        ModalPopUp = 3,
        NotificationBar = 4,
        Dialog = 5
    }
}
