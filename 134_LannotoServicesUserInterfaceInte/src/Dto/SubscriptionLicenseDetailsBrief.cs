/*
 * Data contract carrying a signed licence key, a technical contact email and a flag saying whether
 * this licence is the default one.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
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
