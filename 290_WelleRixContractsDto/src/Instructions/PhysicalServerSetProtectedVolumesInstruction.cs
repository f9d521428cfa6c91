/*
 * Wraps a PhysicalServerVolumeDetails object under the SetProtectedVolumes tag. The nested object
 * starts null until the sender assigns it.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerSetProtectedVolumesInstruction: BaseInstruction
    {
        public PhysicalServerSetProtectedVolumesInstruction()
        {
            InstructionType = InstructionType.SetProtectedVolumes;
        }

        [DataMember]
        public PhysicalServerVolumeDetails VolumeDetails { get; set; }
    }
}
