/*
 * Pairs one virtual machine identifier with its offsite backup locations and their statuses; the
 * list has no initializer, so it is null until set.
 */
using WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [DataContract]
    [System.Serializable]
    public class VmOffsiteCopyLocationsWithStatusResponseBrief
    {

        [DataMember]
        public VirtualMachineIdentifier VirtualMachineIdentifier { get; set; }

        [DataMember]
        public List<OffsiteBackupLocationWithStatus> OffsiteBackupLocationsWithStatus { get; set; }
    }
}
