/*
 * Tracker result codes: Ok is zero, BufferIsNull and Eof are positive, and the remaining codes are
 * negative.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Cbt
{
	public enum VssTrackerErrorCode
	{
		Ok = 0,

		BufferIsNull = 1,

		Eof = 2,

		BufferTooSmall = -1,

		InvalidParameters = -2,

		FileNotFound = -3,

		EvalExpired = -1000
	}
}
