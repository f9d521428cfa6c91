/*
 * Answers host-environment questions and performs VM operations for the machine this code runs on,
 * treated as a Hyper-V host that may be a cluster node. Most file system, backup location, share,
 * OS and port queries are forwarded to the injected agent environment provider. Cluster and VM
 * data come from ClusterUtilities and VirtualMachineOperations. The remaining members query WMI
 * directly (CIMV2, the virtualization namespaces and MSCluster), read the System event log, or run
 * a PowerShell command. Nearly every method traces through the shared logProvider field, and
 * several interface members throw NotSupportedException because the local host does not offer
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.FileSystem;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using static Lannoto.Contracts.Data.HostManagement.Vss;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.HyperV.Utilities;
using Lannoto.Providers.ISCSI;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using VirtualMachineState = Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using ClusterType = Lannoto.Vmb.SharedContracts.Data.HostManagement.ClusterType;

namespace Lannoto.Providers.HyperV
{
    //Local Operations are made on this computer - like OS version, NICs, etc.
    public class LocalHyperVHostEnvironmentProvider : IHostEnvironmentProvider
    {
        /// <summary>
        /// Never null once the constructor has run, because a blank provider replaces a missing
        /// one, so no method checks it before tracing.
        /// </summary>
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Required collaborator; every file, location, share, OS, core count and port query in
        /// this class is answered by it, and the host argument those methods receive is mostly
        /// ignored.
        /// </summary>
        private readonly IAgentEnvironmentProvider agentEnvironmentProvider;
        private readonly IProfileFolderProvider profileFolder;

        /// <summary>
        /// Turns the integer node state returned by ClusterUtilities.GetClusterNodeStatus into an
        /// InfrastructureStatus: 0 is Online, 1 is Offline, 2 and 3 are both Paused, and any other
        /// value, including negatives, is Unknown. For example, a state of 7 maps to Unknown.
        /// </summary>
        private static InfrastructureStatus GetInfrastructureStatus(int state)
        {
            switch (state)
            {
                case 0: return InfrastructureStatus.Online;
                case 1: return InfrastructureStatus.Offline;
                case 2: case 3: return InfrastructureStatus.Paused;
                default: return InfrastructureStatus.Unknown;
            }
        }

        /// <summary>
        /// The profile folder and agent environment provider are mandatory and throw
        /// ArgumentNullException when missing; the log provider is optional.
        /// </summary>
        public LocalHyperVHostEnvironmentProvider(IProfileFolderProvider profileFolder, IAgentEnvironmentProvider agentEnvironmentProvider, ILogProvider logProvider = null)
        {
            // The agent provider is checked before the profile folder, so when both are null the
            // exception names agentEnvironmentProvider.
            this.agentEnvironmentProvider = agentEnvironmentProvider ?? throw new ArgumentNullException(nameof(agentEnvironmentProvider));
            // Substituting a blank provider lets the rest of the class call logProvider
            // unconditionally.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.profileFolder = profileFolder ?? throw new ArgumentNullException(nameof(profileFolder));
        }

        /// <summary>
        /// No connection is attempted for the local host: the outputs always report the management
        /// server as reachable, the hypervisor as not reachable, the reason
        /// LocalDoesNotSupportReconnect, and the host's own name. A null host throws a
        /// NullReferenceException on the last assignment, after the other outputs are already set.
        /// </summary>
        public void TestHostConnection(HostBase host, ConnectionsToTest connectionsToTest, out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName)
        {
            successfulConnectionManagementServer = true;
            successfulConnectionHypervisor = false;
            failureReason = FailedHostConnectionReason.LocalDoesNotSupportReconnect;
            hostName = host.HostName;
        }

        /// <summary>
        /// The host argument is not used; the location is tested from the agent's own machine.
        /// </summary>
        public void TestNetworkLocationConnection(Host host, NetworkBackupLocation networkLocation)
        {
            agentEnvironmentProvider.TestNetworkLocationConnection(networkLocation);
        }

        public void TestServerLocationConnection(Host host, ServerBackupLocation serverLocation)
        {
            agentEnvironmentProvider.TestServerLocationConnection(serverLocation);
        }

        /// <summary>
        /// Ignores the host and returns the agent machine's name, whatever host object is passed.
        /// </summary>
        public string GetHostName(HostBase host)
        {
            return agentEnvironmentProvider.GetHostName();
        }

        /// <summary>
        /// The host argument is not used; the cluster name comes from the local machine. A
        /// non-empty name yields a HyperV cluster whose Hosts are filled by GetHostsInCluster,
        /// while a null or empty name yields a StandaloneHost whose Hosts property is left as the
        /// object initialiser set it.
        /// </summary>
        public HostCluster GetCluster(HostBase host)
        {
            var cluster = new HostCluster { ClusterName = ClusterUtilities.GetClusterName() };

            // Both null and empty names count as standalone.
            if (!string.IsNullOrEmpty(cluster.ClusterName))
            {
                cluster.ClusterType = ClusterType.HyperV;
                cluster.Hosts = GetHostsInCluster(cluster);
            }
            else
            {
                cluster.ClusterType = ClusterType.StandaloneHost;
            }

            return cluster;
        }

        public List<Host> GetHostsInCluster(HostCluster cluster)
        {
            // if there is a cluster, return all nodes, else return current host with its own VMs
            return ClusterUtilities.GetClusterNodes(logProvider).Select(hostNode =>
                new Host
                {
                    HostName = hostNode.Key,
                    //Try find IP
                    HostAddress = hostNode.Value.FirstOrDefault(x => Regex.IsMatch(x, "^\\d+\\.\\d+\\.\\d+\\.\\d+$")),
                    HostType = HostType.HyperV,
                    // There is no HypervisorPort concept in Hyper-V
                }).ToList();
        }

        /// <summary>
        /// The local provider does not enumerate datastores; callers must not rely on this member.
        /// </summary>
        public List<string> GetHostDatastores(HostBase host)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a flat list in which the cluster summary comes first and each node's summary
        /// follows with ParentId set to the cluster summary's Id. Ids are reused from
        /// existingInfrastructureSummaries when label, ClusterId and NodeType match, and are
        /// otherwise fresh GUIDs, so repeated calls keep stable Ids. Any exception inside the try
        /// switches to the single-host fallback, and entries already added before the failure stay
        /// in the returned list next to the fallback entry.
        /// </summary>
        public List<InfrastructureSummary> GetInfrastructure(HostBase hostToQuery, List<HostBase> hostsInCluster,
            List<InfrastructureSummary> existingInfrastructureSummaries)
        {
            var toReturn = new List<InfrastructureSummary>();
            try
            {
                // A standalone result does not throw, so this path still runs with a null or empty
                // cluster label; only an exception from here or later reaches the catch branch.
                var cluster = GetCluster(hostToQuery);

                Log(MethodBase.GetCurrentMethod().Name, $"Getting Infrastructure details for Cluster: {cluster.ClusterName}");

                // A null existing list is tolerated through the null-conditional operator; the
                // label comparison here is exact and case-sensitive.
                var existingCluster = existingInfrastructureSummaries?.FirstOrDefault(x =>
                    x.Label == cluster.ClusterName && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.Cluster);

                //Cluster...
                var clusterInfrastructureSummary = new InfrastructureSummary
                {
                    Id = existingCluster?.Id ?? Guid.NewGuid().ToString(),
                    ClusterId = hostToQuery.ClusterId,
                    Label = cluster.ClusterName,
                    NodeType = NodeType.Cluster,
                    Status = InfrastructureStatus.Online,
                    LastUpdated = DateTime.Now,
                    ParentId = null,
                    Platform = HostType.HyperV,
                    Configured = true
                };
                // Added before the node loop so that the cluster entry is always element zero and
                // its Id exists for the nodes' ParentId.
                toReturn.Add(clusterInfrastructureSummary);

                // Unlike GetHostsInCluster, this call passes no log provider.
                var clusterNodes = ClusterUtilities.GetClusterNodes();

                foreach (var node in clusterNodes)
                {
                    // The Id lookup matches labels case-sensitively, while the Configured test
                    // below ignores case.
                    var existingHost = existingInfrastructureSummaries?.FirstOrDefault(x =>
                        x.Label == node.Key && x.ClusterId == hostToQuery.ClusterId && x.NodeType == NodeType.Host);

                    // Configured is true when hostsInCluster is null or empty, which treats every
                    // node as configured; otherwise it requires a non-removed host whose name
                    // matches ignoring case. For hostsInCluster [{HostName "NODE1", Removed
                    // false}], node "node1" is configured and node "node2" is not.
                    var hostInfrastructureSummary = new InfrastructureSummary
                    {
                        Id = existingHost?.Id ?? Guid.NewGuid().ToString(),
                        ClusterId = hostToQuery.ClusterId,
                        Label = node.Key,
                        NodeType = NodeType.Host,
                        LastUpdated = DateTime.Now,
                        ParentId = clusterInfrastructureSummary.Id,
                        Platform = HostType.HyperV,
                        Configured = hostsInCluster == null || !hostsInCluster.Any() || hostsInCluster.Any(x => x.HostName.Equals(node.Key, StringComparison.OrdinalIgnoreCase) && !x.Removed)
                    };

                    // Status is queried once per node, so the cost of this loop grows with the
                    // node count.
                    var nodeState = ClusterUtilities.GetClusterNodeStatus(node.Key, logProvider);
                    hostInfrastructureSummary.Status = GetInfrastructureStatus(nodeState);

                    // Unconfigured nodes keep an unset HostId.
                    if (hostInfrastructureSummary.Configured)
                    {
                        // With no known hosts, every node receives the queried host's ID, so
                        // several summaries can share one HostId.
                        if (hostsInCluster == null || !hostsInCluster.Any())
                        {
                            hostInfrastructureSummary.HostId = hostToQuery.ID;
                        }
                        else
                        {
                            // First cannot throw here, because Configured being true means a host
                            // with this name, ignoring case, exists in the list.
                            hostInfrastructureSummary.HostId = hostsInCluster.First(x => x.HostName.Equals(hostInfrastructureSummary.Label, StringComparison.OrdinalIgnoreCase)).ID;
                        }
                    }

                    toReturn.Add(hostInfrastructureSummary);

                    Log(MethodBase.GetCurrentMethod().Name, $"Added Cluster Node: {node.Key}");
                }
            }
            catch (Exception ex)
            {
                //Getting the cluster failed....this is a generic host not in a cluster...drop it on...
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Get Cluster Call Failed - This is not a cluster - Adding host", ex);

                // The fallback match checks only label and ClusterId, without the NodeType filter
                // used on the cluster path.
                var existingHost = existingInfrastructureSummaries?.FirstOrDefault(x =>
                    x.Label == hostToQuery.HostName && x.ClusterId == hostToQuery.ClusterId);

                // The fallback is a root-level host entry, always Online and configured, tied to
                // the queried host's ID.
                var hostInfrastructureSummary = new InfrastructureSummary
                {
                    Id = existingHost?.Id ?? Guid.NewGuid().ToString(),
                    ClusterId = hostToQuery.ClusterId,
                    HostId = hostToQuery.ID,
                    Label = hostToQuery.HostName,
                    NodeType = NodeType.Host,
                    Status = InfrastructureStatus.Online,
                    LastUpdated = DateTime.Now,
                    ParentId = null,
                    Platform = HostType.HyperV,
                    Configured = true
                };

                toReturn.Add(hostInfrastructureSummary);
            }

            return toReturn;
        }

        /// <summary>
        /// Same limitation as GetHostDatastores, for several hosts at once.
        /// </summary>
        public Dictionary<HostBase, List<string>> GetHostsDatastores(List<HostBase> hosts)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lists the VMs of the node whose name is host.HostName; the boolean argument is passed
        /// through unchanged.
        /// </summary>
        public List<VirtualMachine> GetVirtualMachines(HostBase host)
        {
            return ClusterUtilities.GetClusterVmsOnNode(host.HostName, true, logProvider);
        }

        /// <summary>
        /// Fetches the full VM list only to count it, so it costs as much as GetVirtualMachines.
        /// </summary>
        public int GetVirtualMachineCount(Host host)
        {
            return ClusterUtilities.GetClusterVmsOnNode(host.HostName, true, logProvider).Count;
        }

        /// <summary>
        /// Unconditionally throws, so callers must avoid it for local hosts.
        /// </summary>
        public bool IsVirtualMachineOnAnotherHost(VirtualMachine vm, List<Host> hostsToCheck, out Host owningHost)
        {
            //Disabled
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes one of two routes by OS type: WindowsServer2016 and WindowsServerBuild1709
        /// delegate to the agent, and every other type reads the VM's XML configuration file. The
        /// XML route returns an empty list when the file is missing and keeps only drives whose
        /// path ends in .vhd, .vhdx, .avhd or .avhdx, ignoring case; for example "D:\vm\disk.VHDX"
        /// is kept and "D:\iso\setup.iso" is dropped.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(HostBase host, VirtualMachine vm)
        {
            List<VirtualDisk> toReturn = new List<VirtualDisk>();
            // GetOperatingSystem ignores its host argument, so this reports the local machine's
            // OS.
            HostOperatingSystemType localHostOperatingSystem = this.GetOperatingSystem(host);
            if (localHostOperatingSystem == HostOperatingSystemType.WindowsServer2016 || localHostOperatingSystem == HostOperatingSystemType.WindowsServerBuild1709)
            {
                toReturn = agentEnvironmentProvider.GetVirtualDisks2016(vm.VirtualMachineSystemId);
            }
            else
            {
                // The C:\ default is used only when PROGRAMDATA is unset; despite the variable's
                // name, it holds the ProgramData path whenever that variable exists.
                string systemDrive = "C:\\";
                string envFolder = Environment.GetEnvironmentVariable("PROGRAMDATA");
                if (envFolder != null)
                {
                    // The trailing slash is removed before the path is combined with the Hyper-V
                    // subfolder.
                    systemDrive = FileUtilities.RemoveFinalSlashFromPath(envFolder);
                }

                Log(MethodBase.GetCurrentMethod().Name, "Processing Node: " + host.HostAddress);
                // The configuration file is expected at
                // <ProgramData>\Microsoft\Windows\Hyper-V\Virtual
                // Machines\<VirtualMachineSystemId>.xml.
                string configurationFolderPath = Paths.Combine(systemDrive, "Microsoft\\Windows\\Hyper-V\\Virtual Machines\\");
                string configurationFilePath = Paths.Combine(configurationFolderPath, vm.VirtualMachineSystemId + ".xml");
                Log(MethodBase.GetCurrentMethod().Name, $"configurationFolderPath: {configurationFilePath}");
                Log(MethodBase.GetCurrentMethod().Name, $"configurationFilePath: {configurationFilePath}");
                // A missing configuration file is not an error; the method then returns an empty
                // list.
                if (FileOp.Exists(configurationFilePath))
                {
                    var conf = new HyperVConfig(configurationFilePath);

                    // Each parsed drive is copied field for field into a VirtualDisk.
                    toReturn.AddRange(conf.Drives.Select(drive => new VirtualDisk
                    {
                        DriveNumber = drive.DriveNumber,
                        ControllerNumber = drive.ControllerNumber,
                        ControllerType = drive.ControllerType,
                        DrivePath = drive.DrivePath,
                        DriveType = drive.DriveType
                    }));

                    // The extension filter removes any drive that is not a virtual hard disk or
                    // differencing disk image.
                    toReturn = toReturn.Where(drive => drive.DrivePath.EndsWith(".VHD", StringComparison.OrdinalIgnoreCase)
                        || drive.DrivePath.EndsWith(".VHDX", StringComparison.OrdinalIgnoreCase)
                        || drive.DrivePath.EndsWith(".AVHD", StringComparison.OrdinalIgnoreCase)
                        || drive.DrivePath.EndsWith(".AVHDX", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    Log(MethodBase.GetCurrentMethod().Name, $"Drive Count: {toReturn.Count}");
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Reads the given configuration file directly, with no OS check and no extension filter,
        /// so non-disk drives are included; the host argument is not used.
        /// </summary>
        public List<VirtualDisk> GetVirtualDisks(Host host, string configFilePath)
        {
            var conf = new HyperVConfig(configFilePath);
            return conf.Drives.Select(drive => new VirtualDisk
            {
                DriveNumber = drive.DriveNumber,
                ControllerNumber = drive.ControllerNumber,
                ControllerType = drive.ControllerType,
                DrivePath = drive.DrivePath,
                DriveType = drive.DriveType
            }).ToList();
        }

        /// <summary>
        /// Snapshots are looked up by system ID only; the host argument is not used.
        /// </summary>
        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(HostBase host, VirtualMachineBase vm)
        {
            return VirtualMachineOperations.GetVmSnapshots(vm.VirtualMachineSystemId);
        }

        /// <summary>
        /// Of the raw state codes, only 2 (Running) and 3 (TurnedOff) map to a VirtualMachineState;
        /// any other code throws an error string carrying the code after the "|^|" separator, so
        /// code 6 gives "ALTERR_LOCALHYPERVHOSTENVIRONMENT_001|^|6".
        /// </summary>
        public VirtualMachineState GetVirtualMachineState(HostBase host, VirtualMachine vm)
        {
            int state = VirtualMachineOperations.GetVmState(vm.VirtualMachineSystemId);
            switch (state)
            {
                case 2: return VirtualMachineState.Running;
                case 3: return VirtualMachineState.TurnedOff;
                default: throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001|^|" + state);
            }
        }

        /// <summary>
        /// Performs a linear scan of the VMs on the node named by host.HostName and compares system
        /// IDs ignoring case, so it returns false for a VM that exists only on another node.
        /// </summary>
        public bool VirtualMachineExists(HostBase host, VirtualMachine vm)
        {
            var vms = ClusterUtilities.GetClusterVmsOnNode(host.HostName, true, logProvider);
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Retrieved: {vms.Count} VMs");
            foreach (var localVm in vms)
            {
                if (localVm.VirtualMachineSystemId.Equals(vm.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Virtual Machine with SystemID: {vm.VirtualMachineSystemId} exists");
                    return true;
                }
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Virtual Machine with SystemID: {vm.VirtualMachineSystemId} does not exist");
            return false;
        }

        /// <summary>
        /// Uses the same code pairing as GetVirtualMachineState, with Running sent as 2 and
        /// TurnedOff as 3. Any other requested state is rejected before WMI is touched.
        /// </summary>
        public void ChangeVirtualMachineState(HostBase host, VirtualMachine vm, VirtualMachineState newState)
        {
            // The code is computed before validation, but for an unsupported state the throw below
            // happens before it is used.
            int stateToApply = newState == VirtualMachineState.Running ? 2 : 3;
            if (newState != VirtualMachineState.Running && newState != VirtualMachineState.TurnedOff)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Only Running and TurnedOff states are supported");
                throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002");
            }

            // A false result from RequestStateChange is traced and then thrown as error 003, with
            // name, system ID and requested state joined by "|^|".
            if (!VirtualMachineOperations.RequestStateChange(vm.VirtualMachineName, vm.VirtualMachineSystemId, stateToApply, logProvider))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Could not change virtual machine: {vm.VirtualMachineName}-{vm.VirtualMachineSystemId} to state {newState}");
                throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003|^|" + vm.VirtualMachineName + "|^|" + vm.VirtualMachineSystemId + "|^|" + newState);
            }
        }

        /// <summary>
        /// Sends code 3, the same code ChangeVirtualMachineState uses for TurnedOff, and reports a
        /// refusal as error 004.
        /// </summary>
        public void ShutDownVirtualMachine(HostBase host, VirtualMachine vm)
        {
            //Shut down VM
            if (!VirtualMachineOperations.RequestStateChange(vm.VirtualMachineName, vm.VirtualMachineSystemId, 3, logProvider))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    $"Could not shut down virtual machine: {vm.VirtualMachineName}-{vm.VirtualMachineSystemId}");

                throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004|^|" + vm.VirtualMachineName + "|^|" + vm.VirtualMachineSystemId);
            }
        }

        /// <summary>
        /// Differs from ShutDownVirtualMachine only in sending code 4 and reporting a refusal as
        /// error 006.
        /// </summary>
        public void GracefullyShutDownVirtualMachine(Host host, VirtualMachine vm)
        {
            //Gracefully Shut down VM
            if (!VirtualMachineOperations.RequestStateChange(vm.VirtualMachineName, vm.VirtualMachineSystemId, 4, logProvider))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                  $"Could not shut down virtual machine: {vm.VirtualMachineName}-{vm.VirtualMachineSystemId}");
                throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006|^|" + vm.VirtualMachineName + "|^|" + vm.VirtualMachineSystemId);
            }
        }

        public void DeleteVirtualMachine(HostBase host, VirtualMachine vm)
        {
            // DeleteVm takes the system ID before the name, the opposite of RequestStateChange's
            // argument order.
            if (!VirtualMachineOperations.DeleteVm(vm.VirtualMachineSystemId, vm.VirtualMachineName, logProvider))
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    $"Could not delete virtual machine: {vm.VirtualMachineName}-{vm.VirtualMachineSystemId}");

                throw new Exception("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005|^|" + vm.VirtualMachineName + "|^|" + vm.VirtualMachineSystemId);
            }
        }

        /// <summary>
        /// Builds a host object for the local machine: HostPorts holds one port only when hostPort
        /// parses as an integer, so "5985" gives [5985] and "" or "abc" gives an empty list.
        /// HostName comes from the current cluster node rather than from hostAddress.
        /// </summary>
        public Host GetHost(string hostAddress, string hostPort, Credential credential, string authenticationToken, string managedByBackupAgentId)
        {
            var toReturn = new Host
            {
                HostAddress = hostAddress,
                HostPorts = string.IsNullOrEmpty(hostPort) || !int.TryParse(hostPort, out _) ? new List<int>() : new List<int>() { int.Parse(hostPort) },
                Credentials = credential,
                HostType = HostType.HyperV,
                HostName = ClusterUtilities.GetCurrentClusterNode(),
                ManagedByBackupAgentId = managedByBackupAgentId
            };

            // This must follow the initialiser, because GetVirtualMachines reads HostName to
            // choose the node.
            toReturn.VirtualMachines = GetVirtualMachines(toReturn);
            // With throwOnError false, errors and the timeout both yield false, but this call can
            // still block GetHost for up to the wait time of IsAzureStackHci.
            toReturn.IsAzureStackHci = IsAzureStackHci(toReturn, false);
            return toReturn;
        }

        /// <summary>
        /// Not available for local hosts; it always throws.
        /// </summary>
        public bool VssSupported(Host host, VirtualMachine vm, out NotSupportedReason notSupportedReason)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Mutates the agent's list in place, giving every location its own copy of the host as the
        /// parent host before returning the same list.
        /// </summary>
        public List<LocalBackupLocation> GetLocalLocationList(HostBase host)
        {
            var listFromAgent = agentEnvironmentProvider.GetLocalLocationList();
            foreach (var backupLocation in listFromAgent)
            {
                backupLocation.ConnectedToHost = Host.CopyAsBackupLocationParentHost(host);
            }
            return listFromAgent;
        }

        /// <summary>
        /// The false flag is passed to the agent unchanged; the host argument is not used.
        /// </summary>
        public BackupLocationStatus GetLocationStatus(HostBase host, BackupLocation localBackupLocation)
        {
            return agentEnvironmentProvider.GetLocationStatus(localBackupLocation, false);
        }

        /// <summary>
        /// This member and the file, share and directory members below are thin forwards to the
        /// agent; except for CheckFileExistStatus and GetMaxConfigurationSupportedVersion, they
        /// ignore the host argument.
        /// </summary>
        public NetworkLocationStatus GetNetworkLocationStatus(HostBase host, NetworkBackupLocation networkLocation)
        {
            return this.agentEnvironmentProvider.GetNetworkLocationStatus(networkLocation);
        }

        public ServerLocationStatus GetServerLocationStatus(HostBase host, ServerBackupLocation serverLocation)
        {
            return this.agentEnvironmentProvider.GetServerLocationStatus(serverLocation);
        }

        public void DeleteShare(Host host, string shareName)
        {
            this.agentEnvironmentProvider.DeleteShare(shareName);
        }

        public void DeleteDriveShare(Host host, LocalBackupLocation location)
        {
            this.agentEnvironmentProvider.DeleteDriveShare(location);
        }

        public void DeleteFiles(HostBase host, List<string> fileLocations)
        {
            agentEnvironmentProvider.DeleteFiles(fileLocations);
        }

        public Dictionary<string, string> GetShareNames(Host host)
        {
            return this.agentEnvironmentProvider.GetShareNames();
        }

        public AutomountStatus CheckAutomountStatus(HostBase host)
        {
            return VirtualMachineOperations.CheckAutomountStatus(logProvider);
        }

        public bool CheckSnapshotMergeStatus(HostBase host, VirtualMachineBase vm)
        {
            return VirtualMachineOperations.CheckSnapshotMergeStatus(vm.VirtualMachineSystemId, logProvider);
        }

        public bool IsIncrementalBackupEnabled(HostBase host, VirtualMachineBase vm)
        {
            return VirtualMachineOperations.IsIncrementalBackupEnabled(vm.VirtualMachineSystemId);
        }

        public bool CheckForMappedDriveRestoreLocation(HostBase host, string driveLetter)
        {
            return agentEnvironmentProvider.CheckForMappedDriveRestoreLocation(driveLetter);
        }

        /// <summary>
        /// This is the only file query that passes the host through to the agent.
        /// </summary>
        public List<string> CheckFileExistStatus(HostBase host, IEnumerable<string> files)
        {
            return this.agentEnvironmentProvider.CheckFileExistStatus(host, files);
        }

        public bool FolderExists(HostBase host, string folderLocation)
        {
            return this.agentEnvironmentProvider.FolderExists(folderLocation);
        }

        public bool FileExists(Host host, string fileLocation)
        {
            return this.agentEnvironmentProvider.FileExists(fileLocation);
        }

        public List<LannotoFileInfo> GetFileList(Host host, string path, List<string> allowedFileExtensions)
        {
            return this.agentEnvironmentProvider.GetFileList(path, allowedFileExtensions);
        }

        public List<string> GetFilePatternRecursive(Host host, string folder, string filePattern)
        {
            return agentEnvironmentProvider.GetFilePatternRecursive(folder, filePattern);
        }

        public bool CreateNewDirectory(HostBase host, string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists)
        {
            return this.agentEnvironmentProvider.CreateNewDirectory(parentPath, folderName, out newFolderPath, out invalidFolderName, out folderAlreadyExists);
        }

        public List<LannotoDirectoryInfo> GetSubDirectories(HostBase host, string directoryPath, bool ignoreHiddenOrSystem)
        {
            return this.agentEnvironmentProvider.GetSubDirectories(directoryPath, ignoreHiddenOrSystem);
        }

        /// <summary>
        /// Because the host is ignored, other methods in this class call this with null.
        /// </summary>
        public HostOperatingSystemType GetOperatingSystem(HostBase host)
        {
            return this.agentEnvironmentProvider.GetOperatingSystem();
        }

        public (string version, string name, string releaseId) GetOsVersion(HostBase host)
        {
            return agentEnvironmentProvider.GetOsVersion();
        }

        /// <summary>
        /// Reads host.ID, so unlike its neighbours this forward needs a non-null host.
        /// </summary>
        public string GetMaxConfigurationSupportedVersion(HostBase host)
        {
            return agentEnvironmentProvider.GetMaxConfigurationSupportedVersion(host.ID);
        }

        public bool IsWindows10(string hostAddress, string username, string password)
        {
            if (hostAddress != "localhost" && hostAddress != "127.0.0.1")
            {
                throw new Exception("Local operation called on a remote host!");
            }

            var connectionoptions = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };
            var managementScope = new ManagementScope($@"\\{hostAddress}\root\CIMV2", connectionoptions);
            // The scope must be connected before the searcher runs against it.
            managementScope.Connect();
            var objectQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            var managementObjectSearcher =
                new ManagementObjectSearcher(managementScope, objectQuery);
            var managementObjectCollection = managementObjectSearcher.Get();
            // First throws InvalidOperationException if the query returns no operating system
            // instance.
            var version = managementObjectCollection.OfType<ManagementObject>().Select(o => o.GetPropertyValue("Version")).First().ToString();
            // The unboxing cast to uint throws if ProductType is null or of another type.
            var productType = managementObjectCollection.OfType<ManagementObject>().Select(o => (uint)o.GetPropertyValue("ProductType")).First();
            return version.StartsWith("10.0") && productType == 1; //VER_NT_WORKSTATION
        }

        public int GetNumberOfCores(Host host)
        {
            return this.agentEnvironmentProvider.GetNumberOfCores();
        }

        /// <summary>
        /// The boolean argument is passed to VirtualMachineOperations unchanged.
        /// </summary>
        public void SetParentHardDisk(string childPath, string parentPath)
        {
            VirtualMachineOperations.SetParentVirtualHardDisk(childPath, parentPath, true);
        }

        public string GetParentHardDisk(string vhdPath)
        {
            return VirtualMachineSettings.GetParentVirtualHardDisk(vhdPath, true);
        }

        /// <summary>
        /// Get Host LastBootup Time
        /// </summary>
        /// <returns></returns>
        public DateTime GetLastBootupDateTime()
        {
            //Create Management object / Send Query
            var searcher = new ManagementObjectSearcher(new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'"));
            // Queries the default local scope for the OS row marked primary and uses the first
            // row; no row at all throws before any conversion.
            var queryCollection = searcher.Get();
            var managementObject = queryCollection.Cast<ManagementObject>().FirstOrDefault();

            if (managementObject == null)
            {
                throw new Exception("Unable to get last bootup time");
            }

            try
            {
                // Converts the WMI DMTF datetime string to a local DateTime; a null value or a
                // badly formed string is wrapped in an exception with this method's name.
                return ManagementDateTimeConverter.ToDateTime(managementObject.Properties["LastBootUpTime"].Value.ToString());
            }
            catch (Exception ex)
            {
                throw new Exception("Exception during GetLastBootupDateTime", ex);
            }
        }

        /// <summary>
        /// Reads TimeOfLastConfigurationChange for the VM whose Name equals vmId. The
        /// virtualization v2 namespace is used only when the OS type is WindowsServer2016, and
        /// every other OS type switches to root\virtualization. The vmId is escaped before being
        /// embedded in the single-quoted WQL literal.
        /// </summary>
        public DateTime GetLastConfigChangeDateTime(string vmId)
        {
            //Set up management scope
            ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\virtualization\\v2", Environment.MachineName));
            // Passing null is allowed here because GetOperatingSystem does not read its host.
            if (this.GetOperatingSystem(null) != HostOperatingSystemType.WindowsServer2016)
            {
                scope = new ManagementScope(string.Format("\\\\{0}\\root\\virtualization", Environment.MachineName));
            }

            // Connecting explicitly makes a missing namespace fail here, before the query is
            // built.
            scope.Connect();
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(vmId)));
            var searcher = new ManagementObjectSearcher(scope, query);
            // No matching VM yields null here and a generic exception below, not an empty
            // DateTime.
            var managementObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

            if (managementObject == null)
            {
                throw new Exception("Unable to get LastConfigChangeDateTime");
            }

            try
            {
                return ManagementDateTimeConverter.ToDateTime(managementObject["TimeOfLastConfigurationChange"].ToString());
            }
            catch (Exception ex)
            {
                throw new Exception("Exception during GetLastConfigChangeDateTime", ex);
            }
        }

        /// <summary>
        /// Uses the same scope choice and lookup as GetLastConfigChangeDateTime, but reads
        /// TimeOfLastStateChange.
        /// </summary>
        public DateTime GetLastStateChangeDateTime(string vmId)
        {
            //Set up management scope
            ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\virtualization\\v2", Environment.MachineName));
            if (this.GetOperatingSystem(null) != HostOperatingSystemType.WindowsServer2016)
            {
                scope = new ManagementScope(string.Format("\\\\{0}\\root\\virtualization", Environment.MachineName));
            }

            scope.Connect();
            ObjectQuery query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlValue(vmId)));
            var searcher = new ManagementObjectSearcher(scope, query);
            var managementObject = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

            if (managementObject == null)
            {
                throw new Exception("Unable to get LastStateChangeDateTime");
            }

            try
            {
                return ManagementDateTimeConverter.ToDateTime(managementObject["TimeOfLastStateChange"].ToString());
            }
            catch (Exception ex)
            {
                throw new Exception("Exception during GetHostLastStateChangeDateTime", ex);
            }
        }

        /// <summary>
        /// Asks the cluster WMI namespace whether a resource named vmName is owned by this
        /// machine's node; only the existence of a row matters. A machine outside a cluster has no
        /// MSCluster namespace, so Connect throws there rather than returning false.
        /// </summary>
        public bool IsVmOnCurrentNode(string vmName)
        {
            ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\MSCluster", Environment.MachineName));
            scope.Connect();
            // Both values are embedded in double-quoted WQL literals, and only vmName passes
            // through EscapeWqlValue.
            ObjectQuery query = new ObjectQuery(string.Format("SELECT Name FROM MSCluster_Resource WHERE OwnerNode=\"{0}\" AND Name=\"{1}\"", Environment.MachineName, EscapeWqlValue(vmName)));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            // Count enumerates the query, so the WMI call actually runs here.
            if (searcher.Get().Count == 0)
            {
                //no result
                return false;
            }

            return true;
        }

        /// <summary>
        /// The longest start of the corresponding HVP.exe instance (likely the longest VM running)
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetVmProcessUptime(string vmId)
        {
            // Finds vmwp.exe processes whose command line contains the VM ID anywhere, because the
            // pattern wraps the ID in % on both sides. When no process matches, it returns a zero
            // TimeSpan instead of throwing.
            ManagementScope scope = new ManagementScope(string.Format("\\\\{0}\\root\\cimv2", Environment.MachineName));
            scope.Connect();
            ObjectQuery query = new ObjectQuery(string.Format("SELECT CreationDate FROM Win32_Process WHERE Name=\"{0}\" AND CommandLine LIKE \"%{1}%\"", "vmwp.exe", EscapeWqlValue(vmId)));

            var searcher = new ManagementObjectSearcher(scope, query);
            var queryCollection = searcher.Get();

            if (queryCollection.Count == 0)
            {
                //no result
                return new TimeSpan(0, 0, 0, 0);
            }

            // Only whichever matching process WMI returns first is used.
            var managementObject = queryCollection.Cast<ManagementObject>().First();

            if (managementObject == null)
            {
                return new TimeSpan(0, 0, 0, 0);
            }

            //convert to timespan
            try
            {
                //Convert WMI Date to DateTime and calculate the Timespan
                var startTime = ManagementDateTimeConverter.ToDateTime(managementObject["CreationDate"].ToString());
                // The start time converts to local time and is subtracted from the local current
                // time, so a process created at 10:00 and read at 12:30 gives 2 hours 30 minutes.
                return DateTime.Now - startTime;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to convert starttime for VM Id " + vmId, ex);
            }
        }

        /// <summary>
        /// Provides hardware info for drive defined by driveLetter
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns>Model, MediaType, InterfaceType, SerialNumber, DeviceID, Size, LogicalName</returns>
        public string GetDriveHardwareInfo(string driveLetter)
        {
            // Walks each disk-to-physical-media association, looks up that disk's serial number
            // and drive properties, then follows its partitions to logical disks. It returns the
            // accumulated "Key:value;" string as soon as a logical disk's first letter matches
            // driveLetter's first letter ignoring case, and returns the fallback text when nothing
            // matches. Any WMI or parsing exception is wrapped, including an
            // IndexOutOfRangeException from an empty driveLetter.
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrivePhysicalMedia");
                foreach (ManagementObject diskPhysCombo in searcher.Get())
                {
                    // The result is rebuilt from scratch for each association.
                    string toReturn = "";
                    if (diskPhysCombo["Dependent"] == null)
                    {
                        continue;
                    }

                    // Dependent and Antecedent hold WMI object path strings, not bare key values.
                    string deviceId = diskPhysCombo["Dependent"].ToString();
                    if (diskPhysCombo["Dependent"] == null)
                    {
                        continue;
                    }

                    //Get Antecedent
                    string deviceTag = diskPhysCombo["Antecedent"].ToString();

                    //Parse DeviceId
                    deviceId = deviceId.Substring(deviceId.IndexOf('"') + 1);
                    // Keeps the text between the first and last double quote, so Class.Key="X"
                    // becomes X. A path with no quote makes LastIndexOf return -1 and Remove
                    // throw, which ends up wrapped by the catch.
                    deviceId = deviceId.Remove(deviceId.LastIndexOf('"'));

                    //Parse DeviceTag
                    deviceTag = deviceTag.Substring(deviceTag.IndexOf('"') + 1);
                    deviceTag = deviceTag.Remove(deviceTag.LastIndexOf('"'));

                    //Create query to get disk info
                    ManagementObjectSearcher diskQuery1 = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE DeviceID = \"" + deviceId + "\"");
                    // The extracted key values are placed inside double-quoted WQL literals
                    // exactly as extracted.
                    ManagementObjectSearcher diskQuery2 = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia WHERE Tag = \"" + deviceTag + "\"");

                    //Run query to get disk info
                    foreach (ManagementObject disk in diskQuery2.Get())
                    {
                        // Only the first physical media row is considered, and a null serial
                        // number adds nothing.
                        if (disk["SerialNumber"] == null)
                        {
                            break;
                        }

                        toReturn += "SerialNumber:" + disk["SerialNumber"] + ";";
                        break;
                    }

                    // The break at the end of this loop body means only the first matching disk
                    // drive is examined.
                    foreach (ManagementObject disk in diskQuery1.Get())
                    {
                        if (disk["Model"] != null)
                        {
                            toReturn += "Model:" + disk["Model"] + ";";
                        }

                        if (disk["MediaType"] != null)
                        {
                            toReturn += "MediaType:" + disk["MediaType"] + ";";
                        }

                        if (disk["InterfaceType"] != null)
                        {
                            toReturn += "InterfaceType:" + disk["InterfaceType"] + ";";
                        }

                        if (disk["DeviceID"] != null)
                        {
                            toReturn += "DeviceID:" + disk["DeviceID"] + ";";
                        }

                        if (disk["Size"] != null)
                        {
                            toReturn += "Size:" + disk["Size"] + ";";
                        }

                        //Get partitions for drive
                        foreach (ManagementObject d in disk.GetRelated("Win32_DiskPartition"))
                        {
                            foreach (var s in d.GetRelated("Win32_LogicalDisk"))
                            {
                                if (s["Name"] != null)
                                {
                                    // For example, driveLetter "d:" matches logical disk "D:", so
                                    // "LogicalName:D:;" is appended and the whole string is
                                    // returned.
                                    if (char.ToUpperInvariant(s["Name"].ToString()[0]) == char.ToUpperInvariant(driveLetter[0]))
                                    {
                                        toReturn += "LogicalName:" + s["Name"] + ";";
                                        return toReturn;
                                    }
                                    else
                                    {
                                        // A non-matching or unnamed logical disk clears everything
                                        // gathered so far, so a later match returns only the
                                        // fields appended after the most recent reset.
                                        toReturn = "";
                                    }
                                }
                                else
                                {
                                    toReturn = "";
                                }
                            }
                        }

                        //We have gotten the displayed disk
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Exception in GetDriveHardwareInfo", ex);
            }

            // This message is returned, not thrown, when no logical disk matches.
            return "No information available for " + driveLetter;
        }

        /// <summary>
        /// Get string concatenated from various memory information attributes, currently returned:
        /// Manufacturer;
        /// Name;
        /// MemoryType;
        /// SerialNumber;
        /// Capacity;
        /// FormFactor;
        /// </summary>
        /// <returns></returns>
        public string GetMemoryHardwareInfo()
        {
            // Describes only the first memory module WMI returns, as "Key:value;" pairs for the
            // properties that are not null, for example "Manufacturer:X;Capacity:Y;". Having no
            // modules at all throws, and every failure is wrapped in an exception named after this
            // method.
            string toReturn = string.Empty;

            try
            {
                //Create query to get memory info;
                ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");
                 ManagementObjectCollection queryCollection = query.Get();
                // Count enumerates the query, so an empty result is caught before FirstOrDefault
                // could return null.
                if (queryCollection.Count == 0)
                {
                    throw new Exception("WMI query exception");
                }

                //Get memory modules
                ManagementObject memoryModule = queryCollection.Cast<ManagementObject>().FirstOrDefault();

                if (memoryModule["Manufacturer"] != null)
                {
                    toReturn += "Manufacturer:" + memoryModule["Manufacturer"] + ";";
                }

                if (memoryModule["Name"] != null)
                {
                    toReturn += "Name:" + memoryModule["Name"] + ";";
                }

                if (memoryModule["MemoryType"] != null)
                {
                    toReturn += "MemoryType:" + memoryModule["MemoryType"] + ";";
                }

                if (memoryModule["SerialNumber"] != null)
                {
                    toReturn += "SerialNumber:" + memoryModule["SerialNumber"] + ";";
                }

                if (memoryModule["Capacity"] != null)
                {
                    toReturn += "Capacity:" + memoryModule["Capacity"] + ";";
                }

                if (memoryModule["FormFactor"] != null)
                {
                    toReturn += "FormFactor:" + memoryModule["FormFactor"] + ";";
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Exception in GetMemoryHardwareInfo", ex);
            }

            return toReturn;
        }


        /// <summary>
        /// Given the VM id, return the matching ComputerSystem object.
        /// </summary>
        /// <param name="vmId"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        private ManagementObject GetTargetComputerById(string vmId, ManagementScope scope)
        {
            // Never returns null: if no Msvm_ComputerSystem row has the given Name, First throws
            // InvalidOperationException, which is logged and rethrown with its original stack by
            // the bare throw.
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "vmId: " + vmId);
                string wmiQuery = string.Format("select * from Msvm_ComputerSystem Where Name = '{0}'", EscapeWqlValue(vmId));
                var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wmiQuery));
                return searcher.Get().Cast<ManagementObject>().First();
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Exception: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Check if the VM has any shared disks. Return the list of shared displs.
        /// </summary>
        /// <param name="vmId"></param>
        /// <returns></returns>
        public List<string> GetSharedDiskPathsForVm(string vmId)
        {
            // Lists the first host resource path of each storage setting that supports persistent
            // reservations. It goes from the VM's computer system, through its single settings
            // object linked by Msvm_SettingsDefineState, to the storage allocation settings linked
            // by Msvm_VirtualSystemSettingDataComponent. OS types ordered before WindowsServer2016
            // return an empty list without touching WMI. The WMI objects are disposed in the
            // finally block, whether the method returns early, succeeds or throws.
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Checking for shared disks for vmId: " + vmId);
            ManagementObjectCollection virtualSystemSettingDatas = null;
            ManagementObject targetComputer = null;
            ManagementObject virtualSystemSettingData = null;
            ManagementObjectCollection diskSettings = null;
            List<string> sharedDiskPaths = new List<string>();
            try
            {
                HostOperatingSystemType os = this.GetOperatingSystem(null);
                // Relies on the HostOperatingSystemType ordering: types below WindowsServer2016 return an
                // empty list.
                if (os < HostOperatingSystemType.WindowsServer2016)
                {
                    Log(methodName, "Shared disks are not available on this OS");
                    return new List<string>();
                }

                // The relative namespace path targets the local machine's virtualization v2
                // namespace.
                ManagementScope scope =
                   new ManagementScope((@"root\virtualization\v2"));
                targetComputer = GetTargetComputerById(vmId, scope);
                if (targetComputer == null)
                {
                    throw new Exception("VM is null: " + vmId);
                }

                //Get MSVM_VirtualSystemSettingData
                virtualSystemSettingDatas = targetComputer.GetRelated("Msvm_VirtualSystemSettingData",
                        "Msvm_SettingsDefineState", null, null, null, null, false, null);
                // Exactly one settings object is required, so both zero and two results throw.
                if (virtualSystemSettingDatas.Count != 1)
                {
                    throw new Exception("Msvm_VirtualSystemSettingData is not valid");
                }

                //Get MSVM_StorageAllocationSettingData's
                virtualSystemSettingData = virtualSystemSettingDatas.Cast<ManagementObject>().First();
                diskSettings = virtualSystemSettingData.GetRelated("Msvm_StorageAllocationSettingData",
                    "Msvm_VirtualSystemSettingDataComponent", null, null, null, null, false, null);

                //Look for shared disks (look at hostResources' PersistentReservationsSupported = True)
                var sharedDisks = diskSettings.Cast<ManagementObject>()
                                              .Where(diskSetting => diskSetting.Properties["PersistentReservationsSupported"].Value.ToString() == "True")
                                              .ToList();
                foreach (ManagementObject sharedDisk in sharedDisks)
                {
                    // Only the first element of HostResource is taken as the disk path.
                    string[] hostResourceArray = sharedDisk["HostResource"] as string[];
                    if (hostResourceArray == null)
                    {
                        throw new Exception("hostResourceArray is null for VM : " + vmId);
                    }

                    sharedDiskPaths.Add(hostResourceArray[0]);
                    Log(methodName, " Found shared disk: " + hostResourceArray[0]);
                }
            }
            catch (Exception ex)
            {
                // The catch logs three lines and rethrows, so callers still see the original
                // exception.
                Log(MethodBase.GetCurrentMethod().Name, "Unable to get shared disks for vmId: " + vmId);
                Log(MethodBase.GetCurrentMethod().Name, "Shared disks might not be configured for this vm: " + vmId);
                Log(MethodBase.GetCurrentMethod().Name, "Exception: " + ex);
                throw;
            }
            finally
            {
                // Every object here is null-checked because an early return or exception can leave
                // any of them unassigned.
                virtualSystemSettingDatas?.Dispose();

                targetComputer?.Dispose();

                virtualSystemSettingData?.Dispose();

                diskSettings?.Dispose();
            }

            return sharedDiskPaths;
        }

        /// <summary>
        /// The replication-mode check is delegated entirely; the result reflects only the local VM
        /// with this ID.
        /// </summary>
        public bool IsVmReplicaDestination(string vmId)
        {
            return VirtualMachineOperations.CheckReplicationMode(vmId, logProvider);
        }

        /// <summary>
        /// Reads System log events that have the given ID and were created strictly after dateFrom.
        /// eventId is inserted into the XPath as given. The date is written as an ISO timestamp
        /// with seven fractional digits, the literal "00", and then the K offset, which is "Z" for
        /// UTC values, "+hh:mm" for local ones and empty for unspecified ones.
        /// </summary>
        public System.Collections.IList GetSystemLogEvents(string eventId, DateTime dateFrom)
        {
            string dateFromConverted = dateFrom.ToString("yyyy-MM-ddTHH:mm:ss.fffffff00K", CultureInfo.InvariantCulture);
            string logLocation = "System";
            string xPathQuery = string.Format("*[System/EventID={0} and System/TimeCreated/@SystemTime > '{1}']", eventId, dateFromConverted);

            EventLogReader reader = new EventLogReader(new EventLogQuery(logLocation, PathType.LogName, xPathQuery));
            var logRecords = new List<EventRecord>();

            // ReadEvent returns null once the query is exhausted, so every matching record is held
            // in memory before the list is returned as a plain IList.
            for (EventRecord eventdetail = reader.ReadEvent(); eventdetail != null; eventdetail = reader.ReadEvent())
            {
                logRecords.Add(eventdetail);
            }

            return logRecords;
        }

        /// <summary>
        /// The agent chooses the port from the given range; the host argument is not used.
        /// </summary>
        public int GetOpenPort(Host host, int startRange, int endRange, bool randomize)
        {
            return agentEnvironmentProvider.GetOpenPort(startRange, endRange, randomize);
        }

        public List<int> GetOpenPorts(HostBase host, int startRange, int endRange)
        {
            return agentEnvironmentProvider.GetOpenPorts(startRange, endRange);
        }

        public HostExternalIdentifier GetHostExternalIdentifier(HostBase host)
        {
            var toReturn = agentEnvironmentProvider.GetHostExternalIdentifier();
            // ExternalIdentifiers must be non-null, because the trace reads its Count before
            // returning.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Returning {toReturn.ExternalIdentifiers.Count} MACs");
            return toReturn;
        }
        /// <summary>
        /// Prefixes each trace with a label built from the runtime type name and the calling
        /// method's name, and forwards the exception only when one is given.
        /// </summary>
        private void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added in front of quotes are not
        /// doubled again; for example a\b'c becomes a\\b\'c. A null input returns null.
        /// </summary>
        private static string EscapeWqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        public string GetVirtualMachineClusterNode(string managedByBackupAgentId, string targetVirtualMachineSystemId)
        {
            // The result is the string ClusterUtilities builds from the cluster's nodes and VMs
            // for the target system ID.
            var clusterInfo = ClusterUtilities.GetClusterNodesAndVms(logProvider, targetVirtualMachineSystemId);
            return clusterInfo;
        }

        /// <summary>
        /// Runs Get-ComputerInfo on a long-running task and waits up to 60000 ms. It returns the
        /// task's result when the task finishes in time, and otherwise returns false and leaves the
        /// task running. A fault raised while waiting is caught; it is rethrown when throwOnError
        /// is set and otherwise logged as false. The host argument is not used.
        /// </summary>
        public bool IsAzureStackHci(HostBase host, bool throwOnError)
        {
            // On HCI this invocation can block the application.
            // The call runs as a task and returns false if it does not complete within the timeout.

            try
            {
                // Create a task
                var t = Task.Factory.StartNew(() =>
                {
                    // Executes in the background task, so a blocking PowerShell call ties up only
                    // that task's thread.
                    var result = Providers.Powershell.PowershellCommandBuilder.CreateCommand("Get-ComputerInfo")
                                           .Execute();

                    // Zero or several result objects both count as not HCI.
                    if (result.Count != 1)
                        return false;

                    // A missing OsName property or null value becomes an empty string and
                    // therefore false; the match against the HCI OS name ignores case.
                    return string.Equals(result[0].Properties["OsName"]?.Value?.ToString() ?? string.Empty, "Microsoft Azure Stack HCI",
                        StringComparison.OrdinalIgnoreCase);
                }, TaskCreationOptions.LongRunning);

                // Wait for 60 seconds.
                t.Wait(60000);

                // A task that faulted within the wait would already have thrown from Wait, so here
                // a completed task has a result to return.
                if (t.IsCompleted)
                    return t.Result;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get result in time. Returning false");
                return false;
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;

                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get result, it will returns false.", ex);

                return false;
            }
        }

        /// <summary>
        /// Grouping VMs by host is not offered locally; this member always throws.
        /// </summary>
        public Dictionary<string, List<VirtualMachine>> GetHostsVirtualMachines(HostBase host)
        {
            throw new NotSupportedException();
        }

    
    }
}
