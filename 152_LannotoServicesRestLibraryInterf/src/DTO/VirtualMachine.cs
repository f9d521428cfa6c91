/*
 * Describes one virtual machine together with its latest backup and offsite copy as a data
 * contract for the serializer, with no behavior of its own. Times are carried as strings, so their
 * format is whatever the code filling them chooses, while durations and sizes are 64-bit numbers.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.DTO
{
    [DataContract]
    public class VirtualMachine
    {
        [DataMember]
        public string LannotoVirtualMachineRef { set; get; }
        [DataMember]
        public string HypervisorVirtualMachineUuid { set; get; }
        [DataMember]
        public string LannotoHypervisorRef { set; get; }
        [DataMember]
        public string VirtualMachineName { set; get; }
        [DataMember]
        public string HypervisorType { set; get; }
        [DataMember]
        public bool Configured { set; get; }
        [DataMember]
        public string HostName { set; get; }
        [DataMember]
        public string HostAddress { set; get; }
        /// <summary>
        /// Kept as text rather than a date type, so the serializer passes it through without
        /// parsing it.
        /// </summary>
        [DataMember]
        public string LastBackupTime { set; get; }
        [DataMember]
        public string NextBackupTime { set; get; }
        [DataMember]
        public string LastBackupResult { set; get; }
        [DataMember]
        public long LastBackupDuration { set; get; }
        [DataMember]
        public string LastOffsiteCopyTime { set; get; }
        [DataMember]
        public string NextOffsiteCopyTime { set; get; }
        [DataMember]
        public string LastOffsiteCopyResult { set; get; }
        [DataMember]
        public long LastOffsiteCopyDuration { set; get; }
        /// <summary>
        /// The last backup transfer is reported both compressed and uncompressed, but only the
        /// compressed figure has a total counterpart.
        /// </summary>
        [DataMember]
        public long LastBackupTransferSizeCompressed { set; get; }
        [DataMember]
        public long LastBackupTransferSizeUncompressed { set; get; }
        [DataMember]
        public long TotalBackupSizeCompressed { set; get; }
        /// <summary>
        /// These offsite copy sizes follow the same order as the backup size fields above.
        /// </summary>
        [DataMember]
        public long LastOffsiteCopyTransferSizeCompressed { set; get; }
        [DataMember]
        public long LastOffsiteCopyTransferSizeUncompressed { set; get; }
        [DataMember]
        public long TotalOffsiteCopySizeCompressed { set; get; }
    }
}
