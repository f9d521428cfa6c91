/*
 * Reports one virtual machine's job state, located by cluster, host and VM ids, as two parallel
 * groups: the last backup and the last attempted backup. It only carries these values and computes
 * none of them.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CdpJobBrief
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string LastBackupJobId { get; set; }

        [DataMember]
        public int LastBackupResult { get; set; }
               
        /// <summary>
        /// Times travel as strings, while sizes in both groups are longs whose unit is not fixed
        /// here.
        /// </summary>
        [DataMember]
        public string LastBackupTime { get; set; }

        [DataMember]
        public long TotalBackupSize { get; set; }

        [DataMember]
        public long LastBackupOriginalTransferSize { get; set; }

        [DataMember]
        public long LastBackupProcessedTransferSize { get; set; }

        [DataMember]
        public long LastBackupDuration { get; set; }

        [DataMember]
        public long LastBackupTotalVmSourceSize { get; set; }

        [DataMember]
        public long LastBackupTotalLatestSize { get; set; }        

        [DataMember]
        public string LastAttemptedBackupTime { get; set; }

        [DataMember]
        public long LastAttemptedBackupOriginalTransferSize { get; set; }

        [DataMember]
        public long LastAttemptedBackupProcessedTransferSize { get; set; }

        /// <summary>
        /// LastBackupDuration is a long, but the attempted duration is a string, as is
        /// LastAttemptedBackupTransferSize, so values from the two groups cannot be compared
        /// without parsing.
        /// </summary>
        [DataMember]
        public string LastAttemptedBackupDuration { get; set; }

        [DataMember]
        public long LastAttemptedBackupTotalVmSourceSize { get; set; }

        [DataMember]
        public long LastAttemptedBackupTotalLatestSize { get; set; }        

        /// <summary>
        /// Warnings are flagged only for the last backup; the attempted group carries its result as
        /// text and class strings instead.
        /// </summary>
        [DataMember]
        public bool LastBackupHasWarnings { get; set; }

        [DataMember]
        public string LastAttemptedBackupResultText { get; set; }

        [DataMember]
        public string LastAttemptedBackupResultClass { get; set; }    
               
        [DataMember]
        public string LastAttemptedBackupTransferSize { get; set; }
    }
}
