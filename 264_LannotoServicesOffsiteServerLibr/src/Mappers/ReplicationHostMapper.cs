/*
 * Converts replication host and cluster records between the stored config types, the brief DTOs
 * the service returns, the ReplicationHostDei type and the shared Host model. Each list converter
 * returns an empty list for null input and passes every element to a single-item converter. Those
 * converters look up the host's cluster and convert it with the matching cluster converter. The
 * Brief variants split a cluster credential into username and password strings, while the
 * UnsafeBrief variants pass whole Credential objects through. The Dei path builds Credential
 * objects from plain username, password and domain fields. Both ToHost overloads take the
 * connection details from the cluster or from the host, depending on host type and a flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    /// <summary>
    /// Holds no state; each extension method builds its result only from its arguments.
    /// </summary>
    public static class ReplicationHostMapper
    {
        /// <summary>
        /// A null list gives an empty list, not null. A null element becomes a null entry, because
        /// the single-item overload returns null for it.
        /// </summary>
        public static List<ReplicationHostBaseBrief> ToReplicationHostBaseBrief(this List<ReplicationHost> replicationHosts)
        {
            var hostsBrief = new List<ReplicationHostBaseBrief>();
            if (replicationHosts == null)
            {
                return hostsBrief;
            }

            foreach (var host in replicationHosts)
            {
                hostsBrief.Add(host.ToReplicationHostBaseBrief());
            }

            return hostsBrief;
        }

        /// <summary>
        /// Copies the host fields one for one, except HostEnvironmentStatus, which is derived. An
        /// Id that is null, empty or whitespace gives Standalone, and any other Id, such as "h1",
        /// gives Managed.
        /// </summary>
        public static ReplicationHostBaseBrief ToReplicationHostBaseBrief(this ReplicationHost replicationHost)
        {
            if (replicationHost == null)
            {
                return null;
            }

            return new ReplicationHostBaseBrief
            {
                AccessibilityStatus = replicationHost.AccessibilityStatus,
                HardwareId = replicationHost.HardwareId,
                HostAddress = replicationHost.HostAddress,
                HostLabel = replicationHost.HostLabel,
                HostName = replicationHost.HostName,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType,
                HostPorts = replicationHost.HostPorts,
                HostType = replicationHost.HostType,
                Id = replicationHost.Id,
                UseManagementServerConnection = replicationHost.UseManagementServerConnection,
                Version = replicationHost.Version,
                HostEnvironmentStatus = string.IsNullOrWhiteSpace(replicationHost.Id) ? HostEnvironmentStatus.Standalone : HostEnvironmentStatus.Managed,
            };
        }

        /// <summary>
        /// Each brief gets the replicated VM count stored under the host's Id. A null dictionary or
        /// a missing key leaves the count at 0.
        /// </summary>
        public static List<ReplicationHostBrief> ToReplicationHostBriefs(this List<ReplicationHost> replicationHosts, List<Cluster> clusters, Dictionary<string, int> vmsReplicatedPerHost)
        {
            var hostsBrief = new List<ReplicationHostBrief>();
            if (replicationHosts == null)
            {
                return hostsBrief;
            }

            foreach (var host in replicationHosts)
            {
                int replicatedCount = 0;
                if (vmsReplicatedPerHost != null && vmsReplicatedPerHost.ContainsKey(host.Id))
                {
                    replicatedCount = vmsReplicatedPerHost[host.Id];
                }

                // For backwards compatibilty with standalone hosts which didn't have host id
                // inside VM's HostId in the past
                if (vmsReplicatedPerHost != null && vmsReplicatedPerHost.ContainsKey(string.Empty) && host.HostAddress.Equals("LOCALHOST"))
                {
                    // Example: with Id "h1", dictionary {"h1": 3, "": 2} and HostAddress exactly
                    // "LOCALHOST" (ordinal, case-sensitive Equals), the count is 3 + 2 = 5. Any
                    // other address gives 3.
                    replicatedCount += vmsReplicatedPerHost[string.Empty];
                }

                // The same clusters list is searched again for every host by the single-item
                // converter.
                hostsBrief.Add(host.ToReplicationHostBrief(clusters, replicatedCount));
            }

            return hostsBrief;
        }

        public static ReplicationHostBrief ToReplicationHostBrief(this ReplicationHost replicationHost, List<Cluster> clusters, int replicatedCount)
        {
            if (replicationHost == null)
            {
                return null;
            }

            // Cluster is the first entry whose ClusterId equals the host's ClusterFk. If none
            // matches, FirstOrDefault yields null, which ToClusterBrief returns as a null Cluster.
            // Unlike the base brief, no HostEnvironmentStatus is set, and ReplicatedVMs takes the
            // count passed in.
            return new ReplicationHostBrief
            {
                AccessibilityStatus = replicationHost.AccessibilityStatus,
                Cluster = clusters.FirstOrDefault(f => f.ClusterId == replicationHost.ClusterFk).ToClusterBrief(),
                HardwareId = replicationHost.HardwareId,
                HostAddress = replicationHost.HostAddress,
                HostLabel = replicationHost.HostLabel,
                HostName = replicationHost.HostName,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType,
                HostPorts = replicationHost.HostPorts,
                HostType = replicationHost.HostType,
                Id = replicationHost.Id,
                UseManagementServerConnection = replicationHost.UseManagementServerConnection,
                Version = replicationHost.Version,
                ReplicatedVMs = replicatedCount
            };
        }

        /// <summary>
        /// Flattens the cluster credential into Username and Password strings read through a cast
        /// to UserAccountCredential. A null Credential leaves both strings null.
        /// </summary>
        public static ClusterBrief ToClusterBrief(this Cluster cluster)
        {
            if (cluster == null)
            {
                return null;
            }

            return new ClusterBrief
            {
                ClusterAddress = cluster.ClusterAddress,
                ClusterId = cluster.ClusterId,
                ClusterName = cluster.ClusterName,
                ClusterPorts = cluster.ClusterPorts,
                ClusterType = cluster.ClusterType,
                ClusterUsername = cluster.Credential == null ? null : ((UserAccountCredential)cluster.Credential).Username,
                ClusterPassword = cluster.Credential == null ? null : ((UserAccountCredential)cluster.Credential).Password,
            };
        }

        /// <summary>
        /// Counts like ToReplicationHostBriefs, but adds no empty-key count for LOCALHOST hosts.
        /// VMs recorded without a host Id are therefore not counted here.
        /// </summary>
        public static List<ReplicationHostUnsafeBrief> ToReplicationHostUnsafeBriefs(this List<ReplicationHost> replicationHosts, List<Cluster> clusters, Dictionary<string, int> vmsReplicatedPerHost)
        {
            var hostsBrief = new List<ReplicationHostUnsafeBrief>();
            if (replicationHosts == null)
            {
                return hostsBrief;
            }

            foreach (var host in replicationHosts)
            {
                int count = 0;
                if (vmsReplicatedPerHost != null && vmsReplicatedPerHost.ContainsKey(host.Id))
                {
                    count = vmsReplicatedPerHost[host.Id];
                }

                hostsBrief.Add(host.ToReplicationHostUnsafeBrief(clusters, count));
            }

            return hostsBrief;
        }

        /// <summary>
        /// Unlike ToReplicationHostBrief, this also carries the host's Credential object and uses
        /// ToClusterUnsafeBrief. The cluster therefore keeps its whole Credential instead of split
        /// username and password strings.
        /// </summary>
        public static ReplicationHostUnsafeBrief ToReplicationHostUnsafeBrief(this ReplicationHost replicationHost, List<Cluster> clusters, int replicatedCount)
        {
            if (replicationHost == null)
            {
                return null;
            }

            return new ReplicationHostUnsafeBrief
            {
                AccessibilityStatus = replicationHost.AccessibilityStatus,
                Cluster = clusters.FirstOrDefault(f => f.ClusterId == replicationHost.ClusterFk).ToClusterUnsafeBrief(),
                HardwareId = replicationHost.HardwareId,
                HostAddress = replicationHost.HostAddress,
                HostLabel = replicationHost.HostLabel,
                HostName = replicationHost.HostName,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType,
                HostPorts = replicationHost.HostPorts,
                HostType = replicationHost.HostType,
                Id = replicationHost.Id,
                UseManagementServerConnection = replicationHost.UseManagementServerConnection,
                Version = replicationHost.Version,
                Credential = replicationHost.Credential,
                ReplicatedVMs = replicatedCount,
            };
        }

        /// <summary>
        /// Same lookup result as ToClusterBrief, but the Credential object is passed through
        /// unchanged rather than split.
        /// </summary>
        public static ClusterUnsafeBrief ToClusterUnsafeBrief(this Cluster cluster)
        {
            if (cluster == null)
            {
                return null;
            }

            return new ClusterUnsafeBrief
            {
                ClusterAddress = cluster.ClusterAddress,
                ClusterId = cluster.ClusterId,
                ClusterName = cluster.ClusterName,
                ClusterPorts = cluster.ClusterPorts,
                ClusterType = cluster.ClusterType,
                Credential = cluster.Credential,
            };
        }

        /// <summary>
        /// Each call to ToCredential here builds a new Credential from the Dei's plain fields.
        /// Host.Credentials and each connection detail therefore get their own Credential object.
        /// </summary>
        public static Host ToHost(this ReplicationHostDei replicationHost)
        {
            Host host = new Host()
            {
                ID = replicationHost.Id,
                HostName = replicationHost.HostName,
                HostLabel = replicationHost.HostLabel,
                Credentials = replicationHost.ToCredential(),
                HostType = replicationHost.HostType,
                HostAddress = replicationHost.HostAddress,
                HostPorts = replicationHost.HostPorts,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType
            };

            // A HostCluster is attached only when the Dei carries a cluster. Its credential comes
            // from the ClusterDei overload of ToCredential.
            if (replicationHost.Cluster != null)
            {
                host.Cluster = new HostCluster()
                {
                    ClusterAddress = replicationHost.Cluster.ClusterAddress,
                    ClusterPorts = replicationHost.Cluster.ClusterPorts,
                    ClusterType = replicationHost.Cluster.ClusterType,
                    Credentials = replicationHost.Cluster.ToCredential()
                };
            }

            // For HostType.VCenter with UseManagementServerConnection set, the management
            // connection uses the cluster's address, ports and credentials, and
            // HypervisorConnectionDetails stays unset. This branch reads replicationHost.Cluster,
            // so it needs a cluster to be present.
            if (replicationHost.HostType == HostType.VCenter && replicationHost.UseManagementServerConnection)
            {
                host.UseManagementServerConnection = true;
                host.ManagementServerConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = replicationHost.Cluster.ToCredential(),
                    HostAddress = replicationHost.Cluster.ClusterAddress,
                    HostPorts = replicationHost.Cluster.ClusterPorts
                };
            }
            else
            {
                // Every other host, including a VCenter host with the flag off, connects directly.
                // Management and hypervisor details both use the host's own address, ports and
                // credentials, and UseManagementServerConnection is not set here.
                host.ManagementServerConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = replicationHost.ToCredential(),
                    HostAddress = replicationHost.HostAddress,
                    HostPorts = replicationHost.HostPorts
                };

                host.HypervisorConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = replicationHost.ToCredential(),
                    HostAddress = replicationHost.HostAddress,
                    HostPorts = replicationHost.HostPorts
                };
            }

            return host;
        }

        /// <summary>
        /// Maps back from the shared Host model to a base brief. HostLabel falls back to HostName
        /// when the label is null, empty or whitespace: label " " with name "node-a" gives
        /// "node-a". HostEnvironmentStatus follows the same Id rule as ToReplicationHostBaseBrief.
        /// </summary>
        public static ReplicationHostBaseBrief ToReplicationHostBase(this Host host)
        {
            return new ReplicationHostBaseBrief
            {
                Id = host.ID,
                HostName = host.HostName,
                HostLabel = string.IsNullOrWhiteSpace(host.HostLabel) ? host.HostName : host.HostLabel,
                HostType = host.HostType,
                HostAddress = host.HostAddress,
                HostPorts = host.HostPorts.ToList(),
                HostOperatingSystemType = host.HostOperatingSystemType,
                UseManagementServerConnection = host.UseManagementServerConnection,
                HostEnvironmentStatus = string.IsNullOrWhiteSpace(host.ID) ? HostEnvironmentStatus.Standalone : HostEnvironmentStatus.Managed,
            };
        }
        /// <summary>
        /// Copies identity and connection fields from a HostBase into a ReplicationHostDei. No
        /// username, password, domain or cluster is assigned in this initializer, and HostPorts
        /// goes into a new list via ToList.
        /// </summary>
        public static ReplicationHostDei ToReplicationHostDei(this HostBase host)
        {
            return new ReplicationHostDei
            {
                Id = host.ID,
                HostName = host.HostName,
                HostLabel = host.HostLabel,
                HostType = host.HostType,
                HostAddress = host.HostAddress,
                HostPorts = host.HostPorts.ToList(),
                HostOperatingSystemType = host.HostOperatingSystemType,
                UseManagementServerConnection = host.UseManagementServerConnection,
            };
        }

        /// <summary>
        /// Same projection as the HostBase overload, but from a stored ReplicationHost, so Id is
        /// read from Id rather than ID.
        /// </summary>
        public static ReplicationHostDei ToReplicationHostDei(this ReplicationHost host)
        {
            return new ReplicationHostDei
            {
                Id = host.Id,
                HostName = host.HostName,
                HostLabel = host.HostLabel,
                HostType = host.HostType,
                HostAddress = host.HostAddress,
                HostPorts = host.HostPorts.ToList(),
                HostOperatingSystemType = host.HostOperatingSystemType,
                UseManagementServerConnection = host.UseManagementServerConnection,
            };
        }

        /// <summary>
        /// Returns null when Username is null or empty, whatever the password. A non-empty Domain
        /// selects a NetworkCredential that carries the domain, and otherwise a
        /// UserAccountCredential is built. For example, Username "ops" with Domain "corp" gives a
        /// NetworkCredential, while the same user with no domain gives a UserAccountCredential.
        /// </summary>
        public static Credential ToCredential(this ReplicationHostDei host)
        {
            Credential cred = null;
            if (string.IsNullOrEmpty(host.Username))
            {
                return cred;
            }

            if (string.IsNullOrEmpty(host.Domain))
            {
                cred = new UserAccountCredential(string.Empty, host.Username, host.Password);
            }
            else
            {
                cred = new NetworkCredential(string.Empty, host.Username, host.Password, host.Domain);
            }

            return cred;
        }

        /// <summary>
        /// Follows the same rules as the ReplicationHostDei overload, plus a null check on the
        /// cluster itself, so ToHost can call it on an absent cluster.
        /// </summary>
        public static Credential ToCredential(this ClusterDei cluster)
        {
            if (cluster == null)
            {
                return null;
            }

            Credential cred = null;
            if (string.IsNullOrEmpty(cluster.Username))
            {
                return cred;
            }

            if (string.IsNullOrEmpty(cluster.Domain))
            {
                cred = new UserAccountCredential(string.Empty, cluster.Username, cluster.Password);
            }
            else
            {
                cred = new NetworkCredential(string.Empty, cluster.Username, cluster.Password, cluster.Domain);
            }

            return cred;
        }

        /// <summary>
        /// Builds the shared Host model from a stored host and its already resolved cluster.
        /// Credential objects are passed through as they are, not rebuilt. Unlike the Dei overload,
        /// it also copies accessibility status, cluster id and version.
        /// </summary>
        public static Host ToHost(this ReplicationHost replicationHost, Cluster cluster)
        {
            Host host = new Host()
            {
                ID = replicationHost.Id,
                HostName = replicationHost.HostName,
                HostLabel = replicationHost.HostLabel,
                Credentials = replicationHost.Credential,
                HostType = replicationHost.HostType,
                HostAddress = replicationHost.HostAddress,
                HostPorts = replicationHost.HostPorts,
                HostOperatingSystemType = replicationHost.HostOperatingSystemType,
                HostAccessibiltyStatus = replicationHost.AccessibilityStatus,
                ClusterId = replicationHost.ClusterFk,
                Version = replicationHost.Version
            };

            if (cluster != null)
            {
                host.Cluster = new HostCluster()
                {
                    ClusterAddress = cluster.ClusterAddress,
                    ClusterPorts = cluster.ClusterPorts,
                    ClusterType = cluster.ClusterType,
                    Credentials = cluster.Credential
                };
            }

            // Uses the same branch rule as the Dei overload. Here the VCenter management branch
            // reads the cluster argument, so callers must pass the matching cluster when the flag
            // is set.
            if (replicationHost.HostType == HostType.VCenter && replicationHost.UseManagementServerConnection)
            {
                host.UseManagementServerConnection = true;
                host.ManagementServerConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = cluster.Credential,
                    HostAddress = cluster.ClusterAddress,
                    HostPorts = cluster.ClusterPorts
                };
            }
            else
            {
                host.ManagementServerConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = replicationHost.Credential,
                    HostAddress = replicationHost.HostAddress,
                    HostPorts = replicationHost.HostPorts
                };

                host.HypervisorConnectionDetails = new HostConnectionDetails()
                {
                    Credentials = replicationHost.Credential,
                    HostAddress = replicationHost.HostAddress,
                    HostPorts = replicationHost.HostPorts
                };
            }

            return host;
        }

        /// <summary>
        /// Projects a stored host into the contracts-level ReplicationHost summary. isDefault is
        /// supplied by the caller, not read from the host.
        /// </summary>
        public static Contracts.Data.HostManagement.ReplicationHost ToReplicationHost(this ReplicationHost replicationHost, bool isDefault)
        {
            return new Contracts.Data.HostManagement.ReplicationHost()
            {
                HostId = replicationHost.Id,
                HostName = replicationHost.HostName,
                HostType = replicationHost.HostType,
                IsDefault = isDefault
            };
        }
    }
}
