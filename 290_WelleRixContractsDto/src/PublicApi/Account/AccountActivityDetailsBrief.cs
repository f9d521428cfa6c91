/*
 * One account activity record for display. It extends BaseBrief with who acted, from which IP
 * address, in which cloud app, and with what audit action type.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Account
{
    [DataContract]
    public class AccountActivityDetailsBrief : BaseBrief
    {
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public string IpAddress { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        /// <summary>
        /// The avatar is sent inline as a byte array next to a string describing its data type, so
        /// a large image enlarges every serialized record.
        /// </summary>
        [DataMember]
        public string AccountAvatarDataType { get; set; }
        [DataMember]
        public byte[] AccountAvatarData { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public CloudApp CloudApp { get; set; }
        [DataMember]
        public AuditActionType AuditActionType { get; set; }
    }
}
