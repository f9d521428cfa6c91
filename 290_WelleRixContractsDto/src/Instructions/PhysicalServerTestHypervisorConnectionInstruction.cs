/*
 * Wraps a PhysicalServerHostDetails object under the TestHypervisorConnection tag. The host
 * details are the only data beyond the tag and the inherited salt.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerTestHypervisorConnectionInstruction: BaseInstruction
    {
        public PhysicalServerTestHypervisorConnectionInstruction()
        {
            InstructionType = InstructionType.TestHypervisorConnection;
        }

        [DataMember]
        public PhysicalServerHostDetails HostDetails { get; set; }
    }
}
