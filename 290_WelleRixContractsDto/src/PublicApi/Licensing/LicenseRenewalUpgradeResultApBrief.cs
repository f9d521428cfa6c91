/*
 * Returns three URL strings: ExtendSmaUrl, UpgradeUrl and UpgradeUnlimtedPlusUrl.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Licensing
{
    [System.Runtime.Serialization.DataContract]
    public class LicenseRenewalUpgradeResultApBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string ExtendSmaUrl { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string UpgradeUrl { get; set; }
        /// <summary>
        /// The property name, as spelt, is the serialized member name.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string UpgradeUnlimtedPlusUrl { get; set; }
    }
}
