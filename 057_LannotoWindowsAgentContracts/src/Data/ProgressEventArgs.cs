/*
 * Event data for job progress: percentage, throughput in megabytes per second, a message, the job
 * code and whether the job can be aborted.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    public class ProgressEventArgs : EventArgs
    {
        public bool Abortable { get; set; }

        public int Percentage { get; set; }
        public int MegabytesPerSecond { get; }

        public string JobCode { get; }
        public string Message { get; }

        public ProgressEventArgs(JobCodes jobCode, string message, int percentage, int megabytesPerSecond, bool abortable = true)
        {
            Message = message;
            Abortable = abortable;
            Percentage = percentage;
            // The job code is stored as its enum name string.
            JobCode = jobCode.ToString();
            MegabytesPerSecond = megabytesPerSecond;
        }
    }
}
