/*
 * Handles user-interface requests about backup retention and excluded drives by turning them into
 * agent-service calls made through proxy.OpenConnection, each with the session token from
 * Session.Instance. Virtual machines with no database ID yet get a new GUID here and are created
 * as stubs before the retention or excluded-drive update that refers to them. The create call
 * therefore always comes first, and the update is skipped if it fails. Retention choices merge the
 * agent's list with per-session lists filled by SaveBackupRetentionPolicyToSession. Exceptions
 * and, where checked, agent failures become page-alert SimpleResponses with their own error codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ExcludedDrives;
using Lannoto.Contracts.Data.ExcludedDrives.Rest;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Utilities.Disk;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Retention policies
        /// <summary>
        /// Flattens the policy groups into one list with a single entry per host and system ID
        /// pair, groups that list again by retention pair, then creates any missing VMs and applies
        /// the updates in one connection. On success it returns "true" when stubs were created, and
        /// an empty string otherwise.
        /// </summary>
        public SimpleResponse UpsertNewRetentionPolicies(List<RetentionPolicyBrief> retentionPolicyBriefs)
        {
            try
            {
                // Stubs for VMs that have no database ID yet, keyed by system ID plus host ID so
                // the same VM is created at most once.
                List<VirtualMachineDei> createVirtualMachines = new List<VirtualMachineDei>();
                // The deduplicated VMs that the retention updates are built from; the first policy
                // a VM appears under is the one it keeps.
                List<SummaryVirtualMachineBrief> totalResultVms = new List<SummaryVirtualMachineBrief>();

                // Get the correct ID to apply the retention under
                // e.g. for most of the VM's this policy is associated with, they already have the database Id
                // for a few this policy is associated with, they're not in the database yet and need a new ID
                // We can't return new VM's though, because other VM's policies may use the non-existing ID
                // and then it would create more than once (because we're unaware of what another VM's policy is),
                // so to combat this we use one more list
                foreach (var updatingPolicy in retentionPolicyBriefs) // Each policy (group of VM's with the same policy)
                {
                    // Worked case: VM X, with no ID, sits in policy P1 and again in P2. On P1 it
                    // gets a GUID, a stub and a place in totalResultVms. On P2 both Any checks
                    // match, so it gets no second GUID and is not added again.
                    foreach (var virtualMachine in updatingPolicy.VirtualMachines) // Each VM in this policy
                    {
                        // Stays null for VMs that already have an ID and for repeat sightings of a
                        // new VM, so only the first sighting writes an ID back.
                        string futureVirtualMachineDbId = null;
                        if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                        {
                            // Matches on the system ID and host ID pair, because a new VM has no
                            // database ID to compare yet.
                            if (!createVirtualMachines.Any(
                                        x => (x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                              x.HostId == virtualMachine.HostId)))
                            {
                                // The ID is made here rather than by the agent so the retention
                                // update can refer to the VM in the same request that creates it.
                                futureVirtualMachineDbId = Guid.NewGuid().ToString();
                                var createVm = VirtualMachineMapper.GetStub(virtualMachine);
                                createVm.VirtualMachineId = futureVirtualMachineDbId;
                                createVirtualMachines.Add(createVm);
                            }
                        }
                        // Dodge virtual machine already in list, for instance if the user moved it from one policy to the other,
                        // in this case we have two entries for the same VM and it could cause trouble for the agent
                        if (!totalResultVms.Any(
                                    x => (x.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId &&
                                          x.HostId == virtualMachine.HostId)))
                        {
                            // Writes the new ID onto the incoming brief itself, so the grouped
                            // update below and the created stub carry the same value.
                            if (!string.IsNullOrEmpty(futureVirtualMachineDbId) &&
                                string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                            {
                                virtualMachine.VirtualMachineId = futureVirtualMachineDbId;
                            }
                            // A VM with an existing ID reaches here unchanged and keeps that ID.
                            totalResultVms.Add(virtualMachine);
                        }
                    }
                }

                // Build the updates from that list now. We're grouping for each unique policies
                List<RetentionPolicyUpdate> retentionUpdates = new List<RetentionPolicyUpdate>();
                // Groups VMs by their (RetentionDays, SecondaryRetentionDays) pair. For example,
                // A(30,7), B(30,7) and C(14,0) give two updates: {A,B} at 30/7 and {C} at 14/0.
                foreach (var virtualMachine in totalResultVms)
                {
                    // Pairs are compared as a whole, so 30/7 and 30/0 become separate updates.
                    if (!retentionUpdates.Any(x => ((x.RetentionDays == virtualMachine.RetentionDays) &&
                                                    (x.SecondaryRetentionDays == virtualMachine.SecondaryRetentionDays))))
                    {
                        retentionUpdates.Add(new RetentionPolicyUpdate()
                        {
                            VirtualMachineDbIds = new List<string>() { virtualMachine.VirtualMachineId },
                            RetentionDays = virtualMachine.RetentionDays,
                            SecondaryRetentionDays = virtualMachine.SecondaryRetentionDays
                        });
                    }
                    else
                    {
                        // Add to the added-together retention update
                        foreach (var updateEntry in retentionUpdates)
                        {
                            // The pairs in retentionUpdates are unique, so only one entry matches
                            // and each ID is added once.
                            if ((updateEntry.RetentionDays == virtualMachine.RetentionDays) &&
                                    (updateEntry.SecondaryRetentionDays == virtualMachine.SecondaryRetentionDays))
                            {
                                updateEntry.VirtualMachineDbIds.Add(virtualMachine.VirtualMachineId);
                            }
                        }
                    }
                }

                // These are assigned inside the callback and read after OpenConnection returns, so
                // the code relies on the callback having finished by then.
                AgentServiceReturn createResult = null;
                AgentServiceReturn updateResult = null;
                bool createError = false;
                // Uses the long timeout, unlike the other calls in this file that use the normal
                // one.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The IDs the agent reports for created VMs are not used; the GUIDs
                        // assigned above are what the updates refer to.
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> newIds;

                        // Runs even when createVirtualMachines is empty, and the update below is
                        // gated on its result either way.
                        createResult = serviceProxy.ConfigCreateVirtualMachines(
                                Session.Instance.SessionToken, createVirtualMachines, out newIds);

                        // The update runs only after a successful create, because it may refer to
                        // GUIDs that exist only once the stubs are created.
                        if (createResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            bool updateFailureInaccessible;

                            // The inaccessible-failure flag is received but not inspected; only
                            // the return result decides success.
                            updateResult = serviceProxy.ConfigUpdateRetentionPolicies(
                                    Session.Instance.SessionToken, retentionUpdates, out updateFailureInaccessible);
                        }
                        else
                        {
                            createError = true;
                        }
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);

                // Checked before updateResult, which stays null when the create failed.
                if (createError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_171",
                        createResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        new JsonSerializer().Serialize(string.Empty),
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        createResult);
                }
                // Reached only when the create succeeded, which is the only path that assigns
                // updateResult.
                if (updateResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_172",
                        updateResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        new JsonSerializer().Serialize(string.Empty),
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        updateResult);
                }
                // If we added new virtual machine(s), return so the UI can re-get all the VM's
                if(createVirtualMachines.Count > 0)
                {
                    // The non-empty value is what separates "VMs were created" from a plain
                    // success.
                    return ResponseMapper.MapSuccess("true");
                }
                
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch (Exception exception)
            {
                // Any exception, including one thrown inside the connection callback, is logged
                // and reported as a fatal error with its own code.
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_173",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }

        /// <summary>
        /// Returns a JSON list of (days, label) pairs: the retention values the agent reports as in
        /// use, plus those saved to the session for the chosen tier, without duplicates and sorted
        /// by days.
        /// </summary>
        public SimpleResponse GetAvailableBackupRetentionPolicies(bool secondary)
        {
            try
            {
                // The list is serialized even on agent failure, so the fail response may carry an
                // empty list.
                var activeRetentionPolicies = new List<KeyValuePair<int, string>>();
                var existingRetentionPolicies = new List<int>();

                AgentServiceReturn result = null;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        string[] backupTypes;

                        // Only the policy list is used; the backup types returned alongside it are
                        // ignored.
                        result = serviceProxy.ConfigGetBackupLocationOwnershipRetentionPolicies(
                            Session.Instance.SessionToken, out existingRetentionPolicies, out backupTypes);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Normal);

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Worked example: the agent reports [30, 7] and the primary session list holds
                    // [7, 14], so the merge and sort give 7, 14, 30, each with its formatted
                    // label.
                    activeRetentionPolicies.AddRange(existingRetentionPolicies.Select(p => new KeyValuePair<int, string>(p, Helpers.Utilities.FormatRetentionLabel(p))));

                    if (secondary)
                    {
                        // The session lists are shared across requests, so they are locked while
                        // read here and while written in SaveBackupRetentionPolicyToSession.
                        lock (Session.Instance.SecondaryRetentionPolicies)
                        {
                            foreach (var policy in Session.Instance.SecondaryRetentionPolicies)
                            {
                                // Skips values the agent already reported or that were added
                                // earlier in this loop, since the session list can hold repeats.
                                if (activeRetentionPolicies.All(p => p.Key != policy))
                                {
                                    activeRetentionPolicies.Add(new KeyValuePair<int, string>(policy, Helpers.Utilities.FormatRetentionLabel(policy)));
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (Session.Instance.PrimaryRetentionPolicies)
                        {
                            foreach (var policy in Session.Instance.PrimaryRetentionPolicies)
                            {
                                if (activeRetentionPolicies.All(p => p.Key != policy))
                                {
                                    activeRetentionPolicies.Add(new KeyValuePair<int, string>(policy, Helpers.Utilities.FormatRetentionLabel(policy)));
                                }
                            }
                        }
                    }

                    // Sorting by days gives a stable ascending order no matter which source a
                    // value came from.
                    activeRetentionPolicies = activeRetentionPolicies.OrderBy(p => p.Key).ToList();

                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(activeRetentionPolicies));
                }
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_174",
                    result.ReturnResult,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    new JsonSerializer().Serialize(activeRetentionPolicies),
                    logProvider,
                    MethodInfo.GetCurrentMethod().Name,
                    result);
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_175",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }

        /// <summary>
        /// Records a retention value for this session so GetAvailableBackupRetentionPolicies can
        /// offer it before the agent reports it as in use. Returns the value with its label as
        /// JSON.
        /// </summary>
        public SimpleResponse SaveBackupRetentionPolicyToSession(int policy, bool secondary)
        {
            try
            {
                // The label is formatted before the list is changed, so a formatting exception
                // leaves the session lists untouched.
                var addedPolicy = new KeyValuePair<int, string>(policy, Helpers.Utilities.FormatRetentionLabel(policy));
                if (secondary)
                {
                    lock (Session.Instance.SecondaryRetentionPolicies)
                    {
                        // No duplicate check here; repeats are filtered when the list is read.
                        Session.Instance.SecondaryRetentionPolicies.Add(policy);
                    }
                }
                else
                {
                    lock (Session.Instance.PrimaryRetentionPolicies)
                    {
                        Session.Instance.PrimaryRetentionPolicies.Add(policy);
                    }
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(addedPolicy));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_176",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }
        #endregion

        #region Excluded drives
        /// <summary>
        /// Applies the brief's excluded-disk list to one VM, first creating a stub with a new GUID
        /// if the VM has no database ID. On success it returns that ID, which is the new one for a
        /// VM that was just created.
        /// </summary>
        public SimpleResponse UpsertVmExcludedDrives(BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                List<VirtualMachineDei> createVms = new List<VirtualMachineDei>();
                List<string> updateVms = new List<string>();

                // A missing ID means the VM is not in the database yet; the GUID is written back
                // onto the brief so the stub, the update list and the returned value all match.
                if (string.IsNullOrEmpty(backupSettingsBrief.VirtualMachineId))
                {
                    backupSettingsBrief.VirtualMachineId = Guid.NewGuid().ToString();
                    updateVms.Add(backupSettingsBrief.VirtualMachineId);
                    createVms.Add(VirtualMachineMapper.GetStub(backupSettingsBrief));
                }
                else
                {
                    updateVms.Add(backupSettingsBrief.VirtualMachineId);
                }

                bool createError = false;
                bool updateError = false;
                AgentServiceReturn createResult = null;
                AgentServiceReturn updateResult = null;

                // The create call is made even when createVms is empty, and the excluded-drive
                // update runs only after it succeeds.
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        IEnumerable<KeyValuePair<string, HostVmIdentifier>> newVmIds;

                        createResult = serviceProxy.ConfigCreateVirtualMachines(
                            Session.Instance.SessionToken, createVms, out newVmIds);
                        if (createResult.ReturnResult == AgentServiceReturnResult.Success)
                        {
                            updateResult = serviceProxy.ConfigUpsertVirtualMachineExcludedDrives(
                                Session.Instance.SessionToken, updateVms, backupSettingsBrief.ExcludedVirtualDiskList);
                            if (updateResult.ReturnResult != AgentServiceReturnResult.Success)
                            {
                                updateError = true;
                            }
                        }
                        else
                        {
                            createError = true;
                        }
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Normal);

                // createError and updateError exclude each other, and each result is read only on
                // the path that assigned it.
                if (createError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_177",
                        createResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        createResult);
                }
                if (updateError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_178",
                        updateResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        updateResult);
                }

                return ResponseMapper.MapSuccess(backupSettingsBrief.VirtualMachineId);
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_179",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }

        /// <summary>
        /// Looks up the agent's host connections, then asks the agent for the disks of the brief's
        /// host. Returns their drive paths with the brief's VM ID as JSON.
        /// </summary>
        public SimpleResponse DiscoverVirtualMachineDrives(BackupSettingsBrief backupSettingsBrief)
        {
            try
            {
                // Starts as an empty list so the path projection below still works when the host
                // step fails and discovery never runs.
                var virtualDisks = new List<VirtualDisk>();
                // Initialized rather than null so the result objects always exist, whichever step
                // fails.
                AgentServiceReturn hostResult = new AgentServiceReturn();
                AgentServiceReturn discoveryResult = new AgentServiceReturn();

                bool hostError = false;
                bool discoveryError = false;

                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        hostResult = serviceProxy.ConfigGetHostConnections(
                            Session.Instance.SessionToken, out IEnumerable<HostConnection> hostConnections);
                        if (hostResult.ReturnResult != AgentServiceReturnResult.Success)
                        {
                            hostError = true;
                        }
                        else
                        {
                            // The lookup is narrowed to the brief's single host ID, while all host
                            // connections are passed for the agent to match against.
                            discoveryResult = serviceProxy.DiscoverVirtualMachineDrives(
                                Session.Instance.SessionToken, hostConnections,
                                new List<string>() { backupSettingsBrief.HostId }, out virtualDisks);
                            if (discoveryResult.ReturnResult != AgentServiceReturnResult.Success)
                            {
                                discoveryError = true;
                            }
                        }
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Normal);

                // The projection happens before the error checks; its result is only used on
                // success.
                List<string> virtualDiskPaths = virtualDisks.Select(v => v.DrivePath).ToList();

                // The host failure is checked first because discovery is never attempted after it.
                if (hostError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_180",
                        hostResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        hostResult);
                }
                if (discoveryError)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_181",
                        discoveryResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        "",
                        logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        discoveryResult);
                }

                // The VM ID is echoed back so the caller can match the disk list to the VM it
                // asked about.
                var resultObject = new VirtualDisksResult
                {
                    VirtualDiskPaths = virtualDiskPaths,
                    VirtualMachineId = backupSettingsBrief.VirtualMachineId
                };

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(resultObject));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_183",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }
        #endregion

        /// <summary>
        /// Reports as JSON true or false whether the agent lists any snapshot for the given VM on
        /// the given host.
        /// </summary>
        public SimpleResponse SnapshotExists(string hostId, string virtualMachineSystemId)
        {
            try
            {
                // The host connection is built from the host ID alone rather than fetched from the
                // agent as in DiscoverVirtualMachineDrives.
                var hostConnections = new List<HostConnection>{ new HostConnection { HostId = hostId } };
                bool hasSnapshots = false;
                proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The return value and the first out result are discarded; only the
                        // snapshot list affects the answer.
                        serviceProxy.ListSnapshots(
                            Session.Instance.SessionToken,
                            hostConnections,
                            new List<string> { virtualMachineSystemId },
                            out _,
                            out IEnumerable<BkSnapshot> snapshots);
                        // Any() on the returned sequence; an empty list gives false.
                        hasSnapshots = System.Linq.Enumerable.Any<BkSnapshot>(snapshots);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Normal);

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(hasSnapshots));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_183",
                    AgentServiceReturnResult.FatalError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    "");
            }
        }

        /// <summary>
        /// Passes null as the second argument to HandleGettingBackupLocationPools, where
        /// GetBackupLocationPools passes its isPrimary flag.
        /// </summary>
        public SimpleResponse GetAllBackupLocationPools(bool mapSubscribers)
        {
            return HandleGettingBackupLocationPools(mapSubscribers, null);
        }

        /// <summary>
        /// Same helper as GetAllBackupLocationPools, but with the caller's primary flag passed
        /// through.
        /// </summary>
        public SimpleResponse GetBackupLocationPools(bool isPrimary, bool mapSubscribers)
        {
            return HandleGettingBackupLocationPools(mapSubscribers, isPrimary);
        }
    }
}
