/*
 * Extends VirtualMachineIdentifier with a display name and a flag that allows the machine to be
 * assigned to more than one location.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineAssignment : VirtualMachineIdentifier
    {
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public bool AssignToMultipleLocations { get; set; }
    }
}
