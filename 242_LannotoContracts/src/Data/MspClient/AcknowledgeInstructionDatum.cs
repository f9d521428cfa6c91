/*
 * Message reporting whether an instruction, identified by InstructionId, was processed; its
 * constructor tags it with the AcknowledgeInstruction message type.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    public class AcknowledgeInstructionDatum : BaseTransmissionDatum
    {
        public AcknowledgeInstructionDatum()
        {
            MessageType = MessageType.AcknowledgeInstruction;
        }

        [DataMember]
        public string InstructionId { get; set; }

        [DataMember]
        public bool Processed { get; set; }
    }
}
