/*
 * Request carrying a list of countries, each with an id, a currency string and an IsDistribution
 * flag.
 */
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.SyncFunction
{
    public class SyncCountriesRequest
    {
        public List<Country> Countries { get; set; }
    }

    public class Country
    {
        public string CountryId { get; set; }
        public string Currency { get; set; }
        public bool IsDistribution { get; set; }
    }
}
