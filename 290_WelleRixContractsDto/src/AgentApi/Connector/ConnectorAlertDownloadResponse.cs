/*
 * Wraps the alerts returned by a connector alert download.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    [DataContract]
    public class ConnectorAlertDownloadResponse
    {
        /// <summary>
        /// Constructed instances start with an empty list; deserialized ones bypass this
        /// constructor.
        /// </summary>
        public ConnectorAlertDownloadResponse()
        {
            Alerts = new List<ConnectorAlertDetails>();
        }

        [DataMember]
        public List<ConnectorAlertDetails> Alerts { get; set; }
    }
}
