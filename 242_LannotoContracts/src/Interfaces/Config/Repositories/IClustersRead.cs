/*
 * Read-only cluster queries by id, by type with ClusterType.Unknown as default, and by host names,
 * which returns HostClusterBase items.
 */
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IClustersRead
	{
		HostCluster Get(string clusterId, bool getHosts = true);

		IEnumerable<HostCluster> Get(ClusterType clusterType = ClusterType.Unknown);

		IEnumerable<HostCluster> GetDetailsOnly(ClusterType clusterType = ClusterType.Unknown);

		IEnumerable<HostClusterBase> Get(List<string> hostNames);
	}
}
