/*
 * Values that select how an error is shown in the UI.
 */
namespace Lannoto.UI.Service.Helpers
{
	public enum ErrorDisplayType
	{
		PageAlert,
		AttemptReconnect,
		LogOut
	}
}
