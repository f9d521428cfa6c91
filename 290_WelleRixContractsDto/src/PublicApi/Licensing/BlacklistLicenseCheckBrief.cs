/*
 * Result of a blacklist check for one license: its key status, plus a date and a reason when it is
 * blacklisted.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Licensing
{
    [System.Runtime.Serialization.DataContract]
    public class BlacklistLicenseCheckBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string LicenseId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.Common.LicensKeyStatus LicensKeyStatus { get; set; }
        /// <summary>
        /// Nullable, so the date can be absent. The reason is a free string.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime? BlacklistDate { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string BlacklistReason { get; set; }
    }
}
