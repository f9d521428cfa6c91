/*
 * Handles backup-location-pool requests from the user interface, and every method catches any
 * exception, logs it and returns a failure response with its own error code. Most methods open one
 * agent-service connection through proxy with the session token and make remote calls inside the
 * callback. Results and flags are stored in locals there and turned into a SimpleResponse after
 * the connection closes. The largest method walks the submitted pools and their virtual machines
 * to build create, assign and unassign sets. It then checks host credentials and sends creates,
 * reset-flag toggles and pool updates, in that order. The other methods toggle a pool's default
 * flag, save backup priorities, query a location's status for an optional host, and return a
 * description or a fixed folder path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using Lannoto.Common.Error;
using Newtonsoft.Json;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Licensing;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Turns the UI's pool edits into one batch for the agent service. Pool ids go into
        /// deletedPools, primaryPools or offsitePools. VMs without an id get a fresh GUID and a
        /// stub in createVms, and flagged VMs go into the primary and offsite unassignment sets.
        /// The flags set on the single connection decide the response: security failure first, then
        /// create failure, then update failure, otherwise success.
        /// </summary>
        public SimpleResponse UpsertBackupLocationPool(List<BackupLocationPoolBrief> backupLocationPoolBriefs, List<ResetFlagBrief> resetFlagBriefs, SecurityChallengeCredentialsBrief securityBrief)
        {
            try
            {
                List<SummaryVirtualMachineBrief> vmsToProcess = new List<SummaryVirtualMachineBrief>();
                List<VirtualMachineDei> createVms = new List<VirtualMachineDei>();

                // Keyed by pool id, and each list holds the VM ids to place in that pool. A key is
                // added for every non-deleted pool brief, even one with no VMs, so the update call
                // below runs whenever such a brief is submitted.
                Dictionary<string, List<string>> primaryPools = new Dictionary<string, List<string>>();
                Dictionary<string, List<string>> offsitePools = new Dictionary<string, List<string>>();
                List<string> deletedPools = new List<string>();

                // VM ids to remove from their primary pool, kept free of duplicates by the All
                // checks below.
                List<string> unassignPrimaryIds = new List<string>();
                // Keyed by the offsite pool id taken from each VM's offsite summaries, not from
                // the pool brief. A VM id can be listed more than once if the VM appears under
                // several pool briefs.
                Dictionary<string, List<string>> unassignVmsFromOffsitePools = new Dictionary<string, List<string>>();

                foreach (var backupLocationPoolBrief in backupLocationPoolBriefs)
                {
                    // Only the first deletion brief for an id is added here. A later brief with
                    // the same id and the deletion mark fails the Contains test, so it falls into
                    // the else branch and is treated as a pool to keep.
                    if (backupLocationPoolBrief.MarkedForDeletion && !deletedPools.Contains(backupLocationPoolBrief.Id))
                    {
                        deletedPools.Add(backupLocationPoolBrief.Id);
                    }
                    else
                    {
                        // Each pool brief is filed under exactly one dictionary, chosen by
                        // IsPrimary. Repeated briefs with the same id share the list created by
                        // the first one.
                        if (backupLocationPoolBrief.IsPrimary && !primaryPools.ContainsKey(backupLocationPoolBrief.Id))
                        {
                            primaryPools.Add(backupLocationPoolBrief.Id, new List<string>());
                        }
                        if (!backupLocationPoolBrief.IsPrimary && !offsitePools.ContainsKey(backupLocationPoolBrief.Id))
                        {
                            offsitePools.Add(backupLocationPoolBrief.Id, new List<string>());
                        }

                        foreach (var virtualMachine in backupLocationPoolBrief.VirtualMachines)
                        {
                            //for actions that need we need to create the vms
                            if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId) && !virtualMachine.MarkedForPrimaryUnassignment)
                            {
                                // A VM that already lists this pool among its offsite summaries is
                                // not created here.
                                if (virtualMachine.OffsiteLocationPoolSummaries == null || !virtualMachine.OffsiteLocationPoolSummaries.Any(x => x.OffsiteLocationPoolId == backupLocationPoolBrief.Id))
                                {
                                    // Name plus HostId identifies a VM not yet created, so a VM
                                    // listed under several pools gets one GUID and one stub.
                                    // Example: VM "a" on host 1 appears under pools P and Q. P's
                                    // pass creates the stub, and Q's pass finds it and reuses its
                                    // id in the next block.
                                    if (!virtualMachine.MarkedForUnassignment && !virtualMachine.MarkedForDeletion && !createVms.Any(x => x.Name == virtualMachine.Name && x.HostId == virtualMachine.HostId))
                                    {
                                        //create virtual machine
                                        virtualMachine.VirtualMachineId = Guid.NewGuid().ToString();
                                        createVms.Add(VirtualMachineMapper.GetStub(virtualMachine));
                                    }
                                }
                            }

                            // Copies the id from an earlier stub with the same name and host. A VM
                            // skipped above, such as one marked for unassignment, keeps an empty
                            // id if no stub matches.
                            if (string.IsNullOrEmpty(virtualMachine.VirtualMachineId))
                            {
                                var vm = createVms.FirstOrDefault(x => x.Name == virtualMachine.Name && x.HostId == virtualMachine.HostId);

                                if (vm != null)
                                {
                                    virtualMachine.VirtualMachineId = vm.VirtualMachineId;
                                }
                            }
                            
                            // A VM is queued for primary unassignment only when all of these hold:
                            // it is not one of this call's new stubs, it carries the
                            // primary-unassignment mark, it sits under a primary pool brief, and
                            // it is not already queued.
                            if (createVms.All(x => x.VirtualMachineId != virtualMachine.VirtualMachineId) && virtualMachine.MarkedForPrimaryUnassignment && backupLocationPoolBrief.IsPrimary && unassignPrimaryIds.All(x => x != virtualMachine.VirtualMachineId))
                            {
                                unassignPrimaryIds.Add(virtualMachine.VirtualMachineId);
                            }

                            if (virtualMachine.OffsiteLocationPoolSummaries != null && virtualMachine.OffsiteLocationPoolSummaries.Any())
                            {
                                foreach (var offsitePoolSummary in virtualMachine.OffsiteLocationPoolSummaries)
                                {
                                    // Each marked summary adds this VM's id under the summary's
                                    // own offsite pool id, and the list is created on first use.
                                    if (offsitePoolSummary.MarkedForOffsiteUnassignment)
                                    {
                                        if (unassignVmsFromOffsitePools.Any(x => x.Key == offsitePoolSummary.OffsiteLocationPoolId) == false)
                                        {
                                            unassignVmsFromOffsitePools.Add(offsitePoolSummary.OffsiteLocationPoolId, new List<string>());
                                        }

                                        unassignVmsFromOffsitePools[offsitePoolSummary.OffsiteLocationPoolId].Add(virtualMachine.VirtualMachineId);
                                    }
                                }
                            }

                            // Primary briefs gain every VM not queued for primary unassignment.
                            // Offsite briefs gain the VM only while no VM has yet recorded an
                            // unassignment for that pool id. The result therefore depends on
                            // order: once one VM marks removal from pool Q, later VMs under Q are
                            // not added to offsitePools.
                            if (backupLocationPoolBrief.IsPrimary && unassignPrimaryIds.All(x => x != virtualMachine.VirtualMachineId))
                            {
                                primaryPools[backupLocationPoolBrief.Id].Add(virtualMachine.VirtualMachineId);
                            }
                            else if (!backupLocationPoolBrief.IsPrimary && unassignVmsFromOffsitePools.Any(x => x.Key == backupLocationPoolBrief.Id) == false)
                            {
                                offsitePools[backupLocationPoolBrief.Id].Add(virtualMachine.VirtualMachineId);
                            }

                            // Every VM under a non-deleted pool brief is collected whatever its
                            // marks; the list is used only to gather host ids for the credential
                            // check.
                            vmsToProcess.Add(virtualMachine);
                        }
                    }
                }

                // Deferred query, evaluated by ToList inside the connection callback after
                // vmsToProcess is complete.
                var distinctHostIds = vmsToProcess.Select(x => x.HostId).Distinct();

                // These locals are written inside the callback and read after OpenConnection
                // returns.
                bool credentialChecksSuccessful = false;
                bool createError = false;
                bool updateError = false;

                ServiceReturn createResult = null;
                ServiceReturn updateResult = null;
                ServiceReturn credResult = null;

                // Uses the long timeout. Each return inside the callback ends only the callback
                // and leaves the flags for the code after it.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {

                    // Gets the credential status of all distinct hosts in one call; the statuses
                    // come back through the out list.
                    var credRetObj = serviceProxy.GetHostCredentialStatusMultiple(Session.Instance.SessionToken, distinctHostIds.ToList(), out List<HostCredentialStatus> list);

                    if (credRetObj.ReturnResult == LannotoServiceResults.SUCCESS)
                    {
                        // All on an empty list yields true, so a batch with no VMs passes this
                        // check.
                        credentialChecksSuccessful = list.All(credStatus => credStatus.CheckStatus == HostCredentialCheckStatusType.Ok);

                        if (!resetFlagBriefs.IsNullOrEmpty())
                        {
                            // The override below is tried only when reset flags were supplied and
                            // some host reports BadUsername.
                            if (list.Any(x => x.CheckStatus == HostCredentialCheckStatusType.BadUsername))
                            {
                                // Stays true unless an entry with a BadUsername status is found
                                // while no entry in resetFlags names securityBrief.Username. It
                                // also stays true when no entry has a BadUsername status.
                                var onlyResetBrush = true;
                                // Only entries with neither password flag set are considered.
                                // Where is lazy, so the FirstOrDefault below runs the filter
                                // again.
                                var resetFlags = resetFlagBriefs.Where(x => !x.PasswordFlag && !x.OffPremPasswordFlag);
                                foreach (var vm in resetFlags)
                                {
                                    //Check for primary pool
                                    if ((vm.PrimaryHost && vm.PrimaryStatus == (int)HostCredentialCheckStatusType.BadUsername)
                                        ||
                                        (vm.SecondaryHost && vm.SecondaryStatus == (int)HostCredentialCheckStatusType.BadUsername))
                                    {
                                        //Valiate entries given in this policy match the username
                                        var entry = resetFlags.FirstOrDefault(x => (x.PrimaryHost && x.PrimaryUsername == securityBrief.Username) ||
                                        (x.SecondaryHost && x.SecondaryUsername == securityBrief.Username));

                                        // The lookup searches all of resetFlags, not just the
                                        // current entry. One entry whose primary or secondary
                                        // username equals the challenge username therefore clears
                                        // every BadUsername entry.
                                        if (entry == null)
                                        {
                                            onlyResetBrush = false;
                                            break;
                                        }
                                    }
                                }

                                // Sets the flag to true even if other hosts returned statuses
                                // other than Ok or BadUsername.
                                if (onlyResetBrush)
                                {
                                    credentialChecksSuccessful = true;
                                }
                            }
                        }
                        
                    }
                    else
                    {
                        // credResult is set only when the credential call itself fails. It is read,
                        // with the check flag, after the connection closes.
                        credResult = credRetObj;
                        return;
                    }

                    if (credentialChecksSuccessful)
                    {
                        // Stubs are created only when no primary unassignment is queued. Otherwise
                        // creation is skipped, while the new GUIDs are still in primaryPools and
                        // offsitePools for the update call below.
                        if (createVms.Any() && unassignPrimaryIds.Any() == false)
                        {
                            createResult = serviceProxy.ConfigBackupLocationPoolsCreateVirtualMachines(Session.Instance.SessionToken, createVms.Select(VirtualMachineMapper.CreateDeiMapToDb).ToList());

                            if (createResult.ReturnResult != LannotoServiceResults.SUCCESS)
                            {
                                // Returning here skips the toggle and update calls.
                                createError = true;
                                return;
                            }
                        }

                        if (!resetFlagBriefs.IsNullOrEmpty())
                        {
                            // Runs before the pool update, and a failure sets updateError, the
                            // same flag the update call uses.
                            var toggleResult = serviceProxy.ConfigBackupLocationPoolsToggleTerminationPoints(Session.Instance.SessionToken, resetFlagBriefs.Select(BackupLocationPoolMapper.MapResetFlagBrief).ToList());

                            if (toggleResult.ReturnResult != LannotoServiceResults.SUCCESS)
                            {
                                updateError = true;
                                return;
                            }
                        }

                        // All five collections go in one request, so the agent receives deletes,
                        // unassignments and assignments together.
                        if (deletedPools.Any() || unassignPrimaryIds.Any() || unassignVmsFromOffsitePools.Any() ||
                            primaryPools.Any() || offsitePools.Any())
                        {
                            updateResult = serviceProxy.ConfigBackupLocationPoolsUpdateVirtualMachines(Session.Instance.SessionToken, deletedPools, unassignPrimaryIds, unassignVmsFromOffsitePools, primaryPools, offsitePools);

                            if (updateResult.ReturnResult != LannotoServiceResults.SUCCESS)
                            {
                                updateError = true;
                                return;
                            }
                        }
                    }
                }, null, ServiceTimeoutType.Long, allowWhenNotActivated: false);

                // This branch handles a failed credential call or a host that failed the check.
                if (credResult != null || !credentialChecksSuccessful)
                {
                    // credResult is non-null only after a failed credential call, and a null
                    // credResult does not compare equal to SUCCESS. So whenever the outer test
                    // holds, this inner one holds too, and the security failure code 532 is
                    // returned.
                    if (credResult?.ReturnResult != LannotoServiceResults.SUCCESS || !credentialChecksSuccessful)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Upsert Failed because the Security check failed");
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_532", LannotoServiceResults.SECURITY_FAILURE, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name);
                    }
                }

                // Checked after the security branch, so a create failure is reported only when the
                // credential check passed.
                if (createError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_195", createResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, createResult);
                }

                if (updateError)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_196", updateResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, updateResult);
                }

                // Success carries the string "True".
                return ResponseMapper.MapSuccess(true.ToString());
            }
            catch (Exception exc)
            {
                // Any exception, including from the loops above, ends in the generic 197 failure
                // without result details.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_197");
            }
        }

        /// <summary>
        /// Makes a single remote call with the default timeout. On failure the agent's result is
        /// passed through, and an exception maps to the same code 436 without details.
        /// </summary>
        public SimpleResponse ToggleBackupLocationPoolDefaultStatus(string backupLocationPoolId, bool isPrimary, bool isDefault)
        {
            try
            {
                ServiceReturn backupLocationPoolResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    backupLocationPoolResult = serviceProxy.ConfigToggleDefaultBackupLocationPool(Session.Instance.SessionToken, backupLocationPoolId, isPrimary, isDefault);

                }, allowWhenNotActivated: false);

                if (backupLocationPoolResult.ReturnResult == LannotoServiceResults.SUCCESS)
                {
                    return ResponseMapper.MapSuccess((true).ToString());
                }
                else
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_436", backupLocationPoolResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, backupLocationPoolResult);
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_436");
            }
        }
        /// <summary>
        /// Maps each brief to a pool id and priority pair and sends all of them in one call.
        /// </summary>
        public SimpleResponse UpdateBackupPriorities(List<BackupPriorityBrief> backupPriorityBriefs)
        {
            try
            {
                // Select is deferred, so the mapping runs when the agent call enumerates the
                // sequence. A null list throws here and ends in the catch.
                var backupLocationPoolBackupPriorityBriefs = backupPriorityBriefs.Select(x => new BackupLocationPoolBackupPriority{
                    BackupLocationPoolId = x.BackupLocationPoolId,
                    BackupPriority = x.BackupPriority
                });

                ServiceReturn result = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ConfigBackupLocationPoolsBackupPriorities(Session.Instance.SessionToken, backupLocationPoolBackupPriorityBriefs);
                }, allowWhenNotActivated: false);

                if (result.ReturnResult != LannotoServiceResults.SUCCESS)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_513", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                
                // Success returns an empty string, unlike the "True" of the methods above.
                return ResponseMapper.MapSuccess(string.Empty);
            }
            catch(Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_513");
            }
        }

        /// <summary>
        /// Gets a location's status, optionally for a host. When hostId is empty no host is fetched
        /// and fullHost stays null. The host check is then made on the newly constructed
        /// hostResult, so the status call depends on that object's default ReturnResult.
        /// </summary>
        public SimpleResponse GetBackupLocationStatus(BackupLocationBrief backupLocationBrief, string hostId = "")
        {
            try
            {
                bool hostError = false;
                bool statusError = false;

                // Both results start as non-null objects, and hostResult keeps its initial value
                // when hostId is empty.
                ServiceReturn hostResult = new ServiceReturn();
                ServiceReturn statusResult = new ServiceReturn();

                var backupLocationStatus = new BackupLocationStatusBrief();

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    Host fullHost = null;

                    if (!string.IsNullOrEmpty(hostId))
                        hostResult = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostId, true, out fullHost);

                    if (hostResult.ReturnResult == LannotoServiceResults.SUCCESS)
                    {
                        // fullHost is null here when hostId was empty. The brief is mapped to a
                        // backup location before the call.
                        statusResult = serviceProxy.GetBackupLocationStatus(Session.Instance.SessionToken, fullHost, BackupLocationMapper.MapBackupLocation(backupLocationBrief), out BackupLocationStatus status);

                        if (statusResult.ReturnResult != LannotoServiceResults.SUCCESS)
                        {
                            statusError = true;
                            return;
                        }

                        // The empty default status is replaced only on success, so the JSON below
                        // holds the mapped status.
                        backupLocationStatus = BackupLocationMapper.MapStatus(status);
                    }
                    else
                    {
                        hostError = true;
                        return;
                    }
                }, null, ServiceTimeoutType.Long, allowWhenNotActivated: false);

                // Host failure is checked first. The two flags cannot both be set, because each
                // path returns right after setting its flag.
                if (hostError)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_200", hostResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, hostResult);

                if (statusError)
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_201", statusResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, statusResult);

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupLocationStatus));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_202");
            }
        }

        public SimpleResponse GetBackupLocationDescription(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                // Formats locally from the mapped brief without any agent call.
                return ResponseMapper.MapSuccess(Utilities.FormatBackupLocationDescription(BackupLocationMapper.MapBackupLocation(backupLocationBrief)));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_203");
            }
        }

        public SimpleResponse GetLannotoBackupLocationFolderPath()
        {
            try
            {
                // Key and value hold the same fixed relative folder string, and Json.NET writes
                // the pair as an object with Key and Value properties.
                KeyValuePair<string, string> backupFolderPath = new KeyValuePair<string, string>("VMB9\\", "VMB9\\");
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(backupFolderPath));
            }
            catch (Exception exc)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exc);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_204");
            }
        }
    }
}
