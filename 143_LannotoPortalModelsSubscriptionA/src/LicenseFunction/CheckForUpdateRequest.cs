/*
 * The request sends the product version, a customer entity type and the license keys held; the
 * response gives the latest version, a description, a download URL and a Notify flag.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class CheckForUpdateRequest
    {
        public string ProductVersion { get; set; }

        public EnumCustomerEntityType CustomerEntity { get; set; }

        public List<LicenseKeyIdentifier> LicenseKeys { get; set; }
    }

    public class CheckForUpdateResponse
    {
        public string Description { get; set; }

        public string LatestProductVersion { get; set; }

        public bool Notify { get; set; }

        public string DownloadURL { get; set; }
    }
}
