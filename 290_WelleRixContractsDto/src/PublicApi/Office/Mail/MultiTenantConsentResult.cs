/*
 * Reports a consent grant outcome for a multi-tenant application on an Office 365 domain. It
 * includes expected and actual tenant ids, grant mode and error details. Its shape matches
 * AdaprConsentMpmResult, with Office365Domain and MultiTenantApplicationId in place of the MPM
 * domain and application id.
 */
using WelleRix.Contracts.Dto.Enums;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MultiTenantConsentResult
    {
        [DataMember, Required]
        public string EntityId { get; set; }



        [DataMember, Required]
        public string ExpectedTenantId { get; set; }




        /// <summary>
        /// Not Required, so it may be null while ExpectedTenantId is set.
        /// </summary>
        [DataMember]
        public string ActualTenantId { get; set; }



        [DataMember, Required]
        public string Office365Domain { get; set; }



        [DataMember, Required]
        public string MultiTenantApplicationId { get; set; }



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
