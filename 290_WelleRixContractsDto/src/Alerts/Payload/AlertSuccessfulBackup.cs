/*
 * Alert payload for a successful virtual machine backup. It holds the VM name, the version time,
 * processed sizes both raw and as text, a warning flag, the duration and a percentage.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertSuccessfulBackup : AlertPayloadBase
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        [DataMember]
        public string OriginalSizeProcessedFormatted { get; set; }

        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public string TreatedSizeProcessedFormatted { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }

        [DataMember]
        public string Duration { get; set; }

        /// <summary>
        /// Percentage is a string here, unlike the long Percentage on the offsite free-space alert,
        /// so it travels as text.
        /// </summary>
        [DataMember]
        public string Percentage { get; set; }
    }
}
