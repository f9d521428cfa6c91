namespace Lannoto.Base.Errors
{
	using System.ComponentModel;
	using Lannoto.Base.Resources;

	/// <summary>
	/// Turns a Win32 error into one line that starts with its number, for example
	/// "[WindowsError 183] Cannot create a file when that file already exists", so callers can
	/// match on the prefix.
	/// </summary>
	public static class Win32Error
	{
		public static string NormalizeException(Win32Exception exception)
		{
			return "[" + CommonStrings.WindowsError + " " + exception.NativeErrorCode + "] " + exception.Message;
		}
	}
}
