/*
 * Progress event data that also carries a count of bytes written. The other values pass through to
 * the base constructor.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class ProgressEventArgsFlr : ProgressEventArgs
    {
        public long BytesWritten { get; set; }

        public ProgressEventArgsFlr(JobCodes jobCode, string message, int percentage, int megabytesPerSecond, long bytesWritten, bool abortable = true) : base(jobCode, message, percentage, megabytesPerSecond, abortable)
        {
            BytesWritten = bytesWritten;
        }
    }
}
