/*
 * Defines a virtual machine record and a subtype that adds the owning host's cluster, kind and
 * display names, both as data contracts.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.Config.DatabaseMappings
{
    [DataContract]
    [KnownType(typeof(VirtualMachineHostDei))]
    public class VirtualMachineDei
    {
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string LicenseId { get; set; }

        [DataMember]
        public DateTime? LicenseLastUpdateDate { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType VirtualMachineType { get; set; }

        [DataMember]
        public string LastKnowNodeCache { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }

    [DataContract]
    public class VirtualMachineHostDei : VirtualMachineDei
    {
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// Host kind and OS kind are plain ints here, unlike the enum-typed fields on HostDei, so
        /// they carry the raw numeric values.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        
        [DataMember]
        public int HostOperatingSystemType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }
    }
}
