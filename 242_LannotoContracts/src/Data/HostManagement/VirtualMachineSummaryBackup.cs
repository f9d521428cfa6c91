/*
 * Carries only the backup figures for one virtual machine, keyed by cluster, host and the two
 * machine identifiers. It holds the latest backup's job id, result, time and sizes, plus a
 * separate set of last-attempted figures.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Contracts.Data.HostManagement
{
    /// <summary>
    /// Its members share names and types with members of VirtualMachineSummary, but it has no
    /// location, info or schedule members and no constructor, so every member starts null, false or
    /// 0.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class VirtualMachineSummaryBackup
    {
        [System.Runtime.Serialization.DataMember]
        public string ClusterId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string HostId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string VirtualMachineSystemId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string LastBackupJobId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult LastBackupResult { get; set; }

        [System.Runtime.Serialization.DataMember]
        public DateTime? LastBackupTime { get; set; }

        /// <summary>
        /// Int64 sizes and durations stay 0 when unset, just as the nullable times stay null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public Int64 TotalBackupSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastBackupTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool LastBackupIsInterim { get; set; }

        /// <summary>
        /// The LastAttempted members have no job id or result of their own; they sit beside the
        /// LastBackup set rather than replacing it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime? LastAttemptedBackupTime { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupOriginalTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupProcessedTransferSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupDuration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupTotalVmSourceSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Int64 LastAttemptedBackupTotalLatestSize { get; set; }

        [System.Runtime.Serialization.DataMember]
        public bool LastBackupHasWarnings { get; set; }
    }
}
