/*
 * The request sends a subscription key, agent id, VMs backed up and hypervisor type; the response
 * returns the key with its dates, status, type, reset date, signed refresh key, renewal flags,
 * oversubscribed VMs and ShowModal.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using System;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class ValidateLicenseRequest
    {
        public string SubscriptionLicenseKey { get; set; }

        public string AgentId { get; set; }

        public int VMsBackedUp { get; set; }

        public HypervisorType HypervisorType { get; set; }
    }

    public class ValidateLicenseResponse
    {
        public string SubscriptionLicenseKey { get; set; }

        public DateTime SubscriptionExpiryDate { get; set; }

        public DateTime SubscriptionStartDate { get; set; }

        public SubscriptionStatus SubscriptionStatus { get; set; }

        /// <summary>
        /// The nested enum is reached through the EnduserSubscType class; its values start at 1, so
        /// an unset value names none.
        /// </summary>
        public EnduserSubscType.EnduserSubscriptionType SubscriptionType { get; set; }

        public DateTime CanResetFromDate { get; set; }

        public string SignedRefreshKey { get; set; }

        public bool AutoRenew { get; set; }

        public bool CanAutoRenew { get; set; }

        public int OversubscribedVMs { get; set; }

        public bool ShowModal { get; set; }
    }
}
