/*
 * Wraps a PhysicalServerOffsiteSettings object under the TestAosConnection tag. That object is the
 * only data beyond the tag and the inherited salt.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerTestAosConnectionInstruction: BaseInstruction
    {
        public PhysicalServerTestAosConnectionInstruction()
        {
            InstructionType = InstructionType.TestAosConnection;
        }

        [DataMember]
        public PhysicalServerOffsiteSettings OffsiteSettings { get; set; }
    }
}
