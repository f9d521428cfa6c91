using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.UserAudit
{
    /// <summary>
    /// Search criteria for audit records. Offset and Limit are plain ints, so a caller that omits
    /// them sends zero. CloudApp, AuditActionType and both date bounds are nullable, so null can be
    /// told apart from a real value. CallerAccountIsPrimary is a string rather than a bool, so any
    /// text can arrive in it. Nothing here checks that the From bound precedes the To bound.
    /// </summary>
    [DataContract()]
    public class UserAuditFilter
    {
        /// <summary>
        /// This parameter is used to filter user account audit by entity (such WelleRix)
        /// </summary>
        [DataMember]
        public string CallerAccountEntityId { get; set; }

        /// <summary>
        /// This parameter is used to filter user account audit by primary users
        /// </summary>
        [DataMember]
        public string CallerAccountIsPrimary { get; set; }

        /// <summary>
        /// This parameter is used to filter user account audit for a certain user
        /// </summary>
        [DataMember]
        public string CallerAccountId { get; set; }

        /// <summary>
        /// The offset is used for pagination
        /// </summary>
        [DataMember]
        public int Offset { get; set; }

        /// <summary>
        /// It represents the limit of items retrieved per page.
        /// </summary>
        [DataMember]
        public int Limit { get; set; }

        /// <summary>
        /// The time bound for retrieving records by timestamp.
        /// FROM
        /// </summary>
        [DataMember]
        public DateTime? DateTimeUtcFrom { get; set; }

        /// <summary>
        /// The time bound for retrieving records by timestamp.
        /// TO
        /// </summary>
        [DataMember]
        public DateTime? DateTimeUtcTo { get; set; }

        /// <summary>
        /// The account IDs
        /// </summary>
        [DataMember]
        public List<string> AccountIds { get; set; }

        /// <summary>
        /// The cloud app filter
        /// </summary>
        [DataMember]
        public CloudApp? CloudApp { get; set; }

        /// <summary>
        /// Action type
        /// </summary>
        [DataMember]
        public AuditActionType? AuditActionType { get; set; }

        /// <summary>
        /// SearchText
        /// </summary>
        [DataMember]
        public string SearchText { get; set; }
    }
}
