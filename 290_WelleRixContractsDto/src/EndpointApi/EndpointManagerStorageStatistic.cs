/*
 * Data contract giving one storage location's actual and original size for a single month and
 * year, along with its location type and whether it is the primary location.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerStorageStatistic
    {
        [DataMember]
        public string LocationId { get; set; }
        
        [DataMember]
        public string LocationDescription { get; set; }
        
        /// <summary>
        /// Month and Year are plain ints, and nothing here limits Month to 1 through 12.
        /// </summary>
        [DataMember]
        public int Month { get; set; }
        
        [DataMember]
        public int Year { get; set; }

        /// <summary>
        /// Both sizes are non-nullable longs, so a missing value reads as 0.
        /// </summary>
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
