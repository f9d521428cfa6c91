/*
 * Envelope for one instruction: ids for the instruction, client, sender and account, its topic and
 * protocol version, retry and response settings, a string payload and a signature. It is marked
 * both Serializable and DataContract.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Instructions
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class InstructionBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string InstructionId { get; set; }
        /// <summary>
        /// Status is a plain int, so this type does not constrain its values.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int Status { get; set; }
        /// <summary>
        /// RetryCount and MaxRetries are stored as given. This type does not compare them.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int RetryCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ProtocolVersion { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int MaxRetries { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Instructions.RetryMode RetryMode { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Instructions.ResponseMode ResponseMode { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ClientId { get; set; }
        /// <summary>
        /// Client and sender each carry an id plus a ClientType, so the same enum classifies both
        /// ends.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Instructions.ClientType ClientType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string SenderId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Instructions.ClientType SenderType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string InstructionTopic { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AccountId { get; set; }
        /// <summary>
        /// The payload is a string and the signature travels beside it. This type neither parses
        /// the payload nor checks the signature.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Payload { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Signature { get; set; }
    }
}
