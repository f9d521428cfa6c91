/*
 * Holds endpoint agent summaries in a list the constructor creates empty, so callers can add
 * without a null check.
 */
using System.Collections.Generic;

using WelleRix.Contracts.Dto.EndpointApi;

namespace WelleRix.Sdk.Contracts.Data.Delta
{
    public class EndpointInfrastructure
    {
        public EndpointInfrastructure()
        {
            EndpointAgentSummaries = new List<EndpointAgentSummary>();
        }

        public List<EndpointAgentSummary> EndpointAgentSummaries { get; set; }
    }
}
