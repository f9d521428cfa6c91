/*
 * Alert payload for a skipped schedule. It holds the VM name and the last and next schedule times
 * as text, plus the common alert fields.
 */
using System.Runtime.Serialization;


namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    public class SkippedSchedulePayload : AlertPayloadBase
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string LastScheduleTime { get; set; }

        [DataMember]
        public string NextScheduleTime { get; set; }
    }
}
