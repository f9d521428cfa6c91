using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    /// <summary>
    /// Contains minimal info about the msp configuration state of an instance.
    /// </summary>
    [DataContract]
    public class MspStatusBrief
    {
        /// <summary>
        /// MSP connection state for this instance; ConnectionStatus and DisconnectedReason are
        /// numeric codes.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DefaultContactEmail { get; set; }

        [DataMember]
        public int ConnectionStatus { get; set; }

        [DataMember]
        public int DisconnectedReason { get; set; }

        /// <summary>
        /// Represents the type of entity of this instance.
        /// </summary>
        [DataMember]
        public string EntityTypeCode { get; set; }

        /// <summary>
        /// CustomerName and CustomerId are sent whether or not the instance is a customer.
        /// </summary>
        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        /// <summary>
        /// Int minutes until reconnection; zero and negatives are not excluded by this type.
        /// </summary>
        [DataMember]
        public int MinutesToReconnect { get; set; }

        [DataMember]
        public bool ManagedByVellaRel { get; set; }
    }
}
