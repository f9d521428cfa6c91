/*
 * Declares host-side environment operations, most taking the target host as their first argument:
 * connection tests, cluster and datastore discovery, VM listing, state control and deletion, disk
 * and snapshot queries, backup location status, shares and files, operating system details, and
 * port lookup. Some parameters accept HostBase while others require the concrete Host, so callers
 * holding only a HostBase can call just the former. A block of members takes no host at all and
 * works from VM ids, names or paths alone.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IHostEnvironmentProvider
    {
        /// <summary>
        /// All results come back through out parameters: separate success flags for the management
        /// server and hypervisor, a failure reason and the host name; connectionsToTest selects
        /// which connections are tried.
        /// </summary>
        void TestHostConnection(Vmb.SharedContracts.Data.Config.HostBase host, ConnectionsToTest connectionsToTest, out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName);

        void TestNetworkLocationConnection(Vmb.SharedContracts.Data.Config.Host host, Vmb.SharedContracts.Data.Config.NetworkBackupLocation networkLocation);

        void TestServerLocationConnection(Vmb.SharedContracts.Data.Config.Host host, Vmb.SharedContracts.Data.Config.ServerBackupLocation serverLocation);

        string GetHostName(Vmb.SharedContracts.Data.Config.HostBase host);

        HostCluster GetCluster(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// Returns concrete Host objects, which can feed members that require Host rather than
        /// HostBase.
        /// </summary>
        List<Vmb.SharedContracts.Data.Config.Host> GetHostsInCluster(HostCluster cluster);

        List<string> GetHostDatastores(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// Takes the cluster's hosts and existing summaries alongside the host to query, so the
        /// caller supplies current infrastructure state.
        /// </summary>
        List<Contracts.Data.HostManagement.InfrastructureSummary> GetInfrastructure(Vmb.SharedContracts.Data.Config.HostBase hostToQuery, List<Vmb.SharedContracts.Data.Config.HostBase> hostsInCluster, List<Contracts.Data.HostManagement.InfrastructureSummary> existingInfrastructureSummaries);

        Dictionary<Vmb.SharedContracts.Data.Config.HostBase, List<string>> GetHostsDatastores(List<Vmb.SharedContracts.Data.Config.HostBase> hosts);

        List<Vmb.SharedContracts.Data.Config.VirtualMachine> GetVirtualMachines(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// Keys VM lists by string, unlike GetVirtualMachines, which returns one flat list for the
        /// host.
        /// </summary>
        Dictionary<string, List<Vmb.SharedContracts.Data.Config.VirtualMachine>> GetHostsVirtualMachines(Vmb.SharedContracts.Data.Config.HostBase host);

        int GetVirtualMachineCount(Vmb.SharedContracts.Data.Config.Host host);

        string GetVirtualMachineClusterNode(string managedByBackupAgentId, string targetVirtualMachineSystemId);

        /// <summary>
        /// The bool answers the question; owningHost is returned through the out parameter.
        /// </summary>
        bool IsVirtualMachineOnAnotherHost(Vmb.SharedContracts.Data.Config.VirtualMachine vm, List<Vmb.SharedContracts.Data.Config.Host> hostsToCheck, out Vmb.SharedContracts.Data.Config.Host owningHost);

        /// <summary>
        /// Two overloads: one resolves disks from a VM object, the other from a configuration file
        /// path on a concrete Host.
        /// </summary>
        List<Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        List<Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks(Vmb.SharedContracts.Data.Config.Host host, string configFilePath);

        List<Contracts.Data.HostManagement.VirtualMachineSnapshot> GetVirtualMachineSnapshots(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase vm);

        VirtualMachineState GetVirtualMachineState(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        bool VirtualMachineExists(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        /// <summary>
        /// newState uses the same VirtualMachineState type returned by GetVirtualMachineState.
        /// </summary>
        void ChangeVirtualMachineState(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm, Vmb.SharedContracts.Data.HostManagement.VirtualMachineState newState);

        /// <summary>
        /// A separate member, GracefullyShutDownVirtualMachine, requires a concrete Host where this
        /// one accepts HostBase.
        /// </summary>
        void ShutDownVirtualMachine(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        void GracefullyShutDownVirtualMachine(Vmb.SharedContracts.Data.Config.Host host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        void DeleteVirtualMachine(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachine vm);

        /// <summary>
        /// Builds a Host from address, port, credential, an authentication token and the managing
        /// backup agent id.
        /// </summary>
        Vmb.SharedContracts.Data.Config.Host GetHost(string hostAddress, string hostPort, Vmb.SharedContracts.Data.Config.Credential credential, string authenticationToken, string managedByBackupAgentId);

        /// <summary>
        /// The bool answers; the reason comes back through notSupportedReason.
        /// </summary>
        bool VssSupported(Vmb.SharedContracts.Data.Config.Host host, Vmb.SharedContracts.Data.Config.VirtualMachine vm, out Contracts.Data.HostManagement.Vss.NotSupportedReason notSupportedReason);

        List<Vmb.SharedContracts.Data.Config.LocalBackupLocation> GetLocalLocationList(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// The parameter named BackupLocation takes the base BackupLocation type, while the next
        /// two overloads take the network and server subtypes.
        /// </summary>
        Contracts.Data.LocationManagement.BackupLocationStatus GetLocationStatus(
            Vmb.SharedContracts.Data.Config.HostBase host,
            Vmb.SharedContracts.Data.Config.BackupLocation BackupLocation);

        Contracts.Data.LocationManagement.NetworkLocationStatus GetNetworkLocationStatus(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.NetworkBackupLocation networkLocation);

        Contracts.Data.LocationManagement.ServerLocationStatus GetServerLocationStatus(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.ServerBackupLocation serverLocation);

        void DeleteShare(Vmb.SharedContracts.Data.Config.Host host, string shareName);

        void DeleteDriveShare(Vmb.SharedContracts.Data.Config.Host host, Vmb.SharedContracts.Data.Config.LocalBackupLocation location);

        void DeleteFiles(Vmb.SharedContracts.Data.Config.HostBase host, List<string> fileLocations);

        Dictionary<string, string> GetShareNames(Vmb.SharedContracts.Data.Config.Host host);

        Contracts.Data.HyperV.AutomountStatus CheckAutomountStatus(Vmb.SharedContracts.Data.Config.HostBase host);

        bool CheckSnapshotMergeStatus(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase vm);

        bool IsIncrementalBackupEnabled(Vmb.SharedContracts.Data.Config.HostBase host, Vmb.SharedContracts.Data.Config.VirtualMachineBase vm);

        bool CheckForMappedDriveRestoreLocation(Vmb.SharedContracts.Data.Config.HostBase host, string driveLetter);

        List<string> CheckFileExistStatus(Vmb.SharedContracts.Data.Config.HostBase host, IEnumerable<string> files);

        bool FolderExists(Vmb.SharedContracts.Data.Config.HostBase host, string folderLocation);

        bool FileExists(Vmb.SharedContracts.Data.Config.Host host, string fileLocation);

        List<Contracts.Data.DriveManagement.LannotoFileInfo> GetFileList(Vmb.SharedContracts.Data.Config.Host host, string path, List<string> allowedFileExtensions);

        List<string> GetFilePatternRecursive(Vmb.SharedContracts.Data.Config.Host host, string folder, string filePattern);

        /// <summary>
        /// Same out contract as the agent-side CreateNewDirectory, with the target host added
        /// first.
        /// </summary>
        bool CreateNewDirectory(Vmb.SharedContracts.Data.Config.HostBase host, string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists);

        List<Contracts.Data.DriveManagement.LannotoDirectoryInfo> GetSubDirectories(Vmb.SharedContracts.Data.Config.HostBase host, string directoryPath, bool ignoreHiddenOrSystem);

        HostOperatingSystemType GetOperatingSystem(Vmb.SharedContracts.Data.Config.HostBase host);

        (string version, string name, string releaseId) GetOsVersion(Vmb.SharedContracts.Data.Config.HostBase host);
        
        string GetMaxConfigurationSupportedVersion(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// Takes raw address and credentials rather than a host object.
        /// </summary>
        bool IsWindows10(string hostAddress, string username, string password);

        int GetNumberOfCores(Vmb.SharedContracts.Data.Config.Host host);

        /// <summary>
        /// From here to GetSystemLogEvents, members take no host argument and work from paths, VM
        /// ids or names alone.
        /// </summary>
        void SetParentHardDisk(string childPath, string parentPath);

        string GetParentHardDisk(string vhdPath);

        DateTime GetLastBootupDateTime();

        DateTime GetLastStateChangeDateTime(string vmId);

        DateTime GetLastConfigChangeDateTime(string vmId);

        bool IsVmOnCurrentNode(string vmName);

        TimeSpan GetVmProcessUptime(string vmId);

        string GetDriveHardwareInfo(string driveLetter);

        string GetMemoryHardwareInfo();

        List<string> GetSharedDiskPathsForVm(string vmId);

        bool IsVmReplicaDestination(string vmId);

        // The records are System.Diagnostics.Eventing.Reader.EventRecord, which Mono lacks: named in
        // the signature, it stops every implementing class from loading there.
        System.Collections.IList GetSystemLogEvents(string eventId, DateTime dateFrom);

        /// <summary>
        /// randomize picks whether the single port returned from the range is chosen at random.
        /// </summary>
        int GetOpenPort(Vmb.SharedContracts.Data.Config.Host host, int startRange, int endRange, bool randomize);

        List<int> GetOpenPorts(Vmb.SharedContracts.Data.Config.HostBase host, int startRange, int endRange);

        WelleRix.Contracts.Dto.AgentApi.Connector.HostExternalIdentifier GetHostExternalIdentifier(Vmb.SharedContracts.Data.Config.HostBase host);

        /// <summary>
        /// throwOnError lets the caller choose between getting an exception on failure and getting
        /// only the bool.
        /// </summary>
        bool IsAzureStackHci(Vmb.SharedContracts.Data.Config.HostBase host, bool throwOnError);
    }
}
