/*
 * Payload for a failed instant boot: the original machine name, an aborted flag, the restore
 * version and a list of error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFailedInstantBoot : AlertPayloadBase
    {
        [DataMember]
        public string OriginalVmName { get; set; }

        [DataMember]
        public bool Aborted { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }
    }
}
