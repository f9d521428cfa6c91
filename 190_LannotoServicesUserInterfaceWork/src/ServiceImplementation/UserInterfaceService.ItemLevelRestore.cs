/*
 * Forwards item-level restore requests from the user interface to remote service proxies, passing
 * the session token and connected host from Session.Instance with every call. Each method runs one
 * proxy call inside a lambda, captures its outputs in locals, and copies them to its out
 * parameters afterwards, because C# does not allow out parameters to be used inside lambdas.
 * FlrOpenVirtualDisk returns a disk id, and the other methods identify the disk by a virtualDiskId
 * string. The two listing methods start a listing, poll ItemLevelRestoreGetResults until it is no
 * longer InProgress, and then end the operation through the session proxy.
 */
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Mappers.BackupData;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        public ServiceReturn FlrOpenVirtualDisk(OpenVirtualDiskBrief openVirtualDiskBrief, out string openedVirtualDiskId)
        {
            // These brief fields are copied into locals so the lambda below can pass them to the
            // proxy.
            var virtualMachineSystemId = openVirtualDiskBrief.VirtualMachineSystemId;
            var customerId = openVirtualDiskBrief.CustomerId;
            var clusterId = openVirtualDiskBrief.ClusterId;

            var backupVersion = openVirtualDiskBrief.FormatVersion;
            ServiceReturn openVirtualDiskResult = null;

            var openVirtualDisk = openVirtualDiskBrief.OpenVirtualDisk;
            string openedDiskId = null;

            FlrProxyUsing((serviceProxy) =>
            {
                // Only the latest backup format is accepted. Any older format throws
                // BackupFormatNotSupportedException from inside the lambda, so the proxy is never
                // asked to open the disk.
                if (backupVersion.IsLatestBackupVersionFormat())
                {
                    // The timestamp arrives as a JSON-serialized string and is converted to a
                    // DateTime here. The opened disk's id comes back through the openedDiskId out
                    // argument.
                    openVirtualDiskResult = serviceProxy.ItemLevelRestoreOpenVirtualDiskV7(Session.Instance.SessionToken,
                        Session.Instance.FlrConnectedToHost,
                        Session.Instance.FlrBackupLocation,
                        openVirtualDiskBrief.SerializedBackupVersionExtraInfo,
                        openVirtualDisk.VirtualDiskPath,
                        JsonConvert.DeserializeObject<System.DateTime>(openVirtualDiskBrief.UtcTimeStamp),
                        openVirtualDisk.Password,
                        openVirtualDisk.Directory,
                        openVirtualDisk.Encrypted,
                        out openedDiskId,
                        openVirtualDisk.HostType,
                        customerId,
                        clusterId,
                        virtualMachineSystemId);
                }
                else
                {
                    throw new BackupFormatNotSupportedException(backupVersion);
                }
            });

            // The id is copied out only after the proxy call, because the out parameter cannot be
            // assigned inside the lambda.
            openedVirtualDiskId = openedDiskId;
            return openVirtualDiskResult;
        }

        /// <summary>
        /// Asks the host which partitions of an already opened disk can be used. The list and the
        /// ServiceReturn come straight from the proxy.
        /// </summary>
        public ServiceReturn FlrListValidPartitions(string virtualDiskId, out List<PartitionInfo> partitions)
        {
            ServiceReturn listValidPartitionsResult = null;
            List<PartitionInfo> validPartitions = null;

            FlrProxyUsing((serviceProxy) =>
            {
                listValidPartitionsResult = serviceProxy.ItemLevelRestoreListValidPartitions(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    out validPartitions);
            });

            partitions = validPartitions;
            return listValidPartitionsResult;
        }

        /// <summary>
        /// Opens one partition, chosen by disk id and partition number. The proxy fills in the
        /// FileLevelRestoreOpenPartitionResult.
        /// </summary>
        public ServiceReturn FlrOpenPartition(PartitionBrief partitionBrief, out FileLevelRestoreOpenPartitionResult isOpened)
        {
            ServiceReturn openPartitionResult = null;
            FileLevelRestoreOpenPartitionResult partitionOpened = null;

            FlrProxyUsing((serviceProxy) =>
            {
                openPartitionResult = serviceProxy.ItemLevelRestoreOpenPartition(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    partitionBrief.VirtualDiskId,
                    partitionBrief.PartitionNumber,
                    out partitionOpened);
            });

            isOpened = partitionOpened;
            return openPartitionResult;
        }

        /// <summary>
        /// This mirrors FlrOpenPartition. isClosed stays false unless the proxy reports that the
        /// partition was closed.
        /// </summary>
        public ServiceReturn FlrClosePartition(PartitionBrief partitionBrief, out bool isClosed)
        {
            ServiceReturn closePartitionResult = null;
            bool partitionClosed = false;

            FlrProxyUsing((serviceProxy) =>
            {
                closePartitionResult = serviceProxy.ItemLevelRestoreClosePartition(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    partitionBrief.VirtualDiskId,
                    partitionBrief.PartitionNumber,
                    out partitionClosed);
            });

            isClosed = partitionClosed;
            return closePartitionResult;
        }

        /// <summary>
        /// Unlike the other calls, this one goes through the session proxy. The listing methods
        /// below use the same call when they finish.
        /// </summary>
        public ServiceReturn FlrEndOperation(string virtualDiskId, out bool success)
        {
            ServiceReturn endOperationResult = null;
            bool operationEnded = false;

            FlrSessionProxyUsing((sessionProxy) =>
            {
                endOperationResult = sessionProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    out operationEnded);
            });

            success = operationEnded;
            return endOperationResult;
        }

        /// <summary>
        /// Passes the ruleset, destination and domain credentials unchanged to the proxy. Success
        /// is reported through the extracted flag.
        /// </summary>
        public ServiceReturn FlrExtractRuleset(ExtractRuleset extractRuleset, out bool success)
        {
            ServiceReturn extractRulesetResult = null;
            bool extracted = false;

            FlrProxyUsing((serviceProxy) =>
            {
                extractRulesetResult = serviceProxy.ItemLevelRestoreExtractRuleset(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    extractRuleset.VirtualDiskId,
                    extractRuleset.Ruleset,
                    extractRuleset.Destination,
                    extractRuleset.Domain,
                    extractRuleset.Username,
                    extractRuleset.Password,
                    out extracted);
            });

            success = extracted;
            return extractRulesetResult;
        }

        public ServiceReturn FlrListDirectoriesAsync(string virtualDiskId, string instanceDirectoryPath, out FileLevelRestoreResult getResults)
        {
            // Assigned up front so the out parameter holds an empty result when the listing fails
            // to start and no polling happens.
            getResults = new FileLevelRestoreResult();

            ServiceReturn listDirectoriesAsyncResult = null;
            ServiceReturn endOperationResult = null;
            bool listDirectoriesAsync = false;
            bool success = false;

            FlrProxyUsing((serviceProxy) =>
            {
                listDirectoriesAsyncResult = serviceProxy.ItemLevelRestoreListDirectoriesAsync(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    instanceDirectoryPath,
                    out listDirectoriesAsync);
            });

            // Polling happens only if the listing started successfully.
            if (listDirectoriesAsyncResult.ReturnResult == ServiceReturnResult.Success)
            {
                // The do-while fetches results at least once. It stops when CompletionReason is
                // anything other than InProgress, or when a fetch does not succeed.
                do
                {
                    ServiceReturn getResultsResult = null;
                    FileLevelRestoreResult currentResults = null;

                    FlrProxyUsing((serviceProxy) =>
                    {
                        getResultsResult = serviceProxy.ItemLevelRestoreGetResults(Session.Instance.SessionToken,
                            Session.Instance.FlrConnectedToHost,
                            virtualDiskId,
                            out currentResults);
                    });

                    // Assigned before the success check, so after a failed fetch the caller
                    // receives whatever that fetch produced, not the previous batch.
                    getResults = currentResults;
                    if (getResultsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        break;
                    }
                } while (getResults.Progress.CompletionReason == FileLevelRestoreResultState.InProgress);
            }

            // The operation is ended whether or not the listing started or polling succeeded. Its
            // outcome is not passed back to the caller.
            FlrSessionProxyUsing((sessionProxy) =>
            {
                endOperationResult = sessionProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    out success);
            });

            // The caller sees only the result of starting the listing. Failures while polling show
            // up only in getResults.
            return listDirectoriesAsyncResult;
        }

        /// <summary>
        /// Same flow as FlrListDirectoriesAsync, but it starts a file listing. The shared
        /// ItemLevelRestoreGetResults polling and end-operation steps collect the results.
        /// </summary>
        public ServiceReturn FlrListFilesAsync(string virtualDiskId, string instanceDirectoryPath, out FileLevelRestoreResult getResults)
        {
            getResults = new FileLevelRestoreResult();

            ServiceReturn listFilesAsyncResult = null;
            ServiceReturn endOperationResult = null;
            bool listFilesAsync = false;
            bool success = false;

            FlrProxyUsing((serviceProxy) =>
            {
                listFilesAsyncResult = serviceProxy.ItemLevelRestoreListFilesAsync(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    instanceDirectoryPath,
                    out listFilesAsync);
            });

            // As with directories, polling only happens if the file listing started successfully.
            if (listFilesAsyncResult.ReturnResult == ServiceReturnResult.Success)
            {
                do
                {
                    ServiceReturn getResultsResult = null;
                    FileLevelRestoreResult currentResults = null;

                    FlrProxyUsing((serviceProxy) =>
                    {
                        getResultsResult = serviceProxy.ItemLevelRestoreGetResults(Session.Instance.SessionToken,
                            Session.Instance.FlrConnectedToHost,
                            virtualDiskId,
                            out currentResults);
                    });

                    // The current fetch is kept even if it failed, and the loop exits on the check
                    // below.
                    getResults = currentResults;
                    if (getResultsResult.ReturnResult != ServiceReturnResult.Success)
                    {
                        break;
                    }
                } while (getResults.Progress.CompletionReason == FileLevelRestoreResultState.InProgress);
            }

            // The operation is ended regardless of how the start and the polling went.
            FlrSessionProxyUsing((sessionProxy) =>
            {
                endOperationResult = sessionProxy.ItemLevelRestoreEndOperation(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost,
                    virtualDiskId,
                    out success);
            });

            return listFilesAsyncResult;
        }
    }
}
