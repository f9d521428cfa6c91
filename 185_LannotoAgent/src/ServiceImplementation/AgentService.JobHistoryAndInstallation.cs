/*
 * Exposes job-history queries and remote agent installation as session-checked operations of the
 * agent service. Each public method resets its out parameters, verifies the session token, hands
 * the work to a provider (ArchivedJobProvider, the sub-agent installer or a VMware guest helper),
 * and turns any exception into an AgentServiceReturn that carries an error code. Job history
 * follows a query-token lifecycle: a token from GetJobHistory is checked, paged with GetNext or
 * GetNew, and finally ended. Installs start provider work that finishes later; the private
 * handlers with event-handler signatures report progress and completion to the MSP portal and the
 * management console callback queue, and refresh host or VM state in the config database. The
 * activeGuestAgentHelpers dictionary is shared state: InstallGuestAgent registers one helper per
 * GUID under a lock, and the failure path or VmwareGuestHelperCompleted removes and disposes it
 * under the same lock.
 */
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Errors;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using Host = Lannoto.Contracts.Data.Config.Host;
using VirtualMachine = Lannoto.Contracts.Data.Config.VirtualMachine;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : Interface.IAgentService
    {
        #region Job History functionality

        /// <summary>
        ///  Checks whether the supplied job history query token is still valid.
        /// </summary>
        /// <param name="sessionToken">The session token retrieved with the connect operation.</param>
        /// <param name="queryToken">The query token retrieved from a previous, successful call to GetJobHistory().</param>
        /// <param name="isValid">A flag indicating whether the query token is valid.</param>
        /// <returns>Indicates whether the call completed succesfully.</returns>
        public AgentServiceReturn IsJobHistoryQueryTokenValid(string sessionToken, string queryToken, out bool isValid)
        {
            // The out flag is set before the try so that the InvalidToken and Exception returns
            // both leave isValid false; it only becomes true when the provider says so.
            isValid = false;

            try
            {
                // A failed session check returns at once without touching the provider; the new
                // Exception only carries the error code back to the caller.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_290"));
                }

                // The token's validity comes back only through isValid, and the call still reports
                // Ok when the token is invalid, so a caller must read the flag rather than the
                // return value to learn the token state.
                isValid = ArchivedJobProvider.IsQueryTokenValid(queryToken);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                // The provider's exception is kept as the inner exception, while the outer one
                // carries this method's own code.
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_110", ex));
            }
        }

        /// <summary>
        ///  Retrieves the next batch of job history results, given a query token from a previous call.
        /// </summary>
        /// <param name="sessionToken">The session token retrieved with the connect operation.</param>
        /// <param name="queryToken">The query token retrieved from a previous, successful call to GetJobHistory().</param>
        /// <param name="archivedJobs">The next block of job history results.</param>
        /// <param name="moreJobsAvailable">A flag indicating whether there are additional entries available for the query.</param>
        /// <param name="maxItems">The maximum number of items to return for this call.</param>
        /// <returns>Indicates whether the call completed succesfully.</returns>
        public AgentServiceReturn GetNextJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs,
            out bool moreJobsAvailable, Int32 maxItems = Int32.MaxValue)
        {
            // Both out values start out empty, so a caller that gets InvalidToken or Exception
            // sees null jobs and moreJobsAvailable false.
            archivedJobs = null;
            moreJobsAvailable = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_291"));
                }

                // maxItems defaults to Int32.MaxValue, so leaving it out asks for everything the
                // provider will give in one batch; when moreJobsAvailable comes back true, the
                // caller repeats this call with the same query token to fetch the next block.
                archivedJobs = ArchivedJobProvider.GetNext(queryToken, out moreJobsAvailable, maxItems);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_111", ex));
            }
        }

        /// <summary>
        /// Get the latest backup sets and their child backup job instances (backup points).
        /// </summary>
        /// <param name="sessionToken">The session token retrieved with the connect operation.</param>
        /// <param name="archivedJobs">The latest backup sets and their child backup job instances (backup points).</param>
        /// <param name="maxItems">The maximum number of backup sets to return.</param>
        /// <returns>Indicates whether the call completed succesfully.</returns>
        public AgentServiceReturn GetJobHistorySets(string sessionToken, out List<ArchivedJob> archivedJobs,
            Int32 maxItems = Int32.MaxValue)
        {
            // archivedJobs stays null on every non-Ok return.
            archivedJobs = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_291"));
                }

                // No query token is needed here: the provider is asked directly for the latest
                // sets, and maxItems limits the number of sets returned, not the number of child
                // job instances inside them.
                archivedJobs = ArchivedJobProvider.GetSets(maxItems);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_111", ex));
            }
        }

        /// <summary>
        ///  Retrieves new job history results, if any are available, given a query token from a previous call.
        /// </summary>
        /// <param name="sessionToken">The session token retrieved with the connect operation.</param>
        /// <param name="queryToken">The query token retrieved from a previous, successful call to GetJobHistory().</param>
        /// <param name="archivedJobs">The new jobs since the last query.</param>
        /// <param name="moreJobsAvailable">A flag indicating whether there are additional entries available for the query.</param>
        /// <param name="maxItems">The maximum number of items to return for this call.</param>
        /// <returns>Indicates whether the call completed succesfully.</returns>
        public AgentServiceReturn GetNewJobHistoryEntries(string sessionToken, string queryToken, out List<ArchivedJob> archivedJobs,
            out bool moreJobsAvailable, Int32 maxItems = Int32.MaxValue)
        {
            // Same reset as in the paged call above, so a failure never hands back a stale list.
            archivedJobs = null;
            moreJobsAvailable = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_292"));
                }

                // GetNew returns entries added since the last query under this token, whereas
                // GetNext continues the existing result set; both fill moreJobsAvailable in the
                // same way.
                archivedJobs = ArchivedJobProvider.GetNew(queryToken, out moreJobsAvailable, maxItems);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_112", ex));
            }
        }

        /// <summary>
        /// Ends the job history query processing session with the supplied query token.
        /// </summary>
        /// <param name="sessionToken">The session token retrieved with the connect operation.</param>
        /// <param name="queryToken">The query token retrieved from a previous, successful call to GetJobHistory().</param>
        /// <returns>Indicates whether the call completed succesfully.</returns>
        public AgentServiceReturn EndJobHistoryQuery(string sessionToken, string queryToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_293"));
                }

                // This is the last step of the token lifecycle that starts with GetJobHistory and
                // continues through the GetNext or GetNew calls.
                ArchivedJobProvider.EndQuery(queryToken);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_113", ex));
            }
        }

        /// <summary>
        /// Looks up one archived job by its archive entry ID and returns it through archivedJob; it
        /// follows the same verify, delegate and wrap pattern, and archivedJob stays null on any
        /// non-Ok return.
        /// </summary>
        public AgentServiceReturn GetJobHistoryEntryDetails(string sessionToken, string archivedJobId, out ArchivedJob archivedJob)
        {
            archivedJob = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_294"));
                }

                archivedJob = ArchivedJobProvider.Get(archivedJobId);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_114", ex));
            }
        }

        /// <summary>
        /// Fetches the archived result of a job by its job ID, rather than by archive entry ID as
        /// GetJobHistoryEntryDetails does.
        /// </summary>
        public AgentServiceReturn GetJobResult(string sessionToken, string jobId, out ArchivedJob archivedJob)
        {
            archivedJob = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_295"));
                }

                archivedJob = ArchivedJobProvider.GetJobResult(jobId);

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_115", ex));
            }
        }

        /// <summary>
        /// Batch form of GetJobResult: the whole list of job IDs goes to the provider's list
        /// overload in one call, and the provider's list is returned unchanged.
        /// </summary>
        public AgentServiceReturn GetMultipleJobResults(string sessionToken, List<string> jobIds, out List<ArchivedJob> archivedJobs)
        {
            archivedJobs = null;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_296"));
                }

                archivedJobs = ArchivedJobProvider.GetJobResult(jobIds);
                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_116", ex));
            }
        }
        #endregion

        #region Installation
        /// <summary>
        /// This method is only used to install a remote host
        /// </summary>
        public AgentServiceReturn InstallSubAgent(string sessionToken, string node, string domain, string userName, string password,
            out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason)
        {
            // Set before the try so that the early returns report not cancelled with reason None.
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_305"));
                }

                // The provider call returns cancelled and cancelledReason through out parameters
                // as soon as it comes back; the final outcome comes later through an
                // InstallCompletedEventArgs whose CallbackToken and HostId match the values passed
                // here, as handled by SubAgentInstallCompleted.
                providerFactory.SubAgentInstallerProvider.InstallSubAgentAsync(node, domain, userName, password, callbackToken, hostId,
                    out cancelled, out cancelledReason);

                //Mark the host in progress install
                try
                {
                    // The host row is only changed when a hostId was given; with an empty one the
                    // code skips straight to the portal refresh.
                    if (!string.IsNullOrEmpty(hostId))
                    {
                        using (IConfigContext dbCtx = configProvider.DbContext)
                        {
                            using (IConfigUow uow = dbCtx.CreateUnitOfWork(false))
                            {
                                Host host = uow.Hosts.Get(hostId, false);
                                // The status is set on the loaded entity and then written through
                                // SetAccessibilityStatus; if the host is not found and Get returns
                                // null, the exception this throws is caught by the inner catch
                                // below.
                                host.HostAccessibiltyStatus = HostAccessibilityStatus.InstallInProgress;
                                uow.Hosts.SetAccessibilityStatus(host.ID, host.HostAccessibiltyStatus);
                                uow.SaveChanges();
                            }
                        }
                    }
                    // Runs after SaveChanges, so the infrastructure pushed to the portal already
                    // shows the host as InstallInProgress.
                    providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                }
                catch (Exception exHost)
                {
                    // The inner catch keeps a failed status update or portal push from turning an
                    // install that has already started into an Exception result.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to update Host to InstallInProgress", exHost);
                }
                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_125", ex));
            }
        }

        /// <summary>
        /// This method is only used to uninstall a remote host
        /// </summary>
        public AgentServiceReturn UninstallSubAgent(string sessionToken, string node, string domain, string userName, string password,
            out bool cancelled, string callbackToken, string hostId, out OperationCancelledReason cancelledReason)
        {
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception("ALTERR_AGENTSERVICE_306"));
                }

                // Unlike install, no host status is changed here; the only follow-up is the
                // console callback in SubAgentUninstallCompleted.
                providerFactory.SubAgentInstallerProvider.UninstallSubAgentAsync(node, domain, userName, password, callbackToken, hostId,
                    out cancelled, out cancelledReason);
                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_126", ex));
            }
        }

        /// <summary>
        /// Handles the end of a sub-agent install in three separate try blocks: report to the MSP
        /// portal, queue a callback for the management console, then refresh the host's status and
        /// version. Each block catches and logs its own failure, so a portal error does not stop
        /// the console callback or the host refresh.
        /// </summary>
        private void SubAgentInstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            try
            {
                // Must be there for activate LAN install by CE

                if (!string.IsNullOrEmpty(e.CallbackToken))
                {
                    // The callback token holds two parts split on "|": for "r1|g1",
                    // instructionResponseId is "r1" and instantiationGuid is "g1". A token without
                    // "|" makes callbackTokens[1] throw; the catch below logs it and only the
                    // portal report is skipped.
                    var callbackTokens = e.CallbackToken.Split(new [] { "|" }, StringSplitOptions.None);
                    var instructionResponseId = callbackTokens[0];
                    var instantiationGuid = callbackTokens[1];

                    // The portal is only answered while it still has an active instruction
                    // response with this ID; a null result means nothing is sent to the portal.
                    var instructionResponse = mspProvider.GetActiveInstructionResponse(instructionResponseId);
                    if (instructionResponse != null)
                    {
                        mspProvider.UpdateActiveInstructionResponseTimestamp(instructionResponseId);

                        var upgradeResult = new HostAgentUpgradeResponse();
                        // The result is keyed by instantiationGuid. It counts as Complete only
                        // when Outcome is true and Error is null; for example, Outcome true with
                        // an Error set still gives Failed with the mapped error.
                        upgradeResult.Results.Add(instantiationGuid, new HostAgentUpgradeBrief
                        {
                            Status = e.Outcome && e.Error == null ? HostAgentUpgradeStatus.Complete : HostAgentUpgradeStatus.Failed,
                            Error = e.Outcome && e.Error == null ? null : ErrorNotificationMapper.Map(e.Error, logProvider)
                        });

                        // The target and instruction identifiers are copied from the stored
                        // response. The envelope's ResponseResult is Complete even when the
                        // install failed; success or failure is carried by the per-host status
                        // inside the JSON payload, a list holding one response.
                        mspProvider.PortalSendInstructionResponse(new WelleRix.Contracts.Dto.InstructionResponses.InstructionResponse
                        {
                            TargetClientId = instructionResponse.TargetClientId,
                            TargetClientType = instructionResponse.TargetClientType,
                            RespondToInstructionId = instructionResponse.RespondToInstructionId,
                            RespondToInstructionType = instructionResponse.RespondToInstructionType,
                            ResponseResult = WelleRix.Contracts.Dto.Enums.Common.ResponseResult.Complete,
                            Payload = JsonConvert.SerializeObject(new List<HostAgentUpgradeResponse>{ upgradeResult })
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name, null), "Failed to send completed to the MSP Portal", ex);
            }

            //Send callback to the Management Console
            try
            {
                // The whole callback token, both parts included, is passed on to the console
                // unchanged.
                var installCompleted = new InstallCompletedSerializable(e.Node, e.Outcome, e.CallbackToken, e.HostId, e.Error);

                var success = providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.InstallCompleted,
                        new List<InstallCompletedSerializable> { installCompleted }), true);

                // A rejected queue insert is only logged; the console is not retried.
                if (!success)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name,
                        null), "Failed to send install completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name,
                    null), "Failed to send install completed to the Management Console", ex);
            }

            try
            {
                // Without a HostId the database refresh is skipped, but the portal infrastructure
                // push below still runs.
                if (!string.IsNullOrEmpty(e.HostId))
                {
                    using (var ctx = providerFactory.Config.DbContext)
                    {
                        using (var uow = ctx.CreateUnitOfWork(false))
                        {
                            var host = uow.Hosts.Get(e.HostId, false);
                            
                            //refresh status
                            var status = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);

                            // A fresh connection test replaces the InstallInProgress status set by
                            // InstallSubAgent with one mapped from the test's failure reason.
                            var hostAccessibilityStatus = Host.MapFailedHostConnectionReasonToAccessibilityStatus(status.FailedHostConnectionReason);

                            uow.Hosts.SetAccessibilityStatus(host.ID, hostAccessibilityStatus);
                            // The version the connection test reports is stored in the same unit
                            // of work, so status and version are saved together.
                            uow.Hosts.SetVersion(host.ID, status.Version);
                            uow.SaveChanges();
                        }
                    }
                }

                // Pushed after SaveChanges so the portal sees the refreshed status.
                providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name,
                    null), "Failed to update Host Status after installation is ready", ex);
            }
        }

        /// <summary>
        /// Uninstall completion only queues an UnInstallCompleted callback for the console; unlike
        /// install, it sends nothing to the MSP portal and leaves the host row untouched.
        /// </summary>
        private void SubAgentUninstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            try
            {
                var installCompleted = new InstallCompletedSerializable(e.Node, e.Outcome, e.CallbackToken, e.HostId, e.Error);

                var success = providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.UnInstallCompleted,
                        new List<InstallCompletedSerializable> { installCompleted }), true);

                if (!success)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name,
                        null), "Failed to send uninstall completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name,
                    null), "Failed to send uninstall completed to the Management Console", ex);
            }
        }

        /// <summary>
        /// Forwards install progress the same two ways as completion: to the MSP portal when the
        /// callback token names an active instruction, and to the management console callback
        /// queue. The two are in separate try blocks, so a portal failure does not block the
        /// console update.
        /// </summary>
        private void SubAgentProgressChanged(object sender, InstallProgressChangedEventArgs e)
        {
            try
            {
                // Must be there for activate LAN install by CE

                if (!string.IsNullOrEmpty(e.CallbackToken))
                {
                    // Same two-part token as in SubAgentInstallCompleted: the instruction response
                    // ID before "|", the instantiation GUID after it.
                    var callbackTokens = e.CallbackToken.Split(new [] { "|" }, StringSplitOptions.None);
                    var instructionResponseId = callbackTokens[0];
                    var instantiationGuid = callbackTokens[1];

                    var instructionResponse = mspProvider.GetActiveInstructionResponse(instructionResponseId);
                    if (instructionResponse != null)
                    {
                        mspProvider.UpdateActiveInstructionResponseTimestamp(instructionResponseId);

                        var upgradeResult = new HostAgentUpgradeResponse();
                        // Progress is reported as InProgress, with the provider's activity text as
                        // the label; no error is attached.
                        upgradeResult.Results.Add(instantiationGuid, new HostAgentUpgradeBrief
                        {
                            Status = HostAgentUpgradeStatus.InProgress,
                            StatusLabel = e.Activity
                        });

                        // The envelope is marked Complete even for progress; the InProgress state
                        // lives only in the payload.
                        mspProvider.PortalSendInstructionResponse(new WelleRix.Contracts.Dto.InstructionResponses.InstructionResponse
                        {
                            TargetClientId = instructionResponse.TargetClientId,
                            TargetClientType = instructionResponse.TargetClientType,
                            RespondToInstructionId = instructionResponse.RespondToInstructionId,
                            RespondToInstructionType = instructionResponse.RespondToInstructionType,
                            ResponseResult = WelleRix.Contracts.Dto.Enums.Common.ResponseResult.Complete,
                            Payload = JsonConvert.SerializeObject(new List<HostAgentUpgradeResponse>{ upgradeResult })
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name, null), "Failed to send progress to the MSP Portal", ex);
            }

            //Send callback to the Management Console
            try
            {
                // The node from the event is sent to the console as HostAddress, together with the
                // activity and the percentage.
                var installProgress = new InstallProgressSerializable
                {
                    Activity = e.Activity,
                    ProgressPercentage = e.ProgressPercentage,
                    HostAddress = e.Node
                };

                var success = providerFactory.CallbackProvider.AddArgumentToCallbackQueue(
                    new CallbackArgument(CallbackArgumentType.InstallProgress,
                        new List<InstallProgressSerializable> { installProgress }), true);

                if (!success)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name,
                        null), "Failed to send progress to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name,
                    null), "Failed to send progress to the Management Console", ex);
            }
        }

        /// <summary>
        /// Starts a guest agent install for each instruction independently: a failure in one is
        /// logged, reported through SendGuestAgentUiCallback, and the loop moves on. The method
        /// returns Ok even if every instruction failed; only a bad session or an exception outside
        /// the loop, such as a null list, gives another result.
        /// </summary>
        public AgentServiceReturn InstallGuestAgent(string sessionToken, List<VssAgentInstallParameters> installInstructions)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(AgentServiceReturnResult.InvalidToken, new Exception(ErrorConstants.BRO_ERROR_AGENTSERVICE_000));
                }

                foreach (var installInstruction in installInstructions)
                {
                    // A new GUID per instruction keys the helper in activeGuestAgentHelpers and is
                    // passed to the helper, so VmwareGuestHelperCompleted can find and dispose
                    // that exact helper.
                    var guid = Guid.NewGuid().ToString();

                    try
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Processing instruction HostId {installInstruction.HostId}, VmDbID {installInstruction.VmDbId}.");

                        Host host;
                        VirtualMachine virtualMachine;
                        using (var ctx = providerFactory.Config.DbContext)
                        {
                            // The unit of work only loads the two records and is disposed before
                            // the helper starts; the loaded host and virtualMachine objects are
                            // used after the context is closed.
                            using (var uow = ctx.CreateUnitOfWork(true))
                            {
                                host = uow.Hosts.Get(installInstruction.HostId, false);
                                virtualMachine = uow.VirtualMachines.Get(installInstruction.VmDbId, false);
                                
                                // A missing host or VM throws here; the catch below skips this
                                // instruction and reports it to the UI.
                                if (host == null || virtualMachine == null)
                                {
                                    throw new Exception(ErrorConstants.BRO_ERROR_HYPERVGUESTCONTROLLER_010);
                                }
                            }
                        }

                        // The helper is built from the loaded host and VM, with null and an empty
                        // string for the two middle arguments.
                        var guestHelper = providerFactory.GetVmwareGuestHelperProvider(
                            host,
                            virtualMachine, null, "",
                            logProvider
                            );
                        // The helper is registered before the async start, so if the completion
                        // callback runs early it still finds the entry; were the Add to come
                        // after, the callback would find nothing to remove and the entry would
                        // stay in the dictionary.
                        lock (activeGuestAgentHelpers)
                        {
                            activeGuestAgentHelpers.Add(guid, guestHelper);
                        }
                        // The GUID and the completion method go to the helper; the credentials are
                        // read from the instruction, so a null Credentials throws and is handled
                        // by the catch below.
                        guestHelper.InitializeServiceOnGuestAsync(installInstruction.Credentials.Domain, installInstruction.Credentials.Username,
                            installInstruction.Credentials.Password, guid, VmwareGuestHelperCompleted);
                    }
                    catch (Exception ex)
                    {
                        // Cleanup only finds something if the failure came after the helper was
                        // registered; a failure during the database lookup leaves nothing to
                        // remove.
                        try
                        {
                            lock (activeGuestAgentHelpers)
                            {
                                if (activeGuestAgentHelpers.ContainsKey(guid))
                                {
                                    var guestHelper = activeGuestAgentHelpers[guid];
                                    activeGuestAgentHelpers.Remove(guid);
                                    guestHelper.Dispose();
                                }
                            }
                        }
                        catch (Exception disposeEx)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to dispose VMware Guest Helper", disposeEx);
                        }

                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Skipped instruction HostId {installInstruction.HostId}, VmDbID {installInstruction.VmDbId} due to error: ", ex);
                        // The UI gets a general error code, not the caught exception; the real
                        // cause is only in the trace log written above.
                        SendGuestAgentUiCallback(installInstruction.HostId, installInstruction.VmSystemId, false, new Exception(ErrorConstants.BRO_ERROR_HYPERVGUESTCONTROLLER_010));
                    }
                }

                return Response.Map(AgentServiceReturnResult.Ok, null);
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.Exception, new Exception(ErrorConstants.BRO_ERROR_AGENTSERVICE_000, ex));
            }
        }

        /// <summary>
        /// Completion callback given to InitializeServiceOnGuestAsync. It first removes and
        /// disposes the helper stored under the GUID, then marks the VM's agent as Installed if the
        /// install succeeded, and finally reports the outcome to the UI.
        /// </summary>
        private void VmwareGuestHelperCompleted(bool success, Exception ex, string guid, string hostId, VirtualMachine virtualMachine)
        {
            try
            {
                // The lock matches the one in InstallGuestAgent, so adding and removing helpers
                // never happen at the same time.
                lock (activeGuestAgentHelpers)
                {
                    if (activeGuestAgentHelpers.ContainsKey(guid))
                    {
                        var guestHelper = activeGuestAgentHelpers[guid];
                        activeGuestAgentHelpers.Remove(guid);
                        guestHelper.Dispose();
                    }
                }
            }
            catch (Exception disposeEx)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to dispose VMware Guest Helper", disposeEx);
            }

            //Mark the guest agent as installed
            try
            {
                // Only success changes the database; a failed install leaves the VM's agent status
                // as it was.
                if (success)
                {
                    using (var ctx = providerFactory.Config.DbContext)
                    {
                        using (var uow = ctx.CreateUnitOfWork(false))
                        {
                            uow.VirtualMachines.UpdateVirtualMachineAgentStatus(virtualMachine.ID, VssAgentStatus.Installed);
                            uow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception callbackEx)
            {
                // Catches failures of the database update, so the UI callback below still runs.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name,
                    null), "Failed to send guest agent install completed to the Management Console", callbackEx);
            }

            // Reached after both try blocks whatever they hit, so the UI learns the outcome, with
            // the helper's own exception when there is one.
            SendGuestAgentUiCallback(hostId, virtualMachine.VirtualMachineSystemId, success, ex);
        }

        #endregion
    }
}
