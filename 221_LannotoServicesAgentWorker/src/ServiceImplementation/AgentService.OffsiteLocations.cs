/*
 * These methods manage offsite backup location pools in three ways: reporting each virtual
 * machine's offsite pools with copy status, moving an unmanaged offsite server pool under an
 * account id so it becomes managed, and inserting or updating one pool. Per-VM copy figures come
 * from VirtualMachineSummaryProvider, while pools and their links to VMs are read and changed
 * through a config unit of work. The switch rewrites the pool id on the pool, its locations, the
 * VM offsite links, the replication pool and the summaries, saves once, and then syncs
 * configuration. Passwords and host credentials arrive as base64 RSA ciphertext and are decrypted
 * with the key loaded from the MSP PKI path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Services.Agent.Interface;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Base.Security;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations;
using OffsiteCopyStatus = WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations.OffsiteCopyStatus;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts,
                                IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, 
                                IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, 
                                IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications,
                                IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, 
                                IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification,
                                IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        #region Offsite

        /// <summary>
        /// Builds one brief per VM summary found for the requested cluster/VM identifiers. Each
        /// brief lists every offsite pool linked to that VM, with the copy status taken from the
        /// summary. Any exception ends the whole request as Fail.
        /// </summary>
        private ServiceReturn VmOffsiteCopyLocationsWithStatus(VmOffsiteCopyLocationsWithStatusInstruction vmOffsiteCopyLocationsWithStatusInstruction, out List<VmOffsiteCopyLocationsWithStatusResponseBrief> vmsOffsiteCopyLocationsWithStatusesResponseBrief)
        {
            // The out list is assigned before the try, so callers always receive a list, even when
            // the result is Fail.
            vmsOffsiteCopyLocationsWithStatusesResponseBrief = new List<VmOffsiteCopyLocationsWithStatusResponseBrief>();
            try
            {
                // Request identifiers are converted to ClusterVmIdentifier only so the summary
                // provider can look them up. The output therefore follows the summaries returned,
                // not the request list.
                var clusterVmIdentifiers =
                    vmOffsiteCopyLocationsWithStatusInstruction.VirtualMachineIdentifiers.Select(x => new ClusterVmIdentifier()
                    {
                        ClusterId = x.ClusterId,
                        VirtualMachineSystemId = x.VirtualMachineSystemId
                    }).ToList();
                var virtualMachineSummaries = providerFactory.VirtualMachineSummaryProvider.Get(clusterVmIdentifiers);
                // One config unit of work serves every VM. The lambdas below run inside AddRange,
                // so they are enumerated while the unit is still open.
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    vmsOffsiteCopyLocationsWithStatusesResponseBrief.AddRange(virtualMachineSummaries.Select(virtualMachineSummary =>
                    {
                        // These are the pool ids linked to this VM as offsite locations. A VM with
                        // no links gets a brief whose location list is empty.
                        var backupLocationPoolIds = uow.VirtualMachineOffsiteLocationPools.GetByVirtualMachineId(virtualMachineSummary.VirtualMachineId).Select(x => x.BackupLocationPoolId);
                        // Pool rows are loaded through the read interface for exactly the linked
                        // ids.
                        IEnumerable<BackupLocationPool> backupLocationPools = (uow.BackupLocationPools as IBackupLocationPoolsRead).Get(backupLocationPoolIds);
                        var tmpResponse = new VmOffsiteCopyLocationsWithStatusResponseBrief()
                        {
                            VirtualMachineIdentifier = new WelleRix.Contracts.Dto.PublicApi.VmOffsiteCopyLocations.VirtualMachineIdentifier(
                                virtualMachineSummary.ClusterId, 
                                virtualMachineSummary.VirtualMachineSystemId, 
                                virtualMachineSummary.VirtualMachineName),
                            OffsiteBackupLocationsWithStatus = new List<OffsiteBackupLocationWithStatus>()
                        };
                        tmpResponse.OffsiteBackupLocationsWithStatus.AddRange(backupLocationPools.Select(x =>
                        {
                            var offsiteBackupLocationWithStatus = new OffsiteBackupLocationWithStatus()
                            {
                                BackupLocationPool = BackupLocationMapper.MapBackupPool(x)
                            };
                            // Pool ids are matched without regard to case, so "ABC" and "abc"
                            // count as the same pool. A pool that equals the summary's first
                            // offsite pool id gets the first-copy figures.
                            if (x.ID.Equals(virtualMachineSummary.FirstOffsiteBackupLocationPoolId,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                offsiteBackupLocationWithStatus.OffsiteCopyStatus = new OffsiteCopyStatus()
                                {
                                    LastOffsiteCopyTime = virtualMachineSummary.LastOffsiteCopyTime,
                                    LastOffsiteCopyLocation = virtualMachineSummary.LastOffsiteCopyLocation,
                                    LastOffsiteCopyTotalVmSourceSize = virtualMachineSummary.LastOffsiteCopyTotalVmSourceSize,
                                    LastOffsiteCopyTotalLatestSize = virtualMachineSummary.LastOffsiteCopyTotalLatestSize,
                                    NextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime,
                                    TotalOffsiteCopySize = virtualMachineSummary.TotalOffsiteCopySize,
                                    LastOffsiteCopyOriginalTransferSize = virtualMachineSummary.LastOffsiteCopyOriginalTransferSize,
                                    LastOffsiteCopyProcessedTransferSize = virtualMachineSummary.LastOffsiteCopyProcessedTransferSize,
                                    LastAttemptedOffsiteCopyTime = virtualMachineSummary.LastAttemptedOffsiteCopyTime,
                                    LastAttemptedOffsiteCopyLocation = virtualMachineSummary.LastAttemptedOffsiteCopyLocation,
                                    LastOffsiteCopyDuration = virtualMachineSummary.LastOffsiteCopyDuration,
                                    LastAttemptedOffsiteCopyOriginalTransferSize = virtualMachineSummary.LastAttemptedOffsiteCopyOriginalTransferSize,
                                    LastAttemptedOffsiteCopyProcessedTransferSize = virtualMachineSummary.LastAttemptedOffsiteCopyProcessedTransferSize,
                                    LastAttemptedOffsiteCopyDuration = virtualMachineSummary.LastAttemptedOffsiteCopyDuration,
                                    LastAttemptedOffsiteCopyTotalVmSourceSize = virtualMachineSummary.LastAttemptedOffsiteCopyTotalVmSourceSize,
                                    LastAttemptedOffsiteCopyTotalLatestSize = virtualMachineSummary.LastAttemptedOffsiteCopyTotalLatestSize
                                };
                            }
                            else if (x.ID.Equals(virtualMachineSummary.SecondOffsiteBackupLocationPoolId,
                                         StringComparison.OrdinalIgnoreCase))
                            {
                                // For the second offsite pool, every figure comes from the
                                // Second-prefixed summary fields. The one exception is
                                // NextOffsiteCopyTime, which is read from the same summary field
                                // used for the first pool.
                                offsiteBackupLocationWithStatus.OffsiteCopyStatus = new OffsiteCopyStatus()
                                {
                                    LastOffsiteCopyTime = virtualMachineSummary.LastSecondOffsiteCopyTime,
                                    LastOffsiteCopyLocation = virtualMachineSummary.LastSecondOffsiteCopyLocation,
                                    LastOffsiteCopyTotalVmSourceSize = virtualMachineSummary.LastSecondOffsiteCopyTotalVmSourceSize,
                                    LastOffsiteCopyTotalLatestSize = virtualMachineSummary.LastSecondOffsiteCopyTotalLatestSize,
                                    NextOffsiteCopyTime = virtualMachineSummary.NextOffsiteCopyTime,
                                    TotalOffsiteCopySize = virtualMachineSummary.TotalSecondOffsiteCopySize,
                                    LastOffsiteCopyOriginalTransferSize = virtualMachineSummary.LastSecondOffsiteCopyOriginalTransferSize,
                                    LastOffsiteCopyProcessedTransferSize = virtualMachineSummary.LastSecondOffsiteCopyProcessedTransferSize,
                                    LastAttemptedOffsiteCopyTime = virtualMachineSummary.LastAttemptedSecondOffsiteCopyTime,
                                    LastAttemptedOffsiteCopyLocation = virtualMachineSummary.LastAttemptedSecondOffsiteCopyLocation,
                                    LastOffsiteCopyDuration = virtualMachineSummary.LastSecondOffsiteCopyDuration,
                                    LastAttemptedOffsiteCopyOriginalTransferSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyOriginalTransferSize,
                                    LastAttemptedOffsiteCopyProcessedTransferSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyProcessedTransferSize,
                                    LastAttemptedOffsiteCopyDuration = virtualMachineSummary.LastAttemptedSecondOffsiteCopyDuration,
                                    LastAttemptedOffsiteCopyTotalVmSourceSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyTotalVmSourceSize,
                                    LastAttemptedOffsiteCopyTotalLatestSize = virtualMachineSummary.LastAttemptedSecondOffsiteCopyTotalLatestSize
                                };
                            }
                            else
                            {
                                // A linked pool that matches neither summary pool id cannot be
                                // given a status. The exception thrown below stops all VMs, and
                                // the outer catch turns it into Fail.
                                string message =
                            "Failed to map the backup location pool '" +
                            x.ID + "' to either the virtual machine summary first backup location pool Id for the second backup location pool Id for " +
                            virtualMachineSummary.VirtualMachineId + " ";
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, message);
                            throw new Exception(message);
                        }
                        return offsiteBackupLocationWithStatus;
                    }).OrderBy(y => y.BackupLocationPool.BackupPriority));
                    return tmpResponse;
                }));
            }
                // Success is returned only after every VM and pool has been mapped without an
                // exception.
                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
        }
        catch (Exception e)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, e);
        }
        }

    /// <summary>
    /// Moves a pool from CurrentPoolId to AccountId. It updates the pool, its backup locations, the
    /// VM offsite links, the replication pool ids and the VM summaries, and can also replace the
    /// server credentials. Each failed step returns Fail with its own error code. Configuration is
    /// synced only after the unit of work has been disposed.
    /// </summary>
    private ServiceReturn SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction(UnmanagedOffsiteServerBackupLocationToManagedBrief location)
    {
        try
        {
            var mapChangedToDefaultBackupCredentials = false;
            using (var uow = providerFactory.Config.GetConfigUow(false))
            {
                // The pool is loaded before any change. Its IsPrimary flag decides whether the
                // switch is allowed, and its first backup location supplies the credential to
                // update.
                var targetPoolInConfig = (uow.BackupLocationPools as IBackupLocationPoolsRead).Get(location.CurrentPoolId);

                // dont change primary pool
                if (targetPoolInConfig.IsPrimary)
                {
                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail,
                        new List<ErrorMessageItem>() { new ErrorMessageItem("SET_MANAGED_BY_CMC_FAILED_IS_PRIMARY", false) });
                }

                // Renames the pool id to AccountId, records the offsite server id and clears the
                // default flag. A false result returns here, before SaveChanges, so nothing in
                // this unit is saved.
                var bchangePool = uow.BackupLocationPools.ChangePoolIdAndSetDefaultFalse(location.CurrentPoolId, location.AccountId, location.OffsiteServerId);
                if (!bchangePool)
                {
                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, new List<ErrorMessageItem>() { new ErrorMessageItem("SET_MANAGED_BY_CMC_FAILED_001", false) });
                }

                // Backup location rows are moved to the new pool id. This has to happen before the
                // VM and IP/port changes below, as the note further down explains.
                var bchangeLocation = uow.BackupLocations.ChangePoolId(location.CurrentPoolId, location.AccountId);
                if (!bchangeLocation)
                {
                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, new List<ErrorMessageItem>() { new ErrorMessageItem("SET_MANAGED_BY_CMC_FAILED_002", false) });
                }

                // Credentials are touched only when a username is supplied. With no username, the
                // stored credential stays as it is.
                if (!string.IsNullOrEmpty(location.Username))
                {
                    var password = string.Empty;
                    // A supplied password is base64 RSA ciphertext. It is decrypted with the MSP
                    // PKI key and read as UTF-8 text.
                    if (!string.IsNullOrEmpty(location.Password))
                    {
                        using (var rsa = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath))
                        {
                            var loginData = Convert.FromBase64String(location.Password);
                            password = Encoding.UTF8.GetString(rsa.Decrypt(loginData, false));
                        }
                    }
                    else
                    {
                        // With a username but no password, the credential is saved with an empty
                        // password. The flag makes the method fetch the real password from the CMC
                        // after syncing.
                        mapChangedToDefaultBackupCredentials = true;
                    }

                    // Only the first backup location's credential is updated. It is updated only
                    // if that location already has a credential.
                    var credential = targetPoolInConfig.BackupLocations.First() as ServerBackupLocation;
                    if (credential.Credential != null)
                    {
                        // The existing credential ID is reused so that Update changes the stored
                        // record rather than adding a new one.
                        var uaCredential = new UserAccountCredential(credential.Credential.ID, location.Username, password);
                        uow.Credentials.Update(uaCredential);
                    }
                }
                // The same unit of work is passed in, so the VM link changes are saved together
                // with the pool changes.
                var bchangeVMs = ChangeVirtualMachinesSecondaryPoolId(location.CurrentPoolId, location.AccountId, out List<string> vmIdsForOffsitePoolChange, uow);
                // Replication pool ids and VM summaries are changed before the VM-link result is
                // checked. The summary change goes through the summary provider, outside the unit
                // of work.
                uow.VirtualMachines.ChangeVirtualMachinesReplicationPoolId(location.CurrentPoolId, location.AccountId);
                providerFactory.VirtualMachineSummaryProvider.ChangeOffsiteLocationPoolId(location.CurrentPoolId, location.AccountId, vmIdsForOffsitePoolChange);
                if (!bchangeVMs)
                {

                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, new List<ErrorMessageItem>() { new ErrorMessageItem("SET_MANAGED_BY_CMC_FAILED_002", false) });
                }

                // Task update pool ID in backuploactions has to complete first since changes on the following tasks are saved to context 
                // If user has two offsite servers and change the primary it will get overwritten 
                if (bchangePool && bchangeLocation && bchangeVMs)
                {
                    // Ports are stored as strings, so a data port of 1234 becomes "1234".
                    uow.BackupLocations.SetOffsiteServerIPandPorts(location.AccountId, location.ServerAddress, location.DataPort.ToString(), location.ControlPort.ToString());
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Pool ID Changed from {location.CurrentPoolId} to {location.AccountId}");
                    // This single SaveChanges commits every unit-of-work change made above.
                    uow.SaveChanges();
                }
                else
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error while changing Pool ID from {location.CurrentPoolId} to {location.AccountId}");
                }
            }
            // Sync runs after the using block, so it sees the saved configuration.
            configSync.SyncConfiguration();
            if (mapChangedToDefaultBackupCredentials)
            {
                //in this case we have to grab the password from the cmc. this will ensure that if the password has been changed in the cmc before we got the settings it will be properly handled
                providerFactory.MspProvider.SafeRefreshAccountsDetailsManagedByCmcAsync();
            }
            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
        }
        catch (Exception e)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, e);
        }
    }

    /// <summary>
    /// Moves every VM offsite link from currentPoolId to newPoolId and reports the distinct
    /// affected VM ids through the out list. It returns false when either id is null or when the
    /// update throws. The exception itself is only logged as a message.
    /// </summary>
    private bool ChangeVirtualMachinesSecondaryPoolId(string currentPoolId, string newPoolId, out List<string> vmIdsForOffsitePoolChange, IConfigUow uow)
    {
        // The list is created first, so it is empty, not null, whenever false is returned early.
        vmIdsForOffsitePoolChange = new List<string>();
        if (currentPoolId == null || newPoolId == null)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Error changing offsite pool Ids. Invalid parameter specified.");
            return false;
        }
        try
        {
            // Links are fetched for the single current pool id.
            var virtualMachineOffsiteLocationPoolsForCurrentPoolId = uow.VirtualMachineOffsiteLocationPools.GetByBackupLocationPoolIds(new List<string> { currentPoolId });
            if (virtualMachineOffsiteLocationPoolsForCurrentPoolId != null && virtualMachineOffsiteLocationPoolsForCurrentPoolId.Any())
            {
                // Each link is repointed, and VM ids are collected without duplicates. For
                // example, two links for VM "a" and one for "b" give ["a","b"].
                foreach (var vmOffLocPool in virtualMachineOffsiteLocationPoolsForCurrentPoolId)
                {
                    vmOffLocPool.BackupLocationPoolId = newPoolId;
                    if (!vmIdsForOffsitePoolChange.Contains(vmOffLocPool.VirtualMachineId))
                    {
                        vmIdsForOffsitePoolChange.Add(vmOffLocPool.VirtualMachineId);
                    }
                }
                // Update only stages the change in the unit of work. The caller's SaveChanges
                // commits it.
                uow.VirtualMachineOffsiteLocationPools.Update(virtualMachineOffsiteLocationPoolsForCurrentPoolId);
            }
            // True is also returned when no links exist. That case counts as success with an empty
            // list.
            return true;
        }
        catch (Exception)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error changing pool Id from {currentPoolId} to {newPoolId}");
            return false;
        }
    }

    /// <summary>
    /// Maps the instruction to a pool and stores it only if the existence check allows it.
    /// Otherwise the result is ALREADY_EXISTS. It also keeps the password of a CMC-managed pool
    /// when none is sent, and marks the pool as default when no stored pool shares its IsPrimary
    /// flag.
    /// </summary>
    private ServiceReturn UpsertBackupLocationPool(BackupLocationPoolInstruction instruction, out BackupLocationPoolResponse response)
    {
        response = new BackupLocationPoolResponse();
        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "UpsertBackupLocationPool - Start");
        try
        {
            var pool = BackupLocationMapper.MapBackupLocationPool(providerFactory, instruction.BackupLocationPool);
            // The existence check reports through the out value which kind of existing entry it
            // found, if any.
            var existsResult = ConfigBackupLocationPoolExists(pool, out var exitingType);
            // The upsert goes ahead when the check returns null, or when the check succeeds and
            // either nothing of a known type exists or the pool is CMC-managed. A CMC-managed pool
            // can therefore overwrite an existing entry.
            if (existsResult == null || (existsResult.ReturnResult == ServiceReturnResult.Success && (string.IsNullOrEmpty(exitingType) || pool.IsCMCManaged)))
            {
                ConfigGetBackupLocationPools(out var poolsInDb);
                // This is true when any stored pool has the same IsPrimary value as the incoming
                // pool.
                var primaryPoolExists = poolsInDb != null && poolsInDb.Any(x => x.IsPrimary == pool.IsPrimary);
                var mapChangedToManagedBackupCredentials = false;
                // we want to map the backup credentials to the managed credentials if this is an existing pool to ensure synchronization and also if we have the backup server credentials available

                if (pool.IsCMCManaged && pool.BackupLocations.Any())
                {
                    // The stored copy of the same CMC-managed pool is found by a case-insensitive
                    // id match.
                    var matchingPool = poolsInDb.FirstOrDefault(x => x.IsCMCManaged && x.ID.Equals(pool.ID, StringComparison.OrdinalIgnoreCase));
                    var serverBackupLocation = pool.BackupLocations[0] as ServerBackupLocation;

                    if (matchingPool != null && matchingPool.BackupLocations.Any())
                    {
                        var existingBackupLocation = matchingPool.BackupLocations[0] as ServerBackupLocation;
                        // if backup locations exist and no password was sent, then just map it from the local db.
                        if (serverBackupLocation != null && existingBackupLocation != null && serverBackupLocation.Credential != null && string.IsNullOrEmpty(serverBackupLocation.Credential.Password))
                        {
                            // The incoming username is kept, and the password stored locally is
                            // reused. The empty credential ID is passed here as shown.
                            serverBackupLocation.Credential = new UserAccountCredential(string.Empty, serverBackupLocation.Credential.Username, existingBackupLocation.Credential.Password);
                        }
                    }
                    // Get CMC credentials if the above condition does not meet and return empty credentials if no password is fetched yet.
                    if (serverBackupLocation != null && (serverBackupLocation.Credential == null || string.IsNullOrEmpty(serverBackupLocation.Credential.Password)))
                    {
                        // If there is still no password after that, the CMC is asked for it after
                        // the upsert.
                        mapChangedToManagedBackupCredentials = true;
                    }
                }

                var pools = new List<BackupLocationPool>
                {
                    pool
                };
                // The pool is upserted as a one-item list. The stored result comes back through
                // poolsAdded.
                var upsertResult = ConfigUpsertBackupLocationPools(pools, out var poolsAdded);
                if (upsertResult.ReturnResult != ServiceReturnResult.Success)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "UpsertBackupLocationPool - Failed");
                    return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail,
                        new List<ErrorMessageItem>() { new ErrorMessageItem("UPSERT_FAILED", false) });
                }
                // The response describes the first stored pool. If the upsert returns no pools,
                // First throws and the catch returns Fail.
                response.BackupLocationPool = BackupLocationMapper.MapBackupPool(poolsAdded.First());
                // Only a non-CMC pool with no stored pool sharing its IsPrimary value is toggled
                // to default. The values used are those read back after storing.
                if (!primaryPoolExists && !pool.IsCMCManaged)
                {
                    ToggleDefaultBackupLocationPool(response.BackupLocationPool.Id,
                        response.BackupLocationPool.IsPrimary, response.BackupLocationPool.IsDefault);
                }
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "UpsertBackupLocationPool - End");
                if (mapChangedToManagedBackupCredentials)
                {
                    //in this case we have to grab the password from the cmc. this will ensure that if the password has been changed in the cmc before we got the settings it will be properly handled
                    providerFactory.MspProvider.SafeRefreshAccountsDetailsManagedByCmcAsync();
                }
                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            // Reached when the existence check failed, or when it found an existing non-CMC entry
            // of some type.
            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail,
            new List<ErrorMessageItem>() { new ErrorMessageItem( "ALREADY_EXISTS", false) });
            
        }
        catch (Exception e)
        {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
            return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Fail, e);
        }
    }

    /// <summary>Decrypt a host credential cipher using the MSP PKI</summary>
    private MspHostCredentials DecryptHostCredentials(string cipher)
    {
        try
        {
            string hostCredentialsJson;
            // The RSA key is loaded from the MSP PKI path and disposed right after decryption.
            using (var rsa = PkcManager.LoadAndUnprotect(this.providerFactory.ProfileFolderProvider.MspPkiPath))
            {
                var loginData = Convert.FromBase64String(cipher);
                hostCredentialsJson = Encoding.UTF8.GetString(rsa.Decrypt(loginData, false));
            }
            // The decrypted JSON uses camelCase property names, which this resolver maps onto the
            // MspHostCredentials properties.
            return JsonConvert.DeserializeObject<MspHostCredentials>(hostCredentialsJson, new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
        }
        catch (Exception e)
        {
            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to decrypt host credential cipher.", e);
            // The failure is logged and then rethrown as the same exception, so callers still
            // handle the original error.
            throw;
        }
    }

    #endregion  // Offsite
    }
}
