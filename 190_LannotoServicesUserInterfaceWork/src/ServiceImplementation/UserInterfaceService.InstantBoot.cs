/*
 * Forwards Instant Boot requests from the UI layer to the agent service and turns each agent
 * ServiceReturn into a SimpleResponse. Each public method opens a connection through
 * proxy.OpenConnection with Session.Instance's connection details, sends the session token, and
 * captures the agent result in a local inside the delegate. A non-OK result maps to a failure with
 * a method-specific code, and a thrown exception is traced and mapped to a second code as
 * GeneralServiceException. InstantBootStartSession returns the session id that the make-live,
 * discard, status, end, retryability and retry calls take. RetrieveActiveInstantBoots joins two
 * agent calls, and the private helper adjusts seed-to-disk target paths before mapping the
 * instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Newtonsoft.Json;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Common.Tracing;
using Lannoto.Common.Error;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Contracts.Data.Services;
using ActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Instant Boot

        /// <summary>
        /// Builds host, VM and InstantBootParameters from the instruction and asks the agent to
        /// start a session. On success the payload is the raw session id from the agent's out
        /// parameter, not JSON-serialized, unlike the empty-string payloads of the other calls.
        /// isPrimary is passed straight through as IsPrimary.
        /// </summary>
        public SimpleResponse InstantBootStartSession(InstructionBrief instruction, bool isPrimary)
        {
            try
            {
                // For a local-folder source the sharing options are cleared in place on the
                // caller's instruction before BackupLocationMapper maps the location, so the
                // mapped location carries no sharing details.
                if (instruction.InstructionParameters.RestoreFromLocation.LocationType == (int)BackupLocationType.LocalFolder)
                {
                    instruction.InstructionParameters.RestoreFromLocation.SharingOptions = null;
                }

                // The VM system id set here is also sent below as OldVmSystemGuid, so both fields
                // always hold the same value.
                var virtualMachine = new VirtualMachine()
                {
                    ID = instruction.VirtualMachineDbId,
                    VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                    VirtualMachineName = instruction.VirtualMachineName
                };

                var host = new Host()
                {
                    ID = instruction.HostId,
                    ClusterId = instruction.ClusterId,
                    HostName = instruction.HostName,
                    HostLabel = instruction.HostLabel,
                    HostType = (HostType)instruction.HostType
                };

                // Both locals are assigned only inside the delegate. If OpenConnection never runs
                // it, result stays null, the ReturnResult check throws, and the catch reports code
                // 423.
                ServiceReturn result = null;
                string instantBootSessionId = String.Empty;

                // Overwrite is always false. An empty datastore name becomes null, and empty VHD
                // or main restore paths fall back to the same default folder: MainRestorePath ""
                // yields the default, while "D:\Restore" passes through unchanged. BootMode and
                // BackupVersionFormat are cast by number into the shared enums, so their numeric
                // values must line up. OldRestoreVmName is the instruction's VM name, while
                // NewRestoreVmName comes from the parameters.
                InstantBootParameters parameters = new InstantBootParameters()
                {
                    InstantBootType = (Vmb.SharedContracts.Data.InstantBoot.InstantBootType)instruction.InstructionParameters.BootMode,
                    RestoreToHost = HostMapper.MapHost(instruction.InstructionParameters.RestoreToHost),
                    RestoreFromLocation = BackupLocationMapper.MapBackupLocation(instruction.InstructionParameters.RestoreFromLocation),
                    DecryptionKey = instruction.InstructionParameters.DecryptionKey,
                    DisableNicCard = instruction.InstructionParameters.DisableNicCard,
                    LoadDecryptionKeyFromConfig = instruction.InstructionParameters.LoadDecryptionKeyFromConfig,
                    Overwrite = false,
                    ClusterId = instruction.ClusterId,
                    NewRestoreVmName = instruction.InstructionParameters.RestoreVmName,
                    OldRestoreVmName = instruction.VirtualMachineName,
                    BackupVersionFormat = (Vmb.SharedContracts.Data.BackupData.BackupVersionFormat)instruction.InstructionParameters.BackupVersionFormat,
                    VersionTime = InstructionMapper.MapBackupInstructionVersionTime(instruction),
                    DataStoreName = string.IsNullOrEmpty(instruction.InstructionParameters.DatastoreName) ? null : instruction.InstructionParameters.DatastoreName,
                    VhdRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.VhdRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.VhdRestorePath,
                    MainRestorePath = string.IsNullOrEmpty(instruction.InstructionParameters.MainRestorePath) ? "C:\\VellarelRestored" : instruction.InstructionParameters.MainRestorePath,
                    OldVmSystemGuid = virtualMachine.VirtualMachineSystemId,
                    IsPrimary = isPrimary,
                    SerializedExtraInformation = instruction.InstructionParameters.SerializedBackupVersionExtraInfo,
                };

                // The out session id is written into the outer local through the closure, which is
                // how it reaches MapSuccess below.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootStartSession(Session.Instance.SessionToken, host, virtualMachine, parameters, out instantBootSessionId);
                });

                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    // This is the default failure code. It becomes 426 when the agent's message
                    // items contain provider code 004, matched case-insensitively, so that
                    // blocking reason gets its own code.
                    string errorCode = "ALTERR_USERINTERFACESERVICE_422";
                    // The null-conditional chain gives null when the message or its item list is
                    // absent. SingleOrDefault throws if two items carry the code, and that
                    // exception ends in the catch with code 423.
                    ErrorMessageItem instantBootBlockingErrorReason = result.ReturnMessage?.Items?.SingleOrDefault(x => x.ErrorCode.Equals("ALTERR_INSTANTBOOTSESSIONPROVIDER_004", StringComparison.OrdinalIgnoreCase));
                    if(instantBootBlockingErrorReason!=null)
                    {
                        errorCode = "ALTERR_USERINTERFACESERVICE_426";
                    }

                    // The agent result and the method name are handed to ResponseMapper together
                    // with logProvider, so the failure carries the agent's own details, not just
                    // the UI code.
                    return ResponseMapper.MapFail(errorCode, result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(instantBootSessionId);
                }
            }
            catch (Exception e)
            {
                // Covers exceptions from the proxy, the mappers and the casts alike. They are all
                // reported with code 423, which is distinct from the agent-failure codes 422 and
                // 426.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_423", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to make the booted VM live for the given session. Success returns the
        /// JSON form of an empty string, a pair of quote characters. Codes are 412 for agent
        /// failure and 413 for an exception.
        /// </summary>
        public SimpleResponse InstantBootMakeLiveVm(string instantBootSessionId)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate(IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootMakeLiveVm(Session.Instance.SessionToken, instantBootSessionId);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_412", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_413", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Same flow as making the VM live, but it discards the VM instead. Codes are 414 for agent
        /// failure and 415 for an exception.
        /// </summary>
        public SimpleResponse InstantBootDiscardVm(string instantBootSessionId)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootDiscardVm(Session.Instance.SessionToken, instantBootSessionId);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_414", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_415", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the status as its numeric enum value in text. For example, a status whose
        /// underlying value is 2 yields "2", so the caller has to map numbers back to
        /// InstantBootStatus. Codes are 416 and 417.
        /// </summary>
        public SimpleResponse InstantBootGetSessionStatus(string instantBootSessionId)
        {
            try
            {
                ServiceReturn result = null;
                InstantBootStatus instantBootStatus = default(InstantBootStatus);

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootGetSessionStatus(Session.Instance.SessionToken, instantBootSessionId, out instantBootStatus);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_416", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(((int)instantBootStatus).ToString());
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_417", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Ends the agent session identified by the id from InstantBootStartSession. Codes are 418
        /// for agent failure and 419 for an exception.
        /// </summary>
        public SimpleResponse InstantBootEndSession(string instantBootSessionId)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootEndSession(Session.Instance.SessionToken, instantBootSessionId);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_418", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_419", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// The flag is JSON-serialized, so the payload is the text true or false. Codes are 430 and
        /// 431.
        /// </summary>
        public SimpleResponse InstantBootIsRetryable(string instantBootSessionId)
        {
            try
            {
                bool isRetryable = false;
                ServiceReturn result = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootIsRetryable(Session.Instance.SessionToken, instantBootSessionId, out isRetryable);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_430", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(isRetryable));
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_431", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to retry the session, with codes 432 and 433. Its success payload matches
        /// the make-live and end calls.
        /// </summary>
        public SimpleResponse InstantBootRetry(string instantBootSessionId)
        {
            try
            {
                ServiceReturn result = null;

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    result = serviceProxy.InstantBootRetry(Session.Instance.SessionToken, instantBootSessionId);
                });
                if (result.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_432", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, result);
                }
                else
                {
                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(string.Empty));
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_433", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Uses two separate agent connections, one for the list of active boots and one for the
        /// per-session data. It then attaches each boot's status in memory.
        /// </summary>
        public SimpleResponse RetrieveActiveInstantBoots()
        {
            try
            {
                ServiceReturn getActiveInstantBootsResult = null;
                // Despite its name, this variable holds the result of GetSessionData, not of a
                // status call.
                ServiceReturn instantBootGetSessionStatusResult = null;
                // These initial empty collections are replaced by the agent's out values inside
                // the delegates. The initial instances serve only as defaults.
                var activeInstantBoots = new List<ActiveInstantBoot>();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    getActiveInstantBootsResult = serviceProxy.GetActiveInstantBoots(Session.Instance.SessionToken, out activeInstantBoots);
                });
                // A failure here returns before the second connection is opened, so session data
                // is requested only after the list succeeds.
                if (getActiveInstantBootsResult.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_420", getActiveInstantBootsResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, getActiveInstantBootsResult);
                }

                var activeInstantBootsBrief = new List<ActiveInstantBootBrief>();

                // Keys are boot ids, matched below against ActiveInstantBoot.Id.
                var sessionData = new Dictionary<string, InstantBootData>();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, delegate (IAgentService serviceProxy) {
                    instantBootGetSessionStatusResult = serviceProxy.GetSessionData(Session.Instance.SessionToken, out sessionData);
                });
                // Both this agent failure and any exception return code 425, so the two cases
                // share one code.
                if (instantBootGetSessionStatusResult.ReturnResult != ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_425", instantBootGetSessionStatusResult.ReturnResult, ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, instantBootGetSessionStatusResult);
                }

                // An empty active list yields an empty brief list, which serializes as [].
                foreach (var instantBoot in activeInstantBoots)
                {
                    // A boot without a session-data entry keeps Unknown as its status. It is still
                    // listed, not skipped.
                    InstantBootStatus status = InstantBootStatus.Unknown;

                    // No session data when the boot didn't manage to start. In this case, status is unknown anyway
                    if (sessionData.ContainsKey(instantBoot.Id))
                    {
                        status = sessionData[instantBoot.Id].InstantBootStatus;
                    }

                    // InstantBootMapper combines the shared boot record with the status looked up
                    // above into the UI brief.
                    activeInstantBootsBrief.Add(InstantBootMapper.Map(instantBoot, status));
                }

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(activeInstantBootsBrief));
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_425", ServiceReturnResult.GeneralServiceException, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Prepares an offsite seed-to-disk instruction. It adjusts the override path and reports
        /// through the ref flag whether the seed folder step ran, and it always returns the mapped
        /// instruction.
        /// </summary>
        private Job HandleSeedToDiskInstruction(InstructionBrief instruction, string virtualMachineName, Job job, IAgentService serviceProxy,
                DateTime currentInstructionDate, ref bool seedFolderCreated, ref bool hasErrors)
        {
            // The target counts as unsupported only when all three hold: a VMware job, a
            // local-folder override, and a non-empty connected host address on that override. A
            // missing ConnectedToHost gives null, which counts as empty.
            bool isUnsupportedTarget = job.HostType == HostType.VMware
                && instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.LocationType == (int)BackupLocationType.LocalFolder
                && !string.IsNullOrEmpty(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.ConnectedToHost?.HostAddress);

            // On the unsupported path, seedFolderCreated keeps its incoming value, the path is
            // left as is, and only a warning is traced.
            if (isUnsupportedTarget)
            {
                Tracer.Warn("VMware Seed to disk to a HyperV host is not supported - Folder will not be created", this);
            }
            else
            {
                // Only local and network folder types are touched, each on its own path field. Any
                // other location type passes through unchanged but still sets seedFolderCreated.
                switch (instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.LocationType)
                {
                    case (int)BackupLocationType.LocalFolder:
                        // Writes back into the caller's instruction object, so the adjusted
                        // directory is visible to the mapper below and to the caller.
                        instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.Directory = BasicPathOps.AddSlash(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.Directory);
                        break;
                    case (int)BackupLocationType.NetworkFolder:
                        // Network folders are adjusted through UncPath rather than Directory.
                        instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.UncPath = BasicPathOps.AddSlash(instruction.InstructionParameters.OffsiteCopyParameters.OffsiteLocationOverride.UncPath);
                        break;
                }
                // Set through ref so the caller sees it, and only ever set to true here, never
                // reset to false.
                seedFolderCreated = true;
            }

            // Mapping always happens, supported or not, and uses the instruction as changed above.
            return InstructionMapper.MapSeedToDiskInstruction(instruction, virtualMachineName, job);
        }
        #endregion
    }
}
