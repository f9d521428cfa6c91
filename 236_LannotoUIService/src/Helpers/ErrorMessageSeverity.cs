namespace Lannoto.UI.Service.Helpers
{
	// Severity of the incoming errors
	public enum ErrorMessageSeverity
	{
		/// <summary>
		/// Declaration order sets the values, so Info is 0 and Error is 2.
		/// </summary>
		Info,
		Warning,
		Error,
	}
}
