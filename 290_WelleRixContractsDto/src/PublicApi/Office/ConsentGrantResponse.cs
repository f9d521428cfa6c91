/*
 * Response holding an ErrorCode string and a TenantInitializationInstruction; both are data
 * members, so both travel when serialized.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Instructions;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class ConsentGrantResponse
    {
        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public TenantInitializationInstruction TenantInitializationInstruction { get; set; }
    }
}
