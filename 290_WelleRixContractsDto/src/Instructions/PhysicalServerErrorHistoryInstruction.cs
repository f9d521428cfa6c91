/*
 * Carries a PhysicalServerOperationHistoryFilter under the ErrorHistory tag.
 * PhysicalServerOperationHistoryInstruction sends the same filter type under the OperationHistory
 * tag.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerErrorHistoryInstruction: BaseInstruction
    {
        public PhysicalServerErrorHistoryInstruction()
        { 
            InstructionType = InstructionType.ErrorHistory;
        }

        [DataMember]
        public PhysicalServerOperationHistoryFilter OperationHistoryFilter { get; set; }
    }
}
