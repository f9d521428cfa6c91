/*
 * Wraps a PhysicalServerRetrieveBackedUpVolumesDetails object under the RetrieveBackedUpVolumes
 * tag. The data member is named BackedUpVolumeDetails, and data-contract serialization writes that
 * property name.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveBackedUpVolumesInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveBackedUpVolumesInstruction()
        {
            InstructionType = InstructionType.RetrieveBackedUpVolumes;
        }

        [DataMember]
        public PhysicalServerRetrieveBackedUpVolumesDetails BackedUpVolumeDetails { get; set; }
    }
}
