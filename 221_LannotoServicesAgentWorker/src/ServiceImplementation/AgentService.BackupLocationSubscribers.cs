/*
 * Manages backup location pools for the agent: which virtual machines subscribe to a pool,
 * deleting an empty pool, decrypting and storing the master encryption key, toggling a pool's
 * default flag and building the backup settings summary. Each method reads and writes through the
 * Config* members of the same partial class. Each reports its outcome as a ServiceReturn built by
 * the response mapper, with error codes passed as ErrorMessageItem keys. Exceptions are traced
 * with the method name and turned into an error return, except in the key decryption, which traces
 * and rethrows.
 */
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Lannoto.Base;
using Lannoto.Base.Security;
using Lannoto.Constants;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ServiceResponseMapper = Lannoto.Contracts.Mappers.Service.Response;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.HostVmIdentifier;
using ResetFlag = Lannoto.Vmb.SharedContracts.Data.Config.ResetFlag;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    /// <summary>
    ///  Agent Service Implementation , please keep each major method in a partial class
    /// </summary>
    public partial class AgentService : IAgentService
    {
        #region Backup Location Subscribers
        /// <summary>
        /// Makes the subscriber set of pool instruction.PoolId equal to instruction.Subscribers. It
        /// first creates records for VMs that have no database ID, then diffs the requested set
        /// against the pool's current subscribers by ID, and finally sends the additions and
        /// removals in a single upsert.
        /// </summary>
        private ServiceReturn SetBackupLocationSubscribers(SetBackupLocationSubscribersInstruction instruction)
        {
            try
            {

                // Both the single pool and the list of all pools are needed for the diff. If
                // either lookup fails, an account refresh is requested and ERROR_SUBSCRIBERS_CHECK
                // is returned before anything is written.
                ServiceReturn poolRes = ConfigGetBackupLocationPool(instruction.PoolId, out BackupLocationPool pool);
                IEnumerable<BackupLocationPool> poolsRes = new List<BackupLocationPool>();
                ServiceReturn poolsCountRes = ConfigGetBackupLocationPools(out poolsRes, false);
                if (poolRes.ReturnResult != 0 || poolsCountRes.ReturnResult != 0)
                {
                    mspProvider.SafeRefreshAccountsDetailsManagedByCmcAsync();
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("ERROR_SUBSCRIBERS_CHECK") });
                }

                // A null or empty VirtualMachineDbId marks a VM that has no stored record yet.
                List<VirtualMachineAssignment> newSubscribers = instruction.Subscribers.Where(w => string.IsNullOrEmpty(w.VirtualMachineDbId)).ToList();

                if (newSubscribers.Count > 0)
                {
                    List<VirtualMachineDei> virtualMachines = new List<VirtualMachineDei>();
                    foreach (var virtualMachine in newSubscribers)
                    {
                        // The new ID is written back into the instruction item itself. This lets
                        // the later diffs see these VMs as absent from the pool and add them under
                        // the ID that was just created.
                        virtualMachine.VirtualMachineDbId = Guid.NewGuid().ToString();
                        virtualMachines.Add(new VirtualMachineDei
                        {
                            VirtualMachineType = VirtualMachineType.None,
                            VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                            VirtualMachineId = virtualMachine.VirtualMachineDbId,
                            HostId = virtualMachine.HostId,
                            VirtualMachineName = virtualMachine.VirtualMachineName,
                        });
                    }
                    // Only the success of the creation matters here; the created identifiers are
                    // not read. On failure nothing has been assigned yet.
                    if (ConfigCreateVirtualMachines(virtualMachines, false, out IEnumerable<KeyValuePair<string, HostVmIdentifier>> createdVirtualMachines).ReturnResult != ServiceReturnResult.Success)
                    {
                        return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("POOL_CREATE_VMs_ERROR") });
                    }
                }

                // Set specific pool to have all supplied subscribers
                Dictionary<string, List<string>> assToAddSubscribers = new Dictionary<string, List<string>>();
                // Current pool subscribers missing from the request. Despite its name,
                // assToAddSubscribers collects them under pool.ID, so the dictionary ends up
                // mapping each pool ID to the VM IDs to take out of that pool.
                var primarySubsToRemove = pool.Subscribers.Where(s1 => instruction.Subscribers.All(s2 => s2.VirtualMachineDbId != s1.ID)).Select(s => s.ID).ToList();
                foreach (var item in primarySubsToRemove)
                {
                    if (assToAddSubscribers.ContainsKey(pool.ID))
                    {
                        assToAddSubscribers[pool.ID].Add(item);
                    }
                    else
                    {
                        assToAddSubscribers.Add(pool.ID, new List<string>() { item });
                    }
                }

                // Requested IDs not yet in the pool, including the new GUIDs. Example: the pool
                // has subscribers {A, B}, and the request is {B, C with no ID, D held by pool Q
                // with AssignToMultipleLocations false}. C gets GUID g, the removals become {pool:
                // [A]}, and the list to add becomes [g, D].
                var secondarySubscribersToAdd = instruction.Subscribers.Where(s1 => pool.Subscribers.All(s2 => s2.ID != s1.VirtualMachineDbId)).Select(s => s.VirtualMachineDbId).ToList();
                var secondarySubIdsToAdd = instruction.Subscribers.Where(s1 => pool.Subscribers.All(s2 => s2.ID != s1.VirtualMachineDbId)).Select(s => new { s.VirtualMachineDbId, s.AssignToMultipleLocations }).ToList();
                if (secondarySubscribersToAdd.Count > 0)
                {
                    // Every pool that currently holds a VM being added without
                    // AssignToMultipleLocations gets that VM queued under its own ID. In the
                    // example, the map becomes {pool: [A], Q: [D]}. The target pool never matches
                    // here, because its own subscribers were excluded from the list to add.
                    foreach (var bp in poolsRes)
                    {
                        foreach (var subscriber in bp.Subscribers)
                        {
                            if (secondarySubIdsToAdd.Any(x => x.VirtualMachineDbId == subscriber.ID && !x.AssignToMultipleLocations))
                            {
                                if (assToAddSubscribers.ContainsKey(bp.ID))
                                {
                                    assToAddSubscribers[bp.ID].Add(subscriber.ID);
                                }
                                else
                                {
                                    assToAddSubscribers.Add(bp.ID, new List<string>() { subscriber.ID });
                                }
                            }
                        }
                    }
                }

                Dictionary<string, List<string>> assToAddPrimaryVms;
                Dictionary<string, List<string>> assToAddSecondaryVms;

                // The additions go into the primary or the secondary dictionary according to the
                // pool's kind; the other dictionary stays empty.
                if (pool.IsPrimary)
                {
                    assToAddPrimaryVms = new Dictionary<string, List<string>>() { { instruction.PoolId, secondarySubscribersToAdd } };
                    assToAddSecondaryVms = new Dictionary<string, List<string>>();
                }
                else
                {
                    assToAddSecondaryVms = new Dictionary<string, List<string>>() { { instruction.PoolId, secondarySubscribersToAdd } };
                    assToAddPrimaryVms = new Dictionary<string, List<string>>();
                }
                var vmToBackupLocaitonsToRemove = new List<string>();

                var vmToLocationsToRemove = new Dictionary<string, List<string>>();

                // For a primary pool, the removals go as the flat list primarySubsToRemove with an
                // empty per-pool map, so entries queued for other pools are not sent. For a
                // secondary pool, the flat list is empty and the whole per-pool map is sent
                // instead. The third argument is always an empty list.
                if (ConfigUpsertVirtualMachinesBackupLocation(assToAddPrimaryVms, assToAddSecondaryVms, vmToBackupLocaitonsToRemove, pool.IsPrimary ? primarySubsToRemove : vmToBackupLocaitonsToRemove, pool.IsPrimary ? vmToLocationsToRemove : assToAddSubscribers, false).ReturnResult != ServiceReturnResult.Success)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("POOL_Subscribers_ERROR") });
                }

                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                // Any exception, including one from a null pool, ends up here as an error return.
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error, e);
            }
        }

        /// <summary>
        /// Removes a Backup Location pool from the Vmb Agent
        /// </summary>
        /// <param name="backupLocationPoolId"></param>
        /// <returns></returns>
        private ServiceReturn RemoveBackupLocation(string backupLocationPoolId)
        {
            try
            {
                ServiceReturn poolRes = ConfigGetBackupLocationPool(backupLocationPoolId, out BackupLocationPool pool);
                // A failed lookup and a pool that still has subscribers both return POOL_HAS_VMs,
                // so a pool is only deleted once it is empty.
                if (poolRes.ReturnResult != 0 || pool.SubscriberCount > 0)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("POOL_HAS_VMs") });
                }
                // The delete call takes a list of IDs, so the single ID is wrapped in one.
                List<string> poolId = new List<string>() { backupLocationPoolId };
                if (ConfigDeleteBackupLocationPools(poolId).ReturnResult != ServiceReturnResult.Success)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("POOL_DELETE_ERROR") });
                }
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error, e);
            }
        }
        #endregion

        #region Master Key
        /// <summary>
        /// Turns a base64 RSA cipher into the plaintext key, using the private key loaded from the
        /// MSP PKI path. The RSA provider is disposed when the using block ends.
        /// </summary>
        private string DecryptMasterEncryptionKey(string cipher)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath))
                {
                    byte[] encryptedBytes = Convert.FromBase64String(cipher);
                    // Passing false selects PKCS#1 v1.5 padding instead of OAEP, and the decrypted
                    // bytes are read as UTF-8. Invalid base64 throws a FormatException here.
                    return Encoding.UTF8.GetString(rsa.Decrypt(encryptedBytes, false));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Failed to decrypt master key cipher.", ex);
                // The rethrow keeps the original exception and stack, so the caller has to handle
                // a failed decryption.
                throw;
            }
        }

        /// <summary>
        /// Stores the key only if no reset flag requires the backup chains to start from scratch.
        /// When one does, it returns Success with startFromScratchRequired true and stores nothing,
        /// so callers must check the out flag as well as the result.
        /// </summary>
        private ServiceReturn SetMasterkey(string key, out bool startFromScratchRequired)
        {
            startFromScratchRequired = false;
            try
            {
                var vmIdentifiers = new List<ClusterVmIdentifier>();

                // The summaries supply the UseEncryption setting per VM that the flag check below
                // relies on.
                var vmSummaries = GetVirtualMachineSummary(vmIdentifiers);
                ServiceReturn result = ConfigGetResetFlags(out IEnumerable<ResetFlag> resetFlags);
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The set holds every location of the secondary pools (the pools name no separate long-term retention locations), so each
                    // flag's location can be looked up in constant time.
                    ConfigGetBackupLocationPools(out IEnumerable<BackupLocationPool> secondaryBlp, true, false);
                    var secondaryBpl = secondaryBlp.SelectMany(b => b.BackupLocations.Select(l => l.ID)).ToHashSet();

                    foreach (var vm in vmSummaries)
                    {
                        // Every reset flag counts: the stored flags carry no incremental
                        // sequence to narrow them to the VM's current chain.
                        foreach (var flg in resetFlags)
                        {
                            // Example: with flags on secondary location L1 and on location L9
                            // outside the set, L9 triggers for any VM. If every flag sits on a
                            // secondary location, only a VM that uses encryption triggers. With no
                            // flags at all, nothing triggers and the key is stored.
                            if (!secondaryBpl.Contains(flg.BackupLocationId) ||
                                   vm.BackupSettingsSummary.UseEncryption) // clear all in other than secondary ltr locations
                            {
                                startFromScratchRequired = true;
                                break; // enough to find one
                            }
                        }
                        if (startFromScratchRequired) break; // enough to find one
                    }
                }
                else
                {
                    // If the flags cannot be read, the message is traced and Error is returned,
                    // with startFromScratchRequired still false.
                    logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, result.ReturnMessage);
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error);
                }
                if (startFromScratchRequired)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Success);
                }
                // Only the out flag decides the result; the ServiceReturn of this call is not
                // read. A false reconfigureChain turns into a plain Error.
                ConfigSetMasterEncryptionKey(key, out bool reconfigureChain);
                if (!reconfigureChain)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error, e);
            }
            return ServiceResponseMapper.Map(ServiceReturnResult.Success);
        }
        #endregion

        #region Default Locations
        /// <summary>
        /// Toggle a backup location pool to be primary/secondary default
        /// </summary>
        /// <param name="backupLocationPoolId"></param>
        /// <param name="isPrimary"></param>
        /// <param name="isDefault"></param>
        /// <returns></returns>
        private ServiceReturn ToggleDefaultBackupLocationPool(string backupLocationPoolId, bool isPrimary, bool isDefault)
        {
            try
            {
                var result = ConfigToggleDefaultBackupLocationPool(backupLocationPoolId, isPrimary, isDefault);
                // Any failure from the config layer collapses into a plain Error without its
                // messages.
                if (result.ReturnResult != ServiceReturnResult.Success)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error, e);
            }
            return ServiceResponseMapper.Map(ServiceReturnResult.Success);
        }
        #endregion

        #region Instructions

        /// <summary>
        /// Fills a brief for the caller with the offsite multi-location setting, the pools that
        /// have locations, and whether a master key is stored.
        /// </summary>
        private ServiceReturn BackupSettings(BackupSettingsInstruction instruction, out BackupSettingsResponseBrief response)
        {
            // The response is created before the try block, so the out parameter is set on every
            // path. Fields filled in before a failure stay in it.
            response = new BackupSettingsResponseBrief();
            List<BackupLocationPoolBrief> locationPoolBriefs = new List<BackupLocationPoolBrief>();
            try
            {
                ServiceReturn offsiteRes = ConfigGetOffsiteCopySettings(out OffsiteCopySetting olRes);
                if (offsiteRes.ReturnResult != ServiceReturnResult.Success)
                {
                    // The offsite settings are read first; if they fail, no pool data is loaded.
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("OFFSITE_COPY_SETTINGS_GET_ERROR") });
                }
                response.MultipleOffsiteCopyLocationsEnabled = olRes.MultipleLocationsEnabled;

                ServiceReturn poolsRes = ConfigGetBackupLocationPools(out IEnumerable<BackupLocationPool> poolOutput);
                if (poolsRes.ReturnResult != ServiceReturnResult.Success)
                {
                    return ServiceResponseMapper.Map(ServiceReturnResult.Error, new List<ErrorMessageItem>() { new ErrorMessageItem("POOL_ERROR") });
                }
                foreach (var pool in poolOutput)
                {
                    BackupLocationPoolBrief backupLocationPoolBrief = BackupLocationMapper.MapBackupPool(pool);
                    // Pools whose mapped brief has no backup locations are left out of the
                    // response.
                    if (backupLocationPoolBrief.BackupLocations.Any())
                    {
                        locationPoolBriefs.Add(backupLocationPoolBrief);
                    }
                }

                response.Pools = locationPoolBriefs;

                // Only the returned key object is inspected. The key counts as set when the object
                // exists and its Key is non-empty.
                ConfigGetMasterEncryptionKey(out MasterEncryptionKey mek);
                response.MasterEncryptionKeySet = ((mek != null) && !string.IsNullOrEmpty(mek.Key));
                return ServiceResponseMapper.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                return ServiceResponseMapper.Map(ServiceReturnResult.Error, e);
            }
        }

        #endregion
    }
}
