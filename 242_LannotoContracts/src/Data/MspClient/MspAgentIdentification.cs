/*
 * Data contract that wraps one agent id string and is marked both Serializable and DataContract,
 * so binary and data contract serializers can each handle it.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System;
    using System.Runtime.Serialization;


    [Serializable]
    [DataContract]
    public class MspAgentIdentification
    {
        [DataMember]
        public string AgentId { get; set; }
    }
}
