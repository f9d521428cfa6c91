/*
 * Alert payload for a successful instant boot of a VM. It holds the original and new VM names, the
 * restore version, the restored size and duration as text, and a warning flag, the same members as
 * AlertSuccessfulRestore.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertSuccessfulInstantBoot : AlertPayloadBase
    {
        [DataMember]
        public string OriginalVmName { get; set; }

        [DataMember]
        public string NewVmName { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        [DataMember]
        public string RestoredSizeFormatted { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }
    }
}
