/*
 * Common header for serialized alert messages: an id, time, the general AlertType plus separate
 * Office 365 and endpoint subtype enums, and a string Payload with its version. EncryptedPayload
 * only flags whether Payload is encrypted; nothing here encrypts or decrypts it.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts
{
    [DataContract]
    public class AlertBase
    {
        [DataMember]
        public string AlertId { get; set; }

        [DataMember]
        public DateTime AlertTime { get; set; }

        [DataMember]
        public AlertType AlertType { get; set; }

        [DataMember]
        public Office365AlertType Office365AlertType { get; set; }

        [DataMember]
        public EndpointAlertType EndpointAlertType { get; set; }

        [DataMember]
        public bool EncryptedPayload { get; set; }

        [DataMember]
        public string PayloadVersion { get; set; }

        [DataMember]
        public string Payload { get; set; }
    }
}
