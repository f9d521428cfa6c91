/*
 * Declares agent-side environment queries and actions: testing and checking network, server and
 * local backup locations, managing shares and files, reading operating system, version and core
 * counts, cluster-node resources and VM ids, and finding free ports. Most operations here take no
 * host argument, unlike their counterparts in IHostEnvironmentProvider.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HostManagement
{
    public interface IAgentEnvironmentProvider
    {
        /// <summary>
        /// Returns nothing, so a failed test cannot be reported through a return value.
        /// </summary>
        void TestNetworkLocationConnection(Vmb.SharedContracts.Data.Config.NetworkBackupLocation networkLocation);

        void TestServerLocationConnection(Vmb.SharedContracts.Data.Config.ServerBackupLocation serverLocation);

        List<Vmb.SharedContracts.Data.Config.LocalBackupLocation> GetLocalLocationList();

        Contracts.Data.LocationManagement.NetworkLocationStatus GetNetworkLocationStatus(Vmb.SharedContracts.Data.Config.NetworkBackupLocation networkLocation);

        Contracts.Data.LocationManagement.ServerLocationStatus GetServerLocationStatus(Vmb.SharedContracts.Data.Config.ServerBackupLocation serverLocation);

        /// <summary>
        /// filterReplicationHosts is nullable; null leaves the host-type filter unset.
        /// </summary>
        List<Contracts.Data.HostManagement.ReplicationHost> GetServerReplicationHosts(Vmb.SharedContracts.Data.Config.ServerBackupLocation serverLocation, Vmb.SharedContracts.Data.Config.HostType? filterReplicationHosts);

        /// <summary>
        /// partialChecks defaults to false, so callers request the full check unless they pass
        /// true.
        /// </summary>
        Contracts.Data.LocationManagement.BackupLocationStatus GetLocationStatus(Vmb.SharedContracts.Data.Config.BackupLocation backupLocation, bool partialChecks = false);

        string GetHostName();

        bool IsLocalBackupLocationShared(Vmb.SharedContracts.Data.Config.LocalBackupLocation location);

        void DeleteDriveShare(Vmb.SharedContracts.Data.Config.LocalBackupLocation location);

        void DeleteShare(string shareName);

        Dictionary<string, string> GetShareNames();

        bool CheckForMappedDriveRestoreLocation(string driveLetter);

        /// <summary>
        /// Unlike its neighbours this takes a HostBase, and returns a list of strings for the given
        /// file paths.
        /// </summary>
        List<string> CheckFileExistStatus(Vmb.SharedContracts.Data.Config.HostBase host, IEnumerable<string> files);

        Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetOperatingSystem();

        (string version, string name, string releaseId) GetOsVersion();
        
        string GetMaxConfigurationSupportedVersion(string hostId);

        int GetNumberOfCores();

        List<string> GetActiveResourcesOnThisClusterNode();

        string GetVmId(string vmName);

        /// <summary>
        /// Returns a string-to-string map, kept separate from GetActiveResourcesOnThisClusterNode,
        /// which returns a flat list.
        /// </summary>
        Dictionary<string, string> GetClusteredVmsOnThisNode();

        bool FileExists(string fileLocation);

        bool FolderExists(string folderLocation);

        /// <summary>
        /// allowedFileExtensions restricts which files the listing covers.
        /// </summary>
        List<Contracts.Data.DriveManagement.LannotoFileInfo> GetFileList(string path, List<string> allowedFileExtensions);

        List<string> GetFilePatternRecursive(string folder, string filePattern);

        void DeleteFiles(List<string> fileLocations);

        /// <summary>
        /// Three out values report the new path and the two failure reasons, invalid name or
        /// existing folder, alongside the bool result.
        /// </summary>
        bool CreateNewDirectory(string parentPath, string folderName, out string newFolderPath,
            out bool invalidFolderName, out bool folderAlreadyExists);

        /// <summary>
        /// ignoreHiddenOrSystem lets the caller exclude hidden or system directories.
        /// </summary>
        List<Contracts.Data.DriveManagement.LannotoDirectoryInfo> GetSubDirectories(string directoryPath, bool ignoreHiddenOrSystem);

        /// <summary>
        /// Returns a single port from the range; randomize selects whether the pick is random
        /// rather than in order.
        /// </summary>
        int GetOpenPort(int startRange, int endRange, bool randomize);

        /// <summary>
        /// Searches for all open ports between startRange and endRange
        /// </summary>
        List<int> GetOpenPorts(int startRange, int endRange);

        /// <summary>
        /// Takes only a VM id and returns VirtualDisk entries.
        /// </summary>
        List<Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks2016(string vmId);

        WelleRix.Contracts.Dto.AgentApi.Connector.HostExternalIdentifier GetHostExternalIdentifier();
    }
}
