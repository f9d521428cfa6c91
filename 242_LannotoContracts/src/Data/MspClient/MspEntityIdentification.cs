/*
 * Data contract that wraps one entity id string and is marked both Serializable and DataContract,
 * like the agent identification type.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class MspEntityIdentification
    {
        [DataMember]
        public string EntityId { get; set; }
    }
}
