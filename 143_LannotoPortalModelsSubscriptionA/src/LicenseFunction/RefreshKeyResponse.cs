/*
 * Carries a license key's state: agent, expiry, edition, three seat counts and subscription
 * status.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class RefreshKeyResponse
    {
        public string LicenseKey { get; set; }

        public string AgentId { get; set; }

        /// <summary>
        /// Reads as DateTime.MinValue when never set.
        /// </summary>
        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// RentevanEditions starts at 1, so an unset value names no edition.
        /// </summary>
        public RentevanEditions Edition { get; set; }

        public int TotalLicenseSeats { get; set; }

        public int AvailableRemainingSeats { get; set; }

        public int SeatsBeingUsed { get; set; }

        /// <summary>
        /// SubscriptionStatus also starts at 1, Active, so an unset value here likewise names no
        /// status.
        /// </summary>
        public SubscriptionStatus SubscriptionStatus { get; set; }
    }
}
