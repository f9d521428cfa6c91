/*
 * Alert payload for a successful VM restore, with the same members as the instant boot alert. The
 * two differ only by class, so the alert kind is told apart by type.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertSuccessfulRestore : AlertPayloadBase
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
