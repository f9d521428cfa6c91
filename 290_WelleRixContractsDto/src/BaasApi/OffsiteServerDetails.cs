/*
 * Offsite server details, holding only its version as a string.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.BaasApi
{
    [DataContract]
    public class OffsiteServerDetails
    {
        [DataMember]
        public string Version { get; set; }
    }
}
