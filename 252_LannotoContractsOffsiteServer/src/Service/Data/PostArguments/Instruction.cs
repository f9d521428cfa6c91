/*
 * Typed request instruction: an instruction kind plus its arguments as a JSON string, which this
 * class carries without parsing. The empty constructor lets callers use object initializers.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class Instruction
    {
        [DataMember]
        public InstructionType InstructionType { get; set; }
        [DataMember]
        public string InstructionJsonPayload { get; set; }

        public Instruction()
        {
        }

        public Instruction(InstructionType instructionType, string instructionJsonPayload)
        {
            this.InstructionType = instructionType;
            this.InstructionJsonPayload = instructionJsonPayload;
        }
    }
}
