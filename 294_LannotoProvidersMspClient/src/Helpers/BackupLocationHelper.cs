/*
 * Checks whether a backup location is reachable and reports an availability status through out
 * parameters. VerifyBackupLocation builds a concrete location from a brief record: a local drive,
 * a UNC share, a backup server or a cloud location. For shares and servers it first decrypts the
 * stored password with DecryptKey. It then asks either the agent's environment provider or a
 * remote Hyper-V provider for status. TestConnectionBackupLocation does the same for an already
 * built location, optionally routed through a given host, and turns every failure into
 * NotAvailable. IsClusterOrVmLocationPath is a separate path test that matches a path's parent or
 * grandparent folder name against a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Providers.MspClient.Helpers
{
    public static class BackupLocationHelper
    {
        /// <summary>
        /// Base64-decodes the cipher, decrypts the bytes with the key loaded from the MSP PKI path,
        /// and reads the plaintext as UTF-8. The key object is disposed by the using block before
        /// the plaintext is returned. A null or malformed Base64 string makes
        /// Convert.FromBase64String throw, and that exception reaches the caller.
        /// </summary>
        private static string DecryptKey(IProviderFactory providerFactory, string cipher)
        {            
            string decrypted;
            using (var rsacsp = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath))
            {
                var cipherBytes = Convert.FromBase64String(cipher);
                decrypted = Encoding.UTF8.GetString(rsacsp.Decrypt(cipherBytes, false));
            }
            return decrypted;
        }

        /// <summary>
        /// All three outputs start at their failure values (null, NotAvailable, false), so S3Cloud
        /// and unlisted types, which just break, return them unchanged. localOrUncPathExists is set
        /// only in the ConnectedToHost and ConnectedToUnc cases. Only the UNC status call is
        /// guarded by a catch; lookup, resolution, decryption, server and cloud errors all
        /// propagate.
        /// </summary>
        public static void VerifyBackupLocation(IProviderFactory providerFactory, BackupLocationBrief backupLocationBrief, out BackupLocation backupLocation, out BackupLocationAvailablityStatus backupLocationAvailablityStatus,
            out bool localOrUncPathExists)
        {
            backupLocation = null;
            backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;
            localOrUncPathExists = false;

            switch (backupLocationBrief.LocationType)
            {
                case BackupLocationType.ConnectedToHost:
                    // need to get the local location list in order to validate.
                    var hyperVEnvironmentProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(providerFactory.DefaultLogger);
                    HostBase host = null;
                    List<LocalBackupLocation> localBackupLocationList;
                    // A non-empty ConnectedToHostId means the drive belongs to a configured host,
                    // which is read in a config unit of work; an empty id means the agent
                    // machine's own drives. The unit of work is disposed before the remote list
                    // query runs.
                    if (!string.IsNullOrEmpty(backupLocationBrief.ConnectedToHostId))
                    {
                        using (IConfigUow uow = providerFactory.Config.GetConfigUow(true))
                        {
                            host = uow.Hosts.GetBase(backupLocationBrief.ConnectedToHostId, false);
                            if (host == null)
                            {
                                providerFactory.DefaultLogger.Trace(MethodInfo.GetCurrentMethod().Name, $"Host ID: {backupLocationBrief.ConnectedToHostId} could not be queried since it is not configured");
                                // The message is a pipe-delimited code followed by the host id as
                                // its argument.
                                throw new Exception($@"ALTERR_STUB_CD_001|^|{backupLocationBrief.ConnectedToHostId}");
                            }
                        }
                        localBackupLocationList = hyperVEnvironmentProvider.GetLocalLocationList(host);
                    }
                    else
                    {
                        localBackupLocationList = providerFactory.AgentEnvironmentProvider.GetLocalLocationList();
                    }

                    // Picks the first entry whose DeviceId prefixes the path, ignoring case; e.g.
                    // path "D:\Backups" matches DeviceId "D:". If two device ids both prefix the
                    // path, list order decides. The matched list object itself is then modified
                    // and returned through backupLocation.
                    backupLocation = localBackupLocationList.FirstOrDefault(x => backupLocationBrief.LocationPath.StartsWith(x.DeviceId, StringComparison.OrdinalIgnoreCase));

                    var localBackupLocation = (LocalBackupLocation) backupLocation;

                    // A path that matches no device id is reported with either the host id or the
                    // word AGENT.
                    if (localBackupLocation == null)
                    {
                        providerFactory.DefaultLogger.Trace(MethodInfo.GetCurrentMethod().Name, $"Local Backup Location with path: {backupLocationBrief.LocationPath} connected to host: {(string.IsNullOrEmpty(backupLocationBrief.ConnectedToHostId) ? "AGENT" : backupLocationBrief.ConnectedToHostId)} could not be resolved");
                        throw new Exception($@"ALTERR_STUB_CD_001|^|{backupLocationBrief.LocationPath}|^|{(string.IsNullOrEmpty(backupLocationBrief.ConnectedToHostId) ? "AGENT" : backupLocationBrief.ConnectedToHostId)}");
                    }

                    // the local location list will give me the path and letter but here we display the letter with a slash
                    localBackupLocation.Directory = backupLocationBrief.LocationPath.StartsWith(localBackupLocation.DeviceId + "\\", StringComparison.OrdinalIgnoreCase)
                        ? backupLocationBrief.LocationPath.Substring(localBackupLocation.DeviceId.Length + 1)
                        : backupLocationBrief.LocationPath.Replace(localBackupLocation.DeviceId + "\\", string.Empty);
                    // At this point Directory holds the path after the device id and its
                    // backslash; e.g. "D:\Backups\Daily" with DeviceId "D:" gives "Backups\Daily".
                    // For a bare "D:" there is no backslash, Replace finds nothing, and the whole
                    // path is kept. The fresh status object is what gets reported when the folder
                    // is missing, so its default availability becomes the result.
                    var backupLocationStatus = new BackupLocationStatus();
                    // Whether the resolved location carries a ConnectedToHost decides between the
                    // remote check and the local file-system check.
                    if (localBackupLocation.ConnectedToHost != null)
                    {
                        switch (localBackupLocation.ConnectedToHost.HostType)
                        {
                            case HostType.HyperVStandalone:

                                // Existence is checked on the host itself. Status is queried only
                                // when the folder exists, with the host copied into its
                                // parent-host form.
                                if (hyperVEnvironmentProvider.FolderExists(host, backupLocationBrief.LocationPath))
                                {
                                    localOrUncPathExists = true;
                                    backupLocationStatus = hyperVEnvironmentProvider.GetLocationStatus(BackupLocationParentHost.CopyAsHost(localBackupLocation.ConnectedToHost), localBackupLocation);
                                }

                                break;
                            // Cluster hosts throw NotSupportedException and unlisted host types
                            // throw ArgumentOutOfRangeException; neither is caught in this method.
                            case HostType.HypervCluster:
                                throw new NotSupportedException();
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    else if (FolderOp.Exists(backupLocationBrief.LocationPath))
                    {
                        // With no host, existence is checked from this machine and status comes
                        // from the agent provider.
                        localOrUncPathExists = true;
                        backupLocationStatus = providerFactory.AgentEnvironmentProvider.GetLocationStatus(backupLocation, false);
                    }

                    // For a missing folder this reads the availability of the default status
                    // object created above.
                    backupLocationAvailablityStatus = backupLocationStatus.BackupLocationAvailablity;

                    break;
                case BackupLocationType.ConnectedToUnc:

                    // The password is decrypted while the location is built, so a bad cipher
                    // throws before any network check runs.
                    backupLocation = new NetworkBackupLocation
                    {
                        Credential = new NetworkCredential(string.Empty, backupLocationBrief.Username, DecryptKey(providerFactory, backupLocationBrief.Password), backupLocationBrief.Domain),
                        UncPath = backupLocationBrief.LocationPath
                    };

                    var networkBackupLocation = (NetworkBackupLocation)backupLocation;

                    NetworkLocationStatus networkStatus;
                    // only see if the name is invalid or wrong type, if path isn't found leave as NotAvailable status
                    try
                    {
                        networkStatus = providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus(networkBackupLocation);
                        backupLocationAvailablityStatus = networkStatus.BackupLocationAvailablity;

                    }
                    catch(Exception)
                    {
                        // Any failure of the status query, whatever its cause, leaves the status
                        // NotAvailable instead of propagating.
                        backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;
                    }

                    // Existence is tested separately from the status query; e.g. a share visible
                    // from this machine yields true even when the status call threw.
                    if (!FolderOp.Exists(backupLocationBrief.LocationPath))
                    {
                        localOrUncPathExists = false;
                    }
                    else
                    {
                        localOrUncPathExists = true;
                    }

                    break;
                // When ControlPortV9 or DataPortV9 is null, the port falls back to the value a
                // newly constructed ServerBackupLocation carries. ReplicationDataPort is copied as
                // given.
                case BackupLocationType.ConnectedToServer:

                    // type erasure, stuff goes into port or dataport..
                    backupLocation = new ServerBackupLocation
                    {
                        ServerAddress = backupLocationBrief.ServerAddress,
                        ControlPort = backupLocationBrief.ControlPortV9 ?? new ServerBackupLocation().ControlPort,
                        DataPort = backupLocationBrief.DataPortV9 ?? new ServerBackupLocation().DataPort,
                        Credential = new UserAccountCredential(string.Empty, backupLocationBrief.Username, DecryptKey(providerFactory, backupLocationBrief.Password), HashType.SHA1, 0, true), // skip the iteration count,
                        ReplicationDataPort = backupLocationBrief.ReplicationDataPort
                    };

                    var serverBackupLocation = (ServerBackupLocation)backupLocation;
                    // Unlike the UNC case, a failure here is not caught and reaches the caller.
                    var serverStatus = providerFactory.AgentEnvironmentProvider.GetServerLocationStatus(serverBackupLocation);

                    backupLocationAvailablityStatus = serverStatus.BackupLocationAvailablity;

                    break;
                case BackupLocationType.ConnectedToCloud:

                    // The mapper builds the cloud location, with null and 0 passed as its last two
                    // arguments, and the agent provider then checks its status.
                    backupLocation = BackupLocationMapper.MapBackupLocation(providerFactory, backupLocationBrief, null, 0);

                    var cloudStatus = providerFactory.AgentEnvironmentProvider.GetLocationStatus(backupLocation, false);
                    backupLocationAvailablityStatus = cloudStatus.BackupLocationAvailablity;

                    break;
                // Unknown is logged and rejected with an exception. S3Cloud and unlisted values
                // exit with the defaults set at the top.
                case BackupLocationType.Unknown:
                    providerFactory.DefaultLogger.Trace(MethodInfo.GetCurrentMethod().Name, "Unknown Backup Location Type is not supported");
                    throw new Exception("ALTERR_STUB_CD_001");
                case BackupLocationType.S3Cloud:
                    break;
                default:
                    break;
            }
        }

        // this method allows us to check if an asset has been configured for backups on another host
        public static void TestConnectionBackupLocation(IProviderFactory providerFactory, HostBase host, BackupLocation backupLocation, out BackupLocationAvailablityStatus backupLocationAvailablityStatus)
        {
            // Starts at NotAvailable. The outer catch maps every exception raised inside the try
            // to NotAvailable, including the NotSupported and ArgumentOutOfRange exceptions thrown
            // below.
            backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;

            try
            {
                // Pattern matching on the runtime type selects the check. A null location matches
                // no type pattern and reaches the default branch, where GetType throws, so the
                // result is NotAvailable.
                switch (backupLocation)
                {
                    // ignore the parent host id
                    case LocalBackupLocation _:
                    case CloudBackupLocation _:
                    case S3BackupLocation _:
                        // Local, cloud and S3 locations are always checked by the agent provider,
                        // whatever host is passed.
                        var status = providerFactory.AgentEnvironmentProvider.GetLocationStatus(backupLocation, false);
                        backupLocationAvailablityStatus = status.BackupLocationAvailablity;
                        break;
                    case NetworkBackupLocation locationBackupLocation:
                        // With no host, the share is tested from the agent; otherwise the host
                        // type chooses the route.
                        if (host == null)
                        {
                            var networkStatus = providerFactory.AgentEnvironmentProvider.GetNetworkLocationStatus(locationBackupLocation);
                            backupLocationAvailablityStatus = networkStatus.BackupLocationAvailablity;
                            break;
                        }
                        switch (host.HostType)
                        {
                            case HostType.HyperVStandalone:
                                var hyperVEnvironmentProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(providerFactory.DefaultLogger);
                                // A standalone host tests the share from the host's side through
                                // the remote Hyper-V provider.
                                var hyperVStatus = hyperVEnvironmentProvider.GetNetworkLocationStatus(host, locationBackupLocation);
                                backupLocationAvailablityStatus = hyperVStatus.BackupLocationAvailablity;
                                break;
                            case HostType.HypervCluster:
                                // this is only for testing connection with unc shared folders
                                backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;
                                break;
                            default:
                                // Unlisted host types throw here, and the outer catch turns that
                                // into NotAvailable.
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    // Follows the same routing as the network branch: the agent when host is null,
                    // the Hyper-V provider for a standalone host, NotAvailable for a cluster.
                    case ServerBackupLocation serverBackupLocation:
                        if (host == null)
                        {
                            var serverStatus = providerFactory.AgentEnvironmentProvider.GetServerLocationStatus(serverBackupLocation);
                            backupLocationAvailablityStatus = serverStatus.BackupLocationAvailablity;
                            break;
                        }
                        switch (host.HostType)
                        {
                            case HostType.HyperVStandalone:
                                var hyperVEnvironmentProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(providerFactory.DefaultLogger);
                                var hyperVStatus = hyperVEnvironmentProvider.GetServerLocationStatus(host, serverBackupLocation);
                                backupLocationAvailablityStatus = hyperVStatus.BackupLocationAvailablity;
                                break;
                            case HostType.HypervCluster:
                                // this is only for testing connection with unc shared folders
                                backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        throw new NotSupportedException(backupLocation.GetType().Name);
                }
            }
            catch
            {
                backupLocationAvailablityStatus = BackupLocationAvailablityStatus.NotAvailable;
            }
        }

        /// <summary>
        /// Returns true when the name of the path's parent or grandparent folder equals an entry in
        /// validPaths, ignoring case. E.g. "E:\Store\VMs\Disk1" gives true with ["VMs"] through the
        /// parent and with ["Store"] through the grandparent, but false with ["E:"]. Any exception,
        /// such as an invalid path or a null list, yields false.
        /// </summary>
        public static bool IsClusterOrVmLocationPath(string locationPath, List<string> validPaths)
        {
            try
            {
                locationPath = Paths.BasicPathOps.RemoveSlash(locationPath);
                // GetParent returns null for a root such as "C:\", which yields false.
                var parent = Directory.GetParent(locationPath);

                if (parent == null)
                {
                    return false;
                }

                // An empty parent name skips both checks and falls through to the final false.
                var parentName = Paths.GetFileName(parent.FullName);
                if (!string.IsNullOrEmpty(parentName))
                {
                    if (validPaths.Any(x => x.Equals(parentName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }

                    // Only two levels are examined; a match three levels up is not found.
                    var grandParent = Directory.GetParent(parent.FullName);
                    if (grandParent != null)
                    {
                        var grandParentName = Paths.GetFileName(grandParent.FullName);
                        if (!string.IsNullOrEmpty(grandParentName))
                        {
                            return validPaths.Any(x => x.Equals(grandParentName, StringComparison.OrdinalIgnoreCase));
                        }
                        // A grandparent whose name comes back empty gives false.
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }
    }
}
