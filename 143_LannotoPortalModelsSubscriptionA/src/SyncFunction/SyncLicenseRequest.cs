/*
 * Response listing licenses to sync, each as a portal license id paired with a SubscriptionStatus.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.SyncFunction
{
    public class SyncLicenseResponse
    {
        public List<SyncLicenseItem> LicensesToSync { get; set; }
    }

    public class SyncLicenseItem
    {
        public int PortalLicenseId { get; set; }

        public SubscriptionStatus SubscriptionStatus { get; set; }
    }
}
