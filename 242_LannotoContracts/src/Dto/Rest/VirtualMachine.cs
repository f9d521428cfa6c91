/*
 * Status record for one virtual machine. It holds the machine's references and hypervisor details,
 * whether it is configured, and the host it runs on. For both backups and offsite copies it
 * carries the last and next times, result, duration and transfer sizes. Times and results are
 * strings. Durations and sizes are longs that default to zero, so zero cannot be told apart from a
 * value that was never set.
 */
namespace Lannoto.Contracts.Dto.Rest
{
    using System.Runtime.Serialization;

    [DataContract]
    public class VirtualMachine
    {
        #region Members
        [DataMember]
        public string LannotoVirtualMachineRef { get; set; }
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }
        [DataMember]
        public string LannotoHypervisorRef { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string HypervisorType { get; set; }
        [DataMember]
        public bool Configured { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostAddress { get; set; }
        [DataMember]
        public string LastBackupTime { get; set; }
        [DataMember]
        public string NextBackupTime { get; set; }
        [DataMember]
        public string LastBackupResult { get; set; }
        [DataMember]
        public long LastBackupDuration { get; set; }
        [DataMember]
        public string LastOffsiteCopyTime { get; set; }
        [DataMember]
        public string NextOffsiteCopyTime { get; set; }
        [DataMember]
        public string LastOffsiteCopyResult { get; set; }
        [DataMember]
        public long LastOffsiteCopyDuration { get; set; }
        [DataMember]
        public long LastBackupTransferSizeCompressed { get; set; }
        [DataMember]
        public long LastBackupTransferSizeUncompressed { get; set; }
        [DataMember]
        public long TotalBackupSizeCompressed { get; set; }
        /// <summary>
        /// The offsite-copy size fields mirror the backup size fields one for one. Code that reads
        /// one set can read the other by swapping Backup for OffsiteCopy in the names.
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTransferSizeCompressed { get; set; }
        [DataMember]
        public long LastOffsiteCopyTransferSizeUncompressed { get; set; }
        [DataMember]
        public long TotalOffsiteCopySizeCompressed { get; set; }
        #endregion
    }
}
