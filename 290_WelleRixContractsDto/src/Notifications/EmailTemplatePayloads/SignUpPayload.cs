/*
 * Supplies a sign-up email template with account, user and entity display names, the verification
 * link and the images URL.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    [Serializable]
    [DataContract]
    public class SignUpPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string VerifyLink { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        /// <summary>
        /// ServiceType is a raw int whose values are not defined here.
        /// </summary>
        [DataMember]
        public int ServiceType { get; set; }
    }
}
