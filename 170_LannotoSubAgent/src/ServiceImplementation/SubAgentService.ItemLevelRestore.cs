/*
 * Exposes host queries and a virtual-disk item-level restore workflow as service operations, each
 * of which checks the caller's session token and then hands the work to a provider. Host queries
 * go to hypervHostEnvironmentProvider, while the disk, partition, listing, extraction, result and
 * stream calls go to providerFactory.ItemLevelRestoreProvider. That provider holds any state
 * shared between calls: OpenVirtualDisk returns a string id, and the later calls each take a
 * string virtualDiskId that is forwarded unchanged to it. Every method has the same shape: assign
 * a default to the out parameter, verify the token, call the provider, and map the outcome into a
 * SubAgentServiceReturn. Exceptions raised inside the try are logged and returned as GenericError,
 * with a code string wrapping the original exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Deployment.Internal;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Common.BackupTimeout.Exceptions;
using Lannoto.Common.BackupTimeout.Interfaces;
using Lannoto.Common.BackupTimeout.Providers;
using Lannoto.Common.BackupTimeout.Data;
using Lannoto.Common.BackupTimeout.VssRollback;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer.Mapping.Exchange;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupManagement.Messages;
using Lannoto.Contracts.Data.BackupManagement.Requests;
using Lannoto.Contracts.Data.BackupManagement.Responses;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Exchange.BackupManagement.Messages;
using Lannoto.Contracts.Data.Exchange.BackupManagement.Requests;
using Lannoto.Contracts.Data.Exchange.BackupManagement.Responses;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.RestoreCloning;
using Lannoto.Contracts.Data.SubAgentManagement.Messages;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.BackupOperations;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.BackupRelated;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.CbtServices;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.ClusterManagement;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.GeneralTasks;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Hyper_V;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Hyper_V.BackupDataManagement.Messages.Snapshots;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Hyper_V.Cluster;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.NasServices;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.RestoreManagement.Messages;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.RestoreManagement.Requests;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.RestoreManagement.Responses;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Vmware;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Vmware.BackupDataManagement.Messages.Snapshots;
using Lannoto.Contracts.Data.SubAgentManagement.Requests.Vmware.BackupManagement.Messages;
using Lannoto.Contracts.Data.SubAgentManagement.Responses;
using Lannoto.Contracts.Data.SubAgentManagement.Responses.ClusterManagement;
using Lannoto.Contracts.Data.SubAgentManagement.Responses.Hyper_V;
using Lannoto.Contracts.Data.SubAgentManagement.Responses.Vmware;
using Lannoto.Contracts.Interfaces.BackupManagement;
using Lannoto.Contracts.Interfaces.BackupManagement.Managers;
using Lannoto.Contracts.Interfaces.CbtServices;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.NasServices;
using Lannoto.Contracts.Interfaces.PowershellProvider;
using Lannoto.Contracts.Interfaces.RestoreManagement;
using Lannoto.Contracts.Interfaces.SubAgentManagement;
using Lannoto.Contracts.Interfaces.VmwareManagement;
using Lannoto.SubAgent.Data;
using Lannoto.SubAgent.Infrastructure.NasServices;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Interface.Data.Hyper_V;
using Lannoto.SubAgent.Interface.Data.Hyper_V.Cluster;
using Lannoto.SubAgent.Interface.Data.Vmware;
using Lannoto.SubAgent.Interface.Data.Vmware.BackupManagement.Messages;
using Lannoto.SubAgent.Interface.Data.Vmware.BackupManagement.Responses;
using Lannoto.SubAgent.Interface.Data.Vmware.RestoreManagement.Responses;
using Lannoto.SubAgent.Mappers;
using Lannoto.SubAgent.Proxy;
using Lannoto.SubAgent.Services.Interface;
using Lannoto.SubAgent.Infrastructure.Hyper_V.DriveManagement;
using Lannoto.SubAgent.Infrastructure.Hyper_V.FileLevelRestore.ExchangeExtraction;
using Lannoto.Contracts.Logging;
using Lannoto.Contracts.Data.BackupManagement.OperationData;
using Lannoto.Contracts.Data.BackupManagement.Events;
using Lannoto.Contracts.Interfaces.SecurityManagement;
using Lannoto.Contracts.Data.Log;
using Lannoto.Contracts.Utils;
using Lannoto.Utility;
using Ionic.Zlib;
using Lannoto.Contracts.Data.BackupManagement.Details;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Utils.Validation;
using Lannoto.SubAgent.Infrastructure.Hyper_V.FileLevelRestore;
using Lannoto.SubAgent.Infrastructure.HostManagement;
using Lannoto.Contracts.Interfaces.RestoreCloning;
using Lannoto.Contracts.Interfaces.RestoreManagement.Managers;
using Lannoto.SubAgent.Infrastructure.Services;
using Lannoto.SubAgent.Infrastructure.Utils;
using Lannoto.Contracts.Data.DriveManagement.Responses;
using Lannoto.SubAgent.Mappers.Hyper_V;
using Lannoto.SubAgent.Mappers.Vmware;
using Lannoto.SubAgent.Services.Proxy;
using Lannoto.Common.Retry;
namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService : ISubAgentService, ISubAgentConnectionManagement, ISubAgentControllerOperations, ISubAgentSnapshotOperations, ISubAgentHostEnvironmentOperations, ISubAgentRestoreOperations, ISubAgentItemLevelRestore, ISubAgentExchangeItemLevelRestore, ISubAgentMaintenance, ISubAgentErrorReport
    {


        /// <summary>
        /// Retreives the sub directories from the specified directory
        /// </summary>
        public SubAgentServiceReturn GetSubDirectories(string sessionToken, Host host, string directoryPath, bool ignoreHiddenOrSystem, out List<LannotoDirectoryInfo> subDirectories)
        {
            // The out list is created before the try so that every return path, including the
            // token failure and the catch, hands back a non-null list. C# requires out parameters
            // to be assigned on all paths, and assigning here covers them in one place. On failure
            // the caller receives an empty list rather than null.
            subDirectories = new List<LannotoDirectoryInfo>();

            // The token check sits inside the try, so an exception thrown by VerifySessionToken
            // itself is reported as GenericError rather than InvalidSessionCredentials.
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    // A rejected token returns before any provider is touched, so no host is
                    // queried. The exception here carries only a code string and no inner
                    // exception, unlike the one built in the catch.
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_141"));
                }

                // The provider's list replaces the empty one assigned above. Whatever the provider
                // returns, including null, is passed through as-is with a Successful result.
                // ignoreHiddenOrSystem is forwarded unchanged.
                subDirectories = hypervHostEnvironmentProvider.GetSubDirectories(host, directoryPath, ignoreHiddenOrSystem);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                // Logging uses the name of the running method, found by reflection. The new
                // exception keeps ex as its inner exception, so the caller sees both the code
                // string and the underlying cause.
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_058", ex));
            }
        }

        /// <summary>
        /// Retreives the opearting system of the host specified
        /// </summary>
        public SubAgentServiceReturn GetOperatingSystem(string sessionToken, Host host, out HostOperatingSystemType operatingSystemType)
        {
            // Unknown is the value the caller sees whenever the call fails, whether from a bad
            // token or an exception, so it doubles as the failure marker for this out parameter.
            operatingSystemType = HostOperatingSystemType.Unknown;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_142"));
                }

                // Only a completed provider call overwrites Unknown. If the provider throws, the
                // assignment never happens and the default above stands.
                operatingSystemType = hypervHostEnvironmentProvider.GetOperatingSystem(host);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                // The original exception is logged first and then wrapped, so its detail survives
                // both in the log and in the returned result.
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_059", ex));
            }
        }

        /// <summary>
        /// Retreives the number of cores for the host specified
        /// </summary>
        public SubAgentServiceReturn GetNumberOfCores(string sessionToken, Host host, out int numberOfCores)
        {
            // -1 cannot be a real core count, so it marks a count that was not obtained. For
            // example, a call with a rejected token returns InvalidSessionCredentials and
            // numberOfCores stays -1.
            numberOfCores   = -1;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_143"));
                }

                // No range check is applied to the provider's value. Whatever integer it returns,
                // including 0, is passed through with a Successful result.
                numberOfCores = hypervHostEnvironmentProvider.GetNumberOfCores(host);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_060", ex));
            }
        }

        /// <summary>
        /// Retrieves a list of gathered Infrastructure Summaries
        /// </summary>
        /// <param name="hostToQuery">The host to query for the Infrastructure</param>
        /// <param name="hostsInCluster">any hosts currently known to be in the same cluster</param>
        /// <param name="existingInfrastructureSummaries">Previously discovered infrastructure summaries</param>
        /// <param name="newInfrastructureSummaries">The list of infrastructure summaries as discovered from the Sub Agent</param>
        /// <returns>Success/failure of the retrieval</returns>
        public SubAgentServiceReturn GetInfrastructure(string sessionToken, Host hostToQuery, List<Host> hostsInCluster, List<InfrastructureSummary> existingInfrastructureSummaries, out IEnumerable<InfrastructureSummary> newInfrastructureSummaries)
        {
            // Unlike the list-returning methods, this out parameter defaults to null rather than
            // an empty sequence, so callers must null-check it after any non-successful result.
            newInfrastructureSummaries = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_143"));
                }

                // The provider receives the queried host, the cluster host list and the previously
                // discovered summaries, all unchanged. The result is typed IEnumerable, so if the
                // provider returns a deferred sequence, any exception raised while enumerating it
                // surfaces in the caller after this method has returned, outside this catch.
                newInfrastructureSummaries = hypervHostEnvironmentProvider.GetInfrastructure(hostToQuery, hostsInCluster, existingInfrastructureSummaries);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_202", ex));
            }
        }

        /// <summary>
        /// Tells the Sub Agent to list virtual disk files at a specified paths.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListVirtualDisks(string sessionToken, string path, DateTime timestamp, string password, bool encrypted, out List<VirtualDiskInfo> virtualDisks, Lannoto.Contracts.Data.Config.HostType hostType)
        {
            // The list starts empty, so a failure yields zero disks instead of null. From the list
            // alone, callers cannot tell an empty listing from a failed call; they must check the
            // returned result.
            virtualDisks = new List<VirtualDiskInfo>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_144"));
                }

                // The host type is reduced to one flag, which is true only when hostType equals
                // HostType.Windows and false for every other value. The password and the encrypted
                // flag are forwarded unchanged for the provider to use.
                string[] diskPath = providerFactory.ItemLevelRestoreProvider.ListVirtualDisks(path, timestamp, password, encrypted, Contracts.Data.Config.HostType.Windows == hostType);


                // Each returned path becomes a VirtualDiskInfo with VirtualDiskid fixed at 0, so
                // the path is the only distinguishing value; for paths "a.vhd" and "b.vhd" the
                // caller gets two entries, both with id 0. If the provider returned null, Select
                // would throw ArgumentNullException, the catch would turn it into GenericError,
                // and the list would stay empty.
                virtualDisks.AddRange(diskPath.Select(disk => new VirtualDiskInfo { VirtualDiskid = 0, VirtualDiskPath = disk }));

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_061", ex));
            }
        }

        /// <summary>
        /// Tells the Sub Agent to open a virtual disk file at a specified params
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreOpenVirtualDisk(string sessionToken, string path, DateTime timestamp, string password, string directory, bool encrypted, out string openedVirtualDiskid, Lannoto.Contracts.Data.Config.HostType hostType)
        {
            // Null is the failure value here. A successful call can still hand back null only if
            // the provider itself returns null.
            openedVirtualDiskid = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_145"));
                }

                // The returned string goes back to the caller as-is; the other item-level methods
                // in this class accept a string virtualDiskId and forward it unchanged to the same
                // provider. The flag mapping is the same as in ItemLevelRestoreListVirtualDisks:
                // true only for HostType.Windows.
                openedVirtualDiskid = providerFactory.ItemLevelRestoreProvider.OpenVirtualDisk(path, timestamp, password, directory, encrypted, Contracts.Data.Config.HostType.Windows == hostType);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_062", ex));
            }
        }

        /// <summary>
        /// Closed and unregisters the virtual disk on the subagent. 
        /// (This does not unregister the virtual disk on the backupserver)
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string virtualDiskId, out bool isClosed)
        {
            // False is both the failure default and a possible provider answer. A Successful
            // result with isClosed false therefore means the provider itself returned false.
            isClosed = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_146"));
                }

                // The provider's bool is passed through without interpretation. If the provider
                // throws, the exception becomes GenericError and isClosed stays false.
                isClosed = providerFactory.ItemLevelRestoreProvider.CloseVirtualDisk(virtualDiskId);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_063", ex));
            }
        }

        /// <summary>
        /// Tells the Sub Agent to return a list of valid partition numbers in an associated virtual disk.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, string virtualDiskId, out List<PartitionInfo> partitions)
        {
            // The list is empty on failure, so zero partitions and a failed call look the same
            // unless the returned result is checked.
            partitions = new List<PartitionInfo>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_147"));
                }

                // The provider reports partitions as bare integers, for example [1, 2] for a disk
                // with two valid partitions.
                int[] validPartitionList = providerFactory.ItemLevelRestoreProvider.ListValidPartitions(virtualDiskId);

                // Each integer becomes a PartitionInfo with only PartitionId set. So [1, 2] yields
                // two entries with PartitionId 1 and 2, with every other property left at its
                // default.
                partitions.AddRange(validPartitionList.Select(partitionId => new PartitionInfo { PartitionId = partitionId }));

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_064", ex));
            }
        }

        /// <summary>
        /// Tells the subagent to start the item level restore process on a virtual disk partition.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, string virtualDiskId, int partitionNumber, out bool isOpened)
        {
            // False is the default on every failure path, so isOpened is meaningful only when the
            // returned result is Successful.
            isOpened = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_148"));
                }

                // Both the disk id and the partition number go to the provider unchanged. Nothing
                // here checks that the number came from ItemLevelRestoreListValidPartitions.
                isOpened = providerFactory.ItemLevelRestoreProvider.OpenPartition(virtualDiskId, partitionNumber);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_065", ex));
            }
        }

        /// <summary>
        /// Close the partitions on a subagent virtual disk. 
        /// (This call does not unmount the virtual disk partitions on the backup server)
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string virtualDiskId, int partitionNumber, out bool isClosed)
        {
            // isClosed stays false on a rejected token or an exception, so callers read it only
            // after a Successful result.
            isClosed = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_149"));
                }

                // The partition is identified by the pair of disk id and partition number, both
                // forwarded unchanged, and the provider's bool is returned as-is.
                isClosed = providerFactory.ItemLevelRestoreProvider.ClosePartition(virtualDiskId, partitionNumber);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_066", ex));
            }
        }

        /// <summary>
        /// Tells the Sub Agent to list files at a specified path.  This call is not asynchronous.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListFiles(string sessionToken, string virtualDiskId, string directoryPath, out List<Lannoto.Contracts.Data.FileLevelRestore.FileInfo> files)
        {
            // The fully qualified FileInfo is the contract type, not System.IO.FileInfo, which is
            // also in scope through the System.IO using. The list starts empty for the failure
            // paths.
            files = new List<Lannoto.Contracts.Data.FileLevelRestore.FileInfo>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_150"));
                }

                // This is the synchronous listing: the provider returns the names directly as a
                // string array. In contrast, ItemLevelRestoreListFilesAsync only returns a bool.
                string[] fileList = providerFactory.ItemLevelRestoreProvider.ListFiles(virtualDiskId, directoryPath);

                // Each name becomes a FileInfo with only Filename set here, in the provider's
                // order. For example, an entry "report.docx" becomes one FileInfo whose Filename
                // is "report.docx".
                files.AddRange(fileList.Select(fileName => new Lannoto.Contracts.Data.FileLevelRestore.FileInfo { Filename = fileName }));

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_067", ex));
            }
        }

        /// <summary>
        /// Tells the Sub Agent to list directories at a specified path.  This call is not aysnchronous.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListDirectories(string sessionToken, string virtualDiskId, string directoryPath, out List<Lannoto.Contracts.Data.FileLevelRestore.DirectoryInfo> subDirectories)
        {
            // DirectoryInfo is written in full to pick the contract type over
            // System.IO.DirectoryInfo, which the System.IO using would otherwise make ambiguous.
            subDirectories = new List<Lannoto.Contracts.Data.FileLevelRestore.DirectoryInfo>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_151"));
                }

                // Like ItemLevelRestoreListFiles, this is synchronous: the provider returns the
                // directory names under directoryPath in one array.
                string[] directoryList = providerFactory.ItemLevelRestoreProvider.ListDirectories(virtualDiskId, directoryPath);

                // Each name becomes a DirectoryInfo with only DirectoryName set, in the order the
                // provider returned them.
                subDirectories.AddRange(directoryList.Select(directory => new Lannoto.Contracts.Data.FileLevelRestore.DirectoryInfo { DirectoryName = directory }));

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_068", ex));
            }
        }

        /// <summary>
        /// Starts listing the files at a specified path in the background.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, string virtualDiskId, string directoryPath, out bool success)
        {
            // success reports only what the provider returned when asked to start the listing; no
            // listing data comes back from this call. ItemLevelRestoreGetResults is the method in
            // this class that reads a FileLevelRestoreResult for the same virtualDiskId.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_152"));
                }

                // The provider's bool is stored before Successful is returned. A Successful result
                // with success false means the request reached the provider but the provider
                // returned false.
                success = providerFactory.ItemLevelRestoreProvider.ListFilesAsync(virtualDiskId, directoryPath);
                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_069", ex));
            }
        }

        /// <summary>
        /// Starts listing the directories at a specified path in the background.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, string virtualDiskId, string directoryPath, out bool success)
        {
            // As in the file variant, false is the default for a rejected token or an exception.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_153"));
                }

                // The provider's bool is returned straight away. The Completed, progress and
                // EndOfResult fields that ItemLevelRestoreGetResults copies are read separately,
                // with the same disk id.
                success = providerFactory.ItemLevelRestoreProvider.ListDirectoriesAsync(virtualDiskId, directoryPath);
                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_070", ex));
            }
        }

        /// <summary>
        /// Active Directory Level 1 &amp; 2, and Exchange Level 1 Ruleset extraction on a path specified.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreExtractFiles(string sessionToken, string virtualDiskId, string[] paths, string destinationPath, out bool success)
        {
            // success stays false unless the provider call completes. A rejected token or an
            // exception leaves it false.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_154"));
                }

                // All paths in the array go to the provider in a single call with one destination,
                // and one bool comes back for the whole set. The caller cannot tell from it which
                // individual path failed.
                success = providerFactory.ItemLevelRestoreProvider.ExtractFiles(virtualDiskId, paths, destinationPath);
                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_071", ex));
            }
        }

        /// <summary>
        /// Active Directory Level 3 and Exchange Level 2 Granularity Level of object extraction on a file and directory specified.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreExtractDirectory(string sessionToken, string virtualDiskId, string path, string destinationPath, out bool success)
        {
            // The default of false covers the rejected-token and exception paths, as in the other
            // extraction calls.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_155"));
                }

                // Unlike ItemLevelRestoreExtractFiles, this takes a single path rather than an
                // array. The path and the destination go to the provider unchanged.
                success = providerFactory.ItemLevelRestoreProvider.ExtractDirectory(virtualDiskId, path, destinationPath);
                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_072", ex));
            }
        }

        /// <summary>
        /// Ends the item level restore process and closes down the system provider.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string virtualDiskId, out bool success)
        {
            // The default of false covers every failure path.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_156"));
                }

                // Ending is keyed only by the disk id, and the provider's bool is returned as-is.
                success = providerFactory.ItemLevelRestoreProvider.EndOperation(virtualDiskId);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_073", ex));
            }
        }

        /// <summary>
        /// Retrieve Result of File/Directory listing
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreGetResults(string sessionToken, string virtualDiskId, out Lannoto.Contracts.Data.FileLevelRestore.FileLevelRestoreResult ilrRes)
        {
            // ilrRes is null on every failure path, so callers must check the returned result
            // before reading it.
            ilrRes = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_157"));
                }

                // The state for virtualDiskId is read from the provider. If the provider returns
                // null, reading results.Completed below throws NullReferenceException; the catch
                // turns that into GenericError, and ilrRes stays null.
                Lannoto.Contracts.Data.FileLevelRestore.FileLevelRestoreResult results = providerFactory.ItemLevelRestoreProvider.GetResults(virtualDiskId);

                // A new object is built with six fields copied one by one, rather than returning
                // the provider's instance, so the caller gets a separate top-level object. For
                // example, a provider result with CurrentProgress 40, MaxProgress 100 and
                // Completed false arrives with those same three values. Any other property of the
                // type is left at its default.
                ilrRes = new Lannoto.Contracts.Data.FileLevelRestore.FileLevelRestoreResult
                {
                    Completed = results.Completed,
                    CurrentProgress = results.CurrentProgress,
                    EndOfResult = results.EndOfResult,
                    ErrorMessage = results.ErrorMessage,
                    MaxProgress = results.MaxProgress,
                    Result = results.Result
                };

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_074", ex));
            }
        }

        /// <summary>
        /// Active Directory Level 4 restore process.  Extracts the files/directories to the destination path specified on an exact object (user/folder) basis.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreExtractRuleset(string sessionToken, string virtualDiskId, SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword, out bool success)
        {
            // The default of false covers a rejected token or an exception.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_158"));
                }

                // The ruleset is a SortedList with a bool per string key. It goes to the provider
                // unchanged, together with the destination and the UNC domain, user name and
                // password. The catch logs only the method name, a fixed message and the
                // exception, so none of these arguments is written to the log by this method.
                success = providerFactory.ItemLevelRestoreProvider.ExtractRuleset(virtualDiskId, ruleset, dest, uncDomain, uncUsername, uncPassword);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_075", ex));
            }
        }

        /// <summary>
        /// Fetches a file stream for the specified path from the opened virtual disk.
        /// </summary>
        public SubAgentServiceReturn ItemLevelRestoreGetFileStream(string sessionToken, string virtualDiskId, string path, out Lannoto.Contracts.Data.FileLevelRestore.FileLevelRestoreFileStream stream)
        {
            // The wrapper is created before the try, so the caller receives a
            // FileLevelRestoreFileStream object even on failure, with its FileStream left unset.
            stream = new Contracts.Data.FileLevelRestore.FileLevelRestoreFileStream();
            try
            {
                // A rejected token returns the empty wrapper, so callers must check the result
                // rather than whether the object is present.
                if (!VerifySessionToken(sessionToken))
                {
                    return SubAgent.Mappers.Response.Map(Lannoto.SubAgent.Interface.Data.SubAgentServiceReturnResult.InvalidSessionCredentials, new Exception("ALTERR_SUBAGENTSERVICE_159"));
                }

                // Only the inner FileStream property is filled from the provider. Nothing in this
                // method disposes of or closes what the provider returns.
                stream.FileStream = providerFactory.ItemLevelRestoreProvider.GetFileStream(virtualDiskId, path);

                //track success
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.Successful);
            }
            catch (Exception ex)
            {
                //track error
                Log(MethodInfo.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return SubAgent.Mappers.Response.Map(SubAgentServiceReturnResult.GenericError, new Exception("ALTERR_SUBAGENTSERVICE_076", ex));
            }
        }

    }
}
