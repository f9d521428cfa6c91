/*
 * Free space alert state for one account, with a percentage and nullable drive sizes. The Brief
 * subclass adds the customer and offsite server display names.
 */
namespace WelleRix.Contracts.Dto.BaasApi
{
    using System.Runtime.Serialization;
    using WelleRix.Contracts.Dto.Enums.Common;

    [DataContract]
    public class AccountFreeSpaceAlert
    {
        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public AlertState AlertState { get; set; }

        [DataMember]
        public long Percentage { get; set; }

        /// <summary>
        /// Nullable here, unlike AlertFreeSpace, where free space is a plain long.
        /// </summary>
        [DataMember]
        public long? FreeDriveSpace { get; set; }

        [DataMember]
        public long? TotalDriveSpace { get; set; }
    }

    public class AccountFreeSpaceAlertBrief : AccountFreeSpaceAlert
    {
        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string OffsiteServerDisplayName { get; set; }
    }
}
