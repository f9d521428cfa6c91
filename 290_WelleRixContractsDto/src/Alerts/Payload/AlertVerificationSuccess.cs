/*
 * Alert payload for a successful backup verification. The version time, VM name, verified size and
 * duration all travel as text.
 */
using System.Runtime.Serialization;


namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertVerificationSuccess : AlertPayloadBase
    {
        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VerifiedBackupSize { get; set; }

        [DataMember]
        public string Duration { get; set; }
    }
}
