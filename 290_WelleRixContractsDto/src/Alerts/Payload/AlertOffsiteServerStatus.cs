/*
 * Alert payload naming the entity and the offsite server that the status alert concerns, on top of
 * the common alert fields.
 */
using System.Runtime.Serialization;


namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertOffsiteServerStatus : AlertPayloadBase
    {
        [DataMember]
        public string EntityDisplayName { get; set; }

        [DataMember]
        public string OffsiteServerDisplayName { get; set; }
    }
}
