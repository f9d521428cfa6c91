/*
 * Tells whether a new subscription license is available and carries the shared LicenseDetails type
 * rather than LicenseDetailsBrief.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class NewSubscriptionLicenseDetailsBrief
    {
        [DataMember]
        public bool NewSubscriptionLicenseAvailable { get; set; }

        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }
    }
}
