/*
 * Maps one SPLA usage record to an agent billing statistic. Cluster, month, year and VM
 * identifiers are copied directly, and the hypervisor type is converted through
 * HostMapper.MapHostType.
 */
using Lannoto.Contracts.Data.SPLA2;
using WelleRix.Contracts.Dto.AgentApi.Billing;

namespace Lannoto.Providers.MspClient.Mappers
{
    public static class SplaMapper
    {
        public static AgentSplaUsageStatistic MapSplaUsageStatistic(SplaUsage usage)
        {
            return new AgentSplaUsageStatistic()
            {
                ClusterId = usage.ClusterId,
                HypervisorType = HostMapper.MapHostType(usage.HypervisorType),
                Month = usage.Month,
                Year = usage.Year,
                VmSystemId = usage.VmSystemId,
                VmName = usage.VmName,
                VmPath = usage.VmPath
            };
        }
    }
}
