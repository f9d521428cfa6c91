/*
 * Defines the update-check request, which pairs a product version and a customer entity with a
 * list of license key briefs, each giving an id and an edition. It also defines a response type
 * that carries four of the fields of CheckForUpdateDetails.
 */
using Lannoto.Contracts.Data.Licensing;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Updates
{
    [DataContract]
    public class CheckForUpdateRequestBrief
    {
        [DataMember]
        public string ProductVersion { get; set; }
        [DataMember]
        public CustomerEntityType CustomerEntity { get; set; }
        [DataMember]
        public List<LicenseKeyIdentifierBrief> LicenseKeys { get; set; }
    }

    /// <summary>
    /// Unlike the two types around it, this class has no DataContract or DataMember attributes.
    /// </summary>
    public class CheckForUpdateResponse
    {
        public string Description { get; set; }
        public string LatestProductVersion { get; set; }
        public bool Notify { get; set; }
        public string DownloadURL { get; set; }
    }

    [DataContract]
    public class LicenseKeyIdentifierBrief
    {
        [DataMember]
        public string UniqueID { get; set; }

        [DataMember]
        public string LicenseEdition { get; set; }
    }
}
