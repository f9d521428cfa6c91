/*
 * An envelope-style record that pairs a string Payload with an id, protocol version, timestamp,
 * retry counters and modes, client and sender details, status and topic. It doesn't derive from
 * BaseInstruction, so it has no PayloadSalt or InstructionType of its own.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
    public class ProcessInstruction
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ProtocolVersion { get; set; }

        /// <summary>
        /// Timestamp is a 32-bit int, and this contract fixes no unit or epoch for it.
        /// </summary>
        [DataMember]
        public int Timestamp { get; set; }

        /// <summary>
        /// RetryCount and MaxRetries are plain ints, and nothing here keeps RetryCount within
        /// MaxRetries.
        /// </summary>
        [DataMember]
        public int RetryCount { get; set; }

        [DataMember]
        public int MaxRetries { get; set; }

        [DataMember]
        public RetryMode RetryMode { get; set; }

        [DataMember]
        public ResponseMode ResponseMode { get; set; }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public ClientType ClientType { get; set; }

        [DataMember]
        public Status Status { get; set; }

        [DataMember]
        public string SenderId { get; set; }

        [DataMember]
        public ClientType SenderType { get; set; }

        [DataMember]
        public string Payload { get; set; }

        [DataMember]
        public string InstructionTopic { get; set; }
    }
}
