/*
 * Pairs a JsonWebToken string with a CloudProviderId for offsite worker authentication.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.OffsiteWorkerApi
{
    [DataContract]
    public class OffsiteWorkerAuthentication
    {
        [DataMember]
        public string JsonWebToken { get; set; }

        [DataMember]
        public string CloudProviderId { get; set; }
    }
}
