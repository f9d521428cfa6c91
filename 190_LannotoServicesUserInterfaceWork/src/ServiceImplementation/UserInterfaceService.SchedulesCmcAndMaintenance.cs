/*
 * Forwards user-interface requests to an agent service proxy and maps between UI DTOs and agent
 * contract types in both directions. The requests cover backup schedules, CMC instances and
 * machines, MSP linking and sync, licensing, data verification, replication and maintenance
 * settings. Almost every public method builds its input first, then runs its proxy calls inside
 * this.Try, passing the type resolved from this class's own namespace and name. Results leave the
 * lambda through captured locals and are checked, mapped or thrown on once Try returns. Cached UI
 * data is read through this.Get with a Getter code, and most agent calls carry
 * Session.Instance.SessionToken.
 */
using Lannoto.Base.Utilities;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Threading;
using static Lannoto.Services.UserInterface.Worker.ServiceImplementation.UserInterfaceService;
using ProtoMapper = Lannoto.Vmb.SharedContracts.Mappers;
using AgentProp = Lannoto.Constants.AgentCentralManagementConsoleProperty;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = MaximumReceivedObjectGraphSize)]
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Value handed to the ServiceBehavior attribute as MaxItemsInObjectGraph, the WCF limit on
        /// how many objects one message may serialize or deserialize for this single,
        /// multi-threaded service instance.
        /// </summary>
        private const int MaximumReceivedObjectGraphSize = 656360;

        /// <summary>
        /// The login engine is built here from both providers, and its ServiceProxy is used
        /// directly by ConfigUpsertVirtualMachineBackupSchedules instead of going through Try.
        /// </summary>
        public UserInterfaceService(ILogProvider logProvider, IProductProvider productProvider)
        {
            this.logProvider = logProvider;
            this.loginEngine = new LoginEngine(logProvider, productProvider);
        }

        /// <summary>
        /// Creates a schedule only when the agent reports the existence check succeeded and found
        /// no matching schedule id; a failed check or an existing match returns quietly without
        /// creating or throwing.
        /// </summary>
        public void ConfigUpsertBackupSchedule(Interface.Dto.BackupScheduleItemBrief backupScheduleItemBrief)
        {
            // Mapped once into a one-element list, so the existence check and the create call see
            // the same contract object.
            var mappedBackupSchedules = new List<Vmb.SharedContracts.Data.Config.BackupSchedule> { BackupScheduleMapper.Map(backupScheduleItemBrief) };
            // Try receives this class's type, resolved by its full name, plus a lambda that takes
            // the service proxy; every agent call of this method runs inside that lambda.
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var existsResult = serviceProxy.ConfigBackupScheduleExists(Session.Instance.SessionToken, mappedBackupSchedules.First(), out var existingScheduleId);
                // An empty or null existingScheduleId is the case where no equal schedule is
                // stored yet.
                if (existsResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && String.IsNullOrEmpty(existingScheduleId))
                {
                    var result = serviceProxy.ConfigCreateBackupSchedules(Session.Instance.SessionToken,
                        mappedBackupSchedules, out var scheduleIds);
                }
            });
        }

        /// <summary>
        /// Updates a schedule unless the agent finds an equal schedule under a different id. For
        /// example, editing schedule "A" whose settings match only itself yields existingScheduleId
        /// "A", which equals the brief's Id, so the update goes ahead; a match on "B" skips the
        /// update silently.
        /// </summary>
        public void ConfigUpdateBackupSchedule(Interface.Dto.BackupScheduleItemBrief backupScheduleItemBrief)
        {
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // The brief is mapped again for the update call below, so the existence check and
                // the update each get their own mapped object.
                var existsResult = serviceProxy.ConfigBackupScheduleExists(Session.Instance.SessionToken, BackupScheduleMapper.Map(backupScheduleItemBrief), out var existingScheduleId);
                if (existsResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    if (String.IsNullOrEmpty(existingScheduleId) || existingScheduleId == backupScheduleItemBrief.Id)
                    {
                        var result = serviceProxy.ConfigUpdateBackupSchedules(Session.Instance.SessionToken, new List<Vmb.SharedContracts.Data.Config.BackupSchedule>
                        {
                            BackupScheduleMapper.Map(backupScheduleItemBrief)
                        }, out _);
                    }
                }
            });
        }

        /// <summary>
        /// Registers every passed VM with the agent, assigns all of them to one schedule, and marks
        /// the ones whose brief is not Assigned for unassignment. Failures are recorded in flags
        /// inside the lambda and thrown only after Try has returned.
        /// </summary>
        public void ConfigUpsertVirtualMachineBackupSchedule(IEnumerable<VirtualMachineBrief> virtualMachineBrief, Interface.Dto.BackupScheduleItemBrief backupScheduleItemBrief)
        {
            //update the backup schedules
            var createVms = virtualMachineBrief.Select(x => new Lannoto.Contracts.Data.Config.DatabaseMappings.VirtualMachineDei { VirtualMachineSystemId = x.VirtualMachineSystemId, HostId = x.HostId }).ToList();
            // The single schedule id maps to the record identifiers of the VirtualMachineDei
            // objects built just above from each VM's system id and host id.
            var schedules = new Dictionary<string, List<string>>() { { backupScheduleItemBrief.Id, createVms.Select(x => x.RecordIdentifier).ToList() } };
            // Read from the DTOs' own RecordIdentifier rather than from the built Dei objects; an
            // empty list results when every VM is Assigned.
            var unassignScheduleIds = new Dictionary<string, List<string>>() { { backupScheduleItemBrief.Id, virtualMachineBrief.Where(x => !x.BackupScheduleItemBrief.Assigned).Select(x => x.RecordIdentifier).ToList() } };
            // Passed to the agent as the list of schedules to delete; nothing adds to it here, so
            // the trace below reports a count of 0.
            var deletedSchedules = new List<string>();
            var updateError = false;
            var createError = false;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                //Update associations
                var createResult = serviceProxy.ConfigCreateVirtualMachines(Session.Instance.SessionToken,
                    createVms, false,
                    out _);
                Tracer.Info("Backup Schedules", $"Deleting {deletedSchedules.Count} Schedules; Ids:{String.Join(",", deletedSchedules.ToArray())}", this, "UpsertBackupSchedules");
                // The schedule upsert runs only after the VMs were created or confirmed on the
                // agent; a failed create leaves the schedule associations untouched.
                if (createResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    var updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(Session.Instance.SessionToken, schedules, deletedSchedules, unassignScheduleIds);
                    if (updateResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        updateError = true;
                    }
                }
                else
                {
                    createError = true;
                }
            });

            // Checked before updateError, and both flags can never be true together, because the
            // update is reached only after a successful create.
            if (createError)
            {
                throw new AddException();
            }

            if (updateError)
            {
                throw new UpdateException();
            }
        }
        
        /// <summary>
        /// Reassigns changed VMs to the target schedule and works out which of them to unassign. It
        /// registers the VMs on the agent first, then sends the association changes. Exceptions
        /// here are thrown inside the Try lambda rather than after it.
        /// </summary>
        public void ConfigUpsertBackupSchedules(
            IEnumerable<Interface.Dto.SummaryVirtualMachineBriefScheduleItem> changedItems, 
            Interface.Dto.BackupScheduleItemBrief backupScheduleItemBrief)
        {
            // Ids of changed items that currently carry a schedule other than the target; items
            // with Changed false are ignored entirely.
            var updateVms = changedItems
                .Where(item => 
                    item.ScheduleId != backupScheduleItemBrief.Id
                    && item.Changed)
                .Select(item => item.VirtualMachineId)
                .ToList();
            // The join looks each id up in changedItems again to get the system and host ids, so
            // duplicate VirtualMachineId entries in changedItems produce duplicate Dei records.
            var createVms = updateVms
                .Join(changedItems, id => id, item => item.VirtualMachineId,
                    (id, item) => new Lannoto.Contracts.Data.Config.DatabaseMappings.VirtualMachineDei { VirtualMachineSystemId = item.VirtualMachineSystemId, HostId = item.HostId }).ToList();
            
            // The inner query's Contains method group is the Where predicate, so an id from
            // updateVms is kept when it equals the VirtualMachineId of some changed item already
            // carrying the target schedule id; the inner query is re-run for every id tested.
            var schedules = new Dictionary<string, List<string>>()
            {
                {
                    backupScheduleItemBrief.Id, 
                    updateVms.Where(
                        changedItems.Where(
                            item => 
                                item.ScheduleId == backupScheduleItemBrief.Id 
                                && item.Changed)
                            .Select(item => item.VirtualMachineId)
                            .Contains)
                        .ToList()
                }
            };
            // Same shape as the schedule map above, but the inner test selects items on the target
            // schedule that are not Assigned, instead of Changed ones.
            var unassignScheduleIds = new Dictionary<string, List<string>>()
            {
                {
                    backupScheduleItemBrief.Id,
                    updateVms.Where(
                        changedItems.Where(
                            item => 
                                item.ScheduleId == backupScheduleItemBrief.Id 
                                && !item.Assigned)
                            .Select(item => item.VirtualMachineId)
                            .Contains)
                        .ToList()
                }
            };
            var deletedSchedules = new List<string>();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                //Update associations
                var createResult = serviceProxy.ConfigCreateVirtualMachines(
                    Session.Instance.SessionToken, createVms, false, out _);
                Tracer.Info("Backup Schedules", $"Deleting {deletedSchedules.Count} Schedules; Ids:{String.Join(",", deletedSchedules.ToArray())}", this, "UpsertBackupSchedules");
                // When the create step fails, AddException is thrown and no association change
                // reaches the agent.
                if (createResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    var updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(Session.Instance.SessionToken, schedules, deletedSchedules, unassignScheduleIds);
                    if (updateResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        throw new UpdateException();
                    }
                }
                else
                {
                    throw new AddException();
                }
            });
        }

        /// <summary>
        /// Handles several schedules and groups of VMs in one request. Each VM is grouped under its
        /// own schedule id, and the mapped schedule ids are returned once both agent calls succeed.
        /// The calls go straight to loginEngine.ServiceProxy cast to IAgentConfiguration, with no
        /// Try around them.
        /// </summary>
        public IEnumerable<string> ConfigUpsertVirtualMachineBackupSchedules(IEnumerable<IEnumerable<VirtualMachineBrief>> virtualMachinesBrief, IEnumerable<BackupScheduleItemBrief> backupSchedulesBrief)
        {
            // Only the RecordIdentifier values of these mapped schedules are used below, as the
            // candidate ids and as the return value.
            var mappedBackupSchedules = backupSchedulesBrief.Select(BackupScheduleMapper.Map).ToList();
            //update the backup schedules
            var createVms = virtualMachinesBrief.SelectMany(x => x).Select(x => new Lannoto.Contracts.Data.Config.DatabaseMappings.VirtualMachineDei { VirtualMachineSystemId = x.VirtualMachineSystemId, HostId = x.HostId }).ToList();
            var schedules = new Dictionary<string, List<string>>();
            var unassignScheduleIds = new Dictionary<string, List<string>>();
            // Flattens the groups again, separately from createVms, to walk the DTOs themselves.
            var virtualMachines = virtualMachinesBrief.SelectMany(x => x).ToList();
            var mappedBackupSchedulesIds = mappedBackupSchedules.Select(x => x.RecordIdentifier).ToList();
            var deletedSchedules = new List<string>();
            // For every VM, each mapped schedule id other than the VM's own is appended to
            // deletedSchedules, so ids repeat. With VMs on S1 and S2 and mapped ids [S1, S2], the
            // list becomes [S2, S1].
            foreach (var vm in virtualMachines)
            {
                foreach (var selectedScheduleId in mappedBackupSchedulesIds)
                {
                    if (vm.BackupScheduleItemBrief.Id == selectedScheduleId)
                    {
                        continue;
                    }

                    //delete stored schedules
                    deletedSchedules.Add(selectedScheduleId);
                }

                // Groups VM record identifiers by the VM's own schedule id, so one call can carry
                // many schedules.
                UpdateDictionary(schedules, vm.BackupScheduleItemBrief.Id, vm.RecordIdentifier);
                // Runs for every VM, so each schedule seen gets a key even when none of its VMs is
                // unassigned.
                UpdateUnassignDictionary(unassignScheduleIds, vm);
            }

            //Update associations
            var createResult = ((Lannoto.Services.Agent.Interface.IAgentConfiguration)this.loginEngine.ServiceProxy).ConfigCreateVirtualMachines(Session.Instance.SessionToken,
                createVms, false,
                out var hostVmIdentifiers);
            // Logs the number and ids of the schedules in deletedSchedules before the create
            // result is checked.
            Tracer.Info("Backup Schedules", $"Deleting {deletedSchedules.Count} Schedules; Ids:{String.Join(",", deletedSchedules.ToArray())}", this, "UpsertBackupSchedules");
            if (createResult.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
            {
                // Sends the grouped assignments, the collected ids and the unassign map together;
                // any result other than Success raises UpdateException.
                var updateResult = ((Lannoto.Services.Agent.Interface.IAgentConfiguration)this.loginEngine.ServiceProxy).ConfigUpsertVirtualMachinesBackupSchedules(Session.Instance.SessionToken, schedules, deletedSchedules, unassignScheduleIds);
                if (updateResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    throw new UpdateException();
                }
            }
            else
            {
                throw new AddException();
            }
            // Reached only after both agent calls returned Success.
            return mappedBackupSchedulesIds;
        }



        /// <summary>
        /// Assigns changed VMs to the schedule named in the maintenance settings, with no VM
        /// registration step. The returned ids are the record identifiers of the passed schedules,
        /// which are mapped here but not sent to the agent.
        /// </summary>
        public IEnumerable<string> ConfigUpsertBackupSchedules(IEnumerable<Interface.Dto.SummaryVirtualMachineBriefScheduleItem> changedItems, IEnumerable<Interface.Dto.VirtualMachineBrief> virtualMachinesBrief,
            IEnumerable<BackupScheduleItemBrief> backupSchedulesBrief, MaintenanceSettingsBrief maintenanceSettingsBrief)
        {
            // ToDictionary throws ArgumentException when two passed schedules map to the same
            // RecordIdentifier, before any agent call is made.
            var mappedBackupSchedules = backupSchedulesBrief.Select(BackupScheduleMapper.Map)
                .ToDictionary(c => c.RecordIdentifier, c => c);

            // A VM is included when any changed item with its VirtualMachineId has Changed set;
            // the Dei is rebuilt from the VM's system id and host id.
            var updateVms = virtualMachinesBrief
                .Where(virtualMachine => changedItems.Any(item => item.VirtualMachineId == virtualMachine.VirtualMachineId && item.Changed))
                .Select(virtualMachine => new Lannoto.Contracts.Data.Config.DatabaseMappings.VirtualMachineDei { VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId, HostId = virtualMachine.HostId }).ToList();

            // Deferred query: it is re-evaluated for each VM tested below, and it takes unassigned
            // items whether or not they are Changed.
            var unassignedItems = changedItems.Where(item =>  !item.Assigned).Select(item => item.VirtualMachineId);

            var unassignVms = virtualMachinesBrief
                .Where(virtualMachine => unassignedItems.Contains(virtualMachine.VirtualMachineId))
                .Select(virtualMachine => new Lannoto.Contracts.Data.Config.DatabaseMappings.VirtualMachineDei
                {
                    VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                    HostId = virtualMachine.HostId
                }).ToList();

            // Both maps are keyed by the maintenance brief's schedule id, not by any of the
            // backupSchedulesBrief ids.
            var scheduleChanges = new Dictionary<string, List<string>>() { { maintenanceSettingsBrief.BackupScheduleItemBrief.Id, updateVms.Select(x => x.RecordIdentifier).ToList() } };
            var unassignScheduleIds = new Dictionary<string, List<string>>() { { maintenanceSettingsBrief.BackupScheduleItemBrief.Id, unassignVms.Select(x => x.RecordIdentifier).ToList() } };
            var mappedBackupSchedulesIds = mappedBackupSchedules.Select(c => c.Key).ToList();
            var deletedSchedules = new List<string>();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                Tracer.Info("Backup Schedules", $"Deleting {deletedSchedules.Count} Schedules; Ids:{String.Join(",", deletedSchedules.ToArray())}", this,
                    "UpsertBackupSchedules");
                // A non-Success result throws UpdateException from inside the lambda.
                var updateResult = serviceProxy.ConfigUpsertVirtualMachinesBackupSchedules(Session.Instance.SessionToken, scheduleChanges, deletedSchedules, unassignScheduleIds);
                if (updateResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    throw new UpdateException();
                }
            });

            // The order follows the dictionary built from backupSchedulesBrief.
            return mappedBackupSchedulesIds;
        }

        /// <summary>
        /// Upserts one CMC instance after rejecting a name clash with a different V1 instance. It
        /// returns a minified brief, taken from the cached settings data source when an entry is
        /// found there and otherwise built from the input.
        /// </summary>
        public Interface.Dto.MinifiedCmcInstanceBrief ConfigUpsertCmcInstance(Interface.Dto.CmcInstanceBrief cmcInstanceBrief)
        {
            //update the cmc instances
            Interface.Dto.MinifiedCmcInstanceBrief minifiedCmcInstanceBrief = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // Reads instances through the cached getter using the incoming Id as the only key.
                var existingCmcInstances = this.Get<GetCmcInstancesByIdOr>((int)Getter.CmcInstancesById,
                    Session.Instance.SessionToken,
                    new List<string>() { { cmcInstanceBrief.Id } }).Results;

                // Throws when a fetched instance has a different V1InstanceId but the same name,
                // both compared ignoring case. For example, stored {V1 "x", name "Main"} against
                // incoming {V1 "y", name "main"} throws; the same V1 id passes even with the same
                // name.
                ArgumentValidationException.ThrowIf(
                    existingCmcInstances.Any(existingCmcInstance => !existingCmcInstance.V1InstanceId.Equals(cmcInstanceBrief.V1InstanceId, StringComparison.OrdinalIgnoreCase) && existingCmcInstance.InstanceName.Equals(cmcInstanceBrief.InstanceName, StringComparison.OrdinalIgnoreCase)),
                    () => $"An instance name '{cmcInstanceBrief.InstanceName}' already exists.");

                var upsertResult = serviceProxy.ConfigUpsertCmcInstances(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.CentralMonitoringConsole.CmcInstance>
                {
                    CmcInstanceMapper.Map(cmcInstanceBrief)
                });

                // A failed upsert throws UpdateException before any brief is built.
                if (upsertResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    throw new UpdateException();
                }

                minifiedCmcInstanceBrief = Settings.AdvancedSettings.AdvancedSettingsCmcInstancesConfigure.CmcInstanceBriefDataSource.FirstOrDefault(x => new CmcEqualityComparer().Equals(x, minifiedCmcInstanceBrief));

                // When no cached entry matches, the result is built from the incoming
                // V1InstanceId, Id and InstanceName.
                if (minifiedCmcInstanceBrief == default)
                {
                    minifiedCmcInstanceBrief = new Interface.Dto.MinifiedCmcInstanceBrief(cmcInstanceBrief.V1InstanceId, cmcInstanceBrief.Id, cmcInstanceBrief.InstanceName);
                }
            });

            // Stays null if Try did not run the lambda to completion.
            return minifiedCmcInstanceBrief;
        }

        /// <summary>
        /// Reads the agent's CMC instance with RetrieveAgentInstance, called with false and without
        /// a session token, then returns it as a brief with empty strings in the two positions the
        /// agent result does not fill.
        /// </summary>
        public Interface.Dto.CmcInstanceBrief GetCmcInstance()
        {
            Lannoto.Contracts.Data.Services.ServiceReturn retrieveAgentInstancesConnectionResult = new Contracts.Data.Services.ServiceReturn();
            Lannoto.Contracts.Data.CentralMonitoringConsole.CmcInstance cmcInstance = new Lannoto.Contracts.Data.CentralMonitoringConsole.CmcInstance();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"),
                serviceProxy =>
                {
                    retrieveAgentInstancesConnectionResult = serviceProxy.RetrieveAgentInstance(false, out cmcInstance);
                });

            // Throws with the result's enum name as the message when the retrieval did not
            // succeed.
            ArgumentValidationException.ThrowIf(retrieveAgentInstancesConnectionResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, retrieveAgentInstancesConnectionResult.ReturnResult.ToString());

            return new CmcInstanceBrief(cmcInstance.V1InstanceId, cmcInstance.Id, cmcInstance.Url, String.Empty, cmcInstance.InstanceName, string.Empty);

        }

        /// <summary>
        /// Builds a brief with empty portal key and password, tests the MSP connection with exactly
        /// those values, and returns the same brief once the test reports Success; the status
        /// output is not read.
        /// </summary>
        public Interface.Dto.MspCredentialBrief GetMspCredentials()
        {
            var mspCredentials = new MspCredentialBrief(string.Empty, string.Empty);
            Lannoto.Contracts.Data.Services.ServiceReturn mspTestConnectionResult = null;
            Lannoto.Contracts.Data.MspClient.MspStatus mspStatus = default;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                mspTestConnectionResult = serviceProxy.MspTestConnection(Session.Instance.SessionToken, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, out mspStatus);
            });

            // Throws with the ReturnResult itself when the test did not succeed, and does so after
            // Try has returned.
            ArgumentValidationException.ThrowIf(mspTestConnectionResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, mspTestConnectionResult.ReturnResult);

            return mspCredentials;
        }

        /// <summary>
        /// Reports true when the global "MSP_Connection_Status" value parses as the integer 4. A
        /// failed call, a null global, or a non-numeric value all give false.
        /// </summary>
        public bool GetMspStatus()
        {
            bool mspStatus = false;
            Lannoto.Contracts.Data.Services.ServiceReturn mspGlobalResult = null;
            Lannoto.Contracts.Data.Config.Global global = new Lannoto.Contracts.Data.Config.Global();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                mspGlobalResult = serviceProxy.ConfigGetGlobalValue(Session.Instance.SessionToken, "MSP_Connection_Status", out global);
            });

            // The null-conditional tolerates mspGlobalResult staying null if the lambda never
            // assigned it.
            if (global != null && mspGlobalResult?.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
            {
                int temp;
                // TryParse keeps a non-numeric value from throwing, unlike the Int32.Parse used in
                // ConfigUpsertMspCredentials.
                if (Int32.TryParse(global.Value, out temp))
                {
                    mspStatus = temp == 4;
                }
            }

            return mspStatus;
        }

        /// <summary>
        /// Fetches the MSP registration welcome text and its beta flag, then copies both onto a new
        /// DTO only after the call reports Success.
        /// </summary>
        public MspWelcomeMessage GetMspWelcomeMessage()
        {
            MspWelcomeMessage mspWelcomeMessage = new MspWelcomeMessage();
            Lannoto.Contracts.Data.Services.ServiceReturn mspWelcomeMessageResult = null;
            string message = null;
            bool isBeta = false;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                mspWelcomeMessageResult = serviceProxy.MspRetrieveRegisterWelcomeMessage(Session.Instance.SessionToken, out message, out isBeta);
            });

            // The result is checked before the out values are copied, so the message and beta flag
            // of a failed call are never returned.
            ArgumentValidationException.ThrowIf(mspWelcomeMessageResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, mspWelcomeMessageResult.ReturnResult.ToString());
            mspWelcomeMessage.Message = message;
            mspWelcomeMessage.Beta = isBeta;
            return mspWelcomeMessage;
        }

        /// <summary>
        /// Tests the supplied MSP credentials, then either enables services or applies settings
        /// depending on the tested status. It returns the display string for the connection status
        /// read back afterwards, or "" when that read fails.
        /// </summary>
        public string ConfigUpsertMspCredentials(MspCredentialBrief mspCredentials)
        {
            string mspStatus = "";
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // A failed test throws before any enable or apply call is made.
                var mspTestConnectionResult = serviceProxy.MspTestConnection(Session.Instance.SessionToken, mspCredentials.PortalKeyOrUsername, mspCredentials.Password, out var mspTestStatus);
                ArgumentValidationException.ThrowIf(mspTestConnectionResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, mspTestConnectionResult.ReturnResult);
                // V4_WAITING_FOR_APPROVAL leads to MspEnableServices with the quick-setup flag;
                // any other status leads to MspApplySettingsAsync.
                if (mspTestStatus == Contracts.Data.MspClient.MspStatus.V4_WAITING_FOR_APPROVAL)
                {
                    mspTestConnectionResult = serviceProxy.MspEnableServices(Session.Instance.SessionToken, mspCredentials.IsQuickSetup);
                }
                else
                {
                    mspTestConnectionResult = serviceProxy.MspApplySettingsAsync(Session.Instance.SessionToken);
                }

                Global currentGlobal = new Global();
                var result = serviceProxy.ConfigGetGlobalValue(Session.Instance.SessionToken, "MSP_Connection_Status", out currentGlobal);
                // The status is read again after the enable or apply call, so the string reflects
                // the state after that step.
                if (currentGlobal != null && result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    // Int32.Parse throws FormatException when the stored value is not an integer.
                    mspStatus = GetMspStatusString((Contracts.Data.MspClient.MspStatus)Int32.Parse(currentGlobal.Value));
                }
            });

            return mspStatus;
        }

        /// <summary>
        /// Unlinks the MSP connection and clears the ContactHostNumber entry in infoHelper, then
        /// returns the status string read back from the global value.
        /// </summary>
        public string ConfigUnlinkMspCredentials()
        {
            string mspStatus = "";
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var mspUnlinkResult = serviceProxy.MspUnlinkConnection(Session.Instance.SessionToken);
                // A failed unlink throws before infoHelper is touched or the status is read.
                ArgumentValidationException.ThrowIf(mspUnlinkResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, mspUnlinkResult.ReturnResult);
                infoHelper.AddToInfo((int)AboutInfoElt.ContactHostNumber, null);

                Global currentGlobal = new Global();
                var result = serviceProxy.ConfigGetGlobalValue(Session.Instance.SessionToken, "MSP_Connection_Status", out currentGlobal);
                if (currentGlobal != null && result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.Success)
                {
                    mspStatus = GetMspStatusString((Contracts.Data.MspClient.MspStatus)Int32.Parse(currentGlobal.Value));
                }
            });
            return mspStatus;
        }

        /// <summary>
        /// Converts an MSP status to a display string from resources.
        /// </summary>
        public string GetMspStatusString(Lannoto.Contracts.Data.MspClient.MspStatus status)
        {
            switch (status)
            {
                case Contracts.Data.MspClient.MspStatus.V4_CONNECTED:
                    return Strings.Resources.GNRL_CONNECTED;
                case Contracts.Data.MspClient.MspStatus.V4_WAITING_FOR_APPROVAL:
                    return Strings.Resources.String_MspStatus_WaitingForApproval;
            }

            // Every status other than V4_CONNECTED and V4_WAITING_FOR_APPROVAL maps to an empty
            // string.
            return "";
        }

        /// <summary>
        /// Returns the licensing decision mapped with the service version reported alongside it.
        /// </summary>
        public Lannoto.Services.UserInterface.Interface.Dto.LicensingAgent GetLicensingAgentDecision()
        {
            // Decision -1 is what the caller receives when the lambda never replaces ret.
            var ret = new Lannoto.Services.UserInterface.Interface.Dto.LicensingAgent
            {
                Decision = -1
            };
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var licenseManagementServiceCode =
                    serviceProxy.LicenseManagementRetrieveDecision(Session.Instance.SessionToken, out Version serviceVersion, out Decision decision);
                // The service code returned by the call is not inspected; the mapper runs on
                // whatever decision and version came back.
                ret = LicensingAgentMapper.Map(decision, serviceVersion);
            });
            return ret;
        }

        /// <summary>
        /// Maps all CMC machine briefs up front, then upserts them in a single agent call.
        /// </summary>
        public void ConfigUpsertCmcVirtualMachines(IEnumerable<CmcMachineBrief> cmcMachinesBrief)
        {
            var mappedCmcVirtualMachines = cmcMachinesBrief.Select(CmcVirtualMachineMapper.Map).ToList();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var upsertResult = serviceProxy.ConfigUpsertCmcVirtualMachines(Session.Instance.SessionToken,
                    mappedCmcVirtualMachines);
                // Throws without a message when the upsert is not Success.
                ArgumentValidationException.ThrowIf(upsertResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success);
            });
        }

        /// <summary>
        /// Starts an MSP sync and, when the start call returns 0, polls the check call once a
        /// second until it returns 0. Polling stops after 30 attempts, about 30 seconds; the last
        /// code seen is returned.
        /// </summary>
        public ServiceReturnBrief MspSyncAsync()
        {
            var result = 0;
            // Counts down from 30, once for each non-zero check result.
            var retryCount = 30;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                result = (int)serviceProxy.MspSyncAsync(Session.Instance.SessionToken);
                // A non-zero start code is returned right away without any polling.
                if (result != 0) return;
                while (retryCount > 0)
                {
                    // Thread.Sleep blocks the calling thread between checks; other callers are
                    // still served because the service allows concurrent calls.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    result = (int)serviceProxy.MspCheckSyncAsyncResult(Session.Instance.SessionToken);
                    if (result == 0)
                    {
                        break;
                    }

                    retryCount--;
                }
            });
            return new ServiceReturnBrief(result);
        }

        /// <summary>
        /// Asks the agent to apply its settings and throws with the result value unless it reports
        /// Success.
        /// </summary>
        public void ApplyAgentSettings()
        {
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var applySettingsResult = serviceProxy.ConfigApplySettings(Session.Instance.SessionToken);
                ArgumentValidationException.ThrowIf(applySettingsResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, applySettingsResult.ReturnResult);
            });
        }

        /// <summary>
        /// Deletes CMC instances by id. It throws only when the delete fails and no managed machine
        /// is left in the list prepared here.
        /// </summary>
        public void DeleteCmcInstances(List<string> cmcInstanceBriefIds)
        {
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // Machines that belong to the instances being deleted, read from the cached
                // managed-machines data source.
                var previousCmcVirtualMachines = this.Get<GetCmcMachinesBrief>((int)Getter.ManagedCmcMachinesDataSource, Session.Instance.SessionToken)
                    .CmcMachinesBrief.Where(k => cmcInstanceBriefIds.Contains(k.CmcInstanceId)).ToList();

                // A second read of the same data source, this time unfiltered, so the list can be
                // pruned separately.
                var cmcMachineBriefs = this.Get<GetCmcMachinesBrief>((int)Getter.ManagedCmcMachinesDataSource, Session.Instance.SessionToken)
               .CmcMachinesBrief.ToList();

                // Removes machines that share host and VM system id with a machine of a deleted
                // instance but sit under another instance. For example, with VM M under instances
                // A and B and A being deleted, B's copy of M is removed.
                cmcMachineBriefs.RemoveAll(item => previousCmcVirtualMachines.Any(prevVm => prevVm.CmcInstanceId != item.CmcInstanceId && prevVm.HostSystemId == item.HostSystemId && prevVm.VirtualMachineSystemId == item.VirtualMachineSystemId));

                var deleteCmcInstancesResult = serviceProxy.ConfigDeleteCmcInstances(Session.Instance.SessionToken, cmcInstanceBriefIds);
                // Both conditions must hold to throw: a failed delete while machines remain in the
                // list passes without an error.
                ArgumentValidationException.ThrowIf(deleteCmcInstancesResult.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success && cmcMachineBriefs.Count == 0, deleteCmcInstancesResult.ReturnResult.ToString());
            });
        }

        /// <summary>
        /// Returns the current sync-check code, or -1 when the lambda does not set it.
        /// </summary>
        public MspCheckSyncAsyncBrief MspCheckSyncAsyncResult()
        {
            var result = new MspCheckSyncAsyncBrief(-1);
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                result = new MspCheckSyncAsyncBrief((int)serviceProxy.MspCheckSyncAsyncResult(Session.Instance.SessionToken));
            });
            return result;
        }

        /// <summary>
        /// Calls the agent's AlertMaybe and throws with the result value unless it is Success.
        /// </summary>
        public void Alert()
        {
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var result = serviceProxy.AlertMaybe(Session.Instance.SessionToken);
                ArgumentValidationException.ThrowIf(result.ReturnResult != Lannoto.Contracts.Data.Services.ServiceReturnResult.Success, result.ReturnResult);
            });
        }

        /// <summary>
        /// Deletes a single schedule with the force flag set to false; the agent's return value is
        /// not read.
        /// </summary>
        public void ConfigDeleteBackupSchedule(string backupScheduleId)
        {
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                serviceProxy.ConfigDeleteBackupSchedule(Session.Instance.SessionToken, backupScheduleId, false);
            });
        }

        /// <summary>
        /// Returns the ids the agent reports as deleted, or an empty list when the lambda does not
        /// assign one.
        /// </summary>
        public List<string> ConfigDeleteBackupSchedules(List<string> backupScheduleIds, bool forceDelete)
        {
                List<string> deletedSchedulesIds = new List<string>();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                deletedSchedulesIds = serviceProxy.ConfigDeleteBackupSchedules(Session.Instance.SessionToken, backupScheduleIds, forceDelete);
            });

            return deletedSchedulesIds;
        }

        /// <summary>
        /// Returns the agent's duplication flag, or false when the lambda does not set it.
        /// </summary>
        public bool ConfigDuplicateBackupSchedule(string backupScheduleId)
        {
            bool duplicated = false;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                duplicated = serviceProxy.ConfigDuplicateBackupSchedule(Session.Instance.SessionToken, backupScheduleId);
            });

            return duplicated;
        }

        /// <summary>
        /// Maps the schedule the agent returns for the VM; a new, empty BackupSchedule is mapped
        /// instead when the lambda does not assign one.
        /// </summary>
        public Interface.Dto.BackupScheduleItemBrief ConfigGetScheduleBackup(string vmId)
        {
            BackupSchedule backupSchedule = new BackupSchedule();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                backupSchedule = serviceProxy.ConfigGetBackupSchedule(Session.Instance.SessionToken, vmId);
            });

            return BackupScheduleMapper.MapToBs(backupSchedule);
        }

        /// <summary>
        /// Asks the agent for the VM's schedule id, then returns the VM's summary from the cached
        /// product-aware proxies rather than from that reply.
        /// </summary>
        public Interface.Dto.SummaryVirtualMachineBrief GetVirtualMachineBackupSchedule(
            Interface.Dto.SummaryVirtualMachineBrief virtualMachine)
        {
            string scheduleId = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                scheduleId = serviceProxy.ConfigGetBackupScheduleFromVirtualMachine(Session.Instance.SessionToken,
                    VirtualMachineMapper.Map(virtualMachine), ((IUserInterfaceBackupScheduling)this).FilterProperties);
            });

            // Picks the proxy cached for the current-data-source summaries query with the VM's
            // unique hash, then the summary with the same system and host id; when no proxy
            // matches, FirstOrDefault returns null and reading VirtualMachinesSummaries throws
            // NullReferenceException.
            return
                this.GetAllProductAwareProxies<GetVirtualMachinesSummariesListBy>(p => p.Getter ==
                        (int)Getter.VirtualMachinesSummariesListBy
                        && p.Query == Query.VirtualMachinesSummariesListBy_Current_DataSource
                        && p.Hash == virtualMachine.GetUniqHash()).FirstOrDefault().VirtualMachinesSummaries
                    .FirstOrDefault(brief => brief.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId
                                             && brief.HostId == virtualMachine.HostId);
        }

        /// <summary>
        /// Deletes imported VMs and reports the agent's return code along with the system ids of
        /// those deleted successfully.
        /// </summary>
        public DeleteImportedVmsResponse DeleteImportedVms(IEnumerable<ImportedVmSummary> importedVirtualMachineSummarys, bool deleteFileSystemData, bool deleteRdf)
        {
            var importedVms = importedVirtualMachineSummarys.Select(x => Vmb.SharedContracts.Mappers.ImportedVmSummaryMapper.Map(x)).ToList();
            DeleteImportedVmsResult deleteResult = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // The proxy is cast with as, so a proxy that does not implement IAgentRestore
                // makes this call throw NullReferenceException.
                deleteResult = (serviceProxy as IAgentRestore)
                    .DeleteImportedVms(Session.Instance.SessionToken, importedVms, deleteFileSystemData, deleteRdf);
            });
            // A null deleteResult becomes a Failure code and a null ImportedVmsDeleted; the list
            // of successful ids is a deferred query over the per-VM results.
            return new DeleteImportedVmsResponse()
            {
                ServiceReturn = new ServiceReturnBrief((int)(deleteResult?.ServiceReturn.ReturnResult ?? Lannoto.Contracts.Data.Services.ServiceReturnResult.Failure)),
                ImportedVmsDeleted = deleteResult?.DeleteResults?.Where(x => x.Success).Select(x => x.ImportedVmSummary.VirtualMachineSystemId)
            };
        }

        /// <summary>
        /// Returns the agent's backup info, or null when the lambda does not assign it.
        /// </summary>
        public BackupInfo GetBackupInfo()
        {
            BackupInfo backupInfo = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                backupInfo = (serviceProxy as IAgentBackupInfo).GetBackupInfo(Session.Instance.SessionToken);
            });
            return backupInfo;
        }

        /// <summary>
        /// Sets verification only for the ReliableDataFile location type, using the
        /// VerifyReliableDataFile flag.
        /// </summary>
        public void UpdateBackupLocationVerificationSettings(Interface.Dto.VerificationSettingsBrief verificationSettings)
        {
            var agentServiceReturn = Lannoto.Services.Agent.Interface.Data.AgentServiceReturn.Success;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                agentServiceReturn = serviceProxy.UpdateBackupLocationVerificationSettings(Session.Instance.SessionToken, Services.Agent.Interface.Data.Enum.BackupLocationType.ReliableDataFile, verificationSettings.VerifyReliableDataFile);
            });

            // The local starts as Success, so nothing is thrown unless the agent actually returned
            // a different value.
            ArgumentValidationException.ThrowIf(agentServiceReturn != Lannoto.Services.Agent.Interface.Data.AgentServiceReturn.Success, agentServiceReturn.ToString());
        }

        /// <summary>
        /// Returns a brief per backup-location verification status, marking it failed when its job
        /// is missing or ended in failure. A status whose only job id is the current one, with no
        /// archived job yet, is left out.
        /// </summary>
        public IEnumerable<Interface.Dto.BackupLocationVerificationStatusBrief> GetBackupLocationVerificationStatus()
        {
            Contracts.Data.Services.ServiceReturn callResult = null;
            List<Contracts.Data.DataVerification.BackupLocationVerificationStatus> backupLocationVerificationStatuses = null;
            var backupLocationVerificationStatusBriefs = new List<Interface.Dto.BackupLocationVerificationStatusBrief>();
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                callResult = (serviceProxy as IAgentDataVerification)
                    .GetBackupLocationVerificationStatus(Session.Instance.SessionToken, out backupLocationVerificationStatuses);
            });

            // The job lookups run in a second Try; when the first call did not fill the list, the
            // foreach throws NullReferenceException.
            Contracts.Data.Services.ServiceReturn jobCallResult = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                foreach (var backupLocationVerificationStatus in backupLocationVerificationStatuses)
                {
                    var failed = false;
                    // Statuses with neither job id skip the lookup and are added with failed set
                    // to false.
                    if (!string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) || !string.IsNullOrEmpty(backupLocationVerificationStatus.CurrentJobId))
                    {
                        // The previous job id is preferred, and the current one is used only when
                        // the previous is empty. For example, previous "" and current "J7" looks
                        // up J7.
                        jobCallResult = ((Lannoto.Services.Agent.Interface.IAgentHistory)serviceProxy).GetJobResult(Session.Instance.SessionToken,
                            string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) ? backupLocationVerificationStatus.CurrentJobId : backupLocationVerificationStatus.PreviousJobId,
                            out var archivedJob);
                        // Reading JobResult is guarded by the null test, so a missing archive
                        // counts as failed without being dereferenced.
                        failed = archivedJob == null || archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Failure;

                        // No previous job, a current job, and no archive yet means the run is
                        // still going, so the status is not added.
                        if (string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) && !string.IsNullOrEmpty(backupLocationVerificationStatus.CurrentJobId) && archivedJob == null)
                        {
                            continue;
                        }
                    }

                    backupLocationVerificationStatusBriefs.Add(DataVerificationSettingMapper.Map(backupLocationVerificationStatus, failed));
                }
            });

            return backupLocationVerificationStatusBriefs;
        }

        /// <summary>
        /// Maps the first verification status with the status type derived from its job.
        /// </summary>
        public Interface.Dto.BackupLocationVerificationStatusBrief GetDataVerificationSetting()
        {
            List<Contracts.Data.DataVerification.BackupLocationVerificationStatus> backupLocationVerificationStatuses = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                (serviceProxy as IAgentDataVerification)
                    .GetBackupLocationVerificationStatus(Session.Instance.SessionToken, out backupLocationVerificationStatuses);
            });

            // Throws when the agent returned no statuses: ArgumentOutOfRangeException for an empty
            // list, NullReferenceException for none at all.
            var backupLocationVerificationStatus = backupLocationVerificationStatuses[0];
            var dataVerificationSettingBrief = DataVerificationSettingMapper.Map(
                backupLocationVerificationStatus,
                 this.GetBackupLocationVerificationStatusType(backupLocationVerificationStatus));

            return dataVerificationSettingBrief;
        }

        /// <summary>
        /// Reads the session's VM record and the location verification statuses in one Try, then
        /// maps the first status, its derived type and the VM into one brief.
        /// </summary>
        public Interface.Dto.MaintenanceSettingsBrief GetMaintenanceDataVerificationSetting()
        {
            VirtualMachine vm = null;
            List<Contracts.Data.DataVerification.BackupLocationVerificationStatus> backupLocationVerificationStatuses = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                (serviceProxy as IAgentConfiguration).ConfigGetVirtualMachineDei(
                    Session.Instance.SessionToken,
                    GetMaintenanceDataVerificationVirtualMachineDataEntityInfo(),
                    out vm);

                (serviceProxy as IAgentDataVerification)
                    .GetBackupLocationVerificationStatus(Session.Instance.SessionToken, out backupLocationVerificationStatuses);
            });

            var dataVerificationSettingBrief = Mappers.MaintenanceMapper.ProtobufMap(
                backupLocationVerificationStatuses[0],
                 this.GetBackupLocationVerificationStatusType(backupLocationVerificationStatuses[0]),
                 vm);

            return dataVerificationSettingBrief;
        }

        /// <summary>
        /// Returns summaries for a VM found by guest id when the input parses as a Guid, or for the
        /// VMs found by name otherwise.
        /// </summary>
        public IEnumerable<Interface.Dto.SummaryVirtualMachineBrief> GetVirtualMachineFromGuestId(string guestid)
        {
            List<Interface.Dto.SummaryVirtualMachineBrief> summaryList = new List<Interface.Dto.SummaryVirtualMachineBrief>();
            DataEntityInfoRequestResult details = null;
            List<DataEntityInfoRequestResult> detailsByName = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // A proxy that is not IAgentConfiguration leaves the list empty.
                if (serviceProxy is IAgentConfiguration agentConfiguration)
                {
                    if (Guid.TryParse(guestid, out var _))
                    {
                        // A null detail from the agent adds nothing, so an unknown guest id gives
                        // an empty list.
                        agentConfiguration.ConfigGetVirtualMachineFromGuestId(Session.Instance.SessionToken, new Guid(guestid), out details);
                        if (details != null)
                        {
                            summaryList.Add(new SummaryVirtualMachineBrief(details.HostId, details.VirtualMachineSystemId));
                        }
                    }
                    else
                    {
                        // The name path can add several summaries, one per VM with that name.
                        agentConfiguration.ConfigGetVirtualMachinesByName(Session.Instance.SessionToken, guestid, out detailsByName);
                        foreach (var detail in detailsByName)
                        {
                            summaryList.Add(new SummaryVirtualMachineBrief(detail.HostId, detail.VirtualMachineSystemId));

                        }
                    }

                }
            });

            return summaryList;
        }

        /// <summary>
        /// Returns the agent machine name, or null when the lambda does not set it.
        /// </summary>
        public string GetAgentMachineName()
        {
            string agentMachineName = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                (serviceProxy as IAgentConnectivity)
                    .GetAgentMachineName(Session.Instance.SessionToken, out agentMachineName);
            });
            return agentMachineName;
        }

        /// <summary>
        /// Fetches the VM records listed for maintenance data verification and builds their
        /// verification briefs.
        /// </summary>
        public IEnumerable<Interface.Dto.MaintenanceSettingsBrief> GetMaintenanceDataVerificationSettings()
        {
            List<MaintenanceSettingsBrief> maintenanceVmsSettingsBrief = null;
            var virtualMachineDeis = this.GetMaintenanceDataVerificationVirtualMachineDataEntityInfos();

            maintenanceVmsSettingsBrief = GetMaintenanceDataVerificationSettings(virtualMachineDeis);    

            return maintenanceVmsSettingsBrief;
        }

        /// <summary>
        /// Uses each DTO's RecordIdentifier as the Dei to look up.
        /// </summary>
        public IEnumerable<Interface.Dto.MaintenanceSettingsBrief> GetMaintenanceSetting(IEnumerable<Interface.Dto.VirtualMachineBrief> virtualMachines)
        {
            IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> virtualMachineDeis = virtualMachines.Select(x => x.RecordIdentifier);

            return GetMaintenanceSetting(virtualMachineDeis);
        }

        /// <summary>
        /// Uses the VM records listed for maintenance in the cached data source.
        /// </summary>
        public IEnumerable<Interface.Dto.MaintenanceSettingsBrief> GetMaintenanceSetting()
        {
            IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> virtualMachineDeis = this.GetMaintenanceVirtualMachineDataEntityInfos();

            return GetMaintenanceSetting(virtualMachineDeis);
        }

        /// <summary>
        /// Loads each VM and its replication target and maps the pairs into maintenance briefs. It
        /// uses the protobuf bridge in one call when configuration enables it, otherwise two WCF
        /// proxy calls per VM.
        /// </summary>
        private IEnumerable<Interface.Dto.MaintenanceSettingsBrief> GetMaintenanceSetting(IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> virtualMachineDeis)
        {
            List<MaintenanceSettingsBrief> maintenanceVmsSettingsBrief = new List<MaintenanceSettingsBrief>();
            List<VirtualMachine> vms = new List<VirtualMachine>();
            List<ReplicationTarget> replicationTargets = new List<ReplicationTarget>();

            // Read on each call, so a configuration change affects the next request.
            var completeProtoBufLoad = Settings.ApplicationSettings.ApplicationConfiguration.EnableProtobufAgentBridge;

            var scheduleFilterInfo = ((IUserInterfaceBackupScheduling)this).FilterProperties;

            if (completeProtoBufLoad)
            {
                // One call returns VM and replication-target pairs that already carry the schedule
                // filter.
                var vmPairsWithReplicationTarget = Sessions.CurrentProtoSession.AgentManagementServiceClient.LoadVmSetsAndReplicationTargets(
                    virtualMachineDeis.Select(x => Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(x)), scheduleFilterInfo);
                vms = vmPairsWithReplicationTarget.Select(x => x.Vm).ToList();
                replicationTargets = vmPairsWithReplicationTarget.Select(x => x.ReplicationTarget).ToList();
            }
            else
            {
                this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
                {
                    // Each pass adds one VM and one target, null or not, so both lists keep the
                    // same length and order.
                    foreach (var virtualMachineDei in virtualMachineDeis)
                    {
                        ReplicationTarget replicationTarget = null;
                        VirtualMachine vm = null;
                        (serviceProxy as IAgentConfiguration).ConfigGetVirtualMachine(
                            Session.Instance.SessionToken,
                            virtualMachineDei,
                            scheduleFilterInfo,
                            out vm);
                        vms.Add(vm);

                        (serviceProxy as IAgentConfiguration).ConfigGetReplicationTargetByDei(
                            Session.Instance.SessionToken,
                            virtualMachineDei: virtualMachineDei,
                            deleteOrphanedVms: true,
                            replicationTarget: out replicationTarget);
                        replicationTargets.Add(replicationTarget);
                    }
                });
            }

            // Pairs by position; Zip stops at the shorter list.
            foreach (var (vm, replicationTarget) in vms.Zip(replicationTargets, (v, r) => (v, r)))
            {
                maintenanceVmsSettingsBrief.Add(Mappers.MaintenanceMapper.ProtobufMap(vm, replicationTarget));
            }


            return maintenanceVmsSettingsBrief;
        }

        /// <summary>
        /// Builds data-verification maintenance briefs per VM. VMs without a schedule are mapped
        /// directly and appended at the end. For scheduled VMs, statuses and recent verification
        /// jobs are merged, then for each location and verification type one brief per job-backed
        /// status is added, plus one summary brief. Each is copied to every VM on the status's
        /// schedule, so one VM can receive several briefs.
        /// </summary>
        private List<MaintenanceSettingsBrief> GetMaintenanceDataVerificationSettings(IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> virtualMachineDeis)
        {
            List<MaintenanceSettingsBrief> maintenanceVmsSettingsBrief = new List<MaintenanceSettingsBrief>();
            List<VirtualMachine> vms = new List<VirtualMachine>();

            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                // Loads each VM's record one by one so its BackupScheduleId is known.
                foreach (var virtualMachineDei in virtualMachineDeis)
                {
                    VirtualMachine vm = null;
                    (serviceProxy as IAgentConfiguration).ConfigGetVirtualMachineDei(
                        Session.Instance.SessionToken,
                        virtualMachineRecordIdentifier: virtualMachineDei,
                        out vm);
                    vms.Add(vm);
                }
            });
            
            // Whitespace-only ids also count as having no schedule.
            var vmsWithNoSchedule = vms.Where(vm => string.IsNullOrWhiteSpace(vm.BackupScheduleId)).ToList();
            vms.RemoveAll(vm => vmsWithNoSchedule.Contains(vm));
            var newVmCollections = Mappers.MaintenanceMapper.ProtobufMap(vmsWithNoSchedule);

            // Pairs each scheduled VM's schedule id with its record, so briefs can be fanned out
            // to VMs by schedule below.
            var flatlist = vms.Select(x => new
            {
                BackupScheduleRecordIdentifier = x.BackupScheduleId,
                VirtualMachineDataEntityInfo = x.RecordIdentifier,
            }).ToList();
            var results = flatlist;
            
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                Contracts.Data.Services.ServiceReturn retrieveBackupLocationVerificationStatusesCode;
                // The returned code is kept but not read; the statuses list is used as returned.
                retrieveBackupLocationVerificationStatusesCode = (serviceProxy as IAgentDataVerification)
                    .CheckBackupLocationVerificationStatusesExceptDeleted(Session.Instance.SessionToken, out List<Contracts.Data.DataVerification.BackupLocationVerificationStatus> statuses);

                // Reads one page of jobs filtered to the DataVerification operation type.
                var jobCallResult = (serviceProxy as IAgentHistory)
                    .GetJobResultsPaged(Session.Instance.SessionToken, 0, 20, req =>
                    {
                        req.Filter.HeaderData.OperationType = CentralMonitoringConsole.OperationType.DataVerification;
                    }, out var verificationJobs);

                if (verificationJobs.Any())
                {
                // Drops jobs that already appear as some status's CurrentJobId, so a running
                // verification is not listed twice.
                verificationJobs = verificationJobs.Where(
                    downloadedJob => !statuses.Any(verificationStatus => verificationStatus.CurrentJobId == downloadedJob.ID));
                    // The argument is materialised before AddRange runs, so the filter sees
                    // statuses as they were before the new history entries are added.
                    statuses.AddRange(verificationJobs.Select(x => new DataVerificationLocationHistory
                    {
                        Id = x.ID,
                        LocationInfo = x.BackupLocationId,
                        VerificationType = x.OperationResult.DentryInfo.VerificationType,
                        JobResult = x.OperationResult.JobResult,
                        Time = x.OperationResult.EndTime
                    }).ToList());
                }

                // Filled in the same order as statuses, one entry per status and null when there
                // is no previous job, so the Zip below pairs each status with its own job.
                var jobs = new List<Contracts.Data.Jobs.ArchivedJob>();

                foreach (var verificationStatus in statuses)
                {
                    Lannoto.Contracts.Data.Jobs.ArchivedJob job = null;
                    if (verificationStatus.PreviousJobId != null)
                    {
                        jobCallResult = (serviceProxy as IAgentHistory)
                        .GetJobResult(Session.Instance.SessionToken, verificationStatus.PreviousJobId, out job);
                    }

                    jobs.Add(job);
                }

                var data = new List<MaintenanceSettingsBrief>();
                // One entry per pair of location and verification type; this runs after the merge,
                // so job-only locations are included.
                var backupLocations = statuses.DistinctBy(x => new {x.LocationInfo,x.VerificationType}).ToList();
                foreach (var location in backupLocations)
                {
                    // Pairs whose job is null pass this filter and are then skipped inside the
                    // loop.
                    var verifications = jobs.Zip(statuses, (job, status) => new {Job = job, Status = status})
                        .Where(x => x.Job?.BackupLocationId == null || x.Job?.BackupLocationId == location.LocationInfo);
                    foreach (var verification in verifications)
                    {
                        if (verification.Job == null)
                        {
                            continue;
                        }

                        // Looks for the archived job that is this status's current run at the same
                        // location and with the location's verification type; null when none is
                        // loaded.
                        var currentJob = jobs.FirstOrDefault(x => x != null && x.ID == verification.Status.CurrentJobId && verification.Status.LocationInfo == x.BackupLocationId && x.OperationResult.DentryInfo.VerificationType == location.VerificationType);
                        var maintenanceBrief = Mappers.MaintenanceMapper.ProtobufMap(
                            verification.Status,
                            verification.Status.VerificationStatusType(),
                            verification.Job,
                            currentJob);
                        // One brief per VM whose schedule id matches the status's schedule,
                        // carrying only the verification time and status.
                        data.AddRange(results.Where(r => r.BackupScheduleRecordIdentifier == verification.Status.BackupScheduleRecordIdentifier).Select(x => new MaintenanceSettingsBrief(
                                new Maintenance.Destination.DataVerification { Time = maintenanceBrief.Destination.Time, Status = maintenanceBrief.Destination.Status },
                                null,
                                x.VirtualMachineDataEntityInfo)));
                    }

                    // Never empty, because each location key came from these same statuses, so
                    // First and the use of firstStatus below cannot fail.
                    var locationStatuses = statuses.Where(x => x.LocationInfo == location.LocationInfo && location.VerificationType == x.VerificationType ).ToList();
                    // Prefers the first successful status at the location and falls back to its
                    // first status.
                    var lastVerification =
                        locationStatuses.FirstOrDefault(x =>
                            x.VerificationStatusType() == DataVerificationStatusType.Success) ??
                        locationStatuses.First();

                    var firstStatus = locationStatuses.FirstOrDefault();
                    // A first status with a current job that is not in progress is shown as Never;
                    // otherwise its own type is used.
                    var statusType = (firstStatus.CurrentJobId != null &&
                                      firstStatus.VerificationStatusType() != DataVerificationStatusType.InProgress)
                        ? DataVerificationStatusType.Never
                        : firstStatus.VerificationStatusType();
                    // Matches the last verification's previous or current job id at the same
                    // location and type; null when neither is loaded.
                    var archivedJob = jobs.FirstOrDefault(x =>
                        x != null && (x.ID == lastVerification?.PreviousJobId || x.ID == lastVerification?.CurrentJobId) &&
                        x.BackupLocationId == lastVerification.LocationInfo && x.OperationResult.DentryInfo.VerificationType== lastVerification.VerificationType);
                    var brief = Mappers.MaintenanceMapper.ProtobufMap(
                        lastVerification,
                        statusType,
                        archivedJob);

                    // Adds the location summary for every VM on the last verification's schedule.
                    data.AddRange(results.Where(x => x.BackupScheduleRecordIdentifier == lastVerification.BackupScheduleRecordIdentifier).Select(x => new MaintenanceSettingsBrief(
                            new Maintenance.Destination.DataVerification { Time = brief.Destination.Time, Status = brief.Destination.Status },
                            null,
                            x.VirtualMachineDataEntityInfo)));
                }

                maintenanceVmsSettingsBrief.AddRange(data.Where(x => x != null));
            });

            // Unscheduled VMs are appended after all scheduled ones, in load order.
            maintenanceVmsSettingsBrief.AddRange(newVmCollections);

            return maintenanceVmsSettingsBrief;
        }

        /// <summary>
        /// Moves the listed VMs onto one schedule and then stores their maintenance settings. VMs
        /// already on that schedule are left out of the move, but every brief's settings are sent.
        /// </summary>
        public void UpsertMaintenanceBackupSchedule(IEnumerable<MaintenanceSettingsBrief> maintenanceSettingsBrief, BackupScheduleItemBrief backupScheduleItemBrief)
        {
            List<BackupSchedule> mappedBackupSchedules = new List<BackupSchedule>() { BackupScheduleMapper.Map(backupScheduleItemBrief) };

            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                var vms = new List<VirtualMachine>();
                // VMs the agent cannot load successfully are skipped silently.
                Enumerable.ToList(maintenanceSettingsBrief.Select(ms => ms.RecordIdentifier))
                    .ForEach(vmId =>
                    {
                        VirtualMachine vm;
                        var info = ((Lannoto.Services.Agent.Interface.IAgentService)serviceProxy).ConfigGetVirtualMachine(Session.Instance.SessionToken, vmId, ((IUserInterfaceBackupScheduling)this).FilterProperties, out vm);
                        if(info.ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.Success) { vms.Add(vm);  }
                    });

                // A VM needs reassignment when its BackupScheduleId differs from the target id.
                var changes = vms.Select(c => new { Vm = c, ScheduleChanged = c.BackupScheduleId != backupScheduleItemBrief.Id }).ToList();
                var createVms = changes.Where(v => v.ScheduleChanged).Select(c => c.Vm.RecordIdentifier).ToList();
                // Sent with empty delete and unassign collections, so this call only adds
                // assignments.
                var scheduleChanges = new Dictionary<string, List<string>>() { { backupScheduleItemBrief.Id, createVms.ToList() } };

                //Do the upserts
                ((Lannoto.Services.Agent.Interface.IAgentConfiguration)serviceProxy).ConfigUpsertVirtualMachinesBackupSchedules(Session.Instance.SessionToken, scheduleChanges, new List<string>(), new Dictionary<string, List<string>>());
                
                ((Lannoto.Services.Agent.Interface.IAgentConfiguration)serviceProxy).ConfigUpsertMaintenanceVmsSettings(Session.Instance.SessionToken, maintenanceSettingsBrief.Select(Mappers.MaintenanceMapper.ProtobufMap), ((IUserInterfaceBackupScheduling)this).FilterProperties);
            });
        }

        /// <summary>
        /// Reads the session VM's record and replication target, then maps them into one
        /// maintenance brief; the session getter is read once per call.
        /// </summary>
        public Interface.Dto.MaintenanceSettingsBrief GetReplicationDetails()
        {
            ReplicationTarget replicationTarget = null;
            VirtualMachine vm = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                (serviceProxy as IAgentConfiguration).ConfigGetVirtualMachineDei(
                    Session.Instance.SessionToken,
                    GetMaintenanceVirtualMachineDataEntityInfo(),
                    out vm);

                (serviceProxy as IAgentConfiguration).ConfigGetReplicationTargetByDei(
                    Session.Instance.SessionToken,
                    virtualMachineDei: GetMaintenanceVirtualMachineDataEntityInfo(),
                    deleteOrphanedVms: true,
                    replicationTarget: out replicationTarget);
            });

            var maintenanceSettingsBrief = Mappers.MaintenanceMapper.ProtobufMap(
                vm,
              replicationTarget);

            return maintenanceSettingsBrief;
        }

        /// <summary>
        /// Fetches the replication status of one VM and returns it as a brief holding only the
        /// replication part.
        /// </summary>
        public Interface.Dto.MaintenanceSettingsBrief GetReplicationStatus(string virtualMachineId)
        {
            ReplicationStatus replicationStatus = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy => (serviceProxy as IAgentConfiguration).ConfigGetReplicationStatus(
                    Session.Instance.SessionToken,
                    virtualMachineId,
                    out replicationStatus));

            var maintenanceSettingsBrief = new Interface.Dto.MaintenanceSettingsBrief(
                null,
                Lannoto.Services.UserInterface.Worker.Mappers.ReplicationMapper.ProtobufMap(replicationStatus),
                null);

            return maintenanceSettingsBrief;
        }

        /// <summary>
        /// Saves the replication target for the session VM and returns the input brief unchanged;
        /// the agent's replica output is not read back.
        /// </summary>
        public Interface.Dto.MaintenanceSettingsBrief UpsertReplicationSetting(Interface.Dto.MaintenanceSettingsBrief maintenanceSettingsBrief)
        {
            Maintenance.Destination.Replication replica;

            // Replica destinations are sent as an agent replica holding only the host id, with
            // empty strings and 0 in the other host fields; any other type is sent as a
            // relay-server replica holding the VM name.
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                ((Lannoto.Services.Agent.Interface.IAgentConfiguration)serviceProxy).ConfigUpsertReplicationTarget(Session.Instance.SessionToken, maintenanceSettingsBrief.ReplicationTarget.DestinationType == (int)Vmb.SharedContracts.Controllers.ReplicationTargetType.Replica
                ? Lannoto.Vmb.SharedContracts.Mappers.ReplicationTargetMapper.ProtobufMap(new Lannoto.Contracts.Data.Replications.ReplicationAgentReplica() { Host = new Lannoto.Contracts.Data.HostManagement.Host(maintenanceSettingsBrief.ReplicationTarget.Host.Id, "", "", "", "", 0) })
                : Lannoto.Vmb.SharedContracts.Mappers.ReplicationTargetMapper.ProtobufMap(new Lannoto.Contracts.Data.Replications.RelayServerReplica() { VirtualMachineName = maintenanceSettingsBrief.ReplicationTarget.VirtualMachineName }), 

                    new List<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei>() { Lannoto.Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(GetMaintenanceVirtualMachineDataEntityInfo()) }, out replica);
            });

            return maintenanceSettingsBrief;
        }

        /// <summary>
        /// Reads child entries through the session getter and logs an error when retrieval carried
        /// an exception, but returns the result either way.
        /// </summary>
        public Data.FileExplorer.GetChildrenResult GetChildrenFromSession(Data.FileExplorer.GetChildrenRequest request)
        {
            var children = this.Get<GetChildrenFromSession>((int)Getter.GetChildrenFromSession, Session.Instance.SessionToken, request);
            if (children.RetrieveChildrenResult.Exception != null)
            {
                Tracer.Error($"{nameof(UserInterfaceService)}.{nameof(GetChildrenFromSession)}", $"Exception while retrieving children (Query:{children.PropertyQuery}, Site:{children.Site}, Exception:{children.RetrieveChildrenResult.Exception.StackTrace}, ServiceReturnResult:{children.RetrieveChildrenResult.ServiceReturn.ReturnResult}, SerializedAgentParameters:{children.SerializedAgentParameters})");
            }
            return children;
        }
        #region Private methods

        /// <summary>
        /// Maps the VM record held in the cached session info.
        /// </summary>
        private Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei GetMaintenanceVirtualMachineDataEntityInfo()
        {
            var session = this.Get<GetSessionInfoData>((int)Getter.SessionInfoDataSource, Session.Instance.SessionToken);
            return Lannoto.Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(session.VirtualMachineDataEntityInfo);
        }

        /// <summary>
        /// Differs from the next helper only in the Getter code used to read the list.
        /// </summary>
        private IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> GetMaintenanceDataVerificationVirtualMachineDataEntityInfos()
        {
            return this.Get<GetMaintenanceVirtualMachineDataEntityInfos>((int)Getter.MaintenanceDataVerificationVirtualMachineDataEntityInfos, Session.Instance.SessionToken).VirtualMachineDataEntityInfos.Select(x => Lannoto.Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(x));
        }

        private IEnumerable<Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei> GetMaintenanceVirtualMachineDataEntityInfos()
        {
            return this.Get<GetMaintenanceVirtualMachineDataEntityInfos>((int)Getter.MaintenanceVirtualMachineDataEntityInfos, Session.Instance.SessionToken).VirtualMachineDataEntityInfos.Select(x => Lannoto.Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(x));
        }

        /// <summary>
        /// Rebuilds the session VM record from its VmId, HostId and VirtualMachineSystemId before
        /// mapping, instead of mapping the stored object directly.
        /// </summary>
        private Vmb.SharedContracts.Data.Config.DatabaseMappings.VirtualMachineDei GetMaintenanceDataVerificationVirtualMachineDataEntityInfo()
        {
            var session = this.Get<GetSessionInfoData>((int)Getter.SessionInfoDataSource, Session.Instance.SessionToken);
            return Lannoto.Vmb.SharedContracts.Mappers.DataEntityInfoMapper.Map(new Lannoto.Contracts.Data.HostManagement.VirtualMachineDataEntityInfo(session.VirtualMachineDataEntityInfo.VmId, session.VirtualMachineDataEntityInfo.HostId, session.VirtualMachineDataEntityInfo.VirtualMachineSystemId));
        }

        /// <summary>
        /// Looks up the previous job, or the current one when the previous id is empty, and returns
        /// InProgress when only a current id exists and no archive is found yet.
        /// </summary>
        private DataVerificationStatusType GetBackupLocationVerificationStatusType(string previousJobId, string currentJobId)
        {
            var jobResult = Contracts.Data.Jobs.JobResult.Success;
            if (!string.IsNullOrEmpty(previousJobId) || !string.IsNullOrEmpty(currentJobId))
            {
                var jobCallResult = this.GetJobResult(string.IsNullOrEmpty(previousJobId) ? currentJobId : previousJobId, out var archivedJob);
                if (archivedJob == null || archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Failure)
                {
                    jobResult = Contracts.Data.Jobs.JobResult.Failure;
                }

                if (string.IsNullOrEmpty(previousJobId) && !string.IsNullOrEmpty(currentJobId))
                {
                    if (archivedJob == null)
                    {
                        return DataVerificationStatusType.InProgress;
                    }
                }
            }

            // Every other path, including no job ids at all, returns Success.
            return DataVerificationStatusType.Success;
        }

        /// <summary>
        /// Returns Failure when the looked-up job is missing or failed, InProgress when only a
        /// current job exists with no archive yet, and Success otherwise. For example, previous ""
        /// and current "J7" with no archive gives InProgress; previous "J6" archived as failed
        /// gives Failure.
        /// </summary>
        private DataVerificationStatusType GetBackupLocationVerificationStatusType(Lannoto.Contracts.Data.DataVerification.BackupLocationVerificationStatus backupLocationVerificationStatus)
        {
            var jobResult = Contracts.Data.Jobs.JobResult.Success;

            if (!string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) || !string.IsNullOrEmpty(backupLocationVerificationStatus.CurrentJobId))
            {
                // The same previous-first choice as in GetBackupLocationVerificationStatus, made
                // through GetJobResult's own Try.
                var jobCallResult = this.GetJobResult(string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) ?
                    backupLocationVerificationStatus.CurrentJobId :
                    backupLocationVerificationStatus.PreviousJobId, out var archivedJob);
                if (archivedJob == null || archivedJob.OperationResult.JobResult == Vmb.SharedContracts.Data.Controllers.BaseResult.Failure)
                {
                    jobResult = Contracts.Data.Jobs.JobResult.Failure;
                }

                // Checked after jobResult was set, so the in-progress case wins over the Failure
                // just recorded.
                if (string.IsNullOrEmpty(backupLocationVerificationStatus.PreviousJobId) && !string.IsNullOrEmpty(backupLocationVerificationStatus.CurrentJobId))
                {
                    if (archivedJob == null)
                    {
                        return DataVerificationStatusType.InProgress;
                    }
                }
            }

            return jobResult == Contracts.Data.Jobs.JobResult.Failure ? DataVerificationStatusType.Failure : DataVerificationStatusType.Success;
        }

        /// <summary>
        /// Runs one job lookup in its own Try and returns the agent's code with the archived job.
        /// </summary>
        private Contracts.Data.Services.ServiceReturn GetJobResult(string jobId, out Contracts.Data.Jobs.ArchivedJob archivedJob)
        {
            var jobCallResult = new Contracts.Data.Services.ServiceReturn();
            Contracts.Data.Jobs.ArchivedJob retrievedJob = null;
            this.Try(Type.GetType($"{this.GetType().Namespace}.{this.GetType().Name}"), serviceProxy =>
            {
                jobCallResult = ((Lannoto.Services.Agent.Interface.IAgentHistory)serviceProxy).GetJobResult(Session.Instance.SessionToken, jobId, out retrievedJob);
            });

            // Copied from a local because an out parameter cannot be captured by the lambda; it
            // stays null when the lambda does not run.
            archivedJob = retrievedJob;
            return jobCallResult;
        }

        /// <summary>
        /// Saves the ScheduleId per virtual machine 
        /// </summary>
        /// <param name="dictionary">Key is ScheduleId</param>
        /// <param name="scheduleId"></param>
        /// <param name="virtualMachineRecordIdentifier"></param>
        private void UpdateDictionary(Dictionary<string, List<string>> dictionary, string scheduleId, string virtualMachineRecordIdentifier)
        {
            // Creates the list on the first id seen. For example, adding (S1, VM1) then (S1, VM2)
            // gives S1 mapped to [VM1, VM2]; a null schedule id makes Dictionary throw
            // ArgumentNullException.
            if (!dictionary.ContainsKey(scheduleId))
            {
                dictionary.Add(scheduleId, new List<string>());
            }

            dictionary[scheduleId].Add(virtualMachineRecordIdentifier);
        }

        /// <summary>
        /// Saves the ScheduleId per virtual machine 
        /// </summary>
        /// <param name="unassignScheduleIds"></param>
        /// <param name="virtualMachineBrief"></param>        
        private void UpdateUnassignDictionary(Dictionary<string, List<string>> unassignScheduleIds, Interface.Dto.VirtualMachineBrief virtualMachineBrief)
        {
            // The key is added for assigned VMs as well, so every schedule seen ends up in the
            // map, sometimes with an empty list.
            if (!unassignScheduleIds.ContainsKey(virtualMachineBrief.BackupScheduleItemBrief.Id))
            {
                unassignScheduleIds.Add(virtualMachineBrief.BackupScheduleItemBrief.Id, new List<string>());
            }

            if (!virtualMachineBrief.BackupScheduleItemBrief.Assigned)
            {
                unassignScheduleIds[virtualMachineBrief.BackupScheduleItemBrief.Id].Add(virtualMachineBrief.RecordIdentifier);
            }
        }

        #endregion
    }
}
