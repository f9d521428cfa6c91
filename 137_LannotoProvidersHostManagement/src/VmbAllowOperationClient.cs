using System;
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;
using Lannoto.Providers.HostManagement.Helpers;

namespace Lannoto.Providers.HostManagement
{
    /// <summary>
    /// Asks the subscription portal which hosts may run licensed operations and keeps the
    /// answers for the local host checks (VmbAllowOperationHelper). The portal is a server this
    /// build cannot reach: asking it throws, so no host is taken as allowed.
    /// </summary>
    public class VmbAllowOperationClient : IVmbAllowOperationClient
    {
        private readonly ILogProvider logProvider;

        public VmbAllowOperationClient(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }

        public IList<VmbAllowOperationResponse> GetVmbAllowOperationList(IList<VmbAllowOperationRequest> hostsAllowRequests)
        {
            throw new NotSupportedException("The subscription portal is not reachable from this build.");
        }

        public void AddLocalHostAllowedToCacheList(IList<VmbAllowOperationResponse> vmbAllowOperationResponses)
        {
            VmbAllowOperationHelper.AddHostAllowedToCacheList(vmbAllowOperationResponses);
        }
    }
}
