/*
 * Generic reply pairing a success flag with a string payload in Data.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    [DataContract]
    public class Response
    {
        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public bool Success { get; set; }
    }
}
