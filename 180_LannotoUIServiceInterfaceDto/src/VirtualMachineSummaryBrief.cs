/*
 * Defines a data contract that carries a virtual machine's backup and offsite-copy summary as text
 * fields, plus a configured flag and nested settings and schedule briefs.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
{
    /// <summary>
    /// Under [DataContract], only members marked [DataMember] are serialized; whether inherited
    /// VirtualMachineBrief members travel depends on how that base type is marked.
    /// </summary>
    [DataContract]
    public class VirtualMachineSummaryBrief : VirtualMachineBrief
    {
        /// <summary>
        /// Times, sizes and durations here are all strings, so the contract carries no date or
        /// numeric values for them.
        /// </summary>
        [DataMember]
        public string LastBackupResultIcon { get; set; }

        [DataMember]
        public string LastBackupResultText { get; set; }
        
        [DataMember]
        public string LastBackupTime { get; set; }

        [DataMember]
        public string LastBackupLocation { get; set; }
        
        [DataMember]
        public string NextBackupTime { get; set; }
        
        [DataMember]
        public string BackupSchedule { get; set; }
        
        [DataMember]
        public string TotalBackupSize { get; set; }
        
        [DataMember]
        public string LastBackupTransferSize { get; set; }
        
        [DataMember]
        public string LastBackupDuration { get; set; }

        [DataMember]
        public string LastBackupInfo { get; set; }

        /// <summary>
        /// The offsite-copy group repeats the backup group field for field, except that it has no
        /// schedule string.
        /// </summary>
        [DataMember]
        public string LastOffsiteCopyResultIcon { get; set; }

        [DataMember]
        public string LastOffsiteCopyResultText { get; set; }
        
        [DataMember]
        public string LastOffsiteCopyTime { get; set; }

        [DataMember]
        public string LastOffsiteCopyLocation { get; set; }
        
        [DataMember]
        public string NextOffsiteCopyTime { get; set; }
        
        [DataMember]
        public string TotalOffsiteCopySize { get; set; }
        
        [DataMember]
        public string LastOffsiteCopyTransferSize { get; set; }
        
        [DataMember]
        public string LastOffsiteCopyDuration { get; set; }

        [DataMember]
        public string LastOffsiteCopyInfo { get; set; }

        /// <summary>
        /// As a non-nullable bool, this reads as false when the serialized data leaves it unset.
        /// </summary>
        [DataMember]
        public bool Configured { get; set; }

        [DataMember]
        public BackupSettingsBrief BackupSettingsBrief { get; set; }

        /// <summary>
        /// Holds one BackupScheduleBrief object, not a collection, alongside the BackupSchedule
        /// string.
        /// </summary>
        [DataMember]
        public BackupScheduleBrief BackupScheduleBriefs { get; set; }
    }
}
