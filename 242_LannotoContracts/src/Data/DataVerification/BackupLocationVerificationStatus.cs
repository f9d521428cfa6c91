/*
 * Serializable status of a verification scan on one backup location. It holds the location's
 * identity and type, the current and previous job ids, flags for detected corruption and scan
 * completion, progress, and the start and end times. Each time has a separate zone string and
 * offset beside it, and the record also lists the affected virtual machines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.DataVerification
{
    [DataContract]
    public class BackupLocationVerificationStatus
    {
        [DataMember]
        public string BackupLocationId { get; set; }
        [DataMember]
        public string BackupLocationDescription { get; set; }
        [DataMember]
        public LocationType BackupLocationType { get; set; }
        [DataMember]
        public string CurrentJobId { get; set; }
        [DataMember]
        public string PreviousJobId { get; set; }
        [DataMember]
        public bool CorruptionDetected { get; set; }
        [DataMember]
        public bool ScanCompleted { get; set; }
        /// <summary>
        /// Nullable, so a missing percentage stays distinct from zero.
        /// </summary>
        [DataMember]
        public int? ScanPercentage { get; set; }
        /// <summary>
        /// Each nullable date has a zone string and an integer offset beside it, and they stay null
        /// while the matching time is unknown.
        /// </summary>
        [DataMember]
        public DateTime? ScanStartDate { get; set; }
        [DataMember]
        public string ScanStartDateTz { get; set; }
        [DataMember]
        public int? ScanStartDateOffset { get; set; }
        [DataMember]
        public DateTime? ScanEndDate { get; set; }
        [DataMember]
        public string ScanEndDateTz { get; set; }
        [DataMember]
        public int? ScanEndDateOffset { get; set; }
        /// <summary>
        /// Has no initializer, so it is null unless a caller or deserialization sets it.
        /// </summary>
        [DataMember]
        public List<AffectedVirtualMachine> AffectedVirtualMachines { get; set; }
    }
}
