/*
 * Carries out instructions that arrive through an MSP event and fills in the instruction response
 * that goes back to the sender. MspEvent switches on the event type and casts the event content
 * list, usually only its first element, to the matching instruction type. Per-host instructions
 * loop over host IDs. For each one they load the Host in a short-lived unit of work, call an agent
 * operation with an empty session token, and record one result per host ID in a dictionary that is
 * serialized as JSON into the response payload. DecryptHostCredentials supplies the decrypted
 * login details for the connection-test and agent-upgrade instructions. MspGetStatus is a
 * session-token-guarded read of the provider's status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Agent.SubAgentOperations;
using Lannoto.Base;
using Lannoto.Base.Configuration;
using Lannoto.Base.Errors;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.Agent;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.BackupStorage;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Config.Statistics;
using Lannoto.Contracts.Data.Config.VirtualMachine;
using Lannoto.Contracts.Data.Config.VirtualMachine.MappingKeys;
using Lannoto.Contracts.Data.Config.VirtualMachine.VmGroup;
using Lannoto.Contracts.Data.Config.VirtualMachine.VmGroup.Mappings;
using Lannoto.Contracts.Data.Config.VirtualMachine.VmGroup.Options;
using Lannoto.Contracts.Data.DeploymentPackage.Installers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Interfaces.BackupServer;
using Lannoto.Contracts.Interfaces.SubAgent;
using Lannoto.Contracts.Mappers.MspClient;
using Lannoto.Contracts.Message;
using Lannoto.Providers.BackupServer.Proxy;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.SubAgent.Interface;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Newtonsoft.Json;
using LogLevel = Lannoto.Agent.Interface.Data.LogLevel;
using HostType = Lannoto.Contracts.Data.Config.HostType;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// This method will handle all MSP event types
        /// </summary>
        private void MspEvent(object sender, MspEventArgs e)
        {
            // These are declared at method level because switch sections share one scope:
            // agentCallResponse is assigned in the job branch, and errorLog receives the out value
            // of the rediscovery call.
            AgentServiceReturn agentCallResponse;
            SortedList<string, ErrorMessage> errorLog;


            // Event types with no case here leave the instruction response exactly as it arrived,
            // with no payload or result set.
            switch (e.MspEventType)
            {
                case MspEventType.JobInstruction:

                    // The content is copied with ToList before iterating, so the loop works on a
                    // snapshot of the list. Each entry is handled in its own try block, so one bad
                    // job group does not stop the rest.
                    foreach (object job in ((List<object>)e.MspEventContent).ToList())
                    {
                        if (!(job is JobGroup))
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "The Job Instruction is not of type JobGroup - Ignoring instruction");
                        }
                        else
                        {
                            JobGroup cJob = (JobGroup)job;
                            try
                            {
                                //sync with local repository - true if we dont have this job and we are adding it...
                                bool wasAdded;
                                // The job group is passed with an empty session token, and the
                                // wasAdded flag it returns is not read afterwards; only
                                // ReturnResult is checked below.
                                agentCallResponse = AddJobGroup("", cJob, out wasAdded, false);
                                if (agentCallResponse.ReturnResult != AgentServiceReturnResult.Success)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("The job instruction call to the agent was not successful. ReturnResult: {0}", agentCallResponse.ReturnResult));
                                }
                            }
                            catch (Exception ex)
                            {
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, string.Format("The JobGroupID {0} could not be processed", cJob.ID), ex);
                            }
                        }
                    }
                    // Ok is reported for the whole instruction even when some job groups were
                    // skipped or failed; those cases appear only in the trace log.
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;

                case MspEventType.Reboot:
                    // The first content element must be a boxed bool. An empty list makes First
                    // throw, and any other type makes the cast throw; neither is caught here.
                    bool clearInfrastructure = (bool)((List<object>)e.MspEventContent).First();
                    if (clearInfrastructure)
                    {
                        // The reset is only requested when the flag is true, and it runs before
                        // the send below, so the send always comes after any reset.
                        providerFactory.MspProvider.PortalResetInfrastructure();
                    }

                    //Send data only after jobs have been sync'ed with the server to try to minimise conflicts
                    if (!providerFactory.MspProvider.PortalSendInfrastructure(false))
                    {
                        // A failed send is only traced, and the response is still marked Ok.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Infrastructure could not be sent");
                    }
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;

                case MspEventType.AssignLicenseKeyInstruction:
                    // Results are collected into a single AssignLicenseKeyResponse keyed by host
                    // ID, and that one object is wrapped in a list for the payload.
                    var assignLicenseKeyInstruction = (AssignLicenseKeyInstruction)((List<object>)e.MspEventContent).First();
                    var assignResponse = new AssignLicenseKeyResponse();
                    foreach (var hostId in assignLicenseKeyInstruction.HostIds)
                    {
                        // Error is the starting value, so a host whose processing ends without
                        // setting another outcome is recorded as Error by the finally block.
                        AssignLicenseKeyResult result = AssignLicenseKeyResult.Error;
                        try
                        {
                            Host host;
                            // Each host lookup opens and disposes its own context and unit of
                            // work, so the Host passed to the license call is used after that
                            // context has been disposed.
                            using (var cp = providerFactory.Config.DbContext)
                            using (var uow = cp.CreateUnitOfWork())
                            {
                                host = uow.Hosts.Get(hostId);
                            }

                            // Because continue runs inside try, the finally block still executes,
                            // and HostNotFound is recorded for this host ID before the loop moves
                            // on.
                            if (host == null)
                            {
                                result = AssignLicenseKeyResult.HostNotFound;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    String.Format("Unable to find Host with HostId: {0}", hostId));
                                continue;
                            }

                            CannotUseLicenseKeyReason reason = CannotUseLicenseKeyReason.None;
                            AgentServiceReturn assignLicenseKeyResponse = AssignLicenseKeyToHost(string.Empty, host,
                                assignLicenseKeyInstruction.SignedLicenseKey, out reason);

                            // A host counts as failed if either the call result is not Success or
                            // a reason was returned. For example, a Success return with reason
                            // LicenseExpired records LicenseExpired, and an Error return with
                            // reason None records Error.
                            if (assignLicenseKeyResponse.ReturnResult != AgentServiceReturnResult.Success || reason != CannotUseLicenseKeyReason.None)
                            {
                                switch (reason)
                                {
                                    case CannotUseLicenseKeyReason.None:
                                        result = AssignLicenseKeyResult.Error;
                                        break;
                                    case CannotUseLicenseKeyReason.MspLicenseFromOtherOwner:
                                        result = AssignLicenseKeyResult.MspLicenseFromOtherOwner;
                                        break;
                                    case CannotUseLicenseKeyReason.AllHostsUsingMspLicense:
                                        result = AssignLicenseKeyResult.AllHostsUsingMspLicense;
                                        break;
                                    case CannotUseLicenseKeyReason.InvalidLicenseKey:
                                        result = AssignLicenseKeyResult.InvalidLicenseKey;
                                        break;
                                    case CannotUseLicenseKeyReason.MaintenanceReleaseNotInstalled:
                                        result = AssignLicenseKeyResult.MaintenanceReleaseNotInstalled;
                                        break;
                                    case CannotUseLicenseKeyReason.LicenseExpired:
                                        result = AssignLicenseKeyResult.LicenseExpired;
                                        break;
                                    case CannotUseLicenseKeyReason.MspSlotLimitExceeded:
                                        result = AssignLicenseKeyResult.MspSlotLimitExceeded;
                                        break;
                                    case CannotUseLicenseKeyReason.LicenseKeyAlreadyInUse:
                                        result = AssignLicenseKeyResult.LicenseKeyAlreadyInUse;
                                        break;
                                    default:
                                        // An unmapped reason throws here. The catch below then
                                        // turns it into an Error result for this host, and the
                                        // rest of the hosts still run.
                                        throw new ArgumentOutOfRangeException();
                                }
                            }
                            else
                            {
                                result = AssignLicenseKeyResult.Success;
                            }
                        }
                        catch (Exception ex)
                        {
                            result = AssignLicenseKeyResult.Error;
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                String.Format("Failed to assign license key for Host Id: {0}", hostId), ex);
                        }
                        finally
                        {
                            // If a host ID appears twice in the instruction, both passes still
                            // call the license operation, but only the first result is kept,
                            // because Add would throw on a duplicate key.
                            if (!assignResponse.AssignmentResults.ContainsKey(hostId))
                            {
                                assignResponse.AssignmentResults.Add(hostId, result);
                            }
                        }

                    }
                    // The payload is a JSON array holding exactly one response object, so for two
                    // hosts it is a single element whose dictionary has two entries.
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(new List<AssignLicenseKeyResponse>
                    {
                        assignResponse
                    });
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.UnassignLicenseKeyInstruction:
                    var unassignLicenseKeyInstruction =
                        (UnassignLicenseKeyInstruction) ((List<object>) e.MspEventContent).First();
                    var unassignResponse = new UnassignLicenseKeyResponse();
                    foreach (var hostId in unassignLicenseKeyInstruction.HostIds)
                    {
                        // This starting value only satisfies definite assignment for the finally
                        // block. Every path through the try or catch overwrites it.
                        var result = UnassignLicenseKeyResult.InvalidHostId;

                        try
                        {
                            Host host;
                            using (var cp = providerFactory.Config.DbContext)
                            using (var uow = cp.CreateUnitOfWork())
                            {
                                host = uow.Hosts.Get(hostId);
                            }

                            if (host == null)
                            {
                                result = UnassignLicenseKeyResult.InvalidHostId;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    String.Format("Unable to find Host with HostId: {0}", hostId));
                                continue;
                            }

                            // Only a Success return maps to Success. Any other return result,
                            // along with its message, collapses to a plain Error entry.
                            result = (UnassignLicenseKeyFromHost(string.Empty, host).ReturnResult ==
                                      AgentServiceReturnResult.Success)
                                ? UnassignLicenseKeyResult.Success
                                : UnassignLicenseKeyResult.Error;
                        }
                        catch (Exception ex)
                        {
                            result = UnassignLicenseKeyResult.Error;
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                String.Format("Failed to unassign license key for host id: {0}", hostId), ex);
                        }
                        finally
                        {
                            if (!unassignResponse.Results.ContainsKey(hostId))
                            {
                                unassignResponse.Results.Add(hostId, result);
                            }
                        }

                    }
                    //We don't want to consume a slot when we un-assign the license, but the client might have assigned a VM from 
                    //our pool to the host - make sure we don't consume a slot
                    HandleSplaLicense(string.Empty, true);

                    // The payload is serialized after HandleSplaLicense has run, so a failure
                    // there throws before any payload or result is set.
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(new List<UnassignLicenseKeyResponse>
                    {
                        unassignResponse
                    });
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;

                case MspEventType.TestHostConnectionInstruction:
                    var testHostConnectionResponse = new TestHostConnectionResponse();
                    // The credentials are decrypted once for all hosts and outside any try block.
                    // A cipher that fails to decrypt ends the event with the rethrown exception,
                    // before any result is recorded.
                    var testHostConnectionInstruction = (TestHostConnectionInstruction)((List<object>)e.MspEventContent).First();

                    //decrypt the host credentials
                    MspHostCredentials credentials = DecryptHostCredentials(
                        testHostConnectionInstruction.Cipher);

                    foreach (var hostId in testHostConnectionInstruction.HostIds)
                    {
                        // A fresh response object exists for every host, so the finally block has
                        // something to copy even when the lookup or the test throws; a successful
                        // test replaces it through the out parameter.
                        HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
                        try
                        {
                            Host host;
                            using (var cp = providerFactory.Config.DbContext)
                            using (var uow = cp.CreateUnitOfWork())
                            {
                                host = uow.Hosts.Get(hostId);
                            }

                            if (host == null)
                            {
                                // A missing host is reported with the same reason value as an
                                // exception, so the sender cannot tell those two cases apart from
                                // the reason alone.
                                hostConnectionResponse.FailedHostConnectionReason =
                                    FailedHostConnectionReason.WrongConnectionType;
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                    String.Format("Unable to find Host with HostId: {0}", hostId));
                            }
                            else
                            {
                                TestConnectionToMachine(string.Empty, host.HostAddress, credentials.Username,
                                    credentials.Password, credentials.Domain, out hostConnectionResponse);
                            }
                        }
                        catch (Exception ex)
                        {
                            hostConnectionResponse.FailedHostConnectionReason = FailedHostConnectionReason.WrongConnectionType;
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                String.Format("Failed to test host connection for Host Id: {0}", hostId), ex);
                        }
                        finally
                        {
                            if (!testHostConnectionResponse.Results.ContainsKey(hostId))
                            {
                                // Only the reason, cast to int, plus MachineName and Version are
                                // copied into the brief that is serialized; other fields of the
                                // full response are dropped.
                                testHostConnectionResponse.Results.Add(hostId, new HostConnectionResponseBrief
                                {
                                    FailedHostConnectionReason = (int)hostConnectionResponse.FailedHostConnectionReason,
                                    MachineName = hostConnectionResponse.MachineName,
                                    Version = hostConnectionResponse.Version
                                });
                            }
                        }
                    }
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(new List<TestHostConnectionResponse>
                    {
                        testHostConnectionResponse
                    });
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.HostAgentUpgradeInstruction:
                    var hostAgentUpgradeResponse = new HostAgentUpgradeResponse();
                    var hostAgentUpgradeInstruction = (HostAgentUpgradeInstruction)((List<object>)e.MspEventContent).First();

                    //decrypt the host credentials
                    MspHostCredentials hostAgentCredentials = DecryptHostCredentials(hostAgentUpgradeInstruction.Cipher);

                    // The list collects every host whose install call returned without throwing,
                    // including hosts where errorOccurred was set. Hosts that were not found or
                    // threw are left out.
                    var hostDeis = new List<HostDei>();

                    foreach (var hostId in hostAgentUpgradeInstruction.HostIds)
                    {
                        // Starting is kept only if the install call neither reports an error nor
                        // throws. Otherwise the status becomes CancelledBySoftware or Finished as
                        // set below.
                        var hostAgentUpgradeBrief = new HostAgentUpgradeBrief
                        {
                            Status = HostAgentUpgradeStatus.Starting
                        };
                        try
                        {
                            Host host;
                            using (var cp = providerFactory.Config.DbContext)
                            using (var uow = cp.CreateUnitOfWork())
                            {
                                host = uow.Hosts.Get(hostId);
                            }

                            if (host == null)
                            {
                                // A missing host is turned into an exception so the catch block
                                // records it like any other failure, with Finished status and a
                                // mapped error.
                                throw new Exception("ALTERR_STUB_SA");
                            }
                            bool errorOccurred = false;
                            OperationCancelledReason operationCancelledReason;

                            // The tracking string joins the instruction being answered and the
                            // host with a pipe; for instruction ID "a1" and host ID 5 it is
                            // "a1|5". This lets later progress be tied back to both.
                            InstallSubAgent(String.Empty, host.HostAddress, hostAgentCredentials.Domain, hostAgentCredentials.Username, hostAgentCredentials.Password,
                                out errorOccurred, String.Format("{0}|{1}", e.InstructionResponse.RespondToInstructionId, host.ID)
                                , host.ID, out operationCancelledReason);

                            if (errorOccurred)
                            {
                                hostAgentUpgradeBrief.Status = HostAgentUpgradeStatus.CancelledBySoftware;
                                hostAgentUpgradeBrief.CancelledReason = (int)operationCancelledReason;
                            }

                            // Each entry stores the decrypted domain, username and password
                            // alongside the host's address and ID, with the host type fixed to
                            // GeneralHostVC.
                            hostDeis.Add(new HostDei
                            {
                                Id = host.ID,
                                Domain = hostAgentCredentials.Domain,
                                HostAddress = host.HostAddress,
                                Username = hostAgentCredentials.Username,
                                Password = hostAgentCredentials.Password,
                                HostType = HostType.GeneralHostVC
                            });
                        }
                        catch (Exception ex)
                        {
                            hostAgentUpgradeBrief.Status = HostAgentUpgradeStatus.Finished;
                            hostAgentUpgradeBrief.Error = ErrorNotificationMapper.Map(ErrorMessageHandler.BuildFromException(DateTime.Now, ex), logProvider);

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                String.Format("Failed to start host agent upgrade for Host Id: {0}", hostId), ex);
                        }
                        finally
                        {
                            if (!hostAgentUpgradeResponse.Results.ContainsKey(hostId))
                            {
                                hostAgentUpgradeResponse.Results.Add(hostId, hostAgentUpgradeBrief);
                            }
                        }
                    }
                    // This runs once after the loop, even when no host qualified, and it receives
                    // the credentials of every host that got past the install call.
                    providerFactory.SubAgentInstallerProvider.SerializeAndProtectHostCredentials(hostDeis);
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(new List<HostAgentUpgradeResponse>
                    {
                        hostAgentUpgradeResponse
                    });
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.ActiveModeUpdateInstruction:
                    var activeModeInstruction =
                        (ActiveModeUpdateInstruction)((List<object>)e.MspEventContent).First();

                    // The active flag from the instruction is applied directly, and the response
                    // is set to Ok with no payload.
                    SetMspActiveMode(activeModeInstruction.Active);
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.RediscoverInstruction:
                    var rediscoverInstruction = (RediscoverInstruction) ((List<object>) e.MspEventContent).First();

                    // Only the keys of the Hosts dictionary are used as addresses; its values are
                    // not read here.
                    var vmHostVcAddresses =
                        rediscoverInstruction.Hosts.Select(x => x.Key).ToList();

                    // Discovery is skipped for an empty host set, but the instruction is still
                    // answered Ok.
                    if (vmHostVcAddresses.Any())
                    {
                        //resync infra - force push to server...
                        DiscoverAndInsertVirtualMachines(string.Empty, vmHostVcAddresses, out errorLog, /*pushToServer:*/true);
                    }
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.OperationHistoryInstruction:
                    var operationHistoryInstruction = (OperationHistoryInstruction)((List<object>)e.MspEventContent).First();

                    // The filters are passed through unchanged, and the result object is
                    // serialized as is, not wrapped in a list as the per-host responses are.
                    OperationHistoryResults archivedJobResults = providerFactory.ArchivedJobProvider2.Get(operationHistoryInstruction.Filters);
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(archivedJobResults);
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.ErrorHistoryInstruction:
                    // The error history instruction is read through the same
                    // OperationHistoryInstruction type, so only its Filters property is used.
                    var errorHistoryInstruction = (OperationHistoryInstruction)((List<object>)e.MspEventContent).First();

                    ErrorHistoryResult errorResults = providerFactory.ErrorRepositoryProvider2.Get(errorHistoryInstruction.Filters);
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(errorResults);
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.AbortJobInstruction:
                    var abortJobInstruction = (AbortJobInstruction)((List<object>)e.MspEventContent).First();
                    AgentServiceReturn response = AbortJob(string.Empty, abortJobInstruction.JobId);
                    // The payload is a bare JSON true or false for the abort outcome. The response
                    // result is Ok either way, and any return message travels separately in
                    // ResponseError.
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(response.ReturnResult == AgentServiceReturnResult.Success);
                    if (response.ReturnMessage != null)
                    {
                        e.InstructionResponse.ResponseError = ErrorNotificationMapper.Map(response.ReturnMessage, logProvider);
                    }
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.PushUpdateInstruction:
                    var pushUpdateInstruction = (PushUpdateInstruction)((List<object>)e.MspEventContent).First();
                    // The outcome is reported as a JSON boolean only. Unlike the abort branch, the
                    // return message from the upgrade call is not copied into the response.
                    AgentServiceReturn serviceReturn = UpgradeAgent(string.Empty, pushUpdateInstruction.Version, pushUpdateInstruction.Checksum, pushUpdateInstruction.CertificateThumbprint);
                    e.InstructionResponse.Payload = JsonConvert.SerializeObject(serviceReturn.ReturnResult == AgentServiceReturnResult.Success);
                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
                case MspEventType.NotificationServiceOverrideInstruction:
                    var serviceOverrideInstruction =
                        (NotificationServiceOverrideInstruction)((List<object>)e.MspEventContent).First();

                    // Both settings are read first because the update and create calls below take
                    // the virtual manager setting together with the backup server one.
                    NotificationSetting serverNotificationSetting;
                    NotificationSetting vmMangerNotificationsSetting;

                    //try and get any server notification settings
                    ConfigGetNotificationSettings(string.Empty, (int)NotificationType.BackupServer,
                        out serverNotificationSetting);

                    ConfigGetNotificationSettings(string.Empty, (int)NotificationType.VirtualManager,
                        out vmMangerNotificationsSetting);


                    // An existing backup server setting is updated in place with the new flag.
                    // With no existing setting, one is created only when Override is true, so
                    // Override false with nothing stored leaves nothing stored.
                    if (serverNotificationSetting != null)
                    {
                        serverNotificationSetting.AllowFromMsp = serviceOverrideInstruction.Override;
                        bool setChanged;

                        ConfigUpdateNotificationSetting(string.Empty, serverNotificationSetting, vmMangerNotificationsSetting, out setChanged);   
                    }
                    else if (serviceOverrideInstruction.Override)
                    {
                        serverNotificationSetting = new NotificationSetting
                        {
                            NotificationType = NotificationType.BackupServer,
                            AllowFromMsp = serviceOverrideInstruction.Override
                        };

                        string stakeHolderId, settingsStakeHolderId;

                        // The stakeholder IDs returned by the create call are not used further
                        // here.
                        ConfigCreateNotificationSetting(string.Empty, serverNotificationSetting,
                            vmMangerNotificationsSetting, out stakeHolderId, out settingsStakeHolderId);
                    }

                    e.InstructionResponse.ResponseResult = ResponseResult.Ok;
                    break;
            }
        }

        /// <summary>
        /// Turns a base64 cipher into credentials. It decodes the text, decrypts it with the key
        /// object that PkcManager.LoadAndUnprotect loads from the MSP PKI path, reads the bytes as
        /// UTF-8 and parses them as camel-cased JSON. The key object is disposed right after
        /// decrypting. Any failure, including bad base64, is traced and rethrown unchanged to the
        /// caller.
        /// </summary>
        private MspHostCredentials DecryptHostCredentials(string cipher)
        {
            try
            {
                string unencryptedObject;
                using (var msp = PkcManager.LoadAndUnprotect(providerFactory.ProfileFolderProvider.MspPkiPath))
                {
                    byte[] hostCredentialsBytes = Convert.FromBase64String(cipher);
                    unencryptedObject = Encoding.UTF8.GetString((msp.Decrypt(hostCredentialsBytes, false)));
                }
                return JsonConvert.DeserializeObject<MspHostCredentials>(unencryptedObject, new JsonSerializerSettings
                {
                    ContractResolver =
                        new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to decrypt host credential cipher.", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the current MSP status for a caller with a valid session. mspStatus is set to null
        /// first, so it stays null after an invalid token or an exception. An invalid token and an
        /// unexpected error return different result codes, and the error case keeps the original
        /// exception as the inner exception.
        /// </summary>
        public AgentServiceReturn MspGetStatus(string sessionToken, out MspStatus mspStatus)
        {
            mspStatus = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidSessionToken, new Exception("ALTERR_AGENTSERVICE_456"));
                }

                // The status object comes straight from the provider; it is only assigned after
                // the session token has passed verification.
                mspStatus = providerFactory.MspProvider.GetStatus();

                return Response.Map(AgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_457", ex));
            }
        }
    }
}
