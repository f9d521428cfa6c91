/*
 * Declares a client that requests allow-operation responses for a list of hosts and adds
 * local-host responses to a cached list.
 */
using System.Collections.Generic;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IVmbAllowOperationClient
    {
        IList<VmbAllowOperationResponse> GetVmbAllowOperationList(IList<VmbAllowOperationRequest> hostsAllowRequests);

        /// <summary>
        /// Takes the response type returned by GetVmbAllowOperationList, so its output can be
        /// passed here directly.
        /// </summary>
        void AddLocalHostAllowedToCacheList(IList<VmbAllowOperationResponse> vmbAllowOperationResponses);
    }
}
