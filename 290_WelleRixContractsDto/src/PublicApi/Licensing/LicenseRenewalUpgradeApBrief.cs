/*
 * Request naming a license, the client's IP address, and an entity by id and type code, all as
 * strings.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Licensing
{
    [System.Runtime.Serialization.DataContract]
    public class LicenseRenewalUpgradeApBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string LicenseId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ClientIpAddress { get; set; }
        /// <summary>
        /// EnityId and EnityTypeCode are also the serialized member names, since no DataMember Name
        /// is given, so renaming them changes the contract.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string EnityId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string EnityTypeCode { get; set; }
    }
}
