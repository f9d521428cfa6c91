/*
 * The request describes a host by ids, hypervisor type and version, product, configuration and
 * installation type; the response carries the same two host ids with a BlockOSResult.
 */
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;

namespace Lannoto.PortalModels.SubscriptionApi.HostManagementFunction
{
    public class VmbAllowOperationRequest
    {
        public string HostId { get; set; }

        public string HostManagedById { get; set; }

        public HypervisorType HypervisorType { get; set; }
        public string HypervisorVersion { get; set; }

        public string VmbVerison { get; set; }

        public string ConfigurationVersion { get; set; }

        public string ProductName { get; set; }

        public string InstallationType { get; set; }
    }

    public class VmbAllowOperationResponse
    {
        public string HostId { get; set; }

        public string HostManagedById { get; set; }

        /// <summary>
        /// BlockOSResult.False is 0, so an unset Result reads as False.
        /// </summary>
        public BlockOSResult Result { get; set; }
    }
}
