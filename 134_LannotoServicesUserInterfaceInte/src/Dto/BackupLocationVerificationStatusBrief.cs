/*
 * Reports the state of a verification scan of a backup location. It holds the current and previous
 * job IDs, the start and end times (each kept as two strings), progress and completion flags,
 * whether corruption was found, and the affected virtual machines.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public class BackupLocationVerificationStatusBrief
    {
        [DataMember]
        public string CurrentJobId { get; set; }

        [DataMember]
        public string PreviousJobId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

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

        [DataMember]
        public int ScanPercentage { get; set; }

        [DataMember]
        public bool JobFailed { get; set; }

        /// <summary>
        /// Null until assigned because there is no initializer, so readers should check it before
        /// iterating.
        /// </summary>
        [DataMember]
        public List<AffectedVirtualMachineBrief> AffectedVirtualMachines { get; set; }
    }
}
