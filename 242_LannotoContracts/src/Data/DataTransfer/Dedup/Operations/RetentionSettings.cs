/*
 * Retention policy settings: how long CDP data is kept, how many days of backups are kept, and an
 * archive schedule. BackupDaysToKeep, CdpHoursToKeep and Archive.Weekly reject negative values.
 * CdpDurationToKeep is the stored and serialized value, while CdpHoursToKeep reads and writes it
 * in whole hours. RetentionDaysToKeep maps a BackupDaysToKeep of 0 to a fixed maximum, and LogTo
 * writes the settings followed by the archive's own lines.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {

    [DataContract]
    public class RetentionSettings : PolicySettings, ILoggable {
        private int _cdpHoursToKeep;
        private int _backupDaysToKeep;
        private const int _maxDays =99999;

        [DataMember]
        public TimeSpan CdpDurationToKeep;

        public int CdpHoursToKeep {
            get {
                // The getter truncates toward zero, so a duration of 90 minutes reads back as 1
                // hour.
                return (int)CdpDurationToKeep.TotalHours;
            }
            set {
                if (value < 0 || value > TimeSpan.MaxValue.TotalHours) {
                    throw new ArgumentOutOfRangeException(nameof(value), "Value must be 0, positive, and within TimeSpan.MaxValue.");
                }
                // The setter only writes whole hours, but a CdpDurationToKeep assigned directly
                // may hold fractions of an hour.
                CdpDurationToKeep = TimeSpan.FromHours(value);
                _cdpHoursToKeep = value;
            }
        }

        [DataMember]
        public int BackupDaysToKeep {
            get {
                return _backupDaysToKeep;
            }
            set {
                if (value < 0) {
                    throw new ArgumentOutOfRangeException(nameof(value), "Value must be 0 or positive.");
                }
                _backupDaysToKeep = value;
            }
        }

        public int RetentionDaysToKeep {
            get {
                // A value of 0 days is reported as 99999. For example, BackupDaysToKeep 0 gives
                // 99999 and 30 gives 30.
                if (_backupDaysToKeep != 0) {
                    return _backupDaysToKeep;
                }
                return _maxDays;
            }
        }

        [DataMember]
        public Archive Archive { get; set; }

        public void LogTo(StringBuilder builder) {
            builder.AppendLine($"\t{nameof(CdpHoursToKeep)}:    {CdpHoursToKeep}");
            builder.AppendLine($"\t{nameof(BackupDaysToKeep)}:  {BackupDaysToKeep}");
            builder.AppendLine($"\t{nameof(RetentionDaysToKeep)}:  {RetentionDaysToKeep}");
            builder.AppendLine($"\tArchiveDetails:");
            // Archive is a struct, so it always has a value here and logs zeros when it was never
            // set.
            Archive.LogTo(builder);
        }
    }

    [DataContract]
    public struct Archive : ILoggable {
        /// <summary>
        /// Weekly is the only archive count with a range check, and 0 is accepted.
        /// </summary>
        private int _weekly;
        [DataMember]
        public ArchiveType ArchiveType { get; set; }

        [DataMember]
        public int Weekly {
            get {
                return _weekly;
            }
            set {
                if (value < 0) {
                    throw new ArgumentOutOfRangeException(nameof(value), "Value must be positive.");
                }
                _weekly = value;
            }
        }

        [DataMember]
        public int Monthly { get; set; }

        [DataMember]
        public int Yearly { get; set; }

        public void LogTo(StringBuilder builder) {
            builder.AppendLine($"\t\t{nameof(ArchiveType)}:     {ArchiveType}");
            builder.AppendLine($"\t\t{nameof(Weekly)}:          {Weekly}");
            builder.AppendLine($"\t\t{nameof(Monthly)}:         {Monthly}");
            builder.AppendLine($"\t\t{nameof(Yearly)}:          {Yearly}");
        }
    }
}
