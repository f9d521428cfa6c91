/*
 * Serializable subscription license details: a signed license key string, a technical contact
 * email and a flag marking the default license.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SubscriptionLicenseDetailsBrief
    {
        [DataMember]
        public string SignedLicenseKey { get; set; }

        [DataMember]
        public string TechnicalContactEmail { get; set; }

        [DataMember]
        public bool IsDefaultLicense { get; set; }
    }
}
