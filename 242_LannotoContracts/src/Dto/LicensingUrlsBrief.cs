/*
 * Carries licensing addresses: one purchase address as a single string, and renew, upgrade and
 * add-seat addresses as string-to-string dictionaries, none of which are initialized here.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    public class LicensingUrlsBrief
    {
        [DataMember]
        public string BuyLicenseUrl { get; set; }

        [DataMember]
        public Dictionary<string, string> RenewLicenseUrl { get; set; }

        [DataMember]
        public Dictionary<string, string> UpgradeLicenseUrl { get; set; }

        [DataMember]
        public Dictionary<string, string> AddSeatsUrl { get; set; }
    }
}
