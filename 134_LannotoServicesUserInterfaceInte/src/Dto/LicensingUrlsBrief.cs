/*
 * Groups licensing links: one buy URL string and three string-to-string dictionaries for renew,
 * upgrade and add-seat links, whose keys' meaning is not set here.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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
