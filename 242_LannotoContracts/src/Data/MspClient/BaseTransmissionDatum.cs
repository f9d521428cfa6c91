/*
 * Defines the base data contract for MSP client transmissions: every message carries a client id,
 * a message type and a consumer type, and the four KnownType entries let the serializer restore
 * those derived data types when they are declared as this base type.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.MspClient
{
    [DataContract]
    [KnownType(typeof(HandshakeDatum))]
    [KnownType(typeof(AcknowledgeInstructionDatum))]
    [KnownType(typeof(ActivityDatum))]
    [KnownType(typeof(HeartbeatDatum))]
    public class BaseTransmissionDatum
    {
        /// <summary>
        /// DataContractSerializer does not run constructors when it reads, so this default applies
        /// only to instances built in code.
        /// </summary>
        public BaseTransmissionDatum()
        {
            ConsumerType = ConsumerType.LannotoVmBackup;
        }

        [DataMember]
        public string ClientId { get; set; }

        [DataMember]
        public MessageType MessageType { get; set; }

        [DataMember]
        public ConsumerType ConsumerType { get; set; }
    }
}
