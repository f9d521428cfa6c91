/*
 * Health figure for one consumer type, giving the disconnected count out of a total, a
 * whole-number percentage and a severity; nothing here derives the percentage from the counts.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.SupportApi.Health
{
    [DataContract]
    public class DisconnectedBrief
    {
        [DataMember]
        public ConsumerType ConsumerType { get; set; }
        [DataMember]
        public long Disconnected { get; set; }
        [DataMember]
        public long Total { get; set; }
        [DataMember]
        public int DisconnectedPercentage { get; set; }
        [DataMember]
        public ErrorMessageSeverity Severity { get; set; }
    }
}
