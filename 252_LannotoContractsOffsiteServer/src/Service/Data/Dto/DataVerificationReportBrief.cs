/*
 * Reports one entry's data verification state. It covers the backup location scanned, the current
 * and previous job ids, scan start and end times, progress and outcome flags, and the virtual
 * machines found corrupted.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class DataVerificationReportBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "backupLocation")]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember(Name = "neverScanned")]
        public bool NeverScanned { get; set; }

        [DataMember(Name = "currentJobId")]
        public string CurrentJobId { get; set; }

        [DataMember(Name = "previousJobId")]
        public string PreviousJobId { get; set; }

        /// <summary>
        /// Each scan time travels twice, as a preformatted string and as a nullable DateTime. The
        /// two are set separately, and nothing here keeps them in step.
        /// </summary>
        [DataMember(Name = "scanStartDateFormatted")]
        public string ScanStartDateFormatted { get; set; }

        [DataMember(Name = "scanStartDate")]
        public DateTime? ScanStartDate { get; set; }

        [DataMember(Name = "scanEndDateFormatted")]
        public string ScanEndDateFormatted { get; set; }

        [DataMember(Name = "scanEndDate")]
        public DateTime? ScanEndDate { get; set; }

        [DataMember(Name = "corruptionDetected")]
        public bool CorruptionDetected { get; set; }

        /// <summary>
        /// ScanCompleted, ScanInProgress, JobFailed and CorruptionDetected are independent flags,
        /// and the contract does not prevent conflicting combinations.
        /// </summary>
        [DataMember(Name = "scanCompleted")]
        public bool ScanCompleted { get; set; }

        [DataMember(Name = "scanInProgress")]
        public bool ScanInProgress { get; set; }

        /// <summary>
        /// An int with no range check; nothing here keeps it between 0 and 100.
        /// </summary>
        [DataMember(Name = "scanPercentage")]
        public int ScanPercentage { get; set; }

        [DataMember(Name = "jobFailed")]
        public bool JobFailed { get; set; }

        [DataMember(Name = "affectedVirtualMachines")]
        public List<AffectedVirtualMachineBrief> AffectedVirtualMachines { get; set; }
    }
}
