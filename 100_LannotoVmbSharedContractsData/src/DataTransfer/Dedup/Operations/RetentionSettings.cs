/*
 * Retention policy with three parts. The CDP duration is stored as a TimeSpan and also exposed as
 * whole hours. The count of backup days cannot be negative, and zero maps to a 99999-day limit.
 * Archive holds the archive counts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class RetentionSettings : PolicySettings
    {
        [DataMember]
        public TimeSpan CdpDurationToKeep;

        /// <summary>
        /// Not serialized. Reading truncates, so a duration of 90 minutes reads as 1, and writing
        /// replaces the TimeSpan with whole hours.
        /// </summary>
        public int CdpHoursToKeep
        {
            get => (int) CdpDurationToKeep.TotalHours;
            set
            {
                if (value < 0 || value > TimeSpan.MaxValue.TotalHours)
                    throw new ArgumentOutOfRangeException(nameof(value),
                        "Value must be 0, positive, and within TimeSpan.MaxValue.");
                CdpDurationToKeep = TimeSpan.FromHours(value);
            }
        }

        private int _backupDaysToKeep;

        [DataMember]
        public int BackupDaysToKeep
        {
            get => _backupDaysToKeep;
            set
            {
                if(value < 0)
                    throw new ArgumentOutOfRangeException(nameof(BackupDaysToKeep), "Value must be 0 or positive.");
                _backupDaysToKeep = value;
            }
        }

        private const int _maxDays = 99999;
        /// <summary>
        /// Zero in BackupDaysToKeep yields 99999 here, and any other value passes through; for
        /// example, 30 gives 30.
        /// </summary>
        public int RetentionDaysToKeep => (_backupDaysToKeep == 0 ? _maxDays : _backupDaysToKeep);
        
        [DataMember]
        public Archive Archive { get; set; }

        public override void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(CdpDurationToKeep)] = CdpDurationToKeep;
            props[nameof(BackupDaysToKeep)] = BackupDaysToKeep;
            props[nameof(Archive)] = Archive;
        }
    }
}
