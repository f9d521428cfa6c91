using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    /// <summary>
    /// Returns an instruction to the agent; the JSON payload must match InstructionResponseType or
    /// the agent cannot read it.
    /// </summary>
    [DataContract]
    public class InstructionResponse : BaseResponse
    {
        [DataMember]
        public InstructionType InstructionResponseType { get; set; }
/// <summary>
        /// JSON representation of the data to be sent back to the agent to perform the Instruction.
        /// Should correspond to the given InstructionType.
/// </summary>
        [DataMember]
        public string InstructionResponseJsonPayload { get; set; }
    }
}
