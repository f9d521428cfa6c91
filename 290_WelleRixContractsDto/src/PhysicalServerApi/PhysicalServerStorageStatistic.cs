/*
 * Records one backup location's storage use for one month: location id and description, month and
 * year, actual and original sizes, a primary-location flag and the location type.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PhysicalServerApi
{
    [DataContract]
    public class PhysicalServerStorageStatistic
    {
        [DataMember]
        public string LocationId { get; set; }

        [DataMember]
        public string LocationDescription { get; set; }

        /// <summary>
        /// Month and Year are plain ints with no range check, so a Month of 13 passes through
        /// unchanged.
        /// </summary>
        [DataMember]
        public int Month { get; set; }

        [DataMember]
        public int Year { get; set; }

        [DataMember]
        public long ActualSize { get; set; }

        [DataMember]
        public long OriginalSize { get; set; }

        [DataMember]
        public bool IsPrimaryLocation { get; set; }

        [DataMember]
        public BackupLocationType LocationType { get; set; }
    }
}
