/*
 * Identifies one virtual machine listed in a data verification report by cluster, realm and host,
 * with the time of its latest corrupted version.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class AffectedVirtualMachineBrief
    {
        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }

        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "realmId")]
        public string RealmId { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }
        
        /// <summary>
        /// Nullable, so a machine can be listed without a known corrupted-version time, and null is
        /// a valid value here.
        /// </summary>
        [DataMember(Name = "latestCorruptedVersion")]
        public DateTime? LatestCorruptedVersion { get; set; }
    }
}
