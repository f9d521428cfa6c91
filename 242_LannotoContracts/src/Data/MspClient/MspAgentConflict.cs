/*
 * Data contract that carries a single boolean, InfrastructureConflict, as its only serialized
 * member.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System.Runtime.Serialization;


    [DataContract]
    public class MspAgentConflict
    {
        [DataMember]
        public bool InfrastructureConflict { get; set; }
    }
}
