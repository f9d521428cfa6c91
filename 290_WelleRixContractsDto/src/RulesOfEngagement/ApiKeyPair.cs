/*
 * Data contract carrying two strings, a header key and the header value paired with it.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.RulesOfEngagement
{
    [DataContract]
    public class ApiKeyPair
    {
        [DataMember]
        public string HeaderKey { get; set; }
        [DataMember]
        public string HeaderValue { get; set; }
    }

}
