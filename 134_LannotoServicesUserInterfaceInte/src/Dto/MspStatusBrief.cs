/*
 * Reports an MSP connection's status and identity details as a serializable contract with no
 * logic.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class MspStatusBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DefaultContactEmail { get; set; }

        /// <summary>
        /// ConnectionStatus and DisconnectedReason are ints, and this type does not tie any reason
        /// to a particular status.
        /// </summary>
        [DataMember]
        public int ConnectionStatus { get; set; }

        [DataMember]
        public int DisconnectedReason { get; set; }

        [DataMember]
        public string EntityTypeCode { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        /// <summary>
        /// MinutesToReconnect is a signed int with no range check here, so zero or negative values
        /// are accepted.
        /// </summary>
        [DataMember]
        public int MinutesToReconnect { get; set; }

        [DataMember]
        public bool ManagedByVellaRel { get; set; }
    }
}
