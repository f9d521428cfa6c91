/*
 * Payload for a failed restore, with the same four members as AlertFailedInstantBoot: original
 * name, aborted flag, restore version and error codes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFailedRestore : AlertPayloadBase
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
