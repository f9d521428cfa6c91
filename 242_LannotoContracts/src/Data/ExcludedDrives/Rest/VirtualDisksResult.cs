/*
 * Serializable result that pairs a virtual machine id with the paths of its virtual disks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.ExcludedDrives.Rest
{
    [DataContract]
    public class VirtualDisksResult
    {

        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public List<string> VirtualDiskPaths { get; set; }
    }
}
