/*
 * Defines the WCF contract a sub-agent exposes for querying and changing hosts: clusters, virtual
 * machines and their disks, drive shares, backup locations and the file system. Nearly every call
 * names its target with a Host after the session token, and a Host can come from GetHost,
 * GetNodeWhereVmIsRunning or IsVirtualMachineRunningOnAnotherHost. Each call returns a
 * SubAgentServiceReturn for its outcome and passes data back through out parameters, which WCF
 * carries in the reply message.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface
{
    [ServiceContract]
    public interface ISubAgentHostEnvironmentOperations
    {
        /// <summary>
        /// Unlike the other calls, takes no Host or VirtualMachine; the session token is its only
        /// input.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetNodeWhereVmIsRunning(string sessionToken, 
            out Host clusterNode);

        /// <summary>
        /// GetCluster yields the HostCluster that GetHostsInCluster takes, so the two chain to list
        /// a cluster's hosts starting from one Host.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetCluster(string sessionToken, 
            Host host,
            out HostCluster hostCluster);

        [OperationContract]
        SubAgentServiceReturn GetHostsInCluster(string sessionToken, 
            HostCluster hostCluster, 
            out IEnumerable<Host> hosts);

        [OperationContract]
        SubAgentServiceReturn GetVirtualMachines(string sessionToken, Host host, out IEnumerable<VirtualMachine> virtualMachines);

        [OperationContract]
        SubAgentServiceReturn GetVirtualMachinesCount(string sessionToken, Host host, out int virtualMachinesCount);

        /// <summary>
        /// Checks the VirtualMachine only against the hosts in hostsToCheck, and returns owningHost
        /// together with the runningOnAnotherHost flag.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn IsVirtualMachineRunningOnAnotherHost(string sessionToken, VirtualMachine virtualMachine, 
            List<Host> hostsToCheck, 
            out Host owningHost,
            out bool runningOnAnotherHost);

        [OperationContract]
        SubAgentServiceReturn GetVirtualDisks(string sessionToken, 
            Host host,
            VirtualMachine virtualMachine, 
            out IEnumerable<VirtualDisk> virtualDisks);

        /// <summary>
        /// Finds disks by a configuration file path on the given host instead of by a
        /// VirtualMachine object.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetVirtualDisksByConfigFilePath(string sessionToken, Host host, string configFilePath, out IEnumerable<VirtualDisk> virtualDisks);

        [OperationContract]
        SubAgentServiceReturn GetVirtualMachineState(string sessionToken, 
            Host host,
            VirtualMachine virtualMachine, 
            out VirtualMachineState state);

        [OperationContract]
        SubAgentServiceReturn VirtualMachineExists(
            string sessionToken,
            Host host,
            VirtualMachine virtualMachine, 
            out bool exists);

        /// <summary>
        /// Takes the target VirtualMachineState as input; ShutdownVirtualMachine and
        /// DeleteVirtualMachine below take no state and return nothing beyond the
        /// SubAgentServiceReturn.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ChangeVirtualMachineState(string sessionToken, 
            Host host,
            VirtualMachine virtualMachine, 
            VirtualMachineState newState);

        [OperationContract]
        SubAgentServiceReturn ShutdownVirtualMachine(string sessionToken, 
            Host host,
            VirtualMachine virtualMachine);

        [OperationContract]
        SubAgentServiceReturn DeleteVirtualMachine(
            string sessionToken,
            Host host,
            VirtualMachine virtualMachine);

        /// <summary>
        /// Builds a Host from an address, a port passed as a string and a credential; the result is
        /// what the other calls take as host.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetHost(string sessionToken, 
            string hostAddress, 
            string hostPort, 
            UserAccountCredential credential,
            out Host host);

        /// <summary>
        /// ShareDrive and ShareDriveIfNecessary take the same arguments and both return a
        /// LocalBackupLocation in updatedLocation, separate from the location passed in.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ShareDrive(string sessionToken,
            Host host,
            LocalBackupLocation location, string shareName,
            string shareDescription, string userName,
            string password, string ipAddress,
            bool isPrimary, bool isRestore,
            out LocalBackupLocation updatedLocation);

        /// <summary>
        /// Share names come back in a Dictionary&lt;string, string&gt;, so each key appears at most
        /// once.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetShareNames(string sessionToken, 
            Host host, 
            out Dictionary<string, string> shareNames);

        [OperationContract]
        SubAgentServiceReturn IsDriveShared(string sessionToken, 
            Host host, 
            LocalBackupLocation location, 
            out bool shared);

        [OperationContract]
        SubAgentServiceReturn ShareDriveIfNecessary(string sessionToken,
            Host host, 
            LocalBackupLocation location,
            string shareName, 
            string shareDescription, 
            string username,
            string password, 
            string ipAddress,
            bool isPrimary,
            bool isRestore,
            out LocalBackupLocation updatedLocation);

        /// <summary>
        /// DeleteShare picks the share by name, while DeleteDriveShare below picks it by
        /// LocalBackupLocation.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn DeleteShare(string sessionToken, Host host, string shareName);

        [OperationContract]
        SubAgentServiceReturn DeleteDriveShare(string sessionToken, 
            Host host,
            LocalBackupLocation location);

        /// <summary>
        /// ignoreHiddenOrSystem defaults to true; C# inserts that default at each call site
        /// compiled against this interface.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetDriveList(string sessionToken, Host host, out List<LocalBackupLocation> drives, bool ignoreHiddenOrSystem = true);

        [OperationContract]
        SubAgentServiceReturn GetDriveStatus(string sessionToken, 
            Host host, 
            LocalBackupLocation localBackupLocation, 
            out LocalLocationStatus driveStatus);

        /// <summary>
        /// Each kind of backup location has its own status call and status type: local drives,
        /// network locations and server locations; the two Test calls below return only the
        /// outcome.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetNetworkLocationStatus(string sessionToken, 
            Host host,
            NetworkBackupLocation networkLocation, out NetworkLocationStatus networkLocationStatus);

        [OperationContract]
        SubAgentServiceReturn GetServerLocationStatus(string sessionToken, 
            Host host,
            ServerBackupLocation serverLocation, out ServerLocationStatus serverLocationStatus);

        [OperationContract]
        SubAgentServiceReturn TestNetworkLocationConnection(string sessionToken, 
            Host host,
            NetworkBackupLocation networkBackupLocation);

        [OperationContract]
        SubAgentServiceReturn TestServerLocationConnection(string sessionToken,
            Host host,
            ServerBackupLocation serverBackupLocation);

        [OperationContract]
        SubAgentServiceReturn CheckAutomountStatus(string sessionToken, Host host, out AutomountStatus status);

        [OperationContract]
        SubAgentServiceReturn CheckSnapshotMergeStatus(string sessionToken, Host host, VirtualMachine virtualMachine, out bool merged);

        [OperationContract]
        SubAgentServiceReturn IsIncrementalBackupEnabled(string sessionToken, Host host,
            VirtualMachine virtualMachine, out bool enabled);
        
        [OperationContract]
        SubAgentServiceReturn CheckForMappedDriveRestoreLocation(string sessionToken, Host host, string driveLetter, out bool mapped);

        /// <summary>
        /// Takes any sequence of paths and returns in nonExistingFiles the ones reported missing,
        /// so a single call covers many files instead of one FileExists call per path.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn CheckFileExistStatus(string sessionToken, Host host, IEnumerable<string> files, out List<string> nonExistingFiles);
        
        [OperationContract]
        SubAgentServiceReturn FileExists(string sessionToken, Host host, string fileLocation, out bool exists);

        [OperationContract]
        SubAgentServiceReturn FolderExists(string sessionToken, Host host, string folderLocation, out bool exists);

        /// <summary>
        /// Contracts.Data.DriveManagement resolves as Lannoto.Contracts.Data.DriveManagement,
        /// because the name Contracts is searched for through the enclosing namespaces up to
        /// Lannoto; no using directive imports it here.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetFileList(string sessionToken, 
            Host host, 
            string path, 
            List<string> allowedFileExtensions,
            out List<Contracts.Data.DriveManagement.LannotoFileInfo> foundFiles);

        [OperationContract]
        SubAgentServiceReturn GetFilePatternRecursive(string sessionToken, 
            Host host, 
            string folder, 
            string filePattern,
            out List<string> foundFiles);

        [OperationContract]
        SubAgentServiceReturn DeleteFiles(string sessionToken, Host host, List<string> fileLocations);


        /// <summary>
        /// Besides the outcome, returns newFolderPath and two separate flags, invalidFolderName and
        /// folderAlreadyExists, so a caller can tell these cases apart without parsing the
        /// ErrorMessage.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn CreateNewDirectory(string sessionToken,
            Host host, 
            string parentPath,
            string folderName,
            out string newFolderPath,
            out bool invalidFolderName,
            out bool folderAlreadyExists
            );

        [OperationContract]
        SubAgentServiceReturn GetSubDirectories(string sessionToken, 
            Host host, 
            string directoryPath,
            bool ignoreHiddenOrSystem,
            out List<Contracts.Data.DriveManagement.LannotoDirectoryInfo> subDirectories);

        [OperationContract]
        SubAgentServiceReturn GetOperatingSystem(string sessionToken, Host host, out HostOperatingSystemType operatingSystemType);
        
        [OperationContract]
        SubAgentServiceReturn GetNumberOfCores(string sessionToken, Host host, out int numberOfCores);

        /// <summary>
        /// Only newInfrastructureSummaries carries results back, because WCF does not return
        /// changes made to an ordinary input parameter such as existingInfrastructureSummaries.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn GetInfrastructure(string sessionToken, Host hostToQuery, List<Host> hostsInCluster,
            List<InfrastructureSummary> existingInfrastructureSummaries,
            out IEnumerable<InfrastructureSummary> newInfrastructureSummaries);
    }
}
