using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    /// <summary>
    /// Instruction sent to the server; the payload is JSON and must match InstructionType.
    /// </summary>
    [DataContract]
    public class Instruction
    {
        [DataMember]
        public InstructionType InstructionType { get; set; }

        /// <summary>
        /// JSON representation of the data to be sent back to the agent to perform the Instruction.
        /// Should correspond to the given InstructionType.
        /// </summary>
        [DataMember]
        public string InstructionJsonPayload { get; set; }

        /// <summary>
        /// A parameterless constructor kept for serializers and object initializers.
        /// </summary>
        public Instruction() { }

        public Instruction(InstructionType instructionType, string instructionJsonPayload)
        {
            this.InstructionType = instructionType;
            this.InstructionJsonPayload = instructionJsonPayload;
        }
    }
}
