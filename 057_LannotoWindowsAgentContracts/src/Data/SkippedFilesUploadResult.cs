/*
 * Outcome of a skipped-files upload; the default value, zero, is Failed.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	public enum SkippedFilesUploadResult
	{
		Failed = 0,
		Success = 1,
		ChecksumMismatch = 2,
		Skipped = 3
	}
}
