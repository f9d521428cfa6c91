/*
 * Response describing a job's error for one endpoint. It gives the manager and endpoint names, a
 * main error plus extended errors, and the time and severity. It also flags whether
 * start-from-scratch consent is required and whether files were skipped.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.EndpointApi;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerRetrieveJobErrorMessageResponse
    {
        [DataMember]
        public string EndpointManagerName { get; set; }

        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string EndpointName { get; set; }

        /// <summary>
        /// Unlike ErrorDetails, which uses plain message, solution and link strings, the error here
        /// is split into one main EndpointError and a list of extended ones.
        /// </summary>
        [DataMember]
        public EndpointError MainError { get; set; }

        [DataMember]
        public List<EndpointError> ExtendedErrors { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }

        [DataMember]
        public bool RequiresStartFromScratchConsent { get; set; }

        [DataMember]
        public bool SkippedFilesWarning { get; set; }
    }
}
