/*
 * Request and response share one shape: a LicenseKey list of LicenseKeyInfo pairs of unique id and
 * key.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class UpgradeLicenseRequest
    {
        public List<LicenseKeyInfo> LicenseKey { get; set; }
    }

    public class UpgradeLicenseResponse
    {
        public List<LicenseKeyInfo> LicenseKey { get; set; }
    }
}
