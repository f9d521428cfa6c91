/*
 * Payload for a failed replication: the virtual machine name, the version timestamp as a string,
 * and a list of error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFailedReplication : AlertPayloadBase
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }
    }
}
