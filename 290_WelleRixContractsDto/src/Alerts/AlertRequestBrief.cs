/*
 * Summary records for an alert request. AlertRequestBrief extends AlertBase with the target entity
 * and sub-entity, language, result, consumer type and two flags, and holds a list of
 * AlertMessageBrief entries. Each entry records one message by delivery mechanism, recipient
 * address, status and message id. AlertRecipientBrief describes a recipient by its own id, account
 * id and contact id, plus an admin flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts
{
    [DataContract]
    public class AlertMessageBrief
    {
        [DataMember]
        public DeliveryMechanism DeliveryMechanism { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public AlertMessageStatus MessageStatus { get; set; }

        [DataMember]
        public string MessageId { get; set; }
    }

    [DataContract]
    public class AlertRecipientBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string ContactId { get; set; }

        [DataMember]
        public bool IsAdmin { get; set; }
    }

    [DataContract]
    public class AlertRequestBrief : AlertBase
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string SubEnityId { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public List<AlertMessageBrief> Messages { get; set; }

        [DataMember]
        public ResponseResult Result { get; set; }

        [DataMember]
        public bool ReadyBuilt { get; set; }

        /// <summary>
        /// Nullable, so null means no consumer type was set; the other enum members always hold a
        /// value.
        /// </summary>
        [DataMember]
        public ConsumerType? ConsumerType { get; set; }

        [DataMember]
        public bool EntityManagedByVellaRel { get; set; }
    }
}
