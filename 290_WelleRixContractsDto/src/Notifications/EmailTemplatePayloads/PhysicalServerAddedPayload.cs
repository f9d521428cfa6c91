/*
 * Supplies an email template with the added server's name, its owner's display name, a manage link
 * and the base URL for images.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class PhysicalServerAddedPayload
    {
        [DataMember]
        public string PhysicalServerName { get; set; }
        [DataMember]
        public string OwnerDisplayName { get; set; }
        [DataMember]
        public string ManageUrl { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }
}
