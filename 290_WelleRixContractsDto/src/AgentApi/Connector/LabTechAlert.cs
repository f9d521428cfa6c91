/*
 * Carries an alert's severity, message text and the external identifiers of the host it concerns;
 * LabTechAlertDetails extends it.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class LabTechAlert
    {
        [DataMember]
        public ConnectWiseSeverity Severity { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public HostExternalIdentifier HostExternalIdentifier { get; set; }
    }
}
