/*
 * WCF contract through which the agent inspects and acts on a virtualization host. It covers
 * virtual machines with their disks and state, shares and drives, backup location status, files
 * and folders, operating system details, core counts, infrastructure and open ports.
 * IsAzureStackHci and GetHostName take no arguments. Every other operation takes a sessionToken
 * first, and most name the target host as a Host or a HostBase. Results come back in out
 * parameters, while the ServiceReturn carries the outcome of the call.
 */
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Services;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
// Both HostManagement namespaces hold these; the host environment providers (Lannoto.Contracts)
// answer with the shared contracts' ones.
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using VirtualMachineState = Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentHostEnvironmentOperations
    {
        /// <summary>
        /// Unlike the rest of this contract, the answer comes inside ServiceReturn&lt;bool&gt;
        /// rather than through an out parameter.
        /// </summary>
        [OperationContract]
        ServiceReturn<bool> IsAzureStackHci();

        [OperationContract]
        ServiceReturn GetHostName(out string hostName);

        [OperationContract]
        ServiceReturn GetCluster(string sessionToken, HostBase host, out HostCluster hostCluster);

        [OperationContract]
        ServiceReturn GetVirtualMachines(string sessionToken, HostBase host, out IEnumerable<VirtualMachine> virtualMachines);

        /// <summary>
        /// Takes the concrete Host, while most other VM queries accept any HostBase.
        /// </summary>
        [OperationContract]
        ServiceReturn GetVirtualMachinesCount(string sessionToken, Host host, out int virtualMachinesCount);

        /// <summary>
        /// Returns two outputs: whether the VM runs on another host among hostsToCheck, and
        /// owningHost, which identifies that host.
        /// </summary>
        [OperationContract]
        ServiceReturn IsVirtualMachineRunningOnAnotherHost(string sessionToken, VirtualMachine virtualMachine, List<Host> hostsToCheck, out Host owningHost, out bool runningOnAnotherHost);

        [OperationContract]
        ServiceReturn GetVirtualDisks(string sessionToken, HostBase host, VirtualMachine virtualMachine, out IEnumerable<VirtualDisk> virtualDisks);

        [OperationContract]
        ServiceReturn GetVirtualDisksByConfigFilePath(string sessionToken, Host host, string configFilePath, out IEnumerable<VirtualDisk> virtualDisks);

        [OperationContract]
        ServiceReturn GetVirtualMachineState(string sessionToken, HostBase host, VirtualMachine virtualMachine, out VirtualMachineState state);

        [OperationContract]
        ServiceReturn VirtualMachineExists(string sessionToken, HostBase host, VirtualMachine virtualMachine, out bool exists);

        /// <summary>
        /// newState uses the shared contracts' VirtualMachineState through the alias above, the
        /// same type GetVirtualMachineState returns.
        /// </summary>
        [OperationContract]
        ServiceReturn ChangeVirtualMachineState(string sessionToken, HostBase host, VirtualMachine virtualMachine, VirtualMachineState newState);

        [OperationContract]
        ServiceReturn ShutdownVirtualMachine(string sessionToken, HostBase host, VirtualMachine virtualMachine);

        [OperationContract]
        ServiceReturn GracefullyShutdownVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine);

        [OperationContract]
        ServiceReturn DeleteVirtualMachine(string sessionToken, HostBase host, VirtualMachine virtualMachine);

        [OperationContract]
        ServiceReturn GetHost(string sessionToken, string hostAddress, string hostPort, UserAccountCredential credential, out Host host);

        /// <summary>
        /// Share names come back as string pairs in a dictionary rather than as a list.
        /// </summary>
        [OperationContract]
        ServiceReturn GetShareNames(string sessionToken, Host host, out Dictionary<string, string> shareNames);

        [OperationContract]
        ServiceReturn DeleteShare(string sessionToken, Host host, string shareName);

        /// <summary>
        /// Takes a LocalBackupLocation rather than a share name, unlike DeleteShare.
        /// </summary>
        [OperationContract]
        ServiceReturn DeleteDriveShare(string sessionToken, Host host, LocalBackupLocation location);

        /// <summary>
        /// The default of true is a C# compile-time default for callers going through this
        /// interface type; it is not part of the WCF message.
        /// </summary>
        [OperationContract]
        ServiceReturn GetDriveList(string sessionToken, HostBase host, out List<LocalBackupLocation> drives, bool ignoreHiddenOrSystem = true);

        /// <summary>
        /// Contracts.Data.LocationManagement resolves through the enclosing Lannoto namespace to
        /// Lannoto.Contracts.Data.LocationManagement, which is why these three status types are
        /// written partly qualified.
        /// </summary>
        [OperationContract]
        ServiceReturn GetLocationStatus(string sessionToken, HostBase host, BackupLocation backupLocation, out Contracts.Data.LocationManagement.BackupLocationStatus backupLocationStatus);

        [OperationContract]
        ServiceReturn GetNetworkLocationStatus(string sessionToken, HostBase host, NetworkBackupLocation networkLocation, out Contracts.Data.LocationManagement.NetworkLocationStatus networkLocationStatus);

        [OperationContract]
        ServiceReturn GetServerLocationStatus(string sessionToken, HostBase host, ServerBackupLocation serverLocation, out Contracts.Data.LocationManagement.ServerLocationStatus serverLocationStatus);

        /// <summary>
        /// Tests connection to a location and returns nothing beyond the ServiceReturn, unlike the
        /// Get*LocationStatus calls.
        /// </summary>
        [OperationContract]
        ServiceReturn TestNetworkLocationConnection(string sessionToken, Host host, NetworkBackupLocation networkBackupLocation);

        [OperationContract]
        ServiceReturn TestServerLocationConnection(string sessionToken, Host host, ServerBackupLocation serverBackupLocation);

        [OperationContract]
        ServiceReturn CheckAutomountStatus(string sessionToken, HostBase host, out AutomountStatus status);

        /// <summary>
        /// Accepts VirtualMachineBase, so the base type is enough for snapshot and incremental
        /// checks.
        /// </summary>
        [OperationContract]
        ServiceReturn CheckSnapshotMergeStatus(string sessionToken, HostBase host, VirtualMachineBase virtualMachine, out bool merged);

        [OperationContract]
        ServiceReturn IsIncrementalBackupEnabled(string sessionToken, HostBase host, VirtualMachineBase virtualMachine, out bool enabled);

        [OperationContract]
        ServiceReturn CheckForMappedDriveRestoreLocation(string sessionToken, HostBase host, string driveLetter, out bool mapped);

        /// <summary>
        /// Checks many paths in one call; nonExistingFiles holds only the ones not found.
        /// </summary>
        [OperationContract]
        ServiceReturn CheckFileExistStatus(string sessionToken, HostBase host, IEnumerable<string> files, out List<string> nonExistingFiles);

        [OperationContract]
        ServiceReturn FileExists(string sessionToken, Host host, string fileLocation, out bool exists);

        [OperationContract]
        ServiceReturn FolderExists(string sessionToken, HostBase host, string folderLocation, out bool exists);

        /// <summary>
        /// allowedFileExtensions filters the listing of path, and each match comes back as a
        /// LannotoFileInfo.
        /// </summary>
        [OperationContract]
        ServiceReturn GetFileList(string sessionToken, Host host, string path, List<string> allowedFileExtensions, out List<LannotoFileInfo> foundFiles);

        /// <summary>
        /// Searches folder and its subfolders for names matching filePattern and returns their
        /// paths as strings.
        /// </summary>
        [OperationContract]
        ServiceReturn GetFilePatternRecursive(string sessionToken, Host host, string folder, string filePattern, out List<string> foundFiles);

        [OperationContract]
        ServiceReturn DeleteFiles(string sessionToken, HostBase host, List<string> fileLocations);

        /// <summary>
        /// Three outputs: the created path, plus separate flags for a rejected name and for a
        /// folder that already exists, so callers can tell these apart from other failures.
        /// </summary>
        [OperationContract]
        ServiceReturn CreateNewDirectory(string sessionToken, HostBase host, string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists);

        [OperationContract]
        ServiceReturn GetSubDirectories(string sessionToken, HostBase host, string directoryPath, bool ignoreHiddenOrSystem, out List<LannotoDirectoryInfo> subDirectories);

        [OperationContract]
        ServiceReturn GetOperatingSystem(string sessionToken, HostBase host, out HostOperatingSystemType operatingSystemType);

        /// <summary>
        /// The tuple element names ProductName, CurrentBuild and Edition exist only for C# callers;
        /// the underlying value tuple carries them as Item1 to Item3.
        /// </summary>
        [OperationContract]
        ServiceReturn GetOsVersion(string sessionToken, HostBase host, out (string ProductName, string CurrentBuild, string Edition) envInfo);

        [OperationContract]
        ServiceReturn GetMaxConfigurationSupportedVersion(string sessionToken, HostBase host, out string configurationVersion);

        /// <summary>
        /// Takes no host; it passes VmbAllowOperationResponse items on to the agent.
        /// </summary>
        [OperationContract]
        ServiceReturn AddHostAllowedToCacheList(string sessionToken, IList<VmbAllowOperationResponse> vmbAllowOperationResponses);

        [OperationContract]
        ServiceReturn GetNumberOfCores(string sessionToken, Host host, out int numberOfCores);

        /// <summary>
        /// Takes the summaries the caller already has and returns new ones in a separate list,
        /// leaving the input list as a parameter only.
        /// </summary>
        [OperationContract]
        ServiceReturn GetInfrastructure(string sessionToken, HostBase hostToQuery, List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries, out List<InfrastructureSummary> newInfrastructureSummaries);

        /// <summary>
        /// Returns one port from startRange to endRange; randomize asks for a random pick rather
        /// than the first found.
        /// </summary>
        [OperationContract]
        ServiceReturn GetOpenPort(string sessionToken, Host hostToQuery, int startRange, int endRange, bool randomize, out int openPort);

        /// <summary>
        /// Same range as GetOpenPort, but returns every open port found instead of one.
        /// </summary>
        [OperationContract]
        ServiceReturn GetOpenPorts(string sessionToken, HostBase hostToQuery, int startRange, int endRange, out List<int> openPorts);

        [OperationContract]
        ServiceReturn GetHostExternalIdentifier(string sessionToken, HostBase hostToQuery, out WelleRix.Contracts.Dto.AgentApi.Connector.HostExternalIdentifier hostExternalIdentifier);
    }
}
