/*
 * Exposes instant-boot sessions over HTTP, delegating every operation to the injected
 * IAgentService and translating each ServiceReturn into a success or failure response through the
 * base controller's MapSuccess and MapFail. Only the start call builds input: it turns the posted
 * brief into VM, host and InstantBootParameters objects and gets back a session id. The other
 * actions take that id in the route to make the VM live, discard it, poll its status, end it,
 * check or run a retry. The last action joins the active sessions list with a status map. Every
 * action pairs one error code for a non-success result with another for an exception.
 */
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Services.Agent.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Common.Tracing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using ActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;
using ErrorMessageSeverity = Lannoto.Services.Agent.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    /// <summary>
    /// Every route below is relative to api/InstantBoot, so the start call is POST
    /// api/InstantBoot/InstantBootStartSession and the rest are GETs that carry the session id as
    /// the last path segment.
    /// </summary>
    [RoutePrefix("api/InstantBoot")]
    public class InstantBootController : BaseController
    {
        /// <summary>
        /// Does all instant-boot work; each action makes exactly one call on it, except the listing
        /// action, which makes two.
        /// </summary>
        private readonly IAgentService agentService;
        /// <summary>
        /// Used only by the start action, to open a config unit of work and look up the restore
        /// host.
        /// </summary>
        private readonly IConfig config;

        public InstantBootController(IAgentService agentService, IConfig config)
        {
            this.agentService = agentService;
            this.config = config;
        }

        /// <summary>
        /// Starts a session and returns its id. Apart from the restore-host lookup, every value
        /// comes from the posted brief. The id returned here is the key every other action in this
        /// controller expects.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("InstantBootStartSession")]
        public IHttpActionResult InstantBootStartSession([FromBody] InstantBootBrief instruction)
        {
            try
            {
                // When restoring from a local location, sharing options are cleared before the
                // location is mapped, so none reach the session parameters.
                if (instruction.InstructionParameters.RestoreFromLocation.LocationType ==
                    Vmb.SharedContracts.Data.Config.LocationType.Local)
                {
                    instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
                }

                // Only id, system id and name are copied onto this object. It is passed to the
                // agent service and is also read again below for the old VM guid and the ISO
                // setting.
                VirtualMachineBase virtualMachineBase = new VirtualMachineBase()
                {
                    ID = instruction.VirtualMachineDbId,
                    VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                    VirtualMachineName = instruction.VirtualMachineName
                };

                // Describes the host the backup belongs to, built entirely from the brief; it is
                // separate from the restore target looked up below.
                HostBase hostBase = new HostBase()
                {
                    ID = instruction.HostId,
                    ClusterId = instruction.ClusterId,
                    HostName = instruction.HostName,
                    HostLabel = instruction.HostLabel,
                    HostType = instruction.HostType
                };

                ServiceReturn ret = null;
                // Filled by the out parameter of the service call; it stays empty only if that
                // call never runs.
                string instantBootSessionId = string.Empty;

                HostBase hostBaseOfRestoreExecutor = null;
                // A failed restore-host lookup is not fatal: the exception is traced and the start
                // goes ahead with RestoreToHost left null.
                try
                {
                    // The using block disposes the unit of work as soon as the host has been read.
                    using (var uow = config.GetConfigUow(true))
                    {
                        hostBaseOfRestoreExecutor = uow.Hosts.GetBase(instruction.InstructionParameters.RestoreToHost.Id, false);

                    }
                }
                catch (Exception ex)
                {
                    Tracer.Info($"Failed to Get Restore Host Base going to fallback", ex, this);
                }

                // Overwrite is always false here. An empty or null datastore name becomes null.
                // Both restore paths fall back to the same fixed folder when empty, so
                // VhdRestorePath "" becomes that folder while "D:\Restore" is kept.
                // OldRestoreVmName and OldVmSystemGuid keep the source VM's identity next to the
                // new name.
                var instantBootParameters = new InstantBootParameters()
                {
                    InstantBootType = instruction.InstructionParameters.BootMode,
                    RestoreToHost = hostBaseOfRestoreExecutor,
                    RestoreFromLocation = instruction.InstructionParameters.RestoreFromLocation.MapBackupLocation(),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    ClusterId = instruction.ClusterId,
                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                    OldRestoreVmName = instruction.VirtualMachineName,
                    BackupVersionFormat = instruction.InstructionParameters.BackupVersionFormat,
                    VersionTime = instruction.MapBackupInstructionVersionTime(),
                    DataStoreName = !string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName)
                                    ? instruction.InstructionParameters.DatastoreName
                                    : null,
                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath)
                                     ? @"C:\VellarelRestored"
                                     : instruction.InstructionParameters.VhdRestorePath,
                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath)
                                     ? @"C:\VellarelRestored"
                                     : instruction.InstructionParameters.MainRestorePath,

                    OldVmSystemGuid = virtualMachineBase.VirtualMachineSystemId,
                    CustomerId = instruction.InstructionParameters.CustomerId,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo,
                    ExcludeIso = !virtualMachineBase.BackupSettings.BackupIsos
                };

                // The session id comes back through the out argument; it is only returned to the
                // caller when the result is Success.
                ret = agentService.InstantBootStartSession(hostBase, virtualMachineBase, instantBootParameters, out instantBootSessionId);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    // The default failure code. It is replaced only when the service's messages
                    // flag the provider error checked below.
                    var errorDefaultCode = "ALTERR_USERINTERFACESERVICE_422";
                    // If ReturnMessage is null the check yields null and 422 stands.
                    // SingleOrDefault throws when more than one item has that code, which lands in
                    // the outer catch and yields 423. Codes are compared ignoring case.
                    var checkIfNotCompatible = ret.ReturnMessage?.Items.SingleOrDefault(x => x.ErrorCode.Equals("ALTERR_INSTANTBOOTSESSIONPROVIDER_004", StringComparison.OrdinalIgnoreCase));
                    if (null != checkIfNotCompatible)
                    {
                        errorDefaultCode = "ALTERR_USERINTERFACESERVICE_426";
                    }

                    // The service's own result value is passed through with the chosen code, so
                    // callers see both.
                    return MapFail(errorDefaultCode,
                        ret.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
                }

                // The session id string is handed to MapSuccess as it is, not JSON-serialized the
                // way the other actions serialize their payloads.
                return MapSuccess(instantBootSessionId);
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building the parameters, is traced at
                // info level and reported as 423 with a generic Error result.
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_423",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the service to turn the instant-booted VM of the given session into a live one.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootMakeLiveVm/{instantBootSessionId}")]
        public IHttpActionResult InstantBootMakeLiveVm(string instantBootSessionId)
        {
            try
            {
                ServiceReturn ret = null;
                ret = agentService.InstantBootMakeLiveVm(instantBootSessionId);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_412",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                // Success carries no data: the payload is the JSON text of an empty string, two
                // double-quote characters.
                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_413",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the service to discard the VM of the session; failure maps to 414 and an exception
        /// to 415.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootDiscardVm/{instantBootSessionId}")]
        public IHttpActionResult InstantBootDiscardVm(string instantBootSessionId)
        {
            try
            {
                ServiceReturn ret = null;
                ret = agentService.InstantBootDiscardVm(instantBootSessionId);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_414",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                // Same empty JSON-string payload as the other actions that return no data.
                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_415",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Reports one session's current status.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootGetSessionStatus/{instantBootSessionId}")]
        [ResponseType(typeof(InstantBootStatus))]
        public IHttpActionResult InstantBootGetSessionStatus(string instantBootSessionId)
        {
            try
            {
                ServiceReturn ret = null;
                // This initial value is overwritten because the out argument must be assigned by
                // the service.
                InstantBootStatus instantBootStatus = default(InstantBootStatus);
                ret = agentService.InstantBootGetSessionStatus(instantBootSessionId, out instantBootStatus);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_416",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                // The status goes out as the enum's underlying integer in text form. A member
                // whose value is 2 is sent as "2", not as its name, so clients must know the
                // numeric mapping.
                return MapSuccess(((int)instantBootStatus).ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_417",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Ends the session; failure maps to 418 and an exception to 419.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootEndSession/{instantBootSessionId}")]
        public IHttpActionResult InstantBootEndSession(string instantBootSessionId)
        {
            try
            {
                var ret = agentService.InstantBootEndSession(instantBootSessionId);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_418",
                                  ret.ReturnResult,
                                  ErrorDisplayType.PageAlert,
                                  ErrorMessageSeverity.Error);
                }

                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_419",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Tells whether the session can be retried.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootIsRetryable/{instantBootSessionId}")]
        [ResponseType(typeof(bool))]
        public IHttpActionResult InstantBootIsRetryable(string instantBootSessionId)
        {
            try
            {
                bool isRetryable = false;

                var ret = agentService.InstantBootIsRetryable(instantBootSessionId, out isRetryable);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_430",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                // The flag is serialized to JSON, so the body is the text true or false.
                return MapSuccess(JsonConvert.SerializeObject(isRetryable));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_431",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Retries the session through the service; its result is not checked against the retryable
        /// flag here, so the two calls are independent.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("InstantBootRetry/{instantBootSessionId}")]
        public IHttpActionResult InstantBootRetry(string instantBootSessionId)
        {
            try
            {
                var ret = agentService.InstantBootRetry(instantBootSessionId);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_432",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return MapFail("ALTERR_USERINTERFACESERVICE_433",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Lists active instant boots, each paired with its current status.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("RetrieveActiveInstantBoots")]
        public IHttpActionResult RetrieveActiveInstantBoots()
        {
            try
            {
                ServiceReturn ret = null;
                ServiceReturn statusRet = null;

                // Replaced by the out argument; the list built here is never used.
                List<ActiveInstantBoot> instantBootData = new List<ActiveInstantBoot>();
                // The empty string is passed as the first argument as it stands; any filtering is
                // up to the service.
                ret = agentService.GetActiveInstantBoots(string.Empty, out instantBootData);

                if (ret.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_420",
                                   ret.ReturnResult,
                                   ErrorDisplayType.PageAlert,
                                   ErrorMessageSeverity.Error);
                }

                var toReturn = new List<ActiveInstantBootBrief>();
                // Status map keyed by session id, filled by the second service call; it must
                // succeed as well or the whole request fails with 425.
                var instantBootStatuses = new Dictionary<string, InstantBootData>();
                statusRet = agentService.InstantBootGetSessionsStatuses(out instantBootStatuses);

                if (statusRet.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_425",
                                statusRet.ReturnResult,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error);
                }

                // Output order follows the active-sessions list. A session with no entry in the
                // status map is reported as Aborted. With sessions A and B and a map holding only
                // A, A gets its recorded status and B gets Aborted.
                foreach (var item in instantBootData)
                {
                    var instatnBootStatus = InstantBootStatus.Aborted;

                    if (instantBootStatuses.ContainsKey(item.Id))
                    {
                        instatnBootStatus = instantBootStatuses[item.Id].InstantBootStatus;
                    }

                    // Each item is converted to the brief form together with the status chosen
                    // above.
                    toReturn.Add(InstantBootMapper.Map(item, instatnBootStatus));
                }

                return MapSuccess(JsonConvert.SerializeObject(toReturn));

            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // An exception anywhere in the listing reuses 425, the same code as a failed
                // status fetch, so the two cases cannot be told apart by code alone.
                return MapFail("ALTERR_USERINTERFACESERVICE_425",
                               ServiceReturnResult.Error,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error);
            }
        }
    }
}
