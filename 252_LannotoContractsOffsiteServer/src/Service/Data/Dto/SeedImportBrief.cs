/*
 * Lists the VMs to import from a seed backup location, with that location and the customer id,
 * under camelCase keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class SeedImportBrief
    {
        [DataMember(Name = "virtualMachines")]
        public List<VirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember(Name = "seedBackupLocation")]
        public BackupLocationBrief SeedBackupLocation { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }
    }
}
