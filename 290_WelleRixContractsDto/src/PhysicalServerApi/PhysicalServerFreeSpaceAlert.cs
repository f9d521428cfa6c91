/*
 * Reports the free space of one backup location along with an alert state: free and total drive
 * space as longs, and a Percentage.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerFreeSpaceAlert
    {
        [DataMember]
        public string LocationId { get; set; }

        [DataMember]
        public string LocationName { get; set; }

        [DataMember]
        public AlertState AlertState { get; set; }

        [DataMember]
        public long FreeDriveSpace { get; set; }

        [DataMember]
        public long TotalDriveSpace { get; set; }

        /// <summary>
        /// Percentage is stored as sent; nothing here computes it from FreeDriveSpace and
        /// TotalDriveSpace.
        /// </summary>
        [DataMember]
        public long Percentage { get; set; }
    }
}
