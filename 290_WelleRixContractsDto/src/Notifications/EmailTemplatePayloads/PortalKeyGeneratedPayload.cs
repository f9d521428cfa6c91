/*
 * Supplies an email template with the issuer and RecieverName names, the generated portal key as
 * plain text, and the images base URL.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class PortalKeyGeneratedPayload
    {
        [DataMember]
        public string IssuerName { get; set; }
        [DataMember]
        public string RecieverName { get; set; }
        [DataMember]
        public string PortalKey { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }
}
