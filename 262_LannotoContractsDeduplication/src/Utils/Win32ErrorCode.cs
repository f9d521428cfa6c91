namespace Lannoto.Contracts.Deduplication.Utils
{
	/// <summary>
	/// Win32 error numbers that callers look for with OperationHelpers.FindWinError.
	/// </summary>
	public static class Win32ErrorCode
	{
		/// <summary>The device is not ready.</summary>
		public const int ERROR_NOT_READY = 21;
	}
}
