/*
 * Startup settings as a data contract: a VDDK version split into major and minor integers, and the
 * list of host operating system types.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Config
{
    [DataContract]
    public class OffsiteServerStartupConfiguration
    {
        [DataMember]
        public int VddkMajor { get; set; }

        [DataMember]
        public int VddkMinor { get; set; }

        [DataMember]
        public List<Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType> HostOsTypes { get; set; }
    }
}
