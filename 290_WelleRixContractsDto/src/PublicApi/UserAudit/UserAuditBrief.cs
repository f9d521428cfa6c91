using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.UserAudit
{
    /// <summary>
    /// Record of one audited account action, returned by the public interface. Only members marked
    /// DataMember are serialized. Values in Arguments are typed as object, so the
    /// DataContractSerializer can only write those whose runtime types it knows as known types.
    /// StatusCode, CloudApp and the two audit enums are non-nullable, so a record without them
    /// carries each type's zero value rather than being absent.
    /// </summary>
    [DataContract]
    public class UserAuditBrief
    {
        /// <summary>
        /// The actor time for the given account.
        /// </summary>
        [DataMember]
        public System.DateTime DateTimeUtc { get; set; }

        /// <summary>
        /// Ip Address of the request issuer.
        /// </summary>
        [DataMember]
        public string IpAddress { get; set; }

        /// <summary>
        /// Entity id for the account action
        /// </summary>
        [DataMember]
        public string EntityId { get; set; }

        /// <summary>
        /// Additional input data for account action.
        /// </summary>
        [DataMember]
        public Dictionary<string, object> Arguments { get; set; }

        /// <summary>
        /// JSON WEB TOKEN
        /// </summary>
        [DataMember]
        public string JsonWebToken { get; set; }

        /// <summary>
        /// The CloudApp for which this action was recorded on.
        /// </summary>
        [DataMember]
        public CloudApp CloudApp { get; set; }

        /// <summary>
        /// What type of account action has been performed.
        /// </summary>
        [DataMember]
        public AuditActionType AuditActionType { get; set; }

        /// <summary>
        /// The topic under which the account action has been performed.
        /// </summary>
        [DataMember]
        public AuditActionTopic AuditActionTopic { get; set; }

        /// <summary>
        /// Http status code for the request
        /// </summary>
        [DataMember]
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Request URL
        /// </summary>
        [DataMember]
        public string RequestUrl { get; set; }
    }
}
