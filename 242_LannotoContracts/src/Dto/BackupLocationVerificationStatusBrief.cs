/*
 * Describes the state of a verification scan on one backup location: the current and previous job
 * ids, start and end times, progress, outcome flags, and the virtual machines found affected.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class BackupLocationVerificationStatusBrief
    {
        [DataMember]
        public string CurrentJobId { get; set; }
        [DataMember]
        public string PreviousJobId { get; set; }
        [DataMember]
        public string BackupLocationId { get; set; }
        /// <summary>
        /// Each time appears both formatted and raw, and both are strings, so no conversion happens
        /// in this type.
        /// </summary>
        [DataMember]
        public string ScanStartDateFormatted { get; set; }
        [DataMember]
        public string ScanStartDate { get; set; }
        [DataMember]
        public string ScanEndDateFormatted { get; set; }
        [DataMember]
        public string ScanEndDate { get; set; }
        [DataMember]
        public bool CorruptionDetected { get; set; }
        [DataMember]
        public bool ScanCompleted { get; set; }
        [DataMember]
        public bool ScanInProgress { get; set; }
        /// <summary>
        /// A plain int with no clamping; this type does not enforce a 0 to 100 range.
        /// </summary>
        [DataMember]
        public int ScanPercentage { get; set; }
        [DataMember]
        public bool JobFailed { get; set; }
        /// <summary>
        /// No constructor creates this list, so it is null unless assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<AffectedVirtualMachineBrief> AffectedVirtualMachines { get; set; }
    }
}
