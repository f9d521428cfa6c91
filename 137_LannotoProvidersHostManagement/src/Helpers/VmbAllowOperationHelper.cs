/*
 * Keeps a process-wide list of allow-operation responses that later host checks read from.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;

namespace Lannoto.Providers.HostManagement.Helpers
{
    public static class VmbAllowOperationHelper
    {
        private static List<VmbAllowOperationResponse> _vmbAllowOperationCacheList { get; set; }

        /// <summary>
        /// Returns true only when the first cached entry for the host has Result
        /// BlockOSResult.False; an empty or never-filled cache, or an unknown host, gives false.
        /// </summary>
        public static bool IsHostAllowed(string hostId)
        {
            return _vmbAllowOperationCacheList
                       ?.FirstOrDefault(h => h.HostId == hostId)
                       ?.Result == BlockOSResult.False;
        }

        internal static void AddHostAllowedToCacheList(IList<VmbAllowOperationResponse> vmbAllowOperationResponse)
        {
            if (_vmbAllowOperationCacheList == null)
            {
                _vmbAllowOperationCacheList = new List<VmbAllowOperationResponse>();
            }
            // Entries are appended without removing older ones, so for a host added twice
            // IsHostAllowed keeps using the earlier result.
            _vmbAllowOperationCacheList.AddRange(vmbAllowOperationResponse);
        }
    }
}
