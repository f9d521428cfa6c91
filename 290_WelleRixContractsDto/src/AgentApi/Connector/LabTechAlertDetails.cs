/*
 * Extends the base alert with id, time, two type enums and a source; DataContractSerializer writes
 * the base members Severity, Message and HostExternalIdentifier before these.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class LabTechAlertDetails : LabTechAlert
    {
        [DataMember]
        public string AlertId { get; set; }

        [DataMember]
        public DateTime AlertTime { get; set; }

        [DataMember]
        public AlertType AlertType { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public Office365AlertType Office365AlertType { get; set; }
    }
}
