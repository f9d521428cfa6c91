/*
 * Event arguments for upload progress, with total and uploaded byte counts, a percentage and an
 * activity text, all copied from the constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ErrorReport
{
    [DataContract]
    public class UploadProgressEventArgs : EventArgs
    {
        [DataMember]
        public long TotalBytes { get; set; }

        [DataMember]
        public long BytesUploaded { get; set; }

        [DataMember]
        public int ProgressPercentage { get; set; }

        [DataMember]
        public string Activity { get; set; }

        /// <summary>
        /// The percentage is stored as passed and is never derived from the byte counts; for
        /// example, 500 of 2000 bytes does not set 25 on its own.
        /// </summary>
        public UploadProgressEventArgs(long totalBytes, long bytesUploaded, int progressPercentage, string activity)
        {
            TotalBytes = totalBytes;
            BytesUploaded = bytesUploaded;
            ProgressPercentage = progressPercentage;
            this.Activity = activity;
        }
    }
}
