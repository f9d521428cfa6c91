/*
 * Exposes REST operations over virtual machines by forwarding each request to an agent service.
 * Every method follows the same pattern. It resolves agent connection details from the session
 * token and runs the agent calls inside a callback given to proxy.OpenConnection, carrying results
 * out through captured local variables. After OpenConnection returns, it maps those results into a
 * response through ResponseMapper. Authentication exceptions and all other exceptions are traced
 * and mapped to their own failure codes, so callers receive a response object in every case.
 * Lookups by Lannoto reference or by hypervisor UUID fetch the whole VM summary list and filter it
 * locally.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface;
using Lannoto.Services.Rest.Library.Interface.DTO;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Interface.Responses;
using Lannoto.Services.Rest.Library.Mappers;
using WelleRix.Contracts.Dto;

//Vmb Library
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using SysServiceReturn = Lannoto.Contracts.Data.Services.ServiceReturn;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;
using Utilities = Lannoto.Contracts.Mappers.Helpers.Utilities;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;

namespace Lannoto.Services.Rest.Library
{
    /// <summary>
    /// Rest Service
    /// </summary>
    public partial class RestService : IRestService
    {
        #region Public IRestService Operations

        #region UC 1. Discover hypervisors

        /// <summary>
        /// High-level import of virtual machines from hypervisor into VMBacup
        /// </summary>
        /// <param name="sessionToken">User session token</param>
        /// <returns>
        /// Return status of rediscovery process
        /// </returns>
        public BaseResponse RediscoverHostEnvironment(string sessionToken)
        {
            // The response is created before the try block so that both catch clauses can fill it
            // in and the final return can hand it back.
            BaseResponse response = new BaseResponse();
            try
            {
                // These locals are declared outside the callback because the callback sets them
                // and they are read only after OpenConnection has returned.
                SysServiceReturn discoveryResult = null;
                bool discoveryMade = false;

                // The same session token is used twice: once to find the agent connection and
                // again as the first argument of every agent call made through that connection.
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);

                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        SortedList<string, Contracts.Data.Messages.ErrorMessage> failureReasons = null;
                        bool useCache = true;

                        // Only the ReturnResult of this call decides the outcome. The failure
                        // reasons returned through the out parameter are not inspected further in
                        // this method.
                        discoveryResult = serviceProxy.DiscoverAndInsertVirtualMachines(sessionToken,
                            null, out failureReasons, true,
                            useCache: useCache);

                        if (discoveryResult.ReturnResult == ServiceReturnResult.Success)
                            discoveryMade = true;
                    });

                // A false value here means either the discovery call returned something other than
                // Success, or the callback did not set the flag.
                if (discoveryMade)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // On failure, the agent's ReturnResult is passed along with the REST_010 code so
                // the caller can see the agent's reason as well as the REST-level code.
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_010, discoveryResult.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                // The AuthenticationException clause has to come before the general Exception
                // clause, as C# rejects a catch clause that an earlier, broader one already
                // covers. This clause gives authentication failures their own code, REST_059,
                // instead of REST_011.
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_059, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_011, ex);
            }
            return response;
        }

        #endregion

        #region Remove a hypervisor
        /// <summary>
        /// Low-level removal of virtual machines from Lannoto environment.  This
        /// is the remove part of full removal of hypervisor
        /// </summary>
        /// <param name="sessionToken">User session token</param>
        /// <param name="lannotoVirtualMachineRef">Lannoto Virtual Machine Reference</param>
        /// <returns>
        /// Return status whether virtual machine was removed from Lannoto configuration.
        /// Subsequent call to discover to REST call would rediscover any missing VMs; 
        /// this should be done by UI to bring this in sync when required.
        /// </returns>
        public BaseResponse RemoveVirtualMachineFromLannotoConfig(
            string sessionToken, string lannotoVirtualMachineRef)
        {
            // The outcome is decided after the connection closes, from two flags and the last
            // agent result. The flags carry out how far the chain of lookup, host read and delete
            // got.
            BaseResponse response = new BaseResponse();
            try
            {
                SysServiceReturn result = null;
                AgentConnectionDetails agentServiceConnectionDetails =
                    GetConnectionFromSessionToken(sessionToken);
                // configured means the reference resolved to a VM. deleted means the agent's
                // delete call reported success through its out flag. These two flags choose
                // between the failure codes REST_084 and REST_080.
                bool configured = false;
                bool deleted = false;

                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        List<VirtualMachine> virtualMachines = null;
                        // The reference is sent as a one-element list, and only the first VM
                        // returned is used below.
                        result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
                            new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);

                        if (result.ReturnResult == ServiceReturnResult.Success)
                        {
                            if (virtualMachines.Any())
                            {
                                VirtualMachine virtualMachine = virtualMachines.FirstOrDefault();
                                if (virtualMachine != null)
                                {
                                    configured = true;

                                    Lannoto.Vmb.SharedContracts.Data.Config.Host host = null;
                                    // The host is read only to obtain its ClusterId for the delete
                                    // identifier, and protected VMs are included in that read. If
                                    // the read fails or returns no host, deleted stays false.
                                    result = serviceProxy.ConfigGetHost(sessionToken, virtualMachine.HostId,
                                        includeProtectedVms: true, out host);

                                    if (result.ReturnResult == ServiceReturnResult.Success && host != null)
                                    {
                                        bool success;

                                        // The delete call identifies a VM by its hypervisor system
                                        // ID together with the host's cluster ID, not by the
                                        // Lannoto reference. That is why the host has to be read
                                        // first.
                                        List<ClusterVmIdentifier> vmsToDelete =
                                            new List<ClusterVmIdentifier>()
                                            {
                                                new Vmb.SharedContracts.Data.Config.ClusterVmIdentifier
                                                {
                                                    VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                                                    ClusterId = host.ClusterId
                                                }
                                            };

                                        // This call overwrites result. The check after the
                                        // connection closes therefore sees the delete call's
                                        // ReturnResult rather than the host or VM lookup result.
                                        result = serviceProxy.ConfigDeleteVirtualMachine(
                                            sessionToken, vmsToDelete, out success);

                                        // Deletion is judged by the out success flag, not by
                                        // result.ReturnResult. Both are checked again once the
                                        // connection has closed.
                                        if (success)
                                        {
                                            deleted = true;
                                        }
                                    }
                                }
                            }
                        }
                    });
                // Three cases follow. If the VM lookup failed, came back empty, or returned a null
                // first entry, the code is REST_084. If the VM was found but the host read or
                // delete failed, the code is REST_080. If deleted is true but the delete call's
                // ReturnResult is not Success, the code is REST_013 with that result.
                if (!configured)
                {
                    ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_084, null);
                    return response;
                }

                if (!deleted)
                {
                    ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_080, null);
                    return response;
                }

                // For example, a successful delete with a Success result reaches this branch. A
                // delete whose out flag is true while its ReturnResult reports an error skips this
                // branch and falls through to REST_013.
                if (result.ReturnResult == ServiceReturnResult.Success && deleted)
                {
                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_013, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_060, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                // Any exception not caught above, including one thrown inside the callback, is
                // mapped here to REST_014.
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_014, ex);
            }

            return response;
        }
        #endregion

        #region View list of virtual machines
        /// <summary>
        /// Delegates to GetVirtualMachines with the string "false": false.ToString() gives "False",
        /// and ToLower turns it into "false". This way the same URI-string conversion path is used
        /// as for a real request.
        /// </summary>
        public VirtualMachinesResponse GetAllVirtualMachines(string sessionToken)
        {
            return GetVirtualMachines(sessionToken, false.ToString().ToLower());
        }

        #endregion

        #region View list of configured virtual machines
        public VirtualMachinesResponse GetVirtualMachines(string sessionToken, string configuredOnly)
        {
            VirtualMachinesResponse response = new VirtualMachinesResponse();

            try
            {
                // The flag is converted from its URI string form before any agent call. If the
                // conversion throws, the general catch maps the exception to REST_016.
                bool isConfiguredOnly = Utilities.ConvertUriStringToBoolean(configuredOnly);
                List<Interface.DTO.VirtualMachine> dtoVMs = new List<Interface.DTO.VirtualMachine>();
                SysServiceReturn result = null;
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                // The empty list is only an initial value. The agent call replaces it through its
                // out parameter.
                IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();
                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // One call fetches every VM summary. The filtering by configured state
                        // happens after the connection closes.
                        result = serviceProxy.GetVirtualMachineSummary(sessionToken,
                            new List<ClusterVmIdentifier>(), out vmSummaries);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // Each branch materialises the sequence with ToList before mapping. For
                    // example, with five summaries of which two are configured, passing "true"
                    // yields two DTOs and passing "false" yields five.
                    IEnumerable<VirtualMachineSummary> vmSummary = isConfiguredOnly
                        ? vmSummaries.Where(vm => vm.Configured).ToList()
                        : vmSummaries.ToList();

                    foreach (VirtualMachineSummary vm in vmSummary)
                    {
                        dtoVMs.Add(VirtualMachineMapper.Map(vm));
                    }

                    response.VirtualMachines = dtoVMs;

                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                // If the agent call fails, no VM list is set, and the agent's ReturnResult is
                // attached to REST_015.
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_015, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_061, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_016, ex);
            }
            return response;
        }
        #endregion

        #region Identify Lannoto virtual machine ID from hypervisor's virtual machine UUID.
        public VirtualMachineIdentificationDetailsResponse GetLannotoVirtualMachineRefFromHypervisorVirtualMachineUuid(
            string sessionToken, string hypervisorVirtualMachineUuid)
        {
            // The response carries a list because more than one summary can share the same
            // hypervisor UUID.
            VirtualMachineIdentificationDetailsResponse response = new VirtualMachineIdentificationDetailsResponse();
            try
            {
                List<VirtualMachineIdentificationDetails> vmDTOs = new List<VirtualMachineIdentificationDetails>();
                bool configured = false;
                SysServiceReturn result = null;
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();
                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.GetVirtualMachineSummary(sessionToken,
                            new List<ClusterVmIdentifier>(), out vmSummaries);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The UUID comparison ignores case, so a UUID sent in upper case still matches
                    // a stored lower-case one.
                    IEnumerable<VirtualMachineSummary> vmSummary = vmSummaries.Where
                        (vm => vm.VirtualMachineGuid.Equals(hypervisorVirtualMachineUuid, StringComparison.OrdinalIgnoreCase)).ToList();

                    // Matches are handled in the order the agent returned them, and the loop stops
                    // at the first unconfigured one. For example, matches ordered [configured,
                    // unconfigured] give one DTO and success. Matches ordered [unconfigured,
                    // configured] stop at once, so configured stays false and the result is
                    // REST_090.
                    foreach (VirtualMachineSummary vm in vmSummary)
                    {
                        if (!vm.Configured)
                        {
                            Tracer.Warn($"Hypervisor Virtual Machine UUID: {hypervisorVirtualMachineUuid} is not configured", 
                                this);
                            break;
                        }
                        configured = true;
                        vmDTOs.Add(VirtualMachineMapper.MapIdentificationDetails(vm));
                    }
                    // configured becomes true only when at least one DTO was added, so a success
                    // response always holds a non-empty list.
                    if (configured)
                    {
                        if (vmDTOs.Any() && vmDTOs.Count >= 1)
                        {
                            response.VirtualMachineIdentificationDetails = vmDTOs;
                            ResponseMapper.MapSuccess(response);
                            return response;
                        }
                    }
                }

                // This branch also covers a failed agent call, because configured is still false
                // then. In that case REST_090 is returned without the agent's ReturnResult.
                if (!configured )
                {
                    ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_090, null);
                    return response;
                } 

                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_087, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_088, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_089, ex);
            }
            return response;
        }
        #endregion

        #region Identify hypervisor's virtual machine UUID from Lannoto's virtual machine ID.
        public VirtualMachineIdentificationDetailsResponse GetHypervisorVirtualMachineUuidFromLannotoVirtualMachineRef(
            string sessionToken, string lannotoVirtualMachineRef)
        {
            // Only a configured VM whose Lannoto ID matches, ignoring case, is returned, wrapped
            // in a one-element list.
            VirtualMachineIdentificationDetailsResponse response = new VirtualMachineIdentificationDetailsResponse();
            try
            {
                SysServiceReturn result = null;
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                IEnumerable<VirtualMachineSummary> vmSummaries = new List<VirtualMachineSummary>();
                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // An empty identifier list is passed to get summaries for all VMs. The
                        // lookup by Lannoto reference is done locally below.
                        result = serviceProxy.GetVirtualMachineSummary(sessionToken,
                            new List<ClusterVmIdentifier>(), out vmSummaries);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // A VM matches only when it has a non-empty Lannoto ID that equals the
                    // reference, ignoring case, and it is configured. An unconfigured VM with the
                    // right ID is treated the same as no match.
                    VirtualMachineSummary vmSummary = vmSummaries.FirstOrDefault(vm => !String.IsNullOrEmpty(vm.VirtualMachineId) 
                        && vm.VirtualMachineId.Equals(lannotoVirtualMachineRef , StringComparison.OrdinalIgnoreCase)
                        &&  vm.Configured);

                    if (vmSummary != null)
                    {
                        // The first match is mapped into a one-element list. Any later summaries
                        // with the same ID are ignored.
                        response.VirtualMachineIdentificationDetails = 
                            new List<Interface.DTO.VirtualMachineIdentificationDetails>()
                                { VirtualMachineMapper.MapIdentificationDetails(vmSummary) };

                        ResponseMapper.MapSuccess(response);
                        return response;
                    }
                }

                // Both an agent failure and a missing match end here with REST_091. When there is
                // no match, the ReturnResult passed along is the agent's Success value.
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_091, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_092, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_093, ex);
            }
            return response;
        }
        #endregion

        #region View list of backup schedules
        public VirtualMachineSettingsResponse GetVirtualMachineSettings(string sessionToken, string lannotoVirtualMachineRef)
        {
            // Only the backup settings of the first VM returned for the reference are mapped into
            // the response.
            VirtualMachineSettingsResponse response = new VirtualMachineSettingsResponse();
            try
            {
                SysServiceReturn result = null;
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                List<VirtualMachine> virtualMachines = new List<VirtualMachine>();
                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // The reference is sent as a one-element list. The initial empty list is
                        // replaced by the out parameter.
                        result = serviceProxy.ConfigGetVirtualMachine(sessionToken,
                            new List<string>() { lannotoVirtualMachineRef }, out virtualMachines);
                    });

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // An empty result from a successful lookup means the reference is unknown.
                    // That case is reported as REST_017 without an agent result, separately from
                    // an agent failure, which is REST_018.
                    VirtualMachine virtualMachine = virtualMachines.FirstOrDefault();
                    if (virtualMachine == null)
                    {
                        ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_017, null);
                        return response;
                    }

                    // The response holds only the mapped BackupSettings of the VM. Nothing else
                    // from the VM configuration is returned.
                    VmBackupSettingsData backupSettings = VirtualMachineMapper.MapBackupSettings(virtualMachine.BackupSettings);

                    response.VirtualMachineSettings = backupSettings;

                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_018, result.ReturnResult);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_062, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_019, ex);
            }
            return response;
        }

        #endregion

        #region View list of backup schedules
        public SchedulesResponse GetVirtualMachineSchedules(string sessionToken, string lannotoVirtualMachineRef)
        {
            SchedulesResponse response = new SchedulesResponse();
            try
            {
                // Schedules and sandbox restore settings come from two separate agent calls. Each
                // call keeps its own result, and both results must be Success.
                SysServiceReturn schedulesResult = null;
                SysServiceReturn sandboxSettingsResult = null;
                AgentConnectionDetails agentServiceConnectionDetails = GetConnectionFromSessionToken(sessionToken);
                List<Lannoto.Contracts.Dto.Rest.BackupSchedule> schedules = new List<Lannoto.Contracts.Dto.Rest.BackupSchedule>();
                List<Vmb.SharedContracts.Data.Config.BackupSchedule> configBackupSchedules = new List<Vmb.SharedContracts.Data.Config.BackupSchedule>();
                List<SandboxRestoreSetting> configSandboxSchedules = new List<SandboxRestoreSetting>();
                proxy.OpenConnection(agentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        // Both calls run inside the same connection and ask for the same single
                        // reference. This means the sandbox settings available for matching below
                        // belong to that VM.
                        schedulesResult = serviceProxy.ConfigGetBackupSchedule(sessionToken,
                        new List<string>() { lannotoVirtualMachineRef }, out configBackupSchedules);

                        sandboxSettingsResult = serviceProxy.ConfigGetSandboxRestoreSettingsForVirtualMachines(sessionToken,
                        new List<string>() { lannotoVirtualMachineRef }, out configSandboxSchedules);

                    });

                // If either call fails, the response gets REST_020 with no agent result attached.
                // The caller therefore cannot tell which of the two calls failed.
                if (schedulesResult.ReturnResult == ServiceReturnResult.Success && sandboxSettingsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    foreach (Vmb.SharedContracts.Data.Config.BackupSchedule backupSchedule in configBackupSchedules)
                    {
                        // The operation type is checked before the sub-operation type, so a Backup
                        // schedule is never matched against sandbox settings. Schedules that are
                        // neither a backup nor a sandbox restore are left out of the response.
                        if (backupSchedule.PrimaryJobType.OperationType == JobOperationType.Backup)
                        {
                            schedules.Add(ScheduleMapper.ToDTOBackupSchedule(backupSchedule, null));
                        }
                        else if (backupSchedule.PrimaryJobType.SubOperationType == JobSubOperationType.SandboxRestore)
                        {
                            // The sandbox setting is found by schedule Id. For example, a schedule
                            // with Id 7 and settings whose schedules have Ids 3 and 7 picks the
                            // second setting. If nothing matches, null is passed, just as for a
                            // plain backup schedule.
                            SandboxRestoreSetting sandboxSchedule = configSandboxSchedules.FirstOrDefault(
                                    s => s.Schedule.Id == backupSchedule.Id);

                            schedules.Add(
                                ScheduleMapper.ToDTOBackupSchedule(backupSchedule, sandboxSchedule));
                        }
                    }

                    // The list keeps the order in which the agent returned the schedules, minus
                    // any schedules that were skipped.
                    response.BackupSchedules = schedules;

                    ResponseMapper.MapSuccess(response);
                    return response;
                }

                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_020, null);
                return response;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_063, ex);
            }
            catch (Exception ex)
            {
                Tracer.Error("Call failed", ex, this);
                ResponseMapper.MapFail(response, INTERNALMSG.ALTERR_REST_021, ex);
            }
            return response;
        }

        #endregion

        #endregion
    }
}
