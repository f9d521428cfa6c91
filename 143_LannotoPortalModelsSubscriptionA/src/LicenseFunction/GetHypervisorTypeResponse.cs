/*
 * Response carrying one HypervisorType; left unset it reads as Unknown, value 0.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class GetHypervisorTypeResponse
    {
        public HypervisorType Type { get; set; }
    }
}
