/*
 * Storage figures for one location, month and year: actual and original size and primary and
 * drive-rotation flags. A helper writes all of them into one log line.
 */
using System.Text;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.History
{
    public class StorageBillingStatistic
    {
        public string LocationId { get; set; }
        public string LocationDescription { get; set; }
        public string BackupLocationPoolId { get; set; }
        public LocationType LocationType { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public long ActualSize { get; set; }
        public long OriginalSize { get; set; }
        public bool IsPrimaryLocation { get; set; }
        public bool IsDriveRotation { get; set; }

        /// <summary>
        /// Appends a single line of space-separated "Name: value" pairs, such as "ActualSize: 100
        /// OriginalSize: 250 IsPrimaryLocation: True". Null strings print as nothing, and the enum
        /// prints through its ToString.
        /// </summary>
        public void AppendToLog(StringBuilder logBuilder)
        {
            logBuilder.AppendLine(
                $"LocationId: {LocationId} " +
                $"LocationDescription: {LocationDescription} " +
                $"BackupLocationPoolId: {BackupLocationPoolId} " +
                $"LocationType: {LocationType} " +
                $"Month: {Month} " +
                $"Year: {Year} " +
                $"ActualSize: {ActualSize} " +
                $"OriginalSize: {OriginalSize} " +
                $"IsPrimaryLocation: {IsPrimaryLocation} " +
                $"IsDriveRotation: {IsDriveRotation}");
        }
    }
}
