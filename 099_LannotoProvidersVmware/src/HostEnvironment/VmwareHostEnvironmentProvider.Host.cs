/*
 * Runs the VMware provider's host-level queries and power actions over vSphere. Each call opens a
 * session through HostSessionHelper, hands it to QueryOperation or StateOperation, and disposes it
 * before returning, so no session lasts beyond one call and logProvider is the only shared state.
 * Infrastructure-wide lookups use a QueryOperationInfrastructure instead, which
 * NewInfrastructureQuery builds from the host's address, SSO settings and user-account
 * credentials. GetHostsDatastores, GetVirtualMachineCount and VirtualMachineExists call the
 * single-host methods, so each host they touch costs its own session. Every member from
 * TestNetworkLocationConnection onward throws NotSupportedException without reading its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Providers.Vmware.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using VirtualMachineState = Lannoto.Vmb.SharedContracts.Data.HostManagement.VirtualMachineState;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using VirtualMachineSnapshot = Lannoto.Contracts.Data.HostManagement.VirtualMachineSnapshot;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    /// <summary>
    /// The IHostEnvironmentProvider members of the VMware provider that the folder lacks. Host,
    /// machine, datastore and power state queries go to vSphere through a session per call (as
    /// VSphereEnvironmentProvider does); the Windows and Hyper-V members (shares, files, drives,
    /// event logs, parent disks, ports) have no VMware form and throw NotSupportedException.
    /// </summary>
    public partial class VmwareHostEnvironmentProvider
    {
        /// <summary>
        /// Opens a vSphere session with the host's details: a session that opens is a successful
        /// connection to the management server and to the hypervisor.
        /// </summary>
        public void TestHostConnection(HostBase host, ConnectionsToTest connectionsToTest, out bool successfulConnectionManagementServer, out bool successfulConnectionHypervisor, out FailedHostConnectionReason failureReason, out string hostName)
        {
            // The flags and host name are set before the try because the catch path assigns only
            // failureReason. This keeps every out parameter assigned on failure: both flags false
            // and hostName null.
            successfulConnectionManagementServer = false;
            successfulConnectionHypervisor = false;
            hostName = null;
            try
            {
                // No query runs on the session. Reaching the body of the using block is the whole
                // test, so the management-server and hypervisor flags always succeed or fail
                // together.
                using (var session = HostSessionHelper.CreateSession(host, logProvider))
                {
                    // The name is copied from the host object, not read back from the server.
                    hostName = host.HostName;
                    successfulConnectionManagementServer = true;
                    successfulConnectionHypervisor = true;
                    failureReason = FailedHostConnectionReason.None;
                }
            }
            catch (Exception ex)
            {
                // Every exception is reported as NoResponse, whatever its cause, and logged with
                // the host address. It is not rethrown, so the caller learns of the failure only
                // through the out values.
                Log(MethodBase.GetCurrentMethod(), "Connection to " + host.HostAddress + " failed", ex);
                failureReason = FailedHostConnectionReason.NoResponse;
            }
        }

        public string GetHostName(HostBase host)
        {
            // Returns the stored name without contacting the server. The vSphere queries below use
            // this same HostName to find the host.
            return host.HostName;
        }

        public HostCluster GetCluster(HostBase host)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // The query runs inside the using block, so the cluster is fetched before the
                // session is disposed. Returning from inside the block still runs Dispose.
                return new QueryOperation(session).GetHostCluster(host.HostName);
            }
        }

        public List<string> GetHostDatastores(HostBase host)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                return new QueryOperation(session).GetHostDatastores(host.HostName);
            }
        }

        public List<InfrastructureSummary> GetInfrastructure(HostBase hostToQuery, List<HostBase> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries)
        {
            // The infrastructure query is disposed after TraverseInfrastructure returns. The
            // cluster host list and the existing summaries are passed to it as given.
            using (var query = NewInfrastructureQuery(hostToQuery))
            {
                return query.TraverseInfrastructure(hostToQuery, hostsInCluster, existingInfrastructureSummaries);
            }
        }

        public Dictionary<HostBase, List<string>> GetHostsDatastores(List<HostBase> hosts)
        {
            // Hosts are queried one after another, each through its own session, so three hosts
            // mean three sessions and three entries. Enumerable.ToDictionary throws
            // ArgumentException if two hosts compare equal as keys. A failure on any host aborts
            // the whole result.
            return hosts.ToDictionary(host => host, GetHostDatastores);
        }

        public List<VirtualMachine> GetVirtualMachines(HostBase host)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                return new QueryOperation(session).GetHostVirtualMachines(host.HostName);
            }
        }

        /// <summary>
        /// Every host the connection reaches, with its virtual machines.
        /// </summary>
        public Dictionary<string, List<VirtualMachine>> GetHostsVirtualMachines(HostBase host)
        {
            using (var query = NewInfrastructureQuery(host))
            {
                // The infrastructure query builds the dictionary; this method only disposes the
                // query once it has the result.
                return query.GetHostVirtualMachines();
            }
        }

        /// <summary>
        /// The infrastructure query for the host's connection details (as HostSessionHelper reads
        /// them for a session).
        /// </summary>
        private QueryOperationInfrastructure NewInfrastructureQuery(HostBase host)
        {
            // The pattern test also fails for null credentials, so both null and non-user-account
            // credentials are rejected with ArgumentException before any connection is attempted.
            if (!(host.Credentials is UserAccountCredential credential))
                throw new ArgumentException("The host's credentials are not a user account", nameof(host));

            // When HostPorts is null, the null-conditional operator passes null rather than an
            // empty list; a non-null sequence is copied into a new list by ToList.
            return new QueryOperationInfrastructure(host.HostAddress, host.SsoAddress, credential.Username, credential.Password,
                host.HostPorts?.ToList(), host.SsoCertificatePath, host.SsoCertificatePrivateKeyPassword, host.SsoUseDefaultCertificate, logProvider);
        }

        public int GetVirtualMachineCount(Host host)
        {
            // Counts by fetching the full machine list, so a count costs one session and a full
            // enumeration.
            return GetVirtualMachines(host).Count;
        }

        public List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> GetVirtualDisks(HostBase host, VirtualMachine vm)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // Disks are looked up by the machine's system id alone; the host only supplies the
                // session.
                return new QueryOperation(session).GetVirtualDisks(vm.VirtualMachineSystemId);
            }
        }

        public List<VirtualMachineSnapshot> GetVirtualMachineSnapshots(HostBase host, VirtualMachineBase vm)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                return new QueryOperation(session).GetVirtualMachineSnapshots(vm.VirtualMachineSystemId);
            }
        }

        /// <summary>
        /// vSphere's power states: poweredOn is Running, poweredOff TurnedOff, suspended Saved.
        /// </summary>
        public VirtualMachineState GetVirtualMachineState(HostBase host, VirtualMachine vm)
        {
            // The power state is read inside the session and mapped after the session is disposed,
            // so the switch below does no server work.
            string powerState;
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                powerState = new QueryOperation(session).GetVirtualMachineState(vm.VirtualMachineSystemId);
            }

            // The string switch is an exact, case-sensitive match: "poweredOn" maps to Running,
            // but "PoweredOn", null or any other value falls to ErrorState rather than throwing.
            switch (powerState)
            {
                case "poweredOn":
                    return VirtualMachineState.Running;
                case "poweredOff":
                    return VirtualMachineState.TurnedOff;
                case "suspended":
                    return VirtualMachineState.Saved;
                default:
                    return VirtualMachineState.ErrorState;
            }
        }

        public bool VirtualMachineExists(HostBase host, VirtualMachine vm)
        {
            // System ids are compared ignoring case, so "VM-12" and "vm-12" count as the same
            // machine. The host's whole list is fetched to answer, and a host with no machines
            // gives false.
            return GetVirtualMachines(host).Any(v => string.Equals(v.VirtualMachineSystemId, vm.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase));
        }

        public void ChangeVirtualMachineState(HostBase host, VirtualMachine vm, VirtualMachineState newState)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // Only Running and TurnedOff are handled. Any other target, such as Saved, throws
                // NotSupportedException with the state's name as the message, and the using block
                // still disposes the session.
                switch (newState)
                {
                    case VirtualMachineState.Running:
                        // Power-on is given the host name as well as the machine id, while
                        // power-off needs only the id.
                        StateOperation.PowerOnVirtualMachine(session, vm.VirtualMachineSystemId, host.HostName, logProvider);
                        break;
                    case VirtualMachineState.TurnedOff:
                        StateOperation.PowerOffVirtualMachine(session, vm.VirtualMachineSystemId, logProvider);
                        break;
                    default:
                        throw new NotSupportedException(newState.ToString());
                }
            }
        }

        public void ShutDownVirtualMachine(HostBase host, VirtualMachine vm)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // Makes the same power-off call as ChangeVirtualMachineState with TurnedOff, so
                // the two requests reach the server identically.
                StateOperation.PowerOffVirtualMachine(session, vm.VirtualMachineSystemId, logProvider);
            }
        }

        public void DeleteVirtualMachine(HostBase host, VirtualMachine vm)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // Deletion goes by system id through this session; nothing here checks beforehand
                // that the machine exists.
                StateOperation.DeleteVirtualMachine(session, vm.VirtualMachineSystemId, logProvider);
            }
        }

        private string GetVersion(HostBase host, MethodBase methodBase)
        {
            using (var session = HostSessionHelper.CreateSession(host, logProvider))
            {
                // The whole host object, not just its name, is passed to the version query. The
                // version is logged under the caller's MethodBase, so the log line names the
                // method that asked for it.
                string version = new QueryOperation(session).GetHostVersion(host);
                Log(methodBase, "Host version " + version);
                return version;
            }
        }

        public void TestNetworkLocationConnection(Host host, NetworkBackupLocation networkLocation)
        {
            // This member and every one after it throws at once, before any session or argument
            // check, so a null argument still produces NotSupportedException rather than
            // ArgumentNullException.
            throw new NotSupportedException();
        }

        public void TestServerLocationConnection(Host host, ServerBackupLocation serverLocation)
        {
            throw new NotSupportedException();
        }

        public List<Host> GetHostsInCluster(HostCluster cluster)
        {
            throw new NotSupportedException();
        }

        public string GetVirtualMachineClusterNode(string managedByBackupAgentId, string targetVirtualMachineSystemId)
        {
            throw new NotSupportedException();
        }

        public bool IsVirtualMachineOnAnotherHost(VirtualMachine vm, List<Host> hostsToCheck, out Host owningHost)
        {
            throw new NotSupportedException();
        }

        public Host GetHost(string hostAddress, string hostPort, Credential credential, string authenticationToken, string managedByBackupAgentId)
        {
            throw new NotSupportedException();
        }

        public bool VssSupported(Host host, VirtualMachine vm, out Contracts.Data.HostManagement.Vss.NotSupportedReason notSupportedReason)
        {
            throw new NotSupportedException();
        }

        public List<LocalBackupLocation> GetLocalLocationList(HostBase host)
        {
            // The local-location, status and share members below all concern the host's file
            // system, which this provider never reaches. Each throws no matter which host is
            // given.
            throw new NotSupportedException();
        }

        public Contracts.Data.LocationManagement.BackupLocationStatus GetLocationStatus( HostBase host, BackupLocation BackupLocation)
        {
            throw new NotSupportedException();
        }

        public Contracts.Data.LocationManagement.NetworkLocationStatus GetNetworkLocationStatus(HostBase host, NetworkBackupLocation networkLocation)
        {
            throw new NotSupportedException();
        }

        public Contracts.Data.LocationManagement.ServerLocationStatus GetServerLocationStatus(HostBase host, ServerBackupLocation serverLocation)
        {
            throw new NotSupportedException();
        }

        public void DeleteShare(Host host, string shareName)
        {
            throw new NotSupportedException();
        }

        public void DeleteDriveShare(Host host, LocalBackupLocation location)
        {
            throw new NotSupportedException();
        }

        public void DeleteFiles(HostBase host, List<string> fileLocations)
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetShareNames(Host host)
        {
            throw new NotSupportedException();
        }

        public Contracts.Data.HyperV.AutomountStatus CheckAutomountStatus(HostBase host)
        {
            throw new NotSupportedException();
        }

        public bool CheckSnapshotMergeStatus(HostBase host, VirtualMachineBase vm)
        {
            throw new NotSupportedException();
        }

        public bool IsIncrementalBackupEnabled(HostBase host, VirtualMachineBase vm)
        {
            throw new NotSupportedException();
        }

        public bool CheckForMappedDriveRestoreLocation(HostBase host, string driveLetter)
        {
            throw new NotSupportedException();
        }

        public List<string> CheckFileExistStatus(HostBase host, IEnumerable<string> files)
        {
            // Even query-only checks like this one throw instead of returning an empty list or
            // false, so a caller cannot mistake the result for "nothing found".
            throw new NotSupportedException();
        }

        public bool FolderExists(HostBase host, string folderLocation)
        {
            throw new NotSupportedException();
        }

        public bool FileExists(Host host, string fileLocation)
        {
            throw new NotSupportedException();
        }

        public List<Contracts.Data.DriveManagement.LannotoFileInfo> GetFileList(Host host, string path, List<string> allowedFileExtensions)
        {
            throw new NotSupportedException();
        }

        public List<string> GetFilePatternRecursive(Host host, string folder, string filePattern)
        {
            throw new NotSupportedException();
        }

        public bool CreateNewDirectory(HostBase host, string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists)
        {
            // The throw happens before any out parameter is assigned, so the caller receives none
            // of newFolderPath, invalidFolderName or folderAlreadyExists.
            throw new NotSupportedException();
        }

        public List<Contracts.Data.DriveManagement.LannotoDirectoryInfo> GetSubDirectories(HostBase host, string directoryPath, bool ignoreHiddenOrSystem)
        {
            throw new NotSupportedException();
        }

        public int GetNumberOfCores(Host host)
        {
            throw new NotSupportedException();
        }

        public void SetParentHardDisk(string childPath, string parentPath)
        {
            // The parent-disk, boot-time, uptime and hardware members take no host, so they open
            // no session; they throw like the rest.
            throw new NotSupportedException();
        }

        public string GetParentHardDisk(string vhdPath)
        {
            throw new NotSupportedException();
        }

        public DateTime GetLastBootupDateTime()
        {
            throw new NotSupportedException();
        }

        public DateTime GetLastStateChangeDateTime(string vmId)
        {
            throw new NotSupportedException();
        }

        public DateTime GetLastConfigChangeDateTime(string vmId)
        {
            throw new NotSupportedException();
        }

        public bool IsVmOnCurrentNode(string vmName)
        {
            throw new NotSupportedException();
        }

        public TimeSpan GetVmProcessUptime(string vmId)
        {
            throw new NotSupportedException();
        }

        public string GetDriveHardwareInfo(string driveLetter)
        {
            throw new NotSupportedException();
        }

        public string GetMemoryHardwareInfo()
        {
            throw new NotSupportedException();
        }

        public List<string> GetSharedDiskPathsForVm(string vmId)
        {
            throw new NotSupportedException();
        }

        public bool IsVmReplicaDestination(string vmId)
        {
            throw new NotSupportedException();
        }

        public System.Collections.IList GetSystemLogEvents(string eventId, DateTime dateFrom)
        {
            throw new NotSupportedException();
        }

        public int GetOpenPort(Host host, int startRange, int endRange, bool randomize)
        {
            // The range is not examined: a start above the end still yields NotSupportedException,
            // not an argument error.
            throw new NotSupportedException();
        }

        public List<int> GetOpenPorts(HostBase host, int startRange, int endRange)
        {
            throw new NotSupportedException();
        }

        public WelleRix.Contracts.Dto.AgentApi.Connector.HostExternalIdentifier GetHostExternalIdentifier(HostBase host)
        {
            // The external identifier is not available through this provider either; callers get
            // an exception, never null.
            throw new NotSupportedException();
        }
    }
}
