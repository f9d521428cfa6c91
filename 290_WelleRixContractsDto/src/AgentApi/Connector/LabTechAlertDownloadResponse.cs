/*
 * Wraps alert details for download; the constructor starts Alerts as an empty list so callers can
 * append directly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.AgentApi.Connector
{
    public class LabTechAlertDownloadResponse
    {
        public LabTechAlertDownloadResponse()
        {
            Alerts = new List<LabTechAlertDetails>();
        }

        [DataMember]
        public List<LabTechAlertDetails> Alerts { get; set; }
    }
}
