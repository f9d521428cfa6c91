/*
 * Carries a license's key status and optional expiry date, keyed by the license id.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Licensing
{
    [System.Runtime.Serialization.DataContract]
    public class SmaSyncApPortalBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string LicenseId { get; set; }
        /// <summary>
        /// Null when no expiry date was given.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime? ExpiryDate { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.Common.LicensKeyStatus LicensKeyStatus { get; set; }
    }
}
