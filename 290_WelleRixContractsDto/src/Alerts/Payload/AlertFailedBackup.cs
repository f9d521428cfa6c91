/*
 * Payload for a failed virtual machine backup: the machine name, the version timestamp as a
 * string, an aborted flag and its error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFailedBackup : AlertPayloadBase
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public bool Aborted { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }
    }
}
