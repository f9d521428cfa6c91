/*
 * Reports one month's storage use for a backup location: ids and description, actual and original
 * sizes, and whether the location is primary or a drive rotation.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
namespace WelleRix.Contracts.Dto.AgentApi.Billing
{
    [DataContract]
    public class StorageStatistic
    {
        /// <summary>
        /// Members marked IsRequired make DataContractSerializer throw a SerializationException
        /// when reading data that lacks them; LocationDescription and AccountId are the only ones
        /// that may be absent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string LocationId { get; set; }

        [DataMember]
        public string LocationDescription { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember(IsRequired = true)]
        public Int32 Month { get; set; }

        [DataMember(IsRequired = true)]
        public Int32 Year { get; set; }

        [DataMember(IsRequired = true)]
        public Int64 ActualSize { get; set; }

        [DataMember(IsRequired = true)]
        public Int64 OriginalSize { get; set; }

        [DataMember(IsRequired = true)]
        public bool IsPrimaryLocation { get; set; }

        [DataMember(IsRequired = true)]
        public bool IsDriveRotation { get; set; }

        [DataMember(IsRequired = true)]
        public BackupLocationType LocationType { get; set; }
    }
}
