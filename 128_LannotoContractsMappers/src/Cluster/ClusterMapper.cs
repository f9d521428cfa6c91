/*
 * Maps clusters between the config-cache Cluster record and the shared HostCluster/HostClusterBase
 * contract, converting credentials through the CredentialMapper overloads. ToHostCluster builds
 * the shared form and takes its host list from the caller, while ToCluster builds the cache form
 * and has no host data to carry. A null cluster yields null in each direction.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Mappers.Cluster
{
    public static class ClusterMapper
    {
        /// <summary>
        /// The hosts are attached as given and not copied. Credentials go through the type-based
        /// converter, which throws on unsupported types.
        /// </summary>
        /// <summary>
        /// The cluster's details only, with an empty host list.
        /// </summary>
        public static HostCluster ToHostCluster(this Lannoto.Contracts.Data.ConfigCache.Cluster cluster)
        {
            // Passes a fresh empty list so the result always has a non-null Hosts collection.
            return ToHostCluster(cluster, new List<Vmb.SharedContracts.Data.Config.Host>());
        }

        public static HostCluster ToHostCluster(this Lannoto.Contracts.Data.ConfigCache.Cluster cluster, List<Vmb.SharedContracts.Data.Config.Host> hosts)
        {
            if (cluster == null)
            {
                return null;
            }
            // The credential goes through the type switch in CredentialMapper, and a null cache
            // credential gives null Credentials. ClusterPorts is assigned directly, so the
            // HostCluster and the cache record share one port list.
            return new HostCluster()
            {
                ID = cluster.ClusterId,
                Hosts = hosts,
                Credentials = cluster.Credential.ToCredential(),
                SsoAddress = cluster.ClusterSsoAddress,
                ClusterAddress = cluster.ClusterAddress,
                ClusterName = cluster.ClusterName,
                ClusterPorts = cluster.ClusterPorts,
                ClusterType = cluster.ClusterType,
                SsoCertificatePath = cluster.ClusterSsoCertificatePath,
                SsoCertificatePrivateKeyPassword = cluster.ClusterSsoCertificatePrivateKeyPassword,
                SsoUseDefaultCertificate = cluster.ClusterSsoUseDefaultCertificate
            };
        }


        public static Lannoto.Contracts.Data.ConfigCache.Cluster ToCluster(this HostClusterBase cluster)
        {
            if (cluster == null)
            {
                return null;
            }
            // ClusterPorts is copied into a new list here (null stays null), unlike the shared
            // reference in ToHostCluster; credentials use the reverse switch, which throws
            // ArgumentOutOfRangeException for an unknown credential type.
            return new Lannoto.Contracts.Data.ConfigCache.Cluster
            {
                ClusterId = cluster.ID,
                Credential = cluster.Credentials.ToCredential(),
                ClusterSsoAddress = cluster.SsoAddress,
                ClusterAddress = cluster.ClusterAddress,
                ClusterName = cluster.ClusterName,
                ClusterPorts = cluster.ClusterPorts?.ToList(),
                ClusterType = cluster.ClusterType,
                ClusterSsoCertificatePath = cluster.SsoCertificatePath,
                ClusterSsoCertificatePrivateKeyPassword = cluster.SsoCertificatePrivateKeyPassword,
                ClusterSsoUseDefaultCertificate = cluster.SsoUseDefaultCertificate
            };
        }
    }
}
