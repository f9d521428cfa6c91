/*
 * Serializable inputs for a backup reset: VM ids and name, host id, type and name, cluster id,
 * base location, an integer reason and a primary flag.
 */
namespace Lannoto.Contracts.Dto
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System.Runtime.Serialization;

    [DataContract]
    public class ResetParametersBrief
    {
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Uses the shared-contracts BackupLocation type. ResetParametersUiBrief adds a
        /// BackupLocationBrief alongside it.
        /// </summary>
        [DataMember]
        public BackupLocation ResetLocationBase { get; set; }

        [DataMember]
        public int ResetBackupReason { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }
    }
}
