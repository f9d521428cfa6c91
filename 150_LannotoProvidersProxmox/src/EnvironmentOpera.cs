/*
 * Reads a Proxmox VE cluster over SSH and turns what it finds into the platform's host, cluster,
 * VM, disk, datastore and infrastructure models. Most queries build a Pvesh wrapper on the
 * inherited Ssh connection and filter the cluster status or cluster resource lists it returns.
 * Public methods wrap their work in try/catch and pass any exception to MapAndThrow.
 * TestHostConnection is the exception: it reports problems through a FailedHostConnectionReason
 * out value and never throws. GetClusterNodesOrStandaloneNode is shared by host-name lookup during
 * connection tests and by GetInfrastructure, so both see the same node list and accessibility
 * states.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Contracts;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Providers.Proxmox.Apis.PveshSupport;
using Lannoto.Providers.Proxmox.Contracts;
using Lannoto.Providers.Proxmox.Installers;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Proxmox.Opera;
using Lannoto.Providers.Ssh;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Lannoto.Contracts.Data.HostManagement;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;
using HostAccessibilityStatus = Lannoto.Vmb.SharedContracts.Data.Config.HostAccessibilityStatus;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text.Json;

namespace Lannoto.Providers.Proxmox
{
    /// <summary>
    /// Environment-level operations bound to one SSH connection and one set of Proxmox options,
    /// both held by the ProxmoxOpera base.
    /// </summary>
    public class EnvironmentOpera : ProxmoxOpera, IEnvironmentOpera
    {
        /// <summary>
        /// Tags the base opera as an environment opera; the SSH connection info, options and
        /// optional tracer are handed through unchanged.
        /// </summary>
        public EnvironmentOpera(ConnectionInfo sshConnectionInfo, IProxmoxControllerOptions proxmoxOptions, Common.Tracing.Sources.ITraceSource tracer = null) : base(OperaTypes.Environment, sshConnectionInfo, proxmoxOptions, tracer)
        {
        }
        /// <summary>
        /// Reports Linux only for a PVE release that the options allow. A disallowed release is
        /// traced and thrown as NotSupportedException carrying the release string, and that
        /// exception then goes to MapAndThrow.
        /// </summary>
        public HostOperatingSystemType GetOperatingSystem(out PveVersion pveVersion, SshCommandProfile sshProfile)
        {
            try
            {
                pveVersion = GetPveVersion(sshProfile);
                // Release is parsed with System.Version, so it must look like a dotted numeric
                // version such as 8.1.4; anything else throws and is sent to MapAndThrow.
                var operatingSystem = pveVersion.Release;
                if (ProxmoxOptions.IsPveVersionAllowed(new Version(operatingSystem)))
                {
                    return HostOperatingSystemType.Linux;
                }
                Tracer.Warn("Version not allowed", new Dictionary<string, object> { { "PVE", pveVersion }, { "Host", this } });
                throw new NotSupportedException(operatingSystem);

            }
            catch (Exception e)
            {
                // The bare throw after this rethrows the original exception with its stack if
                // MapAndThrow returns without throwing, and it lets the compiler see that the
                // method cannot fall through.
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Unlike its callers, this swallows every exception, traces it and returns null, so
        /// callers get no version instead of an error.
        /// </summary>
        public PveVersion GetPveVersion(SshCommandProfile sshProfile)
        {
            try
            {
                var pveSh = new Pvesh(Ssh);
                return pveSh.GetVersion(sshProfile);
            }
            catch (Exception e)
            {
                Tracer.Error("Encountered an error during ssh call, returning null", this, e);
                return null;
            }
        }
        /// <summary>
        /// Builds a HostCluster from the cluster status list. A Cluster-typed entry supplies the
        /// cluster's name and address and marks it Proxmox. Without one, only the type is set to
        /// StandaloneHost. Every Node-typed entry becomes a Host either way.
        /// </summary>
        public HostCluster GetClusterNodesOrStandaloneNode(SshCommandProfile sshProfile)
        {
            try
            {
                var hostCluster = new HostCluster();
                var pveSh = new Pvesh(Ssh);
                var resources = pveSh.GetClusterStatus(sshProfile);
                // Only the first Cluster entry is used; the status list is expected to hold at
                // most one.
                var clusterResource = resources.FirstOrDefault(t => t.Type == ClusterStatus.TypeEnum.Cluster);
                if (clusterResource != null)
                {
                    hostCluster.ClusterName = clusterResource.Name;
                    hostCluster.ClusterAddress = clusterResource.Ip;
                    hostCluster.ClusterType = ClusterType.Proxmox;
                }
                else
                {
                    hostCluster.ClusterType = ClusterType.StandaloneHost;
                }
                foreach (var resource in resources.Where(t => t.Type == ClusterStatus.TypeEnum.Node))
                {
                    // Name and label both come from the node name. A null Online flag maps to
                    // Unknown, true to Connected and false to Disconnected.
                    hostCluster.Hosts.Add(new Host
                    {
                        HostAddress = resource.Ip,
                        HostName = resource.Name,
                        HostLabel = resource.Name,
                        HostType = HostType.Proxmox,
                        HostAccessibiltyStatus =
                            resource.Online == null
                                ? HostAccessibilityStatus.Unknown
                                : resource.Online.Value
                                    ? HostAccessibilityStatus.Connected
                                    : HostAccessibilityStatus.Disconnected
                    });
                }
                return hostCluster;
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Runs checks in a fixed order and stops at the first failure, returning its reason. Both
        /// success flags are set to true only after every check passes, so any early return or
        /// caught exception leaves both false. An SSH authentication failure maps to
        /// FailedAuthentication, and any other exception maps to VmScreeningFailed.
        /// </summary>
        public void TestHostConnection(HostBase host, Guid sblInstallationStoreId, bool hypervisorOnly, bool checkPlugin, out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName, SshCommandProfile sshProfile)
        {
            successfulConnectionManagementServer = false;
            successfulConnectionHypervisor = false;
            // hostName starts as the caller's value and may be replaced by the resolved cluster
            // node name; it is always assigned, so the out contract holds on every path.
            hostName = host.HostName;

            try
            {
                //to test connection against the host the node is hosted on
                Ssh.ExecuteCommand($"true", sshProfile);

                // A host without a name is found by matching its shortened address against node
                // addresses and names. The PVE version is checked only in the other branch, when a
                // name was given.
                if (string.IsNullOrEmpty(hostName))
                {
                    var hostNameOrIp = GetHostNameFromFQDNorIP(host.HostAddress);
                    var targetHost = GetClusterNodesOrStandaloneNode(sshProfile).Hosts.FirstOrDefault(h => h.HostAddress == hostNameOrIp || h.HostName == hostNameOrIp);
                    if (targetHost == null)
                    {
                        Tracer.Error($"Host {hostNameOrIp} not found in cluster", this);
                        failureReason = FailedHostConnectionReason.VmScreeningFailed;
                        return;
                    }
                    hostName = targetHost.HostName;
                }
                else
                {
                    // A null version from GetPveVersion or an unparsable release throws here and
                    // ends in the general catch.
                    var pveVersion = GetPveVersion(sshProfile);
                    var version = new Version(pveVersion.Release);
                    if (!ProxmoxOptions.IsPveVersionAllowed(version))
                    {
                        failureReason = FailedHostConnectionReason.HostVersionIncompatible;
                        return;
                    }
                }

                // Ownership fails only when the plugin's stored id cannot be taken over and also
                // does not belong to this installation's store id.
                var sblStoreIdInstalledInThePlugin = ProxmoxPluginManager.GetManagedById(Ssh, sshProfile);
                if (!ProxmoxPluginManager.CanTakeOwnership(sblStoreIdInstalledInThePlugin) && !ProxmoxPluginManager.PluginValidator.IsOwner(sblStoreIdInstalledInThePlugin, sblInstallationStoreId))
                {
                    failureReason = FailedHostConnectionReason.AlreadyManaged;
                    return;
                }

                if (checkPlugin)
                {
                    var version = ProxmoxPluginManager.GetPluginVersion(Ssh, sshProfile);
                    // A missing plugin version and unreachable plugin storage both give the same
                    // reason; compatibility is checked only once both are present.
                    if (version == null || !ProxmoxPluginManager.PluginValidator.IsPluginStorageAvailable(Ssh, hostName, sshProfile))
                    {
                        failureReason = FailedHostConnectionReason.PluginNotInstalledOrInaccessible;
                        return;
                    }
                    if (!ProxmoxPluginManager.PluginValidator.IsPluginCompatible(version, false))
                    {
                        failureReason = FailedHostConnectionReason.HypervisorAgentVersionIncompatible;
                        return;
                    }
                }

                // Must come before GetHostDatastores, which filters datastores by host.HostName.
                // This also writes the resolved name back into the caller's host object.
                host.HostName = hostName;
                var datastores = GetHostDatastores(host);
                // The fleecing storage must be one of this node's image-capable datastores.
                if (datastores.Contains(host.FleecingStorage) == false)
                {
                    failureReason = FailedHostConnectionReason.InvalidFleecingStorage;
                    return;
                }


                successfulConnectionManagementServer = true;
                successfulConnectionHypervisor = true;
                failureReason = FailedHostConnectionReason.None;
            }
            catch (SshAuthenticationException e)
            {
                Tracer.Error("Test connection failed", e);
                failureReason = FailedHostConnectionReason.FailedAuthentication;
            }
            catch (Exception e)
            {
                Tracer.Error("Test connection failed", e);
                failureReason = FailedHostConnectionReason.VmScreeningFailed;
            }
        }

        /// <summary>
        /// Reduces a host address to the form the cluster node list is searched with. For example,
        /// name.domain.tld gives name, a bare name stays as it is, and anything IPAddress.TryParse
        /// accepts is returned untouched. Null or whitespace input throws ArgumentException.
        /// </summary>
        public string GetHostNameFromFQDNorIP(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new ArgumentException($"{nameof(input)} cannot be null or empty", nameof(input));
            }

            //if we get an ip just return that back
            if (IPAddress.TryParse(input, out _))
            {
                // Checked before the dot test, because an IPv4 address contains dots and would
                // otherwise be cut down to its first octet.
                return input;
            }

            //does the host contain a dot (which would mean it's in FQDN format)
            //if it doesn't we return the hostname back as it was passed in
            //it's not valid in that it technically contains no ip, but we are searching for nodes by name only
            if (!input.Contains('.'))
            {
                return input;
            }

            //just take the first part of the fqdn
            return input.Split('.')[0];
        }
        /// <summary>
        /// Runs no try/catch of its own, so errors reach TestHostConnection's catch blocks
        /// unmapped. The lookup by host cannot miss, because GetHostsDatastoreResources adds every
        /// host it is given.
        /// </summary>
        public List<string> GetHostDatastores(HostBase host)
        {
            var datastoresDict = GetHostsDatastoreResources(new List<HostBase>(new[] { host }), StorageContentType.Images);
            var datastores = datastoresDict[host];
            return datastores.Select(r => r.Storage).ToList(); 
        }

        public Dictionary<HostBase, List<string>> GetHostsDatastores(List<HostBase> hosts)
        {
            try
            {
                var datastoresDict = GetHostsDatastoreResources(hosts, StorageContentType.Images);
                // Keeps one entry per input host and reduces each storage resource to its storage
                // id.
                return datastoresDict.ToDictionary(k => k.Key, v=>v.Value.Select(r=>r.Storage).ToList());
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Fetches the cluster resource list once, keeps storage entries whose content includes the
        /// lowercased content type, and then picks each host's entries by comparing the resource
        /// node with HostName. Hosts with no match get an empty list. Dictionary.Add throws if the
        /// same host key appears twice.
        /// </summary>
        internal Dictionary<HostBase, List<ClusterResource>> GetHostsDatastoreResources(List<HostBase> hosts, StorageContentType storageContent)
        {
            var result = new Dictionary<HostBase, List<ClusterResource>>();

            var pveSh = new Pvesh(Ssh);
            // Where is lazy, so the filter is evaluated again for each host in the loop below;
            // GetResources itself is called only once here.
            var datastores = pveSh.GetResources(SshCommandProfile.ReasonableSync).Where(r => r.Type == ClusterResource.TypeEnum.Storage && r.Content.Contains(storageContent.ToLowerInvariant()));
            foreach (var host in hosts)
            {
                var hostDatastores = datastores.Where(r => r.Node == host.HostName).ToList();
                result.Add(host, hostDatastores);
            }

            return result;
        }
        /// <summary>
        /// Lists the Qemu resources whose node equals the host's name, so a host whose HostName is
        /// not its cluster node name returns an empty list.
        /// </summary>
        public List<VirtualMachine> GetHostVirtualMachines(HostBase host)
        {
            try
            {
                var virtualMachines = new List<VirtualMachine>();
                var pveSh = new Pvesh(Ssh);
                var resources = pveSh.GetResources(SshCommandProfile.ReasonableSync).Where(r => r.Type == ClusterResource.TypeEnum.Qemu && r.Node == host.HostName);
                foreach (var resource in resources)
                {
                    var virtualMachine = new VirtualMachine
                    {
                        HostId = host.ID,
                        LicenseId = host.LicenseKeyId,
                        VirtualMachineSystemId = Convert.ToString(resource.Vmid),
                        VirtualMachineName = resource.Name,
                        HostLabel = host.HostName,
                        //Guest OS type will not be filled in when rediscovering
                        VirtualMachineType = VirtualMachineType.StandardVirtualMachine,
                        EncryptionKeyOverride = host.EncryptionKeyOverride
                    };
                    virtualMachines.Add(virtualMachine);
                }
                return virtualMachines;
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Builds one cluster summary, when a cluster name exists, plus one summary per node. Each
        /// summary reuses the Id of an existing summary with the same label, cluster id and node
        /// type, so repeated calls keep the same identities. Otherwise it gets a new Guid.
        /// </summary>
        private List<InfrastructureSummary> GetInfrastructureCore(HostBase hostToQuery, List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries)
        {
            var infrastructureSummaries = new List<InfrastructureSummary>();
            var cluster = GetClusterNodesOrStandaloneNode(SshCommandProfile.ReasonableSync);
            Tracer.Info($"Getting Infrastructure details for Cluster: {cluster.ClusterName}");
            var existingClusterInfraSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == cluster.ClusterName && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.Cluster);
            InfrastructureSummary clusterInfraSummary = null;
            // Only the cluster branch of GetClusterNodesOrStandaloneNode sets ClusterName, so a
            // standalone node gets no cluster summary and its ParentId stays null.
            if (cluster.ClusterName != null)
            {
                clusterInfraSummary = new InfrastructureSummary
                {
                    Id = existingClusterInfraSummary != null ? existingClusterInfraSummary.Id : Guid.NewGuid().ToString(),
                    ClusterId = hostToQuery.ClusterId,
                    Label = cluster.ClusterName,
                    NodeType = NodeType.Cluster,
                    Status = InfrastructureStatus.Online,
                    LastUpdated = DateTime.Now,
                    ParentId = null,
                    Platform = HostType.Proxmox,
                    Configured = true
                };
                infrastructureSummaries.Add(clusterInfraSummary);
            }
            foreach (var node in cluster.Hosts)
            {
                var nodeName = node.HostLabel;
                var existingClientSummary = existingInfrastructureSummaries?.FirstOrDefault(x => x.Label == nodeName && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.Host);
                var hostInfrastructureSummary = new InfrastructureSummary
                {
                    Id = existingClientSummary != null ? existingClientSummary.Id : Guid.NewGuid().ToString(),
                    ClusterId = hostToQuery.ClusterId,
                    Label = nodeName,
                    NodeType = NodeType.Host,
                    LastUpdated = DateTime.Now,
                    ParentId = cluster.ClusterName == null ? null : clusterInfraSummary.Id,
                    Platform = HostType.Proxmox,
                    Configured = ((hostsInCluster != null && hostsInCluster.Any()) == false || hostsInCluster.Any(x => x.HostName.Equals(node.HostLabel, StringComparison.OrdinalIgnoreCase) && x.Removed == false))
                };

                // Only Connected gives Online; Disconnected and Unknown both show as Offline.
                hostInfrastructureSummary.Status = node.HostAccessibiltyStatus == HostAccessibilityStatus.Connected
                    ? InfrastructureStatus.Online
                    : InfrastructureStatus.Offline;


                if (hostInfrastructureSummary.Configured)
                {
                    // Setting the config HostId back into the infra summary so the client can find it easily.
                    if ((hostsInCluster != null && hostsInCluster.Any()) == false)
                    {
                        hostInfrastructureSummary.HostId = hostToQuery.ID;
                    }
                    else
                    {
                        // Configured being true guarantees a host with this name exists, so First
                        // cannot throw here. Unlike the Configured test, this lookup does not
                        // exclude removed hosts.
                        hostInfrastructureSummary.HostId = hostsInCluster
                            .First(x => x.HostName.Equals(hostInfrastructureSummary.Label, StringComparison.OrdinalIgnoreCase))
                            .ID;
                    }
                }

                infrastructureSummaries.Add(hostInfrastructureSummary);
            }

            return infrastructureSummaries;
        }
        /// <summary>
        /// Public entry that sends any error from building the summaries to MapAndThrow.
        /// </summary>
        public List<InfrastructureSummary> GetInfrastructure(HostBase hostToQuery, List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries)
        {
            try
            {
                return GetInfrastructureCore(hostToQuery, hostsInCluster, existingInfrastructureSummaries);
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Collects MAC addresses of the bridge interfaces as external identifiers. The command
        /// runs over this opera's SSH connection; the host argument is used only in the trace
        /// message.
        /// </summary>
        public HostExternalIdentifier GetHostExternalIdentifier(HostBase host)
        {
            try
            {
                Tracer.Info($"MACs for Host: {host.HostAddress}");

                var identifiers = new HostExternalIdentifier();

                // The one-line-per-link output is cut to two fields, and grep keeps only lines
                // mentioning vmbr, matched without regard to case.
                string command = "ip -o link show | awk '{print $2, $17}' | grep -i vmbr";
                var result = Ssh.ExecuteCommand(command, SshCommandProfile.ReasonableSync).Command.Result;
                // A null result yields an empty identifier set rather than an error.
                var macs = result?.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (macs != null)
                {
                    foreach (var mac in macs)
                    {
                        // Splitting into at most two parts at the first colon keeps the MAC's own
                        // colons. For example, a line "vmbr0: aa:bb:cc:dd:ee:ff" gives
                        // "aa:bb:cc:dd:ee:ff".
                        var extIdentifier = mac.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
                        identifiers.ExternalIdentifiers.Add(new ExternalIdentifierPair
                        {
                            Type = HostIdentifierType.MacAddress,
                            Identifier = extIdentifier
                        });
                        Tracer.Info(extIdentifier ?? "");
                    }
                }

                return identifiers;
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Turns each pertinent device of the VM's configuration into a VirtualDisk whose id and
        /// label are the device name.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(HostBase host, VirtualMachine vm)
        {
            try
            {
                var pveSh = new Pvesh(Ssh);
                // The VM's system id is its vmid; the disks are the configuration's bus, EFI and
                // TPM disk entries, so CD-ROMs are left out.
                var (vmConfig, _) = pveSh.GetVmConfig(host.HostName, Convert.ToInt64(vm.VirtualMachineSystemId), SshCommandProfile.ReasonableSync);
                var virtualDisks = new List<VirtualDisk>();
                foreach (var device in vmConfig.GetPertinentDevices())
                {
                    // "scsi1" gives controller type "scsi" and drive number 1; efidisk0 and
                    // tpmstate0 keep their whole name as controller type.
                    var busMatch = VmConfig.PertinentDevicePattern.Match(device.Name);
                    // ControllerNumber is always 0. DriveNumber is the numeric suffix when the
                    // pattern matches, otherwise 0.
                    virtualDisks.Add(new VirtualDisk
                    {
                        ID = device.Name,
                        ControllerType = busMatch.Success ? busMatch.Groups[1].Value : device.Name,
                        DriveType = device.Media,
                        DrivePath = device.File,
                        Label = device.Name,
                        ControllerNumber = 0,
                        DriveNumber = busMatch.Success ? Convert.ToInt32(busMatch.Groups[2].Value) : 0
                    });
                }
                return virtualDisks;
            }
            catch (Exception e)
            {
                MapAndThrow(ExceptionDispatchInfo.Capture(e));
                throw;
            }
        }
        /// <summary>
        /// Lists the image content of one storage on one node. It has no try/catch, so failures
        /// reach the caller unmapped.
        /// </summary>
        internal StorageContent[] GetDisksContentFromStorage(string node, string storageId)
        {
            var pveSh = new Pvesh(Ssh);
            return pveSh.GetStorageContent(node, storageId, SshCommandProfile.ReasonableSync, StorageContentType.Images.ToLowerInvariant());
        }

    }
}
