using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.OffsiteServer
{
    /// <summary>
    /// Provider entry for cloud backup, serialized by DataContractSerializer so only members marked
    /// DataMember cross the wire.
    /// </summary>
    [DataContract]
    public class CloudBackupProviderBrief : BaseBrief
    {
        public CloudBackupProviderBrief()
        {
            // Explicit even though bool already defaults to false; the serializer skips
            // constructors, so deserialized instances take the sent value or the default.
            PublicAccess = false;
        }

        #region Properties

        /// <summary>
        /// This owner entity can be customer/partner/reseller. This refers to the entity id of whom you want to back up on cloud.
        /// </summary>
        [DataMember]
        public string OwnerEntityId { get; set; }

        /// <summary>
        /// This refers to a public repository where we can store our encrypted password, so that we can use those credential to login to the appliance
        /// </summary>
        [DataMember]
        public bool PublicAccess { get; set; }

        /// <summary>
        /// Public key required to encrypt the password
        /// </summary>
        [DataMember]
        public string PublicKey { get; set; }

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
