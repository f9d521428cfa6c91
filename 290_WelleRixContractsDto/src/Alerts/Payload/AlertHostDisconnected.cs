/*
 * Payload for a disconnected host: a version timestamp as a string and a list of error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertHostDisconnected : AlertPayloadBase
    {
        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }
    }
}
