/*
 * Data contract envelope for a reply to an instruction: it names the target client by id and type
 * and the answered instruction by id and type. It reports a ResponseResult with an optional error
 * brief, and it carries the result data as a string Payload.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class InstructionResponse
    {
        [DataMember]
        public string TargetClientId { get; set; }
        [DataMember]
        public ClientType TargetClientType { get; set; }
        [DataMember]
        public string RespondToInstructionId { get; set; }
        [DataMember]
        public InstructionType RespondToInstructionType { get; set; }
        [DataMember]
        public ResponseResult ResponseResult { get; set; }
        [DataMember]
        public ErrorNotificationBrief ResponseError { get; set; }
        [DataMember]
        public string Payload { get; set; }
        [DataMember]
        public string AccountId { get; set; }
    }
}
