/*
 * Request contract for an update check: a product version string plus a list of license key
 * identifiers, each pairing a unique id with an edition string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Updates
{
    [DataContract]
    public class CheckForUpdateRequest
    {
        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public List<LicenseKeyIndentifier> LicenseKeys { get; set; }
    }

    [DataContract]
    public class LicenseKeyIndentifier
    {
        [DataMember]
        public string UniqueID { get; set; }

        [DataMember]
        public string LicenseEdition { get; set; }
    }
}
