/*
 * The request names a license by integer id; the response repeats that id and lists, per agent id,
 * the seats it uses.
 */
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.LicenseFunction
{
    public class GetLicenseUsageRequest
    {
        public int LicenseId { get; set; }
    }


    public class GetLicenseUsageResponse
    {
        public int LicenseId { get; set; }

        public List<AgentUsageResponse> AgentUsages { get; set; }
    }

    public class AgentUsageResponse
    {
        public string AgentId { get; set; }

        public int SeatsBeingUsed { get; set; }
    }

}
