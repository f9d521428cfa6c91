/*
 * Carries a PhysicalServerOperationHistoryFilter under the OperationHistory tag. Unlike
 * OperationHistoryInstruction, this class sets the tag in its constructor.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerOperationHistoryInstruction: BaseInstruction
    {
        public PhysicalServerOperationHistoryInstruction()
        {
            InstructionType = InstructionType.OperationHistory;
        }

        [DataMember]
        public PhysicalServerOperationHistoryFilter OperationHistoryFilter { get; set; }
    }
}
