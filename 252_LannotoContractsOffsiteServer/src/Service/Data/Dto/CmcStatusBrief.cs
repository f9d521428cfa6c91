/*
 * Reports an entity's connection status along with its names, default contact email and type code.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CmcStatusBrief
    {
        [DataMember(Name = "entityId")]
        public string EntityId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "defaultContactEmail")]
        public string DefaultContactEmail { get; set; }

        /// <summary>
        /// ConnectionStatus and DisconnectedReason are raw ints rather than enums, so their meaning
        /// is set by whoever fills them, not by this contract.
        /// </summary>
        [DataMember(Name = "connectionStatus")]
        public int ConnectionStatus { get; set; }

        [DataMember(Name = "disconnectedReason")]
        public int DisconnectedReason { get; set; }

        [DataMember(Name = "entityTypeCode")]
        public string EntityTypeCode { get; set; }

        /// <summary>
        /// Zero is a legal value here, and the contract does not tell zero apart from unset.
        /// </summary>
        [DataMember(Name = "minutesToReconnect")]
        public int MinutesToReconnect { get; set; }
    }
}
