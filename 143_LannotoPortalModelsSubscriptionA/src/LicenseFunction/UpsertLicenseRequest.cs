/*
 * Flat license record for an upsert: ids, key, seats, dates, renewal flags and country, with both
 * statuses and the edition as plain ints rather than enums.
 */
using System;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class UpsertLicenseRequest
    {
        public int Id { get; set; }
        public string LicenseKey { get; set; }
        public int Seats { get; set; }
        public int PortalLicenseStatus { get; set; }
        public int SubscriptionStatus { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int MainProductId { get; set; }
        /// <summary>
        /// Nullable while CanAutoRenew is not, so only AutoRenew can be left unstated.
        /// </summary>
        public bool? AutoRenew { get; set; }
        public bool CanAutoRenew { get; set; }
        public int LicenseEdition { get; set; }
        public DateTime? InvalidatedOnTimestamp { get; set; }
        public DateTime? LastResetDate { get; set; }
        public string CustomerCountryId { get; set; }
        public string AgentId { get; set; }

        /// <summary>
        /// The initializer restates the bool default, false.
        /// </summary>
        public bool RedirectToBuyNow { get; set; } = false;
    }
}
