/*
 * Write contract for clusters over the read contract. Create and update take HostClusterDei
 * records, and lists of host ids can be registered or unregistered against a cluster.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
	public interface IClusters : IClustersRead
	{
		string Create(HostClusterDei hostCluster);

		IEnumerable<string> Create(IEnumerable<HostClusterDei> hostClusters);

		void Update(HostClusterDei hostCluster);

		void Update(IEnumerable<HostClusterDei> clusters);

		void Delete(string clusterId);

		void Delete(IEnumerable<string> clusterIds);

		void Register(IEnumerable<string> hostIds, string clusterId);

		void Unregister(IEnumerable<string> hostIds, string clusterId);

		/// <summary>
		/// Unlike Unregister, takes no host list.
		/// </summary>
		void UnregisterAllHosts(string clusterId);
	}
}
