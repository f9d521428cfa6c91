/*
 * Groups the items of every kind that discovery found in one tenant, set through the constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.General
{
    /// <summary>
    /// Items of every kind found in one tenant.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Office365DiscoveryParameters
    {
        public Office365DiscoveryParameters(string tenantId, List<DiscoveredItem> discoveredItems)
        {
            TenantId = tenantId;
            // Stores the caller's list itself, not a copy, so later changes to that list show
            // here.
            DiscoveredItems = discoveredItems;
        }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public List<DiscoveredItem> DiscoveredItems { get; set; }
    }
}
