/*
 * Wraps a single PhysicalServerSummary, which is null until assigned.
 */
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace WelleRix.Sdk.Contracts.Data.Delta
{
    public class PhysicalServerInfrastructure
    {
        public PhysicalServerSummary PhysicalServerSummary { get; set; }
    }
}
