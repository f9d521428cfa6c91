using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Stores
{
    /// <summary>
    /// Where data verification of a realm stopped: the next raw data file and offset to check, and
    /// when that point was reached (UTC).
    /// </summary>
    public class DataVerificationResume : ILoggable
    {
        public int RawDataFileId { get; set; }

        public long RawDataFileOffset { get; set; }

        public DateTime LastProcessed { get; set; }

        public DataVerificationResume()
        {
        }

        public DataVerificationResume(int rawDataFileId, long rawDataFileOffset, DateTime lastProcessed)
        {
            RawDataFileId = rawDataFileId;
            RawDataFileOffset = rawDataFileOffset;
            LastProcessed = lastProcessed;
        }

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine($"RawDataFileId = {RawDataFileId}");
            builder.AppendLine($"RawDataFileOffset = {RawDataFileOffset}");
            builder.AppendLine($"LastProcessed = {LastProcessed:o}");
        }
    }
}
