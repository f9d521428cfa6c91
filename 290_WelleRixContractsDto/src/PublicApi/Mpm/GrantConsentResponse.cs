/*
 * Pairs an optional error code with an optional tenant acquisition instruction. Either one may be
 * null.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Instructions;

namespace WelleRix.Contracts.Dto.PublicApi.Mpm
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
