/*
 * Response holding an ErrorCode string and a TenantAcquisitionInstruction. It has the same shape
 * as ConsentGrantResponse but uses another instruction type.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Instructions;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class GrantConsentResponse
    {
        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public TenantAcquisitionInstruction TenantAcquisitionInstruction { get; set; }
    }
}
