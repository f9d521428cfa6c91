/*
 * Implements the agent's item-level restore calls. These open a backed-up virtual disk at a point
 * in time, list and open its partitions, start file and directory listings, extract by ruleset,
 * read results, end the operation and close partitions and the disk. Every public method checks
 * the session token first. A blank connectedHostId means the call runs on this agent through
 * providerFactory.ItemLevelRestoreProvider; any other value forwards the call through a proxy
 * connection for that host and copies the remote out value back. The disk id that the open call
 * returns is the virtualDiskId that every later call takes. All exceptions are caught and turned
 * into an Error ServiceReturn with a per-method code, so callers learn about failure from
 * ReturnResult and not from a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Common.Encryption;
using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.EventHandling;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.SblStore;
using Lannoto.Services.Agent.Interface;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
    {
        /// <summary>
        /// Class to implement local agent service methods
        /// </summary>
        public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts
        , IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory
        , IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports
        , IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore
        , IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole
        , IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
        {
            /// <summary>
            /// Opens the virtual disk of a backup at the given timestamp and returns its id through
            /// openedVirtualDiskId. On the local path it derives the encryption key, registers a
            /// temporary auth token, prepares the backup location and opens the disk inside a
            /// temp-folder scope. On the remote path no key is built here: the password, the
            /// encrypted flag and directory are forwarded exactly as received, and directory is
            /// used only on this path. Success is returned only when a non-null id was obtained.
            /// </summary>
            public ServiceReturn ItemLevelRestoreOpenVirtualDiskV7(
                string sessionToken
                , string connectedHostId
                , BackupLocation restoreFromLocation
                , string restoreAdditionalInformation
                , string path
                , DateTime timestamp
                , string password
                , string directory
                , bool encrypted
                , out string openedVirtualDiskId
                , HostType hostType
                , string customerId
                , string clusterId
                , string vmSystemId
            )
            {
                // Set first so that every early return and every error path leaves the caller with
                // null instead of a stale value.
                openedVirtualDiskId = null;
                // Declared outside the try so the finally block can see it. It stays null on the
                // remote path and whenever AddToken did not complete, so the finally block only
                // removes a token that this call actually added.
                ServiceAuthDetails serviceAuthDetails = null;
                try
                {
                    // A bad token returns InvalidSessionToken directly instead of throwing, so the
                    // caller can tell it apart from the generic Error the catch block produces.
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_308"));
                    }

                    // Deserialized before the local/remote branch, so a malformed string fails
                    // both paths with Error. Only RealmId is read, and only the local open call
                    // uses it.
                    var additionalInformation = RestoreAdditionalInformation.Deserialize(restoreAdditionalInformation);
                    var realmId = additionalInformation.RealmId;

                    // Stays null when encrypted is false, so the provider opens the disk without a
                    // key.
                    EncryptionKey key = null;
                    if (encrypted)
                    {
                        // A password that is empty or only whitespace means the configured master
                        // key is used in its place. A null password with encrypted set throws on
                        // Trim, and that ends in the generic Error return.
                        if (password.Trim().Equals(string.Empty))
                        {
                            // A failed master-key lookup becomes an exception, which the catch
                            // block wraps under ALTERR_AGENTSERVICE_128 with this code as the
                            // inner message.
                            if (ConfigGetMasterEncryptionKey(out var masterEncryptionKey).ReturnResult == ServiceReturnResult.Error)
                            {
                                throw new Exception("ALTERR_AGENTSERVICE_399");
                            }
                            // The master key's Key string replaces the password, so both cases go
                            // through the same key derivation below.
                            password = masterEncryptionKey.Key;
                        }
                        // The key is derived with BlowfishCtrHmacSha1, the shared DedupPwdPepper
                        // constant and the fixed numeric argument. The same password therefore
                        // always yields the same key for this algorithm.
                        key = EncryptionKey.Create(EncryptionAlgorithm.BlowfishCtrHmacSha1, password, Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper, 100000);
                    }

                    // Blank or whitespace host id selects local execution; every method in this
                    // class uses the same rule.
                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // Built from two freshly generated Guids, so each open call gets its own
                        // auth details.
                        var authDetails = new ServiceAuthDetails(Guid.NewGuid(), Guid.NewGuid().ToString());
                        // The token is registered before the provider opens the disk, and the
                        // finally block removes it whatever the outcome. The token therefore
                        // exists only while this call runs.
                        SblAuthTokenManager.Instance.AddToken(authDetails);
                        // Assigned only after AddToken returns, so a failure inside AddToken never
                        // leads to a RemoveToken call for a token that was never added.
                        serviceAuthDetails = authDetails;

                        // The backup location is prepared before the provider reads from it.
                        providerFactory.BackupLocationPoolManager.PrepareBackupLocation(restoreFromLocation);
                        // The temp-folder provider is disposed as soon as the open returns or
                        // throws; only the disk id outlives this block.
                        using (providerFactory.GetIDisposableTempFolderProvider(logProvider))
                        {
                            openedVirtualDiskId = providerFactory.ItemLevelRestoreProvider.OpenVirtualDisk(
                                restoreFromLocation
                                , realmId
                                , customerId
                                , clusterId
                                , vmSystemId
                                , timestamp
                                , path
                                , key
                                , hostType
                                , serviceAuthDetails
                            );
                        }
                    }
                    else
                    {
                        // C# does not allow an out parameter to be assigned inside a lambda, so
                        // the remote value goes into this captured local and is copied to
                        // openedVirtualDiskId after the call.
                        string backupAgentOpenedVirtualDiskId = null;
                        // Resolves the existing connection registered for the target host id.
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        // Assigned only inside the delegate. If the delegate does not run, res
                        // stays null, the check below throws, and the catch block turns that into
                        // Error.
                        ServiceReturn res = null;
                        // This is the only call in this class that passes ServiceTimeoutType.Long.
                        // The other forwarding calls use the overload that takes just the proxy
                        // and the delegate.
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                // The remote agent receives no connectedHostId, so it runs the
                                // call on its own side. Connection details are not part of the
                                // forwarded data, only the restore parameters are.
                                res = agcProxy.ItemLevelRestoreOpenVirtualDiskV7(
                                        sessionToken
                                        , restoreFromLocation
                                        , restoreAdditionalInformation
                                        , path
                                        , timestamp
                                        , password
                                        , directory
                                        , encrypted
                                        , out backupAgentOpenedVirtualDiskId
                                        , hostType
                                        , customerId
                                        , clusterId
                                        , vmSystemId
                                    );
                            },
                            null,
                            ServiceTimeoutType.Long
                        );
                        // A non-success remote result is rethrown with the remote ReturnResult
                        // appended after the "|^|" separator. For example, a remote
                        // InvalidSessionToken becomes
                        // "ALTERR_AGENTSERVICE_376|^|InvalidSessionToken", and the caller receives
                        // Error with that as the inner exception.
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new Exception($"ALTERR_AGENTSERVICE_376|^|{res.ReturnResult}");
                        }
                        openedVirtualDiskId = backupAgentOpenedVirtualDiskId;
                    }
                    // A null id from either path counts as a failure, so a Success result always
                    // comes with a non-null openedVirtualDiskId.
                    if (openedVirtualDiskId == null)
                    {
                        throw new Exception("ALTERR_AGENTSERVICE_015");
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    // Every exception, including the coded ones thrown above, is wrapped under
                    // ALTERR_AGENTSERVICE_128 with the original kept as the inner exception.
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_128", ex));
                }
                finally
                {
                    // Runs after the return value has been computed, on success, on error and on
                    // an invalid token. Only the local path ever sets serviceAuthDetails.
                    if (serviceAuthDetails is not null)
                    {
                        // A failure to remove the token is only traced and does not change the
                        // result already chosen for the caller.
                        try
                        {
                            SblAuthTokenManager.Instance.RemoveToken(serviceAuthDetails);
                        }
                        catch (Exception ex)
                        {
                            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove token", ex);
                        }
                    }
                }
            }
    
            /// <summary>
            /// Closes an opened virtual disk by id. A Success return means the call completed;
            /// isClosed carries the provider's or remote agent's own answer. isClosed stays false
            /// on an invalid token and on every error path.
            /// </summary>
            public ServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, string connectedHostId, string virtualDiskId, out bool isClosed)
            {
                isClosed = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_309"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // The provider's boolean is passed straight through; a false here still
                        // returns Success.
                        isClosed = providerFactory.ItemLevelRestoreProvider.CloseVirtualDisk(virtualDiskId);
                    }
                    else
                    {
                        // Captured local for the remote out value, because the method's own out
                        // parameter cannot be used inside the lambda.
                        var backupAgentIsClosed = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreCloseVirtualDisk(
                                        sessionToken
                                        , virtualDiskId
                                        , out backupAgentIsClosed
                                    );
                            }
                        );
                        // Remote failure becomes ALTERR_AGENTSERVICE_377 carrying the remote
                        // result, then is wrapped as ALTERR_AGENTSERVICE_129 by the catch block.
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new Exception($"ALTERR_AGENTSERVICE_377|^|{res.ReturnResult}");
                        }
                        // Copied only after the remote call is known to have succeeded, so a
                        // failed remote call leaves isClosed false.
                        isClosed = backupAgentIsClosed;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_129", ex));
                }
            }

            /// <summary>
            /// Returns the partitions the disk id exposes. partitions starts as an empty list, so
            /// an invalid token or a remote failure gives the caller an empty list instead of null.
            /// </summary>
            public ServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, string connectedHostId, string virtualDiskId, out List<PartitionInfo> partitions)
            {
                partitions = new List<PartitionInfo>();
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_310"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // Each id the provider returns is wrapped in a PartitionInfo with only
                        // PartitionId set, keeping the provider's order.
                        var partitionArray = providerFactory.ItemLevelRestoreProvider.ListValidPartitions(virtualDiskId);
                        // For example, two ids from the provider produce two PartitionInfo items
                        // in the same order; an empty result leaves the list empty and still
                        // returns Success.
                        partitions.AddRange(partitionArray.Select(partition => new PartitionInfo { PartitionId = partition }));
                    }
                    else
                    {
                        // Receives the remote list. The method's list is replaced only after the
                        // success check below, never filled partly.
                        var backupAgentPartitions = new List<PartitionInfo>();
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreListValidPartitions(
                                        sessionToken
                                        , virtualDiskId
                                        , out backupAgentPartitions
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new Exception($"ALTERR_AGENTSERVICE_378|^|{res.ReturnResult}");
                        }
                        // The remote list replaces the initial empty list as a whole; nothing is
                        // merged.
                        partitions = backupAgentPartitions;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_130", ex));
                }
            }

            /// <summary>
            /// Opens one partition of an opened disk, chosen by partitionNumber, and reports the
            /// outcome as a FileLevelRestoreOpenPartitionResult. The value stays Fail on an invalid
            /// token and on every error path.
            /// </summary>
            public ServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, string connectedHostId, string virtualDiskId, int partitionNumber, out FileLevelRestoreOpenPartitionResult isOpened)
            {
                isOpened = FileLevelRestoreOpenPartitionResult.Fail;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_311"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // The provider's result value is returned unchanged even when it is not a
                        // success value; the ServiceReturn is still Success.
                        isOpened = providerFactory.ItemLevelRestoreProvider.OpenPartition(virtualDiskId, partitionNumber);
                    }
                    else
                    {
                        // Starts at Fail so that a remote call which never assigns it leaves Fail
                        // behind.
                        var backupAgentIsOpened = FileLevelRestoreOpenPartitionResult.Fail;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreOpenPartition(
                                        sessionToken
                                        , virtualDiskId
                                        , partitionNumber
                                        , out backupAgentIsOpened
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            // Wrapped as ALTERR_AGENTSERVICE_131 by the catch block, with the
                            // remote result kept in the inner message.
                            throw new Exception($"ALTERR_AGENTSERVICE_379|^|{res.ReturnResult}");
                        }
                        isOpened = backupAgentIsOpened;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_131", ex));
                }
            }

            /// <summary>
            /// Closes a partition opened with ItemLevelRestoreOpenPartition, using the same disk id
            /// and partition number. isClosed stays false on every failure path.
            /// </summary>
            public ServiceReturn ItemLevelRestoreClosePartition(string sessionToken, string connectedHostId, string virtualDiskId, int partitionNumber, out bool isClosed)
            {
                isClosed = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_312"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // The provider's boolean is reported as is; a false still yields a Success
                        // ServiceReturn.
                        isClosed = providerFactory.ItemLevelRestoreProvider.ClosePartition(virtualDiskId, partitionNumber);
                    }
                    else
                    {
                        var backupAgentIsClosed = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreClosePartition(
                                        sessionToken
                                        , virtualDiskId
                                        , partitionNumber
                                        , out backupAgentIsClosed
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new Exception($"ALTERR_AGENTSERVICE_380|^|{res.ReturnResult}");
                        }
                        // Taken from the remote out value only after the remote ReturnResult was
                        // Success.
                        isClosed = backupAgentIsClosed;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_132", ex));
                }
            }

            /// <summary>
            /// Starts a file listing for directoryPath on the opened disk. Only a boolean comes
            /// back; no listing data is returned by this call. The only method here that returns
            /// result data, including progress and completion fields, is
            /// ItemLevelRestoreGetResults.
            /// </summary>
            public ServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, string connectedHostId, string virtualDiskId, string directoryPath, out bool success)
            {
                success = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_315"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // success is the provider's own boolean for the request, not the state of
                        // the listing.
                        success = providerFactory.ItemLevelRestoreProvider.ListFilesAsync(virtualDiskId, directoryPath);
                    }
                    else
                    {
                        var backupAgentSuccess = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreListFilesAsync
                                (
                                    sessionToken
                                    , virtualDiskId
                                    , directoryPath
                                    , out backupAgentSuccess
                                );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            // Wrapped as ALTERR_AGENTSERVICE_135, with the remote result after the
                            // separator.
                            throw new Exception($"ALTERR_AGENTSERVICE_383|^|{res.ReturnResult}");
                        }
                        success = backupAgentSuccess;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_135", ex));
                }
            }

            /// <summary>
            /// Starts a directory listing for directoryPath. It follows the same local/remote
            /// pattern and boolean-only result as the file listing.
            /// </summary>
            public ServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, string connectedHostId, string virtualDiskId, string directoryPath, out bool success)
            {
                success = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_316"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        success = providerFactory.ItemLevelRestoreProvider.ListDirectoriesAsync(virtualDiskId, directoryPath);
                    }
                    else
                    {
                        var backupAgentSuccess = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        // The delegate is written as an expression lambda, but it assigns res and
                        // the captured out local exactly like the block-bodied lambdas elsewhere.
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) => res = agcProxy.ItemLevelRestoreListDirectoriesAsync
                                (
                                    sessionToken
                                    , virtualDiskId
                                    , directoryPath
                                    , out backupAgentSuccess
                                )
                        );

                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            // Wrapped as ALTERR_AGENTSERVICE_136 by the catch block.
                            throw new Exception($"ALTERR_AGENTSERVICE_384|^|{res.ReturnResult}");
                        }
                        success = backupAgentSuccess;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_136", ex));
                }
            }

            /// <summary>
            /// Ends the operation associated with virtualDiskId. success carries the provider's or
            /// remote agent's answer and stays false on every failure path.
            /// </summary>
            public ServiceReturn ItemLevelRestoreEndOperation(string sessionToken, string connectedHostId, string virtualDiskId, out bool success)
            {
                success = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_319"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        success = providerFactory.ItemLevelRestoreProvider.EndOperation(virtualDiskId);
                    }
                    else
                    {
                        var backupAgentSuccess = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreEndOperation(
                                        sessionToken
                                        , virtualDiskId
                                        , out backupAgentSuccess
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            // Wrapped as ALTERR_AGENTSERVICE_139, keeping the remote ReturnResult
                            // in the message.
                            throw new Exception($"ALTERR_AGENTSERVICE_386|^|{res.ReturnResult}");
                        }
                        success = backupAgentSuccess;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_139", ex));
                }
            }

            /// <summary>
            /// Reads the result state for the disk id. ilrRes stays null on an invalid token and on
            /// every error path, so callers must check ReturnResult before using it.
            /// </summary>
            public ServiceReturn ItemLevelRestoreGetResults(string sessionToken, string connectedHostId, string virtualDiskId, out FileLevelRestoreResult ilrRes)
            {
                ilrRes = null;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_320"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // If the provider returns null, reading its fields below throws, and the
                        // catch block reports Error.
                        var localIlrRes = providerFactory.ItemLevelRestoreProvider.GetResults(virtualDiskId);
                        // The local result is copied field by field into a new
                        // FileLevelRestoreResult with these six fields. The remote path passes
                        // through the object it receives unchanged.
                        ilrRes = new FileLevelRestoreResult
                        {
                            Completed = localIlrRes.Completed,
                            CurrentProgress = localIlrRes.CurrentProgress,
                            EndOfResult = localIlrRes.EndOfResult,
                            ErrorMessage = localIlrRes.ErrorMessage,
                            MaxProgress = localIlrRes.MaxProgress,
                            Result = localIlrRes.Result,
                        };
                    }
                    else
                    {
                        FileLevelRestoreResult backupAgentIlrRes = null;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                res = agcProxy.ItemLevelRestoreGetResults(
                                        sessionToken
                                        , virtualDiskId
                                        , out backupAgentIlrRes
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            throw new Exception($"ALTERR_AGENTSERVICE_387|^|{res.ReturnResult}");
                        }
                        // Set only after the remote call reported Success.
                        ilrRes = backupAgentIlrRes;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_140", ex));
                }
            }

            /// <summary>
            /// Extracts the entries selected by ruleset from the opened disk to dest, passing the
            /// UNC domain, user name and password along for the destination. success carries the
            /// provider's or remote agent's answer and stays false on every failure path.
            /// </summary>
            public ServiceReturn ItemLevelRestoreExtractRuleset(string sessionToken, string connectedHostId, string virtualDiskId, SortedList<string, bool> ruleset, string dest, string uncDomain, string uncUsername, string uncPassword, out bool success)
            {
                success = false;
                try
                {
                    if (!VerifySessionToken(sessionToken))
                    {
                        return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_321"));
                    }

                    if (string.IsNullOrWhiteSpace(connectedHostId))
                    {
                        // All extraction arguments go to the provider unchanged; this method does
                        // not inspect the ruleset.
                        success = providerFactory.ItemLevelRestoreProvider.ExtractRuleset(virtualDiskId, ruleset, dest, uncDomain, uncUsername, uncPassword);
                    }
                    else
                    {
                        var backupAgentSuccess = false;
                        var proxy = connectionManager.GetConnectionByHostId(connectedHostId);
                        ServiceReturn res = null;
                        backupAgentProxyHelper.OpenConnection
                        (
                            proxy,
                            (agcProxy) =>
                            {
                                // This forwarded call, unlike the others in this class, sends no
                                // session token. Only the disk id, the ruleset, the destination
                                // and the UNC values reach the remote agent.
                                res = agcProxy.ItemLevelRestoreExtractRuleset(
                                        virtualDiskId
                                        , ruleset
                                        , dest
                                        , uncDomain
                                        , uncUsername
                                        , uncPassword
                                        , out backupAgentSuccess
                                    );
                            }
                        );
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            // Wrapped as ALTERR_AGENTSERVICE_141 by the catch block.
                            throw new Exception($"ALTERR_AGENTSERVICE_388|^|{res.ReturnResult}");
                        }
                        success = backupAgentSuccess;
                    }
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
                }
                catch (Exception ex)
                {
                    return Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_141", ex));
                }
            }
            
            /// <summary>
            /// Event handler that takes the jobs carried by a maintenance trigger and passes them
            /// to AddJobs. It has no try/catch, so any exception from the cast or from AddJobs
            /// reaches whoever raised the event.
            /// </summary>
            private void MaintenanceEvenOnTriggered(IEventTrigger eventTrigger)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Sending Jobs to the target Backup Agent");
                // A direct cast, so any trigger that is not a MaintenanceEventTrigger throws
                // InvalidCastException here.
                var trigger = (MaintenanceEventTrigger)eventTrigger;
                // ToList materializes the trigger's job sequence into a new list before AddJobs
                // receives it.
                AddJobs(trigger.Jobs.ToList());
            }
        }
    }
