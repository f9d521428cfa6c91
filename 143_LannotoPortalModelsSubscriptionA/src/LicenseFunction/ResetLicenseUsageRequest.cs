/*
 * The request names a subscription license key; the response returns a key with a CanResetFromDate
 * value.
 */
using System;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class ResetLicenseUsageRequest
    {
        public string SubscriptionLicenseKey { get; set; }
    }

    public class ResetLicenseUsageResponse
    {
        public string SubscriptionLicenseKey { get; set; }

        public DateTime CanResetFromDate { get; set; }

    }
}
