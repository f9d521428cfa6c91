/*
 * Names a license key plus nullable new expiry and seat values; null gives no value.
 */
using System;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class UpdateExpiryAndSeatsRequest
    {
        public string LicenseKey { get; set; }
        public DateTime? NewExpiryDate { get; set; }
        public int? NewSeats { get; set; }
    }
}
