/*
 * Alert payload about free space on an offsite server for one account. It holds the alert state
 * and the raw drive figures.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertOffsiteFreeSpace : AlertPayloadBase
    {
        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string OffsiteServerDisplayName { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public AlertState AlertState { get; set; }

        /// <summary>
        /// The percentage is held as sent; no code here computes it from FreeDriveSpace and
        /// TotalDriveSpace.
        /// </summary>
        [DataMember]
        public long Percentage { get; set; }

        [DataMember]
        public long FreeDriveSpace { get; set; }

        [DataMember]
        public long TotalDriveSpace { get; set; }
    }
}
