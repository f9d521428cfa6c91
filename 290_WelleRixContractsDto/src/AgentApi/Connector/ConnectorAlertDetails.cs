/*
 * Describes one alert sent to a connector: its id, time, a string payload and two type enums, one
 * general and one Office365-specific.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class ConnectorAlertDetails
    {
        [DataMember]
        public string AlertId { get; set; }

        [DataMember]
        public DateTime AlertTime { get; set; }

        [DataMember]
        public string Payload { get; set; }

        [DataMember]
        public AlertType AlertType { get; set; }

        [DataMember]
        public Office365AlertType Office365AlertType { get; set; }
    }
}
