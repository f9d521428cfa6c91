/*
 * Reports a tenant consent grant outcome: entity, expected and actual tenant ids, grant mode,
 * error code, description and flag, and a request id. It is AdaprConsentMpmResult without the
 * domain and application id.
 */
using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MeaConsentResult
    {
        [DataMember, Required]
        public string EntityId { get; set; }



        [DataMember, Required]
        public string ExpectedTenantId { get; set; }



        /// <summary>
        /// Optional, unlike ExpectedTenantId, so it may be null.
        /// </summary>
        [DataMember]
        public string ActualTenantId { get; set; }



        [DataMember, Required]
        public GrantMode GrantMode { get; set; }



        [DataMember]
        public string ErrorCode { get; set; }



        [DataMember]
        public string ErrorDescription { get; set; }



        [DataMember, Required]
        public bool HasError { get; set; }



        [DataMember]
        public string RequestId { get; set; }
    }
}
