using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Storage setting linking a cloud backup location to an entity link, with a size quota in
    /// megabytes.
    /// </summary>
    [DataContract]
    public class CloudBackupSettingBrief : BaseBrief
    {
        public CloudBackupSettingBrief()
        {
            // A new setting starts at -1 rather than 0, so an unset quota is told apart from a
            // zero quota. Deserialization runs no constructor, so an omitted QuotaMb arrives as 0,
            // not -1.
            QuotaMb = -1;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the cloud backup location id.
        /// </summary>
        /// <value>
        /// The cloud backup location id.
        /// </value>
        [DataMember]
        public string CloudBackupLocationId { get; set; }

        /// <summary>
        /// Gets or sets the cloud backup entity link id.
        /// </summary>
        /// <value>
        /// The cloud backup entity link id.
        /// </value>
        [DataMember]
        public string CloudBackupEntityLinkId { get; set; }

        /// <summary>
        /// Gets or sets the quota MB.
        /// </summary>
        /// <value>
        /// The quota MB.
        /// </value>
        [DataMember]
        public int QuotaMb { get; set; }

        /// <summary>
        /// Determines whether this instance is active.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is active; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool Active { get; set; }

        #endregion
    }
}
