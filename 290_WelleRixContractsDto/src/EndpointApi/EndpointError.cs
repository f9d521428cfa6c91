/*
 * Data contract carrying an error message, a knowledge base link and a suggested solution, all as
 * plain strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointError
    {
        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string KnowledgeBaseUrl { get; set; }

        [DataMember]
        public string Solution { get; set; }
    }
}
