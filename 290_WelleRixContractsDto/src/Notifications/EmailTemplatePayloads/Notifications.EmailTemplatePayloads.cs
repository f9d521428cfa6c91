/*
 * Defines plain property bags, one per email template, that carry the values a template fills in.
 * Each class is marked both [Serializable] and [DataContract], and only members tagged
 * [DataMember] take part in data contract serialization; every member shown here is tagged. The
 * classes share no base type and hold no logic. Fields that repeat across them, such as ImagesUrl,
 * AccountName or IsUnmanagedCustomer, are separate copies and must be kept in step by hand.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Notifications.EmailTemplatePayloads
{
    /// <summary>
    /// Values for an activation email. Every member is a string, so links arrive already built and
    /// no format is checked here.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AccountActivationPayload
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
    }

    [Serializable]
    [DataContract]
    public class AgentAddedPayload
    {
        [DataMember]
        public string AgentName { get; set; }
        [DataMember]
        public string OwnerDisplayName { get; set; }
        [DataMember]
        public string ManageUrl { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }
    
    [Serializable]
    [DataContract]
    public class OffsiteServerAddedPayload
    {
        [DataMember]
        public string OffsiteServerName { get; set; }
        [DataMember]
        public string OwnerDisplayName { get; set; }
        [DataMember]
        public string ManageUrl { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }

    [Serializable]
    [DataContract]
    public class BackupDataDeletionPayload
    {
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string NodeName { get; set; }
        /// <summary>
        /// NodeType is a raw int rather than an enum, so any value passes through serialization
        /// unchanged.
        /// </summary>
        [DataMember]
        public int NodeType { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }

        [DataMember]
        public bool IsUnmanagedCustomer { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DownloadLinkGeneratedPayload
    {
        [DataMember]
        public string IssuerName { get; set; }
        [DataMember]
        public string RecieverName { get; set; }
        [DataMember]
        public string DownloadLink { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FailedPaymentPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string Username { get; set; }
        /// <summary>
        /// Both dates are strings, so they are formatted before they reach the payload; no DateTime
        /// parsing or time zone handling happens in this class.
        /// </summary>
        [DataMember]
        public string PaymentDueDate { get; set; }
        [DataMember]
        public string UtcNow { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }
        [DataMember]
        public bool IsUnmanagedCustomer { get; set; }
    }
    

    [Serializable]
    [DataContract]
    public class InternalInviteNotificationPayload
    {
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string ActivationLink { get; set; }
        [DataMember]
        public string ImagesUrl { get; set; }

        /// <summary>
        /// The flags and the two int fields below are independent. Nothing here ties ServiceLimit
        /// to DisplayServiceLimitInfo or limits its range, and it is 0 when unset.
        /// </summary>
        [DataMember]
        public bool SplaSubscription { get; set; }
        [DataMember]
        public int ServiceType { get; set; }
        [DataMember]
        public bool IsBeta { get; set; }
        [DataMember]
        public bool IsUnmanagedCustomer { get; set; }
        [DataMember]
        public bool DisplayServiceLimitInfo { get; set; }
        [DataMember]
        public int ServiceLimit { get; set; }
    }
}
