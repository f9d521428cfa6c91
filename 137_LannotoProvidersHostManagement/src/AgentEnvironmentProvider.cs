/*
 * Reports on the host it runs on and on its backup targets. It tests network, server, cloud and
 * local backup locations and turns each outcome into a status object. It also lists drives,
 * shares, files and directories, detects the operating system, and reads Hyper-V and
 * failover-cluster details through WMI and PowerShell. Most file, drive and share calls are
 * forwarded to the injected drive and SMB providers. A server location is tested by opening a
 * replication session on its control port, fetching host details, pinging its replication data
 * port and exchanging a ping string on its data port. Operating-system detection reads an override
 * file first and remembers the file's absence in a static flag shared by all instances.
 */
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Contracts.OffsiteServer.Service.Data;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.HostManagement.Helpers;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.Powershell;
using Lannoto.Resources.Strings;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using ControlConnectionDetails = Lannoto.Obs.SharedContracts.Service.Data.Connection.ControlConnectionDetails;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using WelleRix.Contracts;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Lannoto.Providers.HostManagement
{
    public class AgentEnvironmentProvider : IAgentEnvironmentProvider
    {
        private readonly ILogProvider logProvider;
        private readonly ISmbProvider smbProvider;
        private readonly IDriveProvider driveProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Set only by the constructor that takes IRctUtilities, so it is null in an instance built
        /// by the other constructor.
        /// </summary>
        private readonly IRctUtilities rctUtilities;
        private readonly IBackupLocationPoolManager backupLocationPoolManager;

        /// <summary>
        /// Shared by every instance in the process. It becomes true once GetOperatingSystem finds
        /// the override file missing, after which the file is never looked for again, so a file
        /// created later goes unnoticed until the process restarts. While the file exists the flag
        /// stays false and the file is read on each call.
        /// </summary>
        private static bool overrideOsCheck;

        /// <summary>
        /// Each dependency is checked before any field is set, and a null one raises
        /// ArgumentNullException. This constructor leaves rctUtilities null, so an instance built
        /// here cannot serve GetVirtualDisks2016.
        /// </summary>
        public AgentEnvironmentProvider(IDriveProvider driveProvider, ISmbProvider smbProvider, IProfileFolderProvider profileFolderProvider, IBackupLocationPoolManager backupLocationPoolManager, ILogProvider logProvider)
        {
            if (driveProvider == null)
            {
                throw new ArgumentNullException(nameof(driveProvider));
            }

            if (smbProvider == null)
            {
                throw new ArgumentNullException(nameof(smbProvider));
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (backupLocationPoolManager == null)
            {
                throw new ArgumentNullException(nameof(backupLocationPoolManager));
            }

            this.driveProvider = driveProvider;
            this.smbProvider = smbProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.logProvider = logProvider;
            this.backupLocationPoolManager = backupLocationPoolManager;
        }

        /// <summary>
        /// Makes the same checks as the other constructor, plus rctUtilities, which
        /// GetVirtualDisks2016 needs.
        /// </summary>
        public AgentEnvironmentProvider(IDriveProvider driveProvider, ISmbProvider smbProvider, IProfileFolderProvider profileFolderProvider, IRctUtilities rctUtilities, IBackupLocationPoolManager backupLocationPoolManager, ILogProvider logProvider)
        {
            if (driveProvider == null)
            {
                throw new ArgumentNullException(nameof(driveProvider));
            }

            if (smbProvider == null)
            {
                throw new ArgumentNullException(nameof(smbProvider));
            }

            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            if (rctUtilities == null)
            {
                throw new ArgumentNullException(nameof(rctUtilities));
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }

            if (backupLocationPoolManager == null)
            {
                throw new ArgumentNullException(nameof(backupLocationPoolManager));
            }

            this.driveProvider = driveProvider;
            this.smbProvider = smbProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.rctUtilities = rctUtilities;
            this.logProvider = logProvider;
            this.backupLocationPoolManager = backupLocationPoolManager;
        }

        public void TestNetworkLocationConnection(NetworkBackupLocation networkLocation) 
        {
            // The whole test is left to the pool manager. GetNetworkLocationStatus and
            // IsLocalBackupLocationShared treat any exception that escapes here as a failed
            // connection.
            backupLocationPoolManager.PrepareBackupLocation(networkLocation);
        }

        /// <summary>
        /// Opens a replication session on the server, checks its replication data port and pings
        /// its data port; any failure throws.
        /// </summary>
        public void TestServerLocationConnection(ServerBackupLocation serverLocation)
        {
            // The host details returned by the helper are discarded here. GetServerLocationStatus
            // calls the same helper when it needs them.
            FullTestServerLocationConnectionAos(serverLocation);
        }

        public int GetNumberOfCores()
        {
            // Caps the core count at four. A machine with 2 logical processors gives 2 and one
            // with 16 gives 4. Environment.ProcessorCount counts logical processors, so
            // hyperthreads are included.
            if (Environment.ProcessorCount <= 4)
            {
                return Environment.ProcessorCount;
            }

            return 4;
        }

        public List<LocalBackupLocation> GetLocalLocationList()
        {
            List<LocalBackupLocation> listOfLocalBackupLocations = new List<LocalBackupLocation>();

            List<Contracts.Data.Hardware.LogicalDrive> listOfLogicalDrives = driveProvider.ListLogicalDrives(true, int.MaxValue);
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Listing and processing drives");
            // Each drive is converted separately. A drive that fails to convert is traced and
            // skipped while the rest are still returned, and an empty drive list gives an empty
            // list, not null.
            foreach (var logicalDrive in listOfLogicalDrives)
            {
                try
                {
                    // The blank traces before and after each drive's property dump keep the
                    // entries for different drives apart in the log.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Empty);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Name: " + logicalDrive.Name);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VolumeName: " + logicalDrive.VolumeName);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "VolumeSerialNumber: " + logicalDrive.VolumeSerialNumber);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("DriveTypeId: {0}", logicalDrive.DriveTypeId));
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "FreeSpace: " + logicalDrive.FreeSpace);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Size: " + logicalDrive.Size);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Description: " + logicalDrive.Description);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "DeviceID: " + logicalDrive.DeviceId);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "FileSystem: " + logicalDrive.FileSystem);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Directory: " + logicalDrive.SubFolderPath);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Empty);
                    var drive = Contracts.Data.Hardware.LogicalDrive.CopyAsLocalLocation(logicalDrive);
                    listOfLocalBackupLocations.Add(drive);
                }
                catch (Exception ex)
                {
                    // The continue only makes the skip explicit, since the catch is the last step
                    // of the loop body.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Drive: " + logicalDrive.Name + " could not be copied to a Local Location and will therefore not be listed in the drive list", ex);
                    continue;
                }
            }

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Drives listed and processed");
            return listOfLocalBackupLocations;
        }

        /// <summary>
        ///     Gets the location status
        /// </summary>
        /// <param name="networkLocation">network location</param>
        public NetworkLocationStatus GetNetworkLocationStatus(NetworkBackupLocation networkLocation)
        {
            // The status starts at the enum default and is stamped with local time taken before
            // the test runs.
            NetworkLocationStatus networkLocationStatus = new NetworkLocationStatus
            {
                BackupLocationAvailablity = default(BackupLocationAvailablityStatus),
                StatusCheckedTimestamp = DateTime.Now
            };

            // Test if we have a network share
            try
            {
                // Any exception from the test, whatever its cause, becomes NotConnected and is
                // only traced.
                TestNetworkLocationConnection(networkLocation);
                networkLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception testNetworkLocationException)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, testNetworkLocationException);
                networkLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.NotConnected;
            }

            // Free and total space are requested even when the test failed. This call is outside
            // the try, so an exception from it leaves the method instead of becoming a status.
            long totalSpace;
            networkLocationStatus.FreeSpace = driveProvider.GetFreeSpace(networkLocation, out totalSpace);
            networkLocationStatus.TotalSpace = totalSpace;

            return networkLocationStatus;
        }

        public ServerLocationStatus GetServerLocationStatus(ServerBackupLocation serverLocation)
        {
            ServerLocationStatus serverLocationStatus = new ServerLocationStatus
            {
                BackupLocationAvailablity = default(BackupLocationAvailablityStatus),
                StatusCheckedTimestamp = DateTime.Now
            };

            try
            {
                // The helper throws on a session, version or data-port ping failure. Only on
                // success are the host fields copied and Connected set, so a failed check leaves
                // those fields unset.
                ReplicationGetHostDetailsResponse getHostDetailsResponse = FullTestServerLocationConnectionAos(serverLocation);
                MapServerLocationStatusFromReplicationDetails(getHostDetailsResponse, serverLocation, ref serverLocationStatus);
                serverLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception ex) when (ex.Message.StartsWith("ALTERR_SERVICEVERSION_001"))
            {
                // Filters are tried in order. A message starting with the service-version error
                // code maps to IncompatibleVersion, and any other failure falls to the next catch
                // and becomes NotConnected, so this method does not throw for a failed check.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                serverLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.IncompatibleVersion;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                serverLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.NotConnected;
            }

            return serverLocationStatus;
        }

        public List<ReplicationHost> GetServerReplicationHosts(ServerBackupLocation serverLocation, HostType? filterReplicationHosts)
        {
            List<ReplicationHost> serverReplicationHosts = new List<ReplicationHost>();

            try
            {
                serverReplicationHosts = GetServerReplicationHosts(serverLocation);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Failure gives null rather than an empty list. Callers must tell a failed query
                // (null) from a server with no hosts (empty list).
                return null;
            }

            // A null filter keeps every host; with a value, only hosts of that HostType remain.
            // For example, hosts of types A, B, A filtered by A give two hosts.
            return serverReplicationHosts.Where(w => !filterReplicationHosts.HasValue || w.HostType == filterReplicationHosts.Value).ToList();
        }

        /// <summary>
        /// Runs the server check in a fixed order. It starts a replication session on the control
        /// port, checks the protocol version, switches the connection to the session token, fetches
        /// host details and pings the replication data port, and ends the session. Only then does
        /// it ping the data port over raw TCP. A replication data port failure does not throw; it
        /// is recorded in the returned details.
        /// </summary>
        private ReplicationGetHostDetailsResponse FullTestServerLocationConnectionAos(ServerBackupLocation serverLocation)
        {
            // Connecting control connection

            // Build connection details
            ControlConnectionDetails connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverLocation.ServerAddress,
                ServerPort = serverLocation.ControlPort,
                UserName = serverLocation.Credential.Username,
                Password = serverLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            // Build session details
            var sessionDetails = new SessionDetails(SessionType.ReplicationSession, serverLocation.Credential.Username, serverLocation.Credential.Password, ServiceVersions.Current.Vmb);

            // Build proxy
            var proxy = new Providers.OffsiteServer.Client.ClientProxies.Proxy(profileFolderProvider, logProvider);

            // Start session
            var startSessionResponse = proxy.Sessions.StartSession(connectionDetails, sessionDetails);
            // The error check comes before the version and token are read from the response, so an
            // error response is raised as an exception instead.
            startSessionResponse.ThrowIfError();
            ServiceVersions.CheckObsVersionForReplication(startSessionResponse.ProductProtocolVersion);
            // From here on the connection details carry the session token, which the replication
            // calls below and EndSession rely on.
            connectionDetails.SetAuthenticatedDetails(startSessionResponse.Jwt);

            //Test replication connection and return response with relevant data, throw exception in case of an error
            ReplicationGetHostDetailsResponse replicationGetHostDetailsResponse = TestReplicationConnection(proxy, serverLocation, connectionDetails, startSessionResponse);

            // End session
            proxy.Sessions.EndSession(connectionDetails, startSessionResponse.SessionId).ThrowIfError();

            // The deadline starts before the TcpClient constructor, which connects at once, so
            // connection time counts against it too. The send and receive timeouts are each set
            // from what is left, so a slow connect or send shortens the time allowed for the
            // reply.
            Deadline deadline = new Deadline(30000);

            using (TcpClient tcpClient = new TcpClient(serverLocation.ServerAddress, serverLocation.DataPort))
            {
                //Set timeout
                tcpClient.SendTimeout = deadline.RemainingMillisNonNegative;
                using (NetworkStream networkStream = tcpClient.GetStream())
                {
                    using (BinaryWriter binaryWriter = new BinaryWriter(networkStream, Encoding.UTF8))
                    {
                        // BinaryWriter.Write(string) sends a length prefix followed by the UTF-8
                        // bytes, and BinaryReader.ReadString reads the same framing, so the server
                        // must answer in that format. Flush pushes the ping out before the read
                        // starts.
                        binaryWriter.Write("*[LannotoPing]*");
                        binaryWriter.Flush();

                        using (BinaryReader binaryReader = new BinaryReader(networkStream))
                        {
                            tcpClient.ReceiveTimeout = deadline.RemainingMillisNonNegative;
                            string pong = binaryReader.ReadString();
                            // Only an exact, case-sensitive match counts. Any other reply throws
                            // with the data port appended after the separator so the message can
                            // name the port. A timeout or closed connection throws from ReadString
                            // instead.
                            if (pong != "*[LannotoPong]*")
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Bus pong failed");
                                throw new Exception("ALTERR_AGENTENVIRONMENTPROVIDER_009|^|" + serverLocation.DataPort);
                            }
                        }
                    }
                }
            }

            return replicationGetHostDetailsResponse;
        }

        /// <summary>
        /// Opens its own replication session, reads the replication hosts and ends the session. It
        /// sets up the connection and session the same way as FullTestServerLocationConnectionAos
        /// but sends no ping.
        /// </summary>
        private List<ReplicationHost> GetServerReplicationHosts(ServerBackupLocation serverLocation)
        {
            // Build connection details
            ControlConnectionDetails connectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverLocation.ServerAddress,
                ServerPort = serverLocation.ControlPort,
                UserName = serverLocation.Credential.Username,
                Password = serverLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };

            // Build session details
            var sessionDetails = new SessionDetails(SessionType.ReplicationSession, serverLocation.Credential.Username, serverLocation.Credential.Password, ServiceVersions.Current.Vmb);

            // Build proxy
            var proxy = new Providers.OffsiteServer.Client.ClientProxies.Proxy(profileFolderProvider, logProvider);

            // Start session
            var startSessionResponse = proxy.Sessions.StartSession(connectionDetails, sessionDetails);
            startSessionResponse.ThrowIfError();
            ServiceVersions.CheckObsVersionForReplication(startSessionResponse.ProductProtocolVersion);

            // Set authenticated session details
            connectionDetails.SetAuthenticatedDetails(startSessionResponse.Jwt);

            // Get the replication hosts, throw exception in case of an error
            List<ReplicationHost> replicationHosts = GetServerReplicationHosts(proxy, serverLocation, connectionDetails, startSessionResponse);

            // End session
            proxy.Sessions.EndSession(connectionDetails, startSessionResponse.SessionId).ThrowIfError();

            return replicationHosts;
        }

        private List<ReplicationHost> GetServerReplicationHosts(Providers.OffsiteServer.Client.ClientProxies.Proxy proxy, ServerBackupLocation serverLocation, ControlConnectionDetails connectionDetails, SessionResponse startSessionResponse)
        {
            // Repeats the version check the caller has already made on the same session response,
            // so it sees the same version.
            ServiceVersions.CheckObsVersionForReplication(startSessionResponse.ProductProtocolVersion);

            // Return the replication hosts
            return proxy.ReplicationControlProxy.ReplicationGetServerReplicationHosts(connectionDetails, startSessionResponse.SessionId);
        }

        /// <summary>
        /// Host details are fetched first, and a failure there throws. The replication data port
        /// test never throws; its true or false result is written into those details. A server
        /// whose data port is unreachable therefore still yields details, with
        /// ReplicationDataConnectionEstablished set to false.
        /// </summary>
        private ReplicationGetHostDetailsResponse TestReplicationConnection(Providers.OffsiteServer.Client.ClientProxies.Proxy proxy, ServerBackupLocation serverLocation, ControlConnectionDetails connectionDetails, SessionResponse startSessionResponse)
        {
            // Same repeated version check as in the host-list overload; the response object is the
            // one the caller already checked.
            ServiceVersions.CheckObsVersionForReplication(startSessionResponse.ProductProtocolVersion);

            ReplicationGetHostDetailsResponse serverLocationReplicationExtraDetails = GetServerLocationReplicationExtraDetails(proxy, connectionDetails, startSessionResponse.SessionId);
            serverLocationReplicationExtraDetails.ReplicationDataConnectionEstablished = TestServerLocationReplicationDataPort(serverLocation, connectionDetails, startSessionResponse.SessionId);

            return serverLocationReplicationExtraDetails;
        }

        private bool TestServerLocationReplicationDataPort(ServerBackupLocation serverLocation, ControlConnectionDetails connectionDetails, string sessionId)
        {
            try
            {
                // The data connection reuses the control connection's address and credentials but
                // uses the location's separate replication data port.
                ReplicationDataProxy replicationDataProxy = new ReplicationDataProxy(
                    new ReplicationDataConnectionDetails
                    {
                        ServerAddress = connectionDetails.ServerAddress,
                        UserName = connectionDetails.UserName,
                        Password = connectionDetails.Password, //For testing the connection we do not require to send an encrypted password but instead use the original password
                        ServerPort = serverLocation.ReplicationDataPort
                    }, logProvider);

                // Any failure here ends in the catch and turns into false. This covers an error
                // while building the proxy, a thrown ping, or an error response raised by
                // ThrowIfError.
                replicationDataProxy.Ping(sessionId).ThrowIfError();

                return true;
            }
            catch (Exception ex)
            {
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Test connection to Replication Data port failed", ex);
                // The null-conditional operators keep this diagnostic trace from throwing inside
                // the catch. The password is left out of the trace.
                logProvider.Trace(this,
                    MethodBase.GetCurrentMethod(), $"Connection details:\r\n\tServerAddress = {connectionDetails?.ServerAddress}" +
                                  $"\r\n\tServerPort = {serverLocation?.ReplicationDataPort}" +
                                  $"\r\n\tUserName = {connectionDetails?.UserName}");

                return false;
            }
        }

        private ReplicationGetHostDetailsResponse GetServerLocationReplicationExtraDetails(Providers.OffsiteServer.Client.ClientProxies.Proxy proxy, ControlConnectionDetails connectionDetails, string sessionId)
        {
            return proxy.ReplicationControlProxy.ReplicationGetServerHostDetails(connectionDetails, sessionId);
        }

        /// <summary>
        /// Reason of Ref usage: PropertyName in ConfigurationMetadata is based on ServerLocation class.
        /// Additional fields in ServerLocationStatus does not exist in ConfigurationMetadata so Send request to MOST will fail without Ref usage.
        /// </summary>
        private void MapServerLocationStatusFromReplicationDetails(ReplicationGetHostDetailsResponse replicationDetails, ServerBackupLocation serverLocation, ref ServerLocationStatus serverLocationStatus)
        {
            // HostAddress comes from the configured location, not from the server's reply.
            // DisplayName repeats the host name the server reported.
            serverLocationStatus.HostName = replicationDetails.HostName;
            serverLocationStatus.HostAddress = serverLocation.ServerAddress;
            serverLocationStatus.DisplayName = replicationDetails.HostName;
            serverLocationStatus.HostType = replicationDetails.HostType;
            serverLocationStatus.HostOperatingSystemType = replicationDetails.HostOperatingSystemType;
            serverLocationStatus.ReplicationSupported = replicationDetails.ReplicationSupported;
            serverLocationStatus.ReplicationDataConnectionEstablished = replicationDetails.ReplicationDataConnectionEstablished;
        }

        /// <summary>
        /// Tests a backup location of any kind, first through the pool manager and then through the
        /// store's own connection test, and reports the outcome as a status instead of throwing.
        /// canDoPartialValidation lets two specific store findings count as Connected when each is
        /// the only finding.
        /// </summary>
        public BackupLocationStatus GetLocationStatus(BackupLocation backupLocation, bool canDoPartialValidation = false)
        {
            BackupLocationStatus backupLocationStatus = new BackupLocationStatus
            {
                BackupLocationAvailablity = default(BackupLocationAvailablityStatus),
                StatusCheckedTimestamp = DateTime.Now
            };

            // Declared outside the try so the late catch filter can tell whether the location had
            // already been mapped to an S3 location when the failure happened. It stays null if
            // the failure came earlier or the location is not S3.
            Store.Contracts.Locations.S3BackupLocation s3BackupLocation = null;

            try
            {
                // Test if we have access to the locations
                backupLocationPoolManager.PrepareBackupLocation(backupLocation);
                var sblBackupLocation = Providers.SblStore.Mappers.BackupLocationMapper.ToSblBackupLocation(backupLocation);

                s3BackupLocation = sblBackupLocation as Store.Contracts.Locations.S3BackupLocation;
                // For S3 locations the service URL is copied before the test, so it is reported
                // even when the test then fails.
                if (s3BackupLocation != null)
                {
                    backupLocationStatus.EndPointUrl = s3BackupLocation.ServiceURL;
                }

                // Each test runs under a fresh operation id and a timestamp from
                // TimeUtils.Truncate. The session opened below is disposed when the test ends,
                // whether it passes or throws.
                var locationTestOperationDescriptor = new Store.Contracts.LocationOperationDescriptor(Guid.NewGuid(), null, Store.Utils.TimeUtils.Truncate(DateTime.UtcNow),
                    Store.Contracts.SessionType.BackupLocationManagement, sblBackupLocation, "VMB9", null, true, false, null);

                var inception = Providers.SblStore.SblStoreHelper.GetInception();
                using (inception.StartBackupLocationManagementSession(locationTestOperationDescriptor, System.Threading.CancellationToken.None))
                {
                    Providers.SblStore.SblCommonHelper.TestConnection(backupLocation, inception);
                }

                // Connected is set before the local drive figures are read. If finding the drive
                // or parsing its FreeSpace or Size strings throws, a catch below replaces
                // Connected with a failure status.
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;

                var localBackupLocation = backupLocation as LocalBackupLocation;
                if (localBackupLocation != null)
                {
                    // Only local locations get free and total space, looked up by volume serial
                    // number. Other kinds keep the default values.
                    var drive = driveProvider.GetSingleDrive(localBackupLocation.VolumeSerialNumber, true);
                    backupLocationStatus.FreeSpace = long.Parse(drive.FreeSpace);
                    backupLocationStatus.TotalSpace = long.Parse(drive.Size);
                }
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("AzureInvalidConnectionString")))
            {
                // Catch filters are tried top to bottom, and the first one whose key appears among
                // the exception's error infos wins. When several keys are present, the order of
                // these clauses decides which status is reported.
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.IncorrectCredentialsAzure;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("AzureInvalidContianerName")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.IncorrectContainerName;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("AzureVersioningEnabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.VersioningEnabledAzure;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("AzureTimeBasedRetentionPolicyEnabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.TimeBasedRetentionPolicyEnabledAzure;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("AzureImmutabilitySupportDisabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.ImmutabilitySupportDisabledAzure;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3MFADeleteEnabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.MFADeleteEnabledS3;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3InvalidCredentials")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.IncorrectCredentials;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3InvalidRegion")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.IncorrectBucketRegion;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3InvalidBucketName")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BucketNotFound;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3ObjectLockingDisabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.ObjectLockingDisabledS3;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3BucketVersioningDisabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.S3BackupConnectionVersioningDisabled;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any() && ex.AllErrorInfos().All(ei => ei.Key.Equals("BackblazeObjectlockingEnabled")) && canDoPartialValidation)
            {
                // The failure is exempted only when the flag is set and every error info has this
                // key. The Any() check stops an exception with no error infos from passing, since
                // All is true on an empty set. For example, infos BackblazeObjectlockingEnabled
                // and CloudServerTimeDiscrepancy with the flag set fail this filter, and the next
                // clause reports BackblazeObjectlockingEnabled.
                Tracer.Warn("Test connection failed with canDoPartialValidation flag. Exempting failure.", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("BackblazeObjectlockingEnabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BackblazeObjectlockingEnabled;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3BucketVersioningEnabled")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BucketVersioningEnabled;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("CloudServerTimeDiscrepancy")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.CloudServerTimeDiscrepancy;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("TestConnectionDeleteError")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.TestConnectionDeleteError;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3BucketLifecycleNotDefault")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BucketLifecycleNotDefault;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any() && ex.AllErrorInfos().All(ei => ei.Key.Equals("S3BucketLifecycleNotLastVersionOnly")) && canDoPartialValidation)
            {
                // Same rule for the lifecycle finding. It sits after the
                // S3BucketLifecycleNotDefault clause, so an exception carrying both keys reports
                // BucketLifecycleNotDefault even with the flag set.
                Tracer.Warn("Test connection failed with canDoPartialValidation flag. Exempting failure.", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.Connected;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("S3BucketLifecycleNotLastVersionOnly")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BucketLifecycleNotLastVersionOnly;
            }
            catch (Exception ex) when (ex.AllErrorInfos().Any(ei => ei.Key.Equals("BackblazeConnectionForbidden")))
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.BackblazeConnectionError;
            }
            catch (Exception ex) when (s3BackupLocation != null)
            {
                // When an S3 location fails for a reason not matched above, the exception is kept
                // on the status for the caller. Other location kinds only get NotConnected.
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.NotConnected;
                backupLocationStatus.ServerException = ex;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Test connection failed", backupLocation, ex, this);
                backupLocationStatus.BackupLocationAvailablity = BackupLocationAvailablityStatus.NotConnected;
            }

            return backupLocationStatus;
        }

        public string GetHostName()
        {
            try
            {
                // Uses the first Win32_ComputerSystem object and returns its DNSHostName when that
                // is not blank, otherwise the machine name. A failure, such as ToString on a null
                // DNSHostName, is caught and falls back to Environment.MachineName, as does an
                // empty query result.
                var hostNameQuery = new ManagementObjectSearcher(@"root\CIMV2", "SELECT DNSHostName, Name FROM Win32_ComputerSystem");
                foreach (var retObject in hostNameQuery.Get())
                {
                    return !string.IsNullOrWhiteSpace(retObject["DNSHostName"].ToString()) ? retObject["DNSHostName"].ToString() : System.Environment.MachineName;
                }
            }
            catch
            {
                Tracer.Debug("DNSHostName was not provided, using Environment.MachineName instead", this);
            }

            return Environment.MachineName;
        }

        #region GetNetworkLocationStatus methods

        /// <summary>
        /// Rewrites loopback UNC paths to use the machine name, but only on generic Windows and
        /// Azure Stack HCI hosts. The path is upper-cased first so localhost in any casing matches.
        /// For example, \\localhost\backups becomes \\LOCALHOST\BACKUPS and then the machine name
        /// replaces LOCALHOST. A null path stays null. GetOperatingSystem may run PowerShell and
        /// wait up to a minute.
        /// </summary>
        private void UpdateUncPathIfRequired(NetworkBackupLocation networkLocation)
        {
            var operatingSystem = GetOperatingSystem();
            if (operatingSystem == HostOperatingSystemType.WindowsGeneric
                || operatingSystem == HostOperatingSystemType.AgentWindowsAzsHci)
            {
                networkLocation.UncPath = networkLocation.UncPath?.ToUpper().Replace("LOCALHOST", Environment.MachineName).Replace("127.0.0.1", Environment.MachineName);
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Test UncPath set to: " + networkLocation.UncPath);
            }
        }

        public bool IsLocalBackupLocationShared(LocalBackupLocation location)
        {
            // A share counts only when both a share path and share credentials are stored and the
            // share currently tests as Connected. Any other status, or an exception, gives false.
            if (string.IsNullOrEmpty(location.SharedAsPath)) return false;
            if (location.SharedAsCredentials == null) return false;

            var networkLocationAsShared = new NetworkBackupLocation { UncPath = location.SharedAsPath, Credential = location.SharedAsCredentials };

            // Update UNC Path if required
            UpdateUncPathIfRequired(networkLocationAsShared);

            try
            {
                // GetNetworkLocationStatus catches test failures itself. This catch mainly handles
                // its free-space lookup, which it does not catch.
                var locationStatus = GetNetworkLocationStatus(networkLocationAsShared);
                if (locationStatus.BackupLocationAvailablity != BackupLocationAvailablityStatus.Connected)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetNetworkLocationStatus Failed: " + locationStatus.BackupLocationAvailablity.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "GetNetworkLocationStatus Failed EXCEPTION: ", ex);
                return false;
            }

            return true;
        }

        public void DeleteDriveShare(LocalBackupLocation location)
        {
            // Shares are deleted only while the share still tests as reachable with the stored
            // credentials; otherwise nothing is deleted.
            if (IsLocalBackupLocationShared(location))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Location: {location} is shared");
                foreach (KeyValuePair<string, string> shareName in smbProvider.GetShareNames())
                {
                    // The share name is the second segment of the share path after splitting on
                    // either slash and dropping empty parts. \\SERVER\Backups\Sub gives SERVER,
                    // Backups, Sub, so Backups is compared, ignoring case, with each share name. A
                    // path with a single segment gives null, which matches no share.
                    if (string.Equals(location.SharedAsPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1), shareName.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        smbProvider.DeleteShare(shareName.Key);
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Share found as: " + shareName.Key + " and deleted successfully");
                    }
                }
            }
        }

        #endregion

        public void DeleteShare(string shareName)
        {
            smbProvider.DeleteShare(shareName);
        }

        public Dictionary<string, string> GetShareNames()
        {
            return smbProvider.GetShareNames();
        }

        public bool CheckForMappedDriveRestoreLocation(string driveLetter)
        {
            // Returns true only when the drive's type is NETWORK_DRIVE.
            var driveType = driveProvider.GetSingleDrive(driveLetter, false).DriveTypeId;
            if (driveType == Vmb.SharedContracts.Data.Hardware.DriveType.NETWORK_DRIVE) return true;
            return false;
        }

        public List<string> CheckFileExistStatus(HostBase host, IEnumerable<string> files)
        {
            var notFoundFiles = new List<string>();
            
            // Each file is checked on its own. The result lists the missing files in input order
            // and is empty when every file exists or the input is empty.
            foreach (var file in files)
            {
                if (!driveProvider.FileExists(file))
                {
                    notFoundFiles.Add(file);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "File: " + file + " not found");
                }
            }
            return notFoundFiles;
        }

        public bool FileExists(string fileLocation)
        {
            return driveProvider.FileExists(fileLocation);
        }

        public bool FolderExists(string folderLocation)
        {
            return driveProvider.FolderExists(folderLocation);
        }

        public List<LannotoFileInfo> GetFileList(string path, List<string> allowedFileExtensions)
        {
            return driveProvider.ListFiles(path, allowedFileExtensions);
        }

        public List<string> GetFilePatternRecursive(string folder, string filePattern)
        {
            return (FolderSearch.GetFilePatternRecursive(folder, filePattern)).ToList();
        }

        public void DeleteFiles(List<string> fileLocations)
        {
            // Deletion is best effort: a failure on one file is traced and the loop moves to the
            // next. No result tells the caller which files remain.
            foreach (string fileLocation in fileLocations)
            {
                try
                {
                    driveProvider.DeleteFile(fileLocation);
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("File: {0} deleted", fileLocation));
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("Failed to delete file: {0}", fileLocation), ex);
                }
            }
        }

        public bool CreateNewDirectory(string parentPath, string folderName, out string newFolderPath, out bool invalidFolderName, out bool folderAlreadyExists)
        {
            return driveProvider.CreateNewDirectory(parentPath, folderName, out newFolderPath, out invalidFolderName, out folderAlreadyExists);
        }

        public List<LannotoDirectoryInfo> GetSubDirectories(string directoryPath, bool ignoreHiddenOrSystem)
        {
            return driveProvider.ListDirectory(directoryPath, ignoreHiddenOrSystem);
        }

        public int GetOpenPort(int startRange, int endRage, bool randomize)
        {
            return Lannoto.Base.Utilities.Networking.NetworkingUtilities.GetOpenPort(startRange, endRage, randomize);
        }

        public List<int> GetOpenPorts(int startRange, int endRange)
        {
            return Lannoto.Base.Utilities.Networking.NetworkingUtilities.GetOpenPorts(startRange, endRange);
        }

        /// <summary>
        /// Checks whether the host runs Azure Stack HCI
        /// </summary>
        /// <param name="logger">reusable logger</param>
        /// <returns>identifies the current os version</returns>
        private static bool IsAzureStackHci(ILogProvider logger)
        {
            // A null logger is replaced so the tracing below needs no null check.
            ILogProvider logHelper = logger ?? BlankLogProvider.Instance;

            // Get-ComputerInfo runs on a long-running task so the caller can stop waiting after a
            // fixed time. Exactly one result object is expected, and its OsName must equal the HCI
            // product name, ignoring case. Any other count gives false.
            Task<bool> task = Task.Factory.StartNew(() =>
            {
                Collection<PSObject> pSObjects = PowershellCommandBuilder
                    .CreateCommand("Get-ComputerInfo")
                    .Execute();

                if (pSObjects.Count != 1)
                {
                    return false;
                }

                string name = pSObjects[0].Properties["OsName"]?.Value?.ToString() ?? string.Empty;

                return string.Equals(name, "Microsoft Azure Stack HCI", StringComparison.OrdinalIgnoreCase);

            }, TaskCreationOptions.LongRunning);

            //This task may take some time, so we wait up to a set length of time.
            task.Wait(60000);

            // On timeout the method returns false while the task keeps running in the background.
            // If the task faulted, Wait has already thrown an AggregateException, which
            // GetOperatingSystem catches.
            if (task.IsCompleted)
            {
                return task.Result;
            }
            else
            {
                logHelper.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get the result in time.");
                return false;
            }
        }

        public HostOperatingSystemType GetOperatingSystem()
        {
            try
            {
                // Detection has three stages: an integer on the first line of the override file
                // wins; otherwise the Azure Stack HCI check; otherwise the general helper. A
                // failure in either of the first two stages is traced and the next stage is tried.
                if (!overrideOsCheck)
                {
                    string operatingSystemOverrideFilePath = Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.OperatingSystemOverride);

                    if (FileOp.Exists(operatingSystemOverrideFilePath))
                    {
                        var operatingSystemOverride = File.ReadAllLines(operatingSystemOverrideFilePath);
                        // A file that exists but is empty or starts with a non-integer is ignored
                        // for this call. The flag is not set in that case, so the file is read
                        // again next time. A first line of 3 returns the enum value 3.
                        if (operatingSystemOverride.Any() && int.TryParse(operatingSystemOverride[0], out var overrideValue))
                        {
                            var overrideOsType = (HostOperatingSystemType)overrideValue;

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Using OS Version Override: " + overrideOsType.ToString());
                            return overrideOsType;
                        }
                    }
                    else
                    {
                        overrideOsCheck = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error while processing Get OS Override: ", ex);
                logProvider.Trace(MethodBase.GetCurrentMethod ().Name, "Continuing using current OS version");
            }

            string logMethodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                if (IsAzureStackHci(logProvider))
                {
                    string traceMessage = $"Azure stack HCI detected, so we treated as {HostOperatingSystemType.AgentWindowsAzsHci}. Server Type";
                    logProvider.Trace(logMethodName, traceMessage);
                    return HostOperatingSystemType.AgentWindowsAzsHci;
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logMethodName, "Failed to check whether host is HCI", ex);
            }

            return OsEnvironmentHelper.GetHostOperatingSystemType();
        }

        /// <summary>
        /// Gets the OS Version
        /// </summary>
        public (string version, string name, string releaseId) GetOsVersion()
        {
            string logMethodName = MethodBase.GetCurrentMethod().Name;
            // Any failure returns three empty strings instead of throwing.
            try
            {
                var osVersion = Common.Utils.AltEnvironment.EnvironmentInfo.Version;
                var result = (
                    productType: Common.Utils.AltEnvironment.EnvironmentInfo.InstallationType,
                    productName: Common.Utils.AltEnvironment.EnvironmentInfo.ProductName,
                    osVersion: osVersion.ToString());
                logProvider.Trace(logMethodName, $"Major Version is: {osVersion.Major} Minor Version is: {osVersion.Minor} OS Build Version: {osVersion.Build}");
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(logMethodName, "Failed to get OS version", ex);
                return (productType: string.Empty, productName: string.Empty, osVersion: string.Empty);
            }
        }

        public string GetMaxConfigurationSupportedVersion(string hostId)
        {
            string logMethodName = MethodBase.GetCurrentMethod().Name;
            string result = null;
            try
            {
                bool isSuccessful = Task.Factory.StartNew(() =>
                {
                    // Only configuration versions below 200.0 are measured, and Measure-Object
                    // reports the largest of them in its Maximum property.
                    var config = "Get-VMHostSupportedVersion | where-object { $_.Version -lt \"200.0\"} | Measure-Object -Property Version -Maximum";

                    var response = PowershellCommandBuilder.CreateCommand("Invoke-Expression")
                        .AddParameter("Command", config)
                        .Execute();

                    // With no result object, or more than one, result stays null. If Maximum is
                    // absent, it becomes an empty string.
                    if (response.Count == 1)
                    {
                        var psObject = response[0];
                        result = psObject.Properties["Maximum"]?.Value?.ToString() ?? string.Empty;
                    }
                }).Wait(TimeSpan.FromMinutes(1));

                // A timeout is only traced, and result keeps whatever the task had set by then,
                // normally null. A faulted task makes Wait throw, and the catch turns that into
                // 5.0.
                if (!isSuccessful)
                {
                    logProvider.Trace(logMethodName, $"Failed to get the result in time.");
                }
            }
            catch
            {
                logProvider.Trace(logMethodName, $"Failed to get host configuration support version. Therefore we can assume that is Windows Server 2012 R2");
                result = "5.0";
            }

            logProvider.Trace(logMethodName, $"Host Id: {hostId} Max configuration supported version: {result}");
            return result;
        }

        public List<string> GetActiveResourcesOnThisClusterNode()
        {
            var clusterResourceList = new List<string>();
            try
            {
                // Connects to the cluster WMI namespace on this machine by name. A failure here,
                // as on a machine that is not a cluster node, is wrapped by the outer catch.
                string path = $"\\\\{Environment.MachineName}\\root\\MSCluster";
                ManagementScope scope = new ManagementScope(path);
                scope.Connect();

                string query = "SELECT PartComponent FROM MSCluster_NodeToActiveResource";
                ObjectQuery objectQuery = new ObjectQuery(query);
                var objectSearcher = new ManagementObjectSearcher(scope, objectQuery);

                foreach (var managementObject in objectSearcher.Get())
                {
                    try
                    {
                        clusterResourceList.Add(managementObject["PartComponent"].ToString());
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to parse managementobjects", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown wrapped, so an unreadable entry arrives wrapped twice.
                // A list is returned only when every entry was read.
                throw new Exception("Exception during GetActiveResourcesOnThisClusterNode", ex);
            }

            return clusterResourceList;
        }

        public Dictionary<string, string> GetClusteredVmsOnThisNode()
        {
            Dictionary<string, string> clusteredVmList = new Dictionary<string, string>();
            try
            {
                string path = $"\\\\{Environment.MachineName}\\root\\MSCluster";
                ManagementScope scope = new ManagementScope(path);
                scope.Connect();

                // Only resources owned by this node are returned. The machine name is placed
                // inside a double-quoted WQL literal.
                string query = $"SELECT Name FROM MSCluster_Resource WHERE OwnerNode=\"{Environment.MachineName }\"";
                ObjectQuery objectSearcher = new ObjectQuery(query);

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectSearcher);
                ManagementObjectCollection managementObjects = searcher.Get();

                string virtualMachinePhrase = "Virtual Machine ";
                string virtualMachineConfigurationPhrase = $"{virtualMachinePhrase}Configuration ";

                foreach (var managementObject in managementObjects)
                {
                    try
                    {
                        string entry = managementObject["Name"].ToString();

                        //We are removing Virtual Machine Configuration which is a resource under each cluster's Virtual Machine resource.
                        if (entry.Contains(virtualMachineConfigurationPhrase))
                        {
                            continue;
                        }

                        //We are removing 'Virtual Machine ' from the name.
                        if (entry.Contains(virtualMachinePhrase))
                        {
                            // Removes a number of characters equal to the prefix length. For
                            // example, Virtual Machine Web01 becomes Web01, which is then looked
                            // up in Hyper-V WMI so the dictionary is keyed by VM id with the name
                            // as value.
                            entry = entry.Remove(0, virtualMachinePhrase.Length);
                            var id = GetVmId(entry);
                            // Dictionary.Add throws on a repeated key, for example two names for
                            // which GetVmId returns the empty string. That exception is wrapped
                            // twice and fails the whole call.
                            clusteredVmList.Add(id, entry);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Unable to parse managementobjects", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Exception during GetClusteredVmNamesOnThisNode", ex);
            }

            return clusteredVmList;
        }

        public string GetVmId(string vmName)
        {
            string virtualMachinePhrase = "Virtual Machine ";
            string virtualMachineConfigurationPhrase = $"{virtualMachinePhrase}Configuration ";

            //We are removing Virtual Machine Configuration which is a resource under each cluster's Virtual Machine resource.
            if (vmName.Contains(virtualMachineConfigurationPhrase))
            {
                // The Configuration prefix is checked first because it contains the shorter
                // prefix. Removing the shorter one first would leave Configuration at the start of
                // the name.
                vmName = vmName.Remove(0, virtualMachineConfigurationPhrase.Length);
            }

            //We are removing 'Virtual Machine ' from the name.
            if (vmName.Contains(virtualMachinePhrase))
            {
                vmName = vmName.Remove(0, virtualMachinePhrase.Length);
            }

            string path = $"\\\\{Environment.MachineName}\\root\\virtualization";
            ManagementScope scope = new ManagementScope(path);
            scope.Connect();

            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a\b becomes a\\b and My "VM" becomes My
            // \"VM\", keeping the name intact inside the double-quoted WQL literal.
            string escapedVmName = vmName.Replace("\\", "\\\\").Replace("\"", "\\\"");
            string query = $"SELECT Name FROM Msvm_ComputerSystem WHERE CreationClassName='Msvm_ComputerSystem' AND ElementName=\"{escapedVmName}\"";
            ObjectQuery objectSearcher = new ObjectQuery(query);

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, objectSearcher);
            ManagementObjectCollection managementObjects = searcher.Get();

            // If several systems share the element name, the first one returned is used. No match
            // leaves the id as the empty string.
            var managementObject = managementObjects.Cast<ManagementObject>().FirstOrDefault();

            string vmId = string.Empty;

            if (managementObject != null)
            {
                //Name of the Msvm_ComputerSystem management object is the VM's ID while ElementName contains the VM's name.
                vmId = managementObject["Name"].ToString().ToLowerInvariant();
            }

            return vmId;
        }

        public List<VirtualDisk> GetVirtualDisks2016(string vmId)
        {
            Exception exception;
            // Needs the constructor that takes rctUtilities. The utility reports errors through
            // its out parameter, which is traced and rethrown here. Each key becomes a disk ID and
            // each value its drive path.
            Dictionary<string, string> diskPathsIds = rctUtilities.GetDiskPathsIdsForVm(vmId, out exception);

            if (exception != null)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error while getting disk paths for vm: ", exception);
                throw exception;
            }

            return diskPathsIds.Select(kvp => new VirtualDisk() { ID = kvp.Key, DrivePath = kvp.Value }).ToList();
        }

        public HostExternalIdentifier GetHostExternalIdentifier()
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Attempting to get host identifiers via LocalAgentEnvironmentProvider");

            var hostDynamicBucket = new HostExternalIdentifier();

            try
            {
                // Only adapters that are up and have a non-empty address not starting with eight
                // zeros are kept. PhysicalAddress.ToString gives hex digits without separators, so
                // 001A2B3C4D5E is kept while 000000000000 and an empty address are skipped.
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // This trace runs for every adapter, including those skipped below, so the log
                    // shows each address seen.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Returning host identifiers for HYPER-V host via LocalAgentEnvironmentProvider: {adapter.GetPhysicalAddress()}");
                    if (adapter.OperationalStatus == OperationalStatus.Up &&
                        !string.IsNullOrEmpty(adapter.GetPhysicalAddress().ToString()) &&
                        !adapter.GetPhysicalAddress().ToString().StartsWith("00000000", StringComparison.OrdinalIgnoreCase))
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Returning host identifiers for HYPER-V host via LocalAgentEnvironmentProvider: {adapter.GetPhysicalAddress()}");
                        hostDynamicBucket.ExternalIdentifiers.Add(new ExternalIdentifierPair
                        {
                            Type = WelleRix.Contracts.Dto.Enums.Common.HostIdentifierType.MacAddress,
                            Identifier = adapter.GetPhysicalAddress().ToString()
                        });
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception stops the scan and is traced. MACs collected before it are still
                // returned, which may be none.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }
            

            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Returning {hostDynamicBucket.ExternalIdentifiers.Count} MACs");
            return hostDynamicBucket;
        }
    }
}
