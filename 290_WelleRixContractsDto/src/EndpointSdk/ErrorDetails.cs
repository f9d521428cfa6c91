/*
 * Describes one error raised for an endpoint. It records the endpoint manager and endpoint it came
 * from, the message, a suggested solution and knowledge base link, and the time and severity.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    [DataContract]
    public class ErrorDetails
    {
        [DataMember]
        public string EndpointManagerName { get; set; }

        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string EndpointName { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public string Solution { get; set; }

        [DataMember]
        public string KnowledgeBaseUrl { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        /// <summary>
        /// This flag is tied to EndpointManagerConsentToStartFromScratchDetails, which names the
        /// same kind of endpoint identifier.
        /// </summary>
        [DataMember]
        public bool RequiresStartFromScratchConsent { get; set; }
    }
}
