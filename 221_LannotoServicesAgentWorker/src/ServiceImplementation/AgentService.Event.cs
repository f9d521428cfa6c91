/*
 * Handles instructions pushed over the MSP connection. MspEvent branches on the event type, casts
 * the first item of MspEventContent to the instruction type that branch expects, runs the matching
 * AgentService operation, and writes the outcome back into e.InstructionResponse. Most branches
 * set ResponseResult, and many also set a Newtonsoft-serialized Payload and, when the returned
 * ServiceReturn is not OK, a ResponseError built from its ReturnMessage. The host-oriented
 * branches (license assign and unassign, connection test, agent upgrade) loop over host ids and
 * record one result per id, so one bad host does not stop the rest. The handler does its work
 * through the other AgentService methods it calls and the providerFactory, mspProvider,
 * activityStateDatabase and logProvider fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Installers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.MspClient.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using JSON = Newtonsoft.Json.JsonConvert;
using ErrorMessageOperationType = Lannoto.Contracts.Data.Messages.ErrorMessageOperationType;
using ErrorMessageSeverity = Lannoto.Contracts.Data.Messages.ErrorMessageSeverity;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Event handler whose caller reads e.InstructionResponse after it returns. Outside the
        /// explicit try blocks, an empty MspEventContent makes First() throw and content of the
        /// wrong type makes the cast throw, and both exceptions leave this handler. Event types
        /// with no case fall through to default and leave InstructionResponse as it was.
        /// </summary>
        private void MspEvent(object sender, MspEventArgs e)
        {
            switch (e.MspEventType)
            {
                case MspEventType.ReceivedJobGroup:
                    foreach (object content in e.MspEventContent.ToList()) //Switching to List<object> so the old object is not modified during execution. 
                    {
                        // Items that are not a JobGroup are traced and skipped without failing the
                        // instruction, so a mixed list still has its JobGroup items processed.
                        if (!(content is JobGroup))
                        {
                            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"The Job Instruction is not of type JobGroup - Ignoring instruction");
                            continue;
                        }

                        JobGroup JobGroup = (JobGroup)content;
                        try
                        {
                            // Each group's JobList goes through AddJobList on its own. A non-OK
                            // result is only traced, and an exception is caught below, so the loop
                            // continues with the next group either way.
                            ServiceReturn ret = AddJobList(JobGroup.JobList);

                            if (ret.ReturnResult != ServiceReturnResult.OK)
                            {
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"The job instruction call to the agent was not successful. ReturnResult: {ret.ReturnResult}");

                            }
                        }
                        catch (Exception ex)
                        {
                            // The group id is logged with the exception so a failed group can be
                            // traced back to the instruction that carried it.
                            logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"The JobGroupID {JobGroup.ID} could not be processed", ex);
                        }
                    }
                    // Success is set after the loop no matter how the individual groups fared, so
                    // per-group failures show up only in the trace log, not in the response.
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.InfrastructureUpdate:
                    // The first content item is unboxed as a bool, and the cast throws if it is
                    // anything else. When it is true, the portal infrastructure is reset before
                    // the send below, so that send starts from the reset state.
                    if ((bool)e.MspEventContent.First())
                    {
                        providerFactory.MspProvider.PortalResetInfrastructure();
                    }
                    // The send result is only traced when it is false. The response is still
                    // marked Success, so the sender does not learn that the infrastructure failed
                    // to go out.
                    if (!providerFactory.MspProvider.PortalSendInfrastructure(false))
                    {
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Infrastructure could not be sent");
                    }

                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.AssignLicenseKey:
                    {
                        AssignLicenseKeyInstruction assignLicenseKeyInstruction = (AssignLicenseKeyInstruction)e.MspEventContent.First();
                        // Per-host outcomes are collected in AssignmentResults keyed by host id
                        // and sent back together in one payload.
                        AssignLicenseKeyResponse assignLicenseKeyResponse = new AssignLicenseKeyResponse();
                        foreach (var hostId in assignLicenseKeyInstruction.HostIds)
                        {
                            // The result starts as Unknown. Each path below overwrites it, either
                            // with a mapped reason or with Error from the catch.
                            AssignLicenseKeyResult assignLicenseKeyResult = AssignLicenseKeyResult.Unknown;
                            try
                            {
                                HostBase host = null;
                                // A config unit of work is opened for each host and disposed right
                                // after the lookup, so it is not held open during the license
                                // assignment that follows.
                                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                                {
                                    host = configUow.Hosts.GetBase(hostId, false);
                                }
                                if (host == null)
                                {
                                    assignLicenseKeyResult = AssignLicenseKeyResult.HostDoesNotExist;
                                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to find Host with HostId: {hostId}");
                                }
                                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
                                // Success needs both an OK ServiceReturn and a reason that is
                                // still None after the call. The initial None is overwritten
                                // because the argument is passed as out.
                                if (AssignLicenseKeyToHost(host, assignLicenseKeyInstruction.SignedLicenseKey, out cannotUseLicenseKeyReason).ReturnResult == ServiceReturnResult.OK && cannotUseLicenseKeyReason == CannotUseLicenseKeyReason.None)
                                {
                                    assignLicenseKeyResult = AssignLicenseKeyResult.AssignedSuccessfully;
                                }
                                else
                                {
                                    // The license reason is translated into the response enum. For
                                    // example, a SignatureExpired reason gives Expired, and a
                                    // non-OK return with reason None gives Error. A reason with no
                                    // case throws ArgumentOutOfRangeException, which the catch
                                    // below turns into Error.
                                    switch (cannotUseLicenseKeyReason)
                                    {
                                        case CannotUseLicenseKeyReason.NullOrWhitespace:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.NullOrWhitespace;
                                            break;
                                        case CannotUseLicenseKeyReason.InvalidKeyFormat:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.InvalidKey;
                                            break;
                                        case CannotUseLicenseKeyReason.SignatureInvalid:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.InvalidSignature;
                                            break;
                                        case CannotUseLicenseKeyReason.SignatureExpired:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.Expired;
                                            break;
                                        case CannotUseLicenseKeyReason.SignatureVerifierExpired:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.VerifierExpired;
                                            break;
                                        case CannotUseLicenseKeyReason.SignedByEvalSigner:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.VerifierIsEvaluation;
                                            break;
                                        case CannotUseLicenseKeyReason.LicenseObjectNotAvailable:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.LicenseNotAvailable;
                                            break;
                                        case CannotUseLicenseKeyReason.None:
                                            assignLicenseKeyResult = AssignLicenseKeyResult.Error;
                                            break;
                                        default:
                                            throw new ArgumentOutOfRangeException();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception on this host, including one from the reason
                                // mapping, records Error for this host id, and the loop moves on
                                // to the next id.
                                assignLicenseKeyResult = AssignLicenseKeyResult.Error;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to assign license key for Host Id: {hostId}", ex);
                            }
                            finally
                            {
                                // The finally block runs for every host id, whether the attempt
                                // succeeded, failed or threw, so every id gets an entry. If the
                                // instruction lists the same id twice, only the first result is
                                // kept.
                                if (!assignLicenseKeyResponse.AssignmentResults.ContainsKey(hostId))
                                {
                                    assignLicenseKeyResponse.AssignmentResults.Add(hostId, assignLicenseKeyResult);
                                }
                            }
                        }
                        // The single response object is wrapped in a one-element list, so the
                        // payload is a JSON array. ResponseResult is Success because the
                        // instruction was handled, and the outcome for each host is carried in the
                        // payload.
                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<AssignLicenseKeyResponse> { assignLicenseKeyResponse });
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                        break;
                    }
                case MspEventType.UnassignLicenseKey:
                    {
                        UnassignLicenseKeyInstruction unassignLicenseKeyInstruction = (UnassignLicenseKeyInstruction)e.MspEventContent.First();
                        UnassignLicenseKeyResponse unassignLicenseKeyResponse = new UnassignLicenseKeyResponse();
                        foreach (var hostId in unassignLicenseKeyInstruction.HostIds)
                        {
                            // Each host ends as UnassignedSuccessfully when
                            // UnassignLicenseKeyFromHost returns OK, and as OtherError for a
                            // non-OK return or an exception.
                            UnassignLicenseKeyResult unassignLicenseKeyResult = UnassignLicenseKeyResult.Unknown;
                            try
                            {
                                HostBase host = null;
                                // As in the assign branch, the unit of work is scoped to the
                                // lookup alone and disposed before the license work.
                                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                                {
                                    host = configUow.Hosts.GetBase(hostId, false);
                                }
                                if (host == null)
                                {
                                    unassignLicenseKeyResult = UnassignLicenseKeyResult.Unknown;
                                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to find Host with HostId: {hostId}");
                                }

                                unassignLicenseKeyResult = UnassignLicenseKeyFromHost(host).ReturnResult == ServiceReturnResult.OK ? UnassignLicenseKeyResult.UnassignedSuccessfully : UnassignLicenseKeyResult.OtherError;
                            }
                            catch (Exception ex)
                            {
                                unassignLicenseKeyResult = UnassignLicenseKeyResult.OtherError;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to unassign license key for host id: {hostId}", ex);
                            }
                            finally
                            {
                                // As in the assign branch, every host id gets exactly one entry,
                                // and a repeated id keeps its first result.
                                if (!unassignLicenseKeyResponse.Results.ContainsKey(hostId))
                                {
                                    unassignLicenseKeyResponse.Results.Add(hostId, unassignLicenseKeyResult);
                                }
                            }
                        }
                        // This runs once, after all hosts have been processed and whatever their
                        // individual results, so subscription licensing is re-evaluated a single
                        // time per instruction.
                        HandleSubscriptionLicense(true);
                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<UnassignLicenseKeyResponse> { unassignLicenseKeyResponse });
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                        break;
                    }
                case MspEventType.TestHostConnection:
                    {
                        TestHostConnectionResponse testHostConnectionResponse = new TestHostConnectionResponse();
                        TestHostConnectionInstruction testHostConnectionInstruction = (TestHostConnectionInstruction)e.MspEventContent.First();
                        // The credentials are decrypted once from the instruction's cipher and
                        // reused for every host. This call sits outside the per-host try, so a
                        // decryption exception leaves the handler before any result is recorded.
                        MspHostCredentials mspHostCredentials = DecryptHostCredentials(testHostConnectionInstruction.Cipher);

                        foreach (var hostId in testHostConnectionInstruction.HostIds)
                        {
                            // A fresh response is created for each host, so a host that fails
                            // early cannot carry the previous host's machine name or version into
                            // its brief.
                            HostConnectionResponse hostConnectionResponse = new HostConnectionResponse();
                            try
                            {
                                HostBase host = null;
                                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                                {
                                    host = configUow.Hosts.GetBase(hostId, false);
                                }
                                if (host == null)
                                {
                                    hostConnectionResponse.FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason.Unknown;
                                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Unable to find Host with HostId: {hostId}");
                                    // A continue inside the try still runs the finally block, so a
                                    // missing host is reported with the Unknown reason and an
                                    // empty machine name and version.
                                    continue;
                                }

                                // The out argument replaces the per-host response with the one
                                // produced by the connection test. That response's reason, name
                                // and version are then copied in the finally block.
                                TestConnectionToMachine(host.HostAddress, mspHostCredentials.Username, mspHostCredentials.Password, mspHostCredentials.Domain, out hostConnectionResponse);
                            }
                            catch (Exception ex)
                            {
                                hostConnectionResponse.FailedHostConnectionReason = Lannoto.Contracts.Data.HostManagement.FailedHostConnectionReason.Unknown;
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to test host connection for Host Id: {hostId}", ex);
                            }
                            finally
                            {
                                if (!testHostConnectionResponse.Results.ContainsKey(hostId))
                                {
                                    // Only the failure reason (cast to int), the machine name and
                                    // the version are sent back for each host.
                                    testHostConnectionResponse.Results.Add(hostId, new HostConnectionResponseBrief
                                    {
                                        FailedHostConnectionReason = (int)hostConnectionResponse.FailedHostConnectionReason,
                                        MachineName = hostConnectionResponse.MachineName,
                                        Version = hostConnectionResponse.Version
                                    });
                                }
                            }
                        }
                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<TestHostConnectionResponse> { testHostConnectionResponse });
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                        break;
                    }
                case MspEventType.HostAgentUpgrade:
                    {
                        HostAgentUpgradeResponse hostAgentUpgradeResponse = new HostAgentUpgradeResponse();
                        HostAgentUpgradeInstruction hostAgentUpgradeInstruction = (HostAgentUpgradeInstruction)e.MspEventContent.First();
                        var mspHostCredentials = DecryptHostCredentials(hostAgentUpgradeInstruction.Cipher);
                        // This collects credential records for the hosts whose InstallBackupAgent
                        // call returned, including cancelled ones, and they are saved together
                        // after the loop.
                        List<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei> currentHostDeis = new List<Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei>();
                        foreach (var hostId in hostAgentUpgradeInstruction.HostIds)
                        {
                            // Each brief starts as Successful and is downgraded below to Cancelled
                            // or Failed.
                            HostAgentUpgradeBrief hostAgentBrief = new HostAgentUpgradeBrief
                            {
                                Status = HostAgentUpgradeStatus.Successful
                            };
                            try
                            {
                                HostBase host = null;
                                using (IConfigUow configUow = providerFactory.Config.GetConfigUow(true))
                                {
                                    host = configUow.Hosts.GetBase(hostId, false);
                                }
                                if (host == null)
                                {
                                    // A missing host is turned into an exception, so the catch
                                    // marks it Failed with a mapped error like any other failure.
                                    throw new Exception("ALTERR_STUB_SA"); //no longer a valid host
                                }
                                bool operationCancelled = false;
                                OperationCancelledReason operationCancelledReason = OperationCancelledReason.NoVirtualMachine;
                                // Both operationCancelled and operationCancelledReason are out
                                // arguments, so their initial values are always overwritten. The
                                // tag string joins the id of the instruction being answered and
                                // the host id, so for instruction 42 and host 7 it is "42|7".
                                InstallBackupAgent(host.HostAddress, mspHostCredentials.Domain, mspHostCredentials.Username, mspHostCredentials.Password, out operationCancelled, $"{e.InstructionResponse.RespondToInstructionId}|{host.ID}", host.ID, out operationCancelledReason);
                                // A cancellation is not treated as a failure: the brief carries
                                // the reason as an int, and the host's credentials are still added
                                // to currentHostDeis below.
                                if (operationCancelled)
                                {
                                    hostAgentBrief.Status = HostAgentUpgradeStatus.Cancelled;
                                    hostAgentBrief.CancelledReason = (int)operationCancelledReason;
                                }

                                // The record stores the decrypted credentials and a fixed HyperV
                                // host type. It is added only when InstallBackupAgent returned
                                // without throwing.
                                currentHostDeis.Add(new Lannoto.Contracts.Data.Config.DatabaseMappings.HostDei
                                {
                                    Id = host.ID,
                                    Domain = mspHostCredentials.Domain,
                                    HostAddress = host.HostAddress,
                                    Username = mspHostCredentials.Username,
                                    Password = mspHostCredentials.Password,
                                    HostType = Vmb.SharedContracts.Data.Config.HostType.HyperV
                                });
                            }
                            catch (Exception ex)
                            {
                                hostAgentBrief.Status = HostAgentUpgradeStatus.Failed;
                                // The exception is first built into an error message stamped with
                                // the local time, then mapped into the CMC notification shape with
                                // the product name, so the sender receives a structured error for
                                // this host.
                                hostAgentBrief.Error = CmcErrorNotificationMapper.Map(Lannoto.Base.Errors.ErrorMessageHandler.BuildFromException(DateTime.Now, ex, "", ErrorMessageOperationType.Unknown, ErrorMessageSeverity.Error, false), Providers.MspClient.Helpers.Utilities.ProductName);
                                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to start host agent upgrade for Host Id: {hostId}", ex);
                            }
                            finally
                            {
                                // As in the other host loops, each host id gets one brief, and a
                                // duplicate id keeps its first.
                                if (!hostAgentUpgradeResponse.Results.ContainsKey(hostId))
                                {
                                    hostAgentUpgradeResponse.Results.Add(hostId, hostAgentBrief);
                                }
                            }
                        }
                        // This is called once per instruction, even when no host succeeded and the
                        // list is empty. The second argument is passed as null.
                        providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(currentHostDeis, null);
                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<HostAgentUpgradeResponse> { hostAgentUpgradeResponse });
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                        break;
                    }
                case MspEventType.ActiveModeUpdate:
                    {
                        ActiveModeUpdateInstruction activeModeUpdateInstruction = (ActiveModeUpdateInstruction)e.MspEventContent.First();
                        // The active flag is passed straight through. This branch returns no
                        // payload, and the response is always Success.
                        SetMspActiveMode(activeModeUpdateInstruction.Active);
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    break;
                case MspEventType.Rediscover:
                    // Only the keys of the Hosts collection are used, as the list of host names to
                    // rediscover. The discarded out value is not needed for the response.
                    List<string> hostsToDiscover = ((RediscoverInstruction)e.MspEventContent.First()).Hosts.Select(x => x.Key).ToList();
                    DiscoverAndInsertVirtualMachines(hostsToDiscover, out _, true, false);
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.OperationHistory:
                    OperationHistoryInstruction archivedOperationHistoryInstruction = (OperationHistoryInstruction)e.MspEventContent.First();
                    // The filters are converted to the archive's filter type. The out totalCount
                    // is passed into the result mapping together with the page of jobs, so the
                    // sender can page through the history.
                    List<ArchivedJob> archivedJobs = providerFactory.ArchivedJobProvider.Get(archivedOperationHistoryInstruction.Filters.ToOperationHistoryFilter(), out int totalCount);
                    e.InstructionResponse.Payload = JSON.SerializeObject(archivedJobs.ToOperationHistoryResult(totalCount));
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.ErrorHistory:
                    OperationHistoryInstruction errorOperationHistoryInstruction = (OperationHistoryInstruction)e.MspEventContent.First();
                    // The error history reuses the OperationHistoryInstruction type, but its
                    // filters are passed to the error repository unconverted.
                    ErrorHistoryResult errorHistoryResult = providerFactory.ErrorRepositoryProvider.Get(errorOperationHistoryInstruction.Filters);
                    e.InstructionResponse.Payload = JSON.SerializeObject(errorHistoryResult);
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.AbortJob:
                    AbortJobInstruction abortJobInstruction = (AbortJobInstruction)e.MspEventContent.First();
                    ServiceReturn abortResult = AbortJob(abortJobInstruction.JobId);
                    // The payload is only a true or false for whether the abort returned OK.
                    // ResponseError is set whenever a ReturnMessage exists, even on OK, and
                    // ResponseResult is always Success, so the sender must read the payload to
                    // know whether the abort worked.
                    e.InstructionResponse.Payload = JSON.SerializeObject(abortResult.ReturnResult == ServiceReturnResult.OK);
                    if (abortResult.ReturnMessage != null)
                    {
                        e.InstructionResponse.ResponseError = CmcErrorNotificationMapper.Map(abortResult.ReturnMessage, Providers.MspClient.Helpers.Utilities.ProductName);
                    }
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.PushUpdate:
                    PushUpdateInstruction pushUpdateInstruction = (PushUpdateInstruction)e.MspEventContent.First();
                    // The version, checksum and certificate thumbprint from the instruction are
                    // forwarded as given. As with AbortJob, the payload bool carries the outcome
                    // and ResponseResult stays Success.
                    ServiceReturn upgradeVersionResult = UpgradeAgent(pushUpdateInstruction.Version, pushUpdateInstruction.Checksum, pushUpdateInstruction.CertificateThumbprint);
                    e.InstructionResponse.Payload = JSON.SerializeObject(upgradeVersionResult.ReturnResult == ServiceReturnResult.OK);
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                case MspEventType.UpdateTheSoftwareUpdater:
                    PushUpdateInstruction pushUpdateInstructionForUpgrade = (PushUpdateInstruction)e.MspEventContent.First();
                    // This follows the same pattern as PushUpdate, but it upgrades the upgrader
                    // component instead of the agent.
                    ServiceReturn upgradeUpgraderResult = UpgradeAgentUpgrader(pushUpdateInstructionForUpgrade.Version, pushUpdateInstructionForUpgrade.Checksum, pushUpdateInstructionForUpgrade.CertificateThumbprint);
                    e.InstructionResponse.Payload = JSON.SerializeObject(upgradeUpgraderResult.ReturnResult == ServiceReturnResult.OK);
                    e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    break;
                // Three event types share this branch, and each of them re-downloads and applies
                // the backup settings.
                case MspEventType.BackupSettings:
                case MspEventType.TriggerBackupPoliciesAndEnabledState:
                case MspEventType.TriggerBackupLocationPools:
                    try
                    {
                        List<ProgressContainer> progressContainers;
                        // The current progress containers are read from the activity-state
                        // database. Both the shell and the unit of work are disposed before the
                        // download starts, so the database is not held open during it.
                        using (Shell<IContext<IActivityStateUow>> shell = activityStateDatabase.DbContext)
                        {
                            using (IActivityStateUow activityState = shell.Object.CreateUnitOfWork(false))
                            {
                                progressContainers = activityState.ActivityState.Get();
                            }
                        }
                        // The progress containers are handed to the settings download so it can
                        // take the work currently in progress into account.
                        providerFactory.MspConfigurationProvider.DownloadAndApplyBackupSettings(progressContainers);
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    catch (Exception ex)
                    {
                        // Unlike the branches above, an exception here is reported as Failed
                        // rather than only traced.
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                        e.InstructionResponse.ResponseResult = ResponseResult.Failed;
                    }
                    break;
                #region BLP

                case MspEventType.UpsertBackupLocationPool:
                    {
                        var instruction = (BackupLocationPoolInstruction)e.MspEventContent.First();
                        // The payload is set before the result is checked, so a failed upsert
                        // still sends whatever blpr holds. The non-OK pattern (ResponseError from
                        // ReturnMessage, ResponseResult Failed) repeats in the branches that
                        // follow.
                        var ret = UpsertBackupLocationPool(instruction, out BackupLocationPoolResponse blpr);
                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<BackupLocationPoolResponse>() { blpr });
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.BackupLocationPools_AppendOrUpdateAgentBackupLocationPoolFromMsp:
                    {
                        var instruction = (BackupSettingsInstruction)e.MspEventContent.First();
                        // As with the pool upsert, the serialized response brief is sent even when
                        // the call did not return OK.
                        var ret = BackupSettings(instruction, out BackupSettingsResponseBrief s);

                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }

                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<BackupSettingsResponseBrief>() { s });
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.BackupLocationPools_OffsiteUnmanagedBackupLocationServerPortInformationFromMsp:
                    {
                        var instruction = (VmOffsiteCopyLocationsWithStatusInstruction)e.MspEventContent.First();
                        // The list is serialized as returned, even on failure. A null list is
                        // written by Newtonsoft as JSON null.
                        var ret = VmOffsiteCopyLocationsWithStatus(instruction, out List<VmOffsiteCopyLocationsWithStatusResponseBrief> list);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }

                        e.InstructionResponse.Payload = JSON.SerializeObject(list);
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.BackupLocationPools_OffsiteUnmanagedBackupLocationServerNewPassword:
                    {
                        bool requireTypeLock = false;
                        var instruction = (SetMasterEncryptionKeyInstruction)e.MspEventContent.First();
                        // The key is decrypted before it is set. On failure the branch breaks
                        // early, so no payload is written. On success the payload is the
                        // requireTypeLock bool returned by SetMasterkey.
                        var ret = SetMasterkey(DecryptMasterEncryptionKey(instruction.Key), out requireTypeLock);

                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                            e.InstructionResponse.ResponseResult = ResponseResult.Failed;
                            break;
                        }

                        e.InstructionResponse.Payload = JSON.SerializeObject(requireTypeLock);
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    break;
                case MspEventType.DeleteBackupLocationPool:
                    {
                        var instruction = (DeleteBackupLocationPoolInstruction)e.MspEventContent.First();
                        // This is a status-only response: no payload is set, only the result and,
                        // on failure, the error.
                        var ret = RemoveBackupLocation(instruction.PoolId);

                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.SetDefaultBackupLocationPool:
                    {
                        var instruction = (SetDefaultBackupLocationPoolInstruction)e.MspEventContent.First();
                        // The pool's IsPrimary and IsDefault flags are passed along with its id.
                        // Only after an OK toggle of a non-primary pool is SyncRetentionPolicies
                        // called, with null.
                        var ret = ToggleDefaultBackupLocationPool(instruction.BackupLocationPool.Id, instruction.BackupLocationPool.IsPrimary, instruction.BackupLocationPool.IsDefault);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        else if (!instruction.BackupLocationPool.IsPrimary)
                        {
                            SyncRetentionPolicies(null);
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.SetBackupLocationSubscribers:
                    {
                        var instruction = (SetBackupLocationSubscribersInstruction)e.MspEventContent.First();
                        var ret = SetBackupLocationSubscribers(instruction);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        else if (instruction.Subscribers != null)
                        {
                            // The retention sync runs only after an OK result and when a
                            // subscriber list was sent. It receives the VirtualMachineDbId of each
                            // subscriber.
                            SyncRetentionPolicies(instruction.Subscribers.Select(x => x.VirtualMachineDbId).ToList());
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.SetBackupLocationPoolsBackupPriority:
                    {
                        var instruction = (SetBackupLocationPoolsBackupPriorityInstruction)e.MspEventContent.First();
                        // Each contract entry is mapped to the config
                        // BackupLocationPoolBackupPriority type. Select is deferred, so the
                        // mapping runs when the callee enumerates the sequence, while a null
                        // source list makes Select throw immediately.
                        var ret = ConfigBackupLocationPoolsBackupPriorities(instruction.BackupLocationPoolsBackupPriority.Select(x => new Lannoto.Contracts.Data.Config.BackupLocationPoolBackupPriority
                        {
                            BackupLocationPoolId = x.BackupLocationPoolId,
                            BackupPriority = x.BackupPriority
                        }), instruction.BackupLocationPoolsArePrimary);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.SetMultipleOffsiteBackupLocationPoolsEnabledState:
                    {
                        var instruction = (SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction)e.MspEventContent.First();
                        // This is status only: the enabled-state list is passed through, and a
                        // failure returns just the mapped error.
                        var ret = ConfigSetMultipleOffsiteCopiesEnabled(instruction.MultipleOffsiteBackupLocationPoolsEnabled);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;

                #endregion BLP

                case MspEventType.NotificationServiceOverride:
                    {
                        var instruction = (NotificationServiceOverrideInstruction)e.MspEventContent.First();

                        NotificationSetting notificationSettingMsp = null;
                        NotificationSetting notificationSettingDef = null;

                        // Both the MSP and the default notification settings are read. The default
                        // one is passed to the update or create call as the second setting.
                        ConfigGetNotificationSettings((int)NotificationType.Msp, out notificationSettingMsp);
                        ConfigGetNotificationSettings((int)NotificationType.Default, out notificationSettingDef);

                        // When an MSP setting already exists, AllowFromMsp is overwritten with the
                        // instruction's Override, so both true and false are applied.
                        if (notificationSettingMsp != null)
                        {
                            notificationSettingMsp.AllowFromMsp = instruction.Override;
                            bool operationCancelled;
                            ConfigUpdateNotificationSetting(notificationSettingMsp, notificationSettingDef, out operationCancelled);
                        }
                        else
                        {
                            // When no MSP setting exists, one is created only for a true Override,
                            // because with no setting there is nothing to switch off. The out
                            // values from the update and create calls are not inspected, and the
                            // response is always Success.
                            if (instruction.Override)
                            {
                                notificationSettingMsp = new NotificationSetting { NotificationType = NotificationType.Msp, AllowFromMsp = instruction.Override };
                                string err, ty;
                                ConfigCreateNotificationSetting(notificationSettingMsp, notificationSettingDef, out err, out ty);
                            }
                        }

                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    break;
                case MspEventType.ConfiguredRestorableData:
                    {
                        var instruction = (ConfiguredRestorableDataInstruction)e.MspEventContent.First();

                        // The payload is written before the result check, so a failed call still
                        // returns the serialized rdr.
                        var ret = ConfiguredRestorableData(instruction.VirtualMachines, out RestorableDataResponse rdr);

                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<RestorableDataResponse>() { rdr });

                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.UnconfiguredRestorableData:
                    {
                        var instruction = (UnconfiguredRestorableDataInstruction)e.MspEventContent.First();

                        // Unlike the configured case, the payload is written only on success, and
                        // a failure returns just the mapped error.
                        var ret = UnconfiguredRestorableData(instruction.BackupLocation, out RestorableDataResponse rdr);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        else
                        {
                            e.InstructionResponse.Payload = JSON.SerializeObject(new List<RestorableDataResponse>() { rdr });
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;

                case MspEventType.PagedConfiguredRestorableData:
                    {
                        var instruction = (PagedConfiguredRestorableDataInstruction)e.MspEventContent.First();

                        // This mirrors ConfiguredRestorableData: the paged result is serialized
                        // even when the call fails.
                        var ret = ConfiguredPagedRestorableData(instruction, out PagedRestorableDataResponse rdr);

                        e.InstructionResponse.Payload = JSON.SerializeObject(new List<PagedRestorableDataResponse>() { rdr });

                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.PagedUnconfiguredRestorableData:
                    {
                        var instruction = (PagedUnconfiguredRestorableDataInstruction)e.MspEventContent.First();

                        // This mirrors UnconfiguredRestorableData: the paged payload is written
                        // only on success.
                        var ret = UnConfiguredPagedRestorableData(instruction, out PagedRestorableDataResponse rdr);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        else
                        {
                            e.InstructionResponse.Payload = JSON.SerializeObject(new List<PagedRestorableDataResponse>() { rdr });
                        }

                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;


                case MspEventType.SaveForwardPassword:
                    {
                        var instruction = (ForwardPasswordInstruction)e.MspEventContent.First();
                        // This is status only, with the whole instruction passed through to
                        // SaveForwardPassword.
                        var ret = SaveForwardPassword(instruction);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.UpdateOffsiteServerIpAndPorts:
                    {
                        var instruction = (UpdateOffsiteServerIpAndPortsInstruction)e.MspEventContent.First();
                        // This is status only, with the whole instruction passed through to
                        // UpdateOffsiteServerIpAndPorts.
                        var ret = UpdateOffsiteServerIpAndPorts(instruction);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;
                case MspEventType.RefreshCmcManagedInfo:
                    {
                        // The rule state for this API call identifier is reset before the refresh
                        // is started. The refresh call's result is not checked before Success is
                        // reported.
                        providerFactory.CmcRuleProvider.ResetCanRun(ApiCallIdentifier.RefreshAccountsDetailsManagedByCmc);
                        mspProvider.SafeRefreshAccountsDetailsManagedByCmcAsync();
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    break;
                case MspEventType.SendStorageReports:
                    {
                        // The statistics are sent with the true argument, and the call's result is
                        // not checked before Success is set.
                        mspProvider.SendStorageStatistics(true);
                        e.InstructionResponse.ResponseResult = ResponseResult.Success;
                    }
                    break;

                case MspEventType.SwitchUnmanagedOffsiteServerBackupLocationToManaged:
                    {
                        var instruction = (SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction)e.MspEventContent.First();
                        // This is status only: the instruction's backup location is switched to
                        // managed, and only the result and any mapped error are returned.
                        var ret = SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction(instruction.BackupLocation);
                        if (ret.ReturnResult != ServiceReturnResult.OK)
                        {
                            e.InstructionResponse.ResponseError = ret.ReturnMessage.ToErrorNotificationBrief();
                        }
                        e.InstructionResponse.ResponseResult = ret.ReturnResult == ServiceReturnResult.OK ? ResponseResult.Success : ResponseResult.Failed;
                    }
                    break;

                // Unlisted event types are ignored, and InstructionResponse is left unchanged.
                default:
                    break;
            }
        }
    }
}
