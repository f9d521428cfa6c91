/*
 * Reply to an Instruction. It reuses the same instruction type enumeration and carries its result
 * as an unparsed JSON string.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses
{
    [DataContract]
    public class InstructionResponse : BaseResponse
    {
        [DataMember]
        public InstructionType InstructionResponseType { get; set; }
        [DataMember]
        public string InstructionResponseJsonPayload { get; set; }
    }
}
