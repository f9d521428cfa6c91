using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.UserAudit;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    /// <summary>
    /// Audit entry joined with the caller's profile details. AccountAvatarData is a raw byte array,
    /// which is written as base64 text in serialized output, and AccountAvatarDataType travels
    /// beside it. CloudApp and AuditActionType are non-nullable enums, so when they are omitted
    /// they take the member whose value is zero. Name, email and avatar are copied onto every entry
    /// rather than referenced.
    /// </summary>
    [DataContract]
    public class UserAuditDetailsBrief : BaseBrief
    {
        /// <summary>
        /// The entity id of the caller asking for audit details 
        /// </summary>
        [DataMember]
        public string EntityId { get; set; }

        /// <summary>
        /// The entity associated with the caller asking for audit details
        /// </summary>
        [DataMember]
        public string EntityDisplayName { get; set; }

        /// <summary>
        /// Account id associated with the audit details
        /// </summary>
        [DataMember]
        public string AccountId { get; set; }

        /// <summary>
        /// IP Address of the requested party
        /// </summary>
        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// First name of the caller for audit details
        /// </summary>
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// Last name of the caller for audit details
        /// </summary>
        [DataMember]
        public string LastName { get; set; }

        /// <summary>
        /// Source of the profile picture e.g. key vault
        /// </summary>
        [DataMember]
        public string AccountAvatarDataType { get; set; }

        /// <summary>
        /// Array of bytes for profile picture
        /// </summary>
        [DataMember]
        public byte[] AccountAvatarData { get; set; }

        /// <summary>
        /// Email of the caller for audit details
        /// </summary>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// Label associated with the caller's account
        /// </summary>
        [DataMember]
        public string Label { get; set; }

        /// <summary>
        /// How to get to the account
        /// </summary>
        [DataMember]
        public CloudApp CloudApp { get; set; }

        /// <summary>
        /// The type of account action for audit details
        /// </summary>
        [DataMember]
        public AuditActionType AuditActionType { get; set; }
    }
}
