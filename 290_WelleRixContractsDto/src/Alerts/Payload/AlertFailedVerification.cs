/*
 * Payload for a failed verification of a virtual machine. It carries the version timestamp and the
 * operation timestamp as separate strings, plus error codes, an aborted flag and the machine name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertFailedVerification : AlertPayloadBase
    {
        [DataMember]
        public string VersionTimestamp { get; set; }

        [DataMember]
        public string OperationTimestamp { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }

        [DataMember]
        public bool Aborted { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
