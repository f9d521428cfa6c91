/*
 * Runs version queries, attach, discard and make-live operations for replicated VMs against a
 * replication target. Each operation first opens a replication session through
 * StartSessionForVmOperation. It then polls one target call with ReplicationTargetWait until a
 * completion predicate holds or a deadline passes, and once the session is open it ends it in a
 * finally block through ReplicationTargetWaitSafe. The three Async methods start background tasks
 * and return at once. Their DoWork methods report progress by updating the replication summary and
 * queuing a boot-status callback, once before the work and once in a finally block with the final
 * state. Failures are turned into an ErrorMessage and reported as a failed status instead of being
 * rethrown.
 */
using Lannoto.Common.Castle;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Callbacks;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Helpers;
using Lannoto.Providers.SblStore;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Base.Errors;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using Lannoto.Base.Utilities;
using BaseResponse = Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse;

namespace Lannoto.Providers.Replication.Providers.Attach
{
   /// <summary>
   /// Holds no per-operation state: every operation builds its own session and status objects, so
   /// concurrent background operations share only the injected services.
   /// </summary>
   public class ReplicationTargetAttachOperationsManager : IReplicationTargetAttachOperationsManager
   {
      /// <summary>
      /// Every session call (StartSession, GetAvailableVersions, Attach, Detach, EndSession) goes
      /// through this target, either directly or through the polling helpers.
      /// </summary>
      private readonly IReplicationTarget replicationTarget;
      private readonly IReplicationSummary replicationSummary;
      private readonly ICallbackProvider callbackProvider;
      private readonly IConfigProvider configProvider;
      private readonly ILogProvider logProvider;
      /// <summary>
      /// Read through the ReplicationControllerOptions property on every access instead of being
      /// copied into a field, so each timeout is read from the wrapper's current Component at the
      /// moment it is used.
      /// </summary>
      private readonly IComponentWrapper<IReplicationControllerOptions> replicationOptionWrapper;

      private IReplicationControllerOptions ReplicationControllerOptions
      {
         get { return replicationOptionWrapper.Component; }
      }

      /// <summary>
      /// Each dependency is checked for null in parameter order, and the first null one raises an
      /// ArgumentNullException naming that parameter.
      /// </summary>
      public ReplicationTargetAttachOperationsManager(IReplicationTarget replicationTarget, 
                                                      IReplicationSummary replicationSummary, 
                                                      ICallbackProvider callbackProvider, 
                                                      IConfigProvider configProvider,
                                                      IStoreServiceProvider storeServiceProvider,
                                                      IProfileFolderProvider profileFolderProvider,
                                                      ILogProvider logProvider)
      {
         if (replicationTarget == null)
            throw new ArgumentNullException("replicationTarget");
         if (replicationSummary == null)
            throw new ArgumentNullException("replicationSummary");
         if (callbackProvider == null)
            throw new ArgumentNullException("callbackProvider");
         if (configProvider == null)
            throw new ArgumentNullException("configProvider");
         if (storeServiceProvider == null)
            throw new ArgumentNullException("storeServiceProvider");
         if (profileFolderProvider == null)
            throw new ArgumentNullException("profileFolderProvider");
         if (logProvider == null)
            throw new ArgumentNullException("logProvider");

         this.replicationTarget = replicationTarget;
         this.replicationSummary = replicationSummary;
         this.callbackProvider = callbackProvider;
         this.configProvider = configProvider;
         this.logProvider = logProvider;
         // The options wrapper is not injected; it is fetched from SblStoreHelper.GetInception()
         // when the manager is constructed.
         this.replicationOptionWrapper = SblStoreHelper.GetInception().GetOptions<IReplicationControllerOptions>(true);
      }

      /// <summary>
      /// Opens a query-only session (queryOnly true gives ReplicationOpenMode.QueryVersions), reads
      /// the versions, then ends the session with a Success client status. The vmName and clusterId
      /// parameters are passed to StartSessionForVmOperation in its own order (clusterId before
      /// vmName).
      /// </summary>
      public ReplicationAvailableVersion[] GetReplicationAvailableVersions(string accountId, string vmName, string clusterId, string vmSystemId, HostType hostType, string replicationHostId)
      {
         // Start 
         ReplicationStartSessionResponse startSessionRet;
         try
         {
            // The exception filter catches only an exception whose message equals
            // ALTERR_REPLICATIONTARGETMANAGER_004, ignoring case; any other start failure
            // propagates to the caller, and because no session exists yet nothing is ended.
            startSessionRet = StartSessionForVmOperation(accountId, clusterId, vmName, vmSystemId, true, hostType, replicationHostId);
         }
         catch (Exception e) when (e.Message.Equals("ALTERR_REPLICATIONTARGETMANAGER_004", StringComparison.InvariantCultureIgnoreCase))
         {
            // An empty array, not null, so callers can iterate the result without a null check.
            return new ReplicationAvailableVersion[0];
         }
         // Get Available Versions
         try
         {
            ReplicationGetAvailableVersionsResponse availableVersionsResponse = replicationTarget.GetAvailableVersions(startSessionRet.ReplicationSessionId);
            // An error response throws here, but the finally block below still ends the session
            // before the exception leaves the method.
            availableVersionsResponse.ThrowIfError();

            // Returned only after the finally block has ended the session;
            // ReplicationTargetWaitSafe only logs end-session failures, so they never replace this
            // result or an exception already in flight.
            return availableVersionsResponse.Versions;
         }
         finally
         {
            // End
            ReplicationTargetWaitSafe(x => x.EndSession(startSessionRet.ReplicationSessionId,
                                                        ReplicationClientStatus.Success,
                                                        string.Empty,
                                                        string.Empty),
                                 c => !c.Success || c.IsSessionEnded,
                                 ReplicationControllerOptions.EndSessionShortTimeout,
                                 "GetReplicationAvailableVersions");
         }
      }

      /// <summary>
      /// Fire-and-forget: the task is neither awaited nor returned, so callers learn the outcome
      /// only through the boot-status callback and the replication summary. LongRunning hints to
      /// the scheduler that the work blocks, which it does while polling for up to the attach
      /// timeout.
      /// </summary>
      public void AttachAndPowerOnVmAsync(string accountId,
                                          string sourceVmName,
                                          string attachVmName,
                                          string clusterId,
                                          string vmSystemId,
                                          DateTime version,
                                          HostType hostType,
                                          string replicationHostId)
      {
         Task.Factory.StartNew(() => AttachAndPowerOnVmDoWork(accountId, sourceVmName, attachVmName, clusterId, vmSystemId, version, hostType, replicationHostId), TaskCreationOptions.LongRunning);
      }

      /// <summary>
      /// Same background pattern as AttachAndPowerOnVmAsync; the result of the discard is reported
      /// through the summary and the callback.
      /// </summary>
      public void TurnOffAndDiscardVmAsync(string accountId,
                                           string vmName,
                                           string clusterId,
                                           string vmSystemId,
                                           HostType hostType,
                                           string replicationHostId)
      {
         Task.Factory.StartNew(() => TurnOffAndDiscardVmDoWork(accountId, vmName, clusterId, vmSystemId, hostType, replicationHostId), TaskCreationOptions.LongRunning);
      }

      /// <summary>
      /// Same background pattern; the make-live result is reported through the summary and the
      /// callback.
      /// </summary>
      public void ShutdownAndMakeVmLiveAsync(string accountId, 
                                             string vmName, 
                                             string clusterId, 
                                             string vmSystemId,
                                             HostType hostType,
                                             string replicationHostId)
      {
         Task.Factory.StartNew(() => ShutDownAndMakeVmLiveDoWork(accountId, vmName, clusterId, vmSystemId, hostType, replicationHostId), TaskCreationOptions.LongRunning);
      }

      /// <summary>
      /// Runs in order: announce Booting, start an Attach-mode session, poll Attach until the VM is
      /// attached, end the session, then publish Booted or BootFailed. The final publish happens in
      /// the outer finally, so each run ends with exactly one final status update and callback
      /// whether it succeeds or fails.
      /// </summary>
      private void AttachAndPowerOnVmDoWork(string accountId,
             string sourceVmName, // can be the same as the vm name when it is a source host
             string attachVmName, // can be the same as the source vm name when it is replicated to a virtualized env
             string clusterId,
             string vmSystemId,
             DateTime version,
             HostType hostType,
             string replicationHostId)
      {
         // This first status carries no BootedVmId; it is replaced by a new object on success or
         // failure, and never changed in place.
         ReplicationBootStatus replBootStatus = new ReplicationBootStatus
         {
            BootStatus = BootStatus.Booting,
            VirtualMachineClusterId = clusterId,
            VirtualMachineSystemId = vmSystemId,
            AttachVmName = attachVmName,
            SourceVmName = sourceVmName
         };

         // Starts as null so that IsWindows2012 in the outer finally can still run when the
         // session never started.
         ReplicationStartSessionResponse startSessionRet = null;

         try
         {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting attach of " + attachVmName + " (" + sourceVmName + ") original system ID " + vmSystemId);
            // Booting is written to the summary and queued as a callback before any remote call,
            // so observers see the operation even when starting the session fails.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, BootStatus.Booting);
            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);

            // The session is opened with the source VM name, while the Attach call below uses
            // attachVmName for the VM it creates.
            startSessionRet = StartSessionForVmOperation(accountId, clusterId, sourceVmName, vmSystemId, hostType, replicationHostId);

            // Stays ServerError unless Attach completes. If Attach throws or times out, EndSession
            // tells the target the client failed.
            var clientStatus = ReplicationClientStatus.ServerError;
            try
            {
               // Source hosts running Windows Server 2012 or 2012 R2 get AttachTimeout2012; all
               // others share AttachDiscardTimeout with the discard operation.
               TimeSpan maxWaitTimeForAttach = IsWindows2012(startSessionRet) ? ReplicationControllerOptions.AttachTimeout2012 : ReplicationControllerOptions.AttachDiscardTimeout;
               // Attach VM
               ReplicationAttachResponse attachRet = ReplicationTargetWait(a => a.Attach(startSessionRet.ReplicationSessionId,
                                                                                           version,
                                                                                           attachVmName,
                                                                                           false),
                                                                            c => c.Attached,
                                                                            maxWaitTimeForAttach,
                                                                            "AttachVmDoWork.Attach");
               // Built only after ReplicationTargetWait returned a response whose Attached flag
               // was true. AttachedVmId is kept as a string in BootedVmId.
               replBootStatus = new ReplicationBootStatus
               {
                  BootStatus = BootStatus.Booted,
                  VirtualMachineClusterId = clusterId,
                  VirtualMachineSystemId = vmSystemId,
                  AttachVmName = attachVmName,
                  SourceVmName = sourceVmName,
                  BootedVmId = attachRet.AttachedVmId.ToString()
               };

               clientStatus = ReplicationClientStatus.Success;
               logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Successfully attached {0} with guid {1}", attachVmName, attachRet.AttachedVmId));
            }
            finally
            {
               // End Replication Session
               ReplicationTargetWaitSafe(x => x.EndSession(startSessionRet.ReplicationSessionId,
                                                           clientStatus,
                                                           string.Empty,
                                                           string.Empty),
                                    c => !c.Success || c.IsSessionEnded,
                                    ReplicationControllerOptions.EndSessionShortTimeout,
                                    "AttachVmDoWork.EndSession");
            }
         }
         catch (Exception e)
         {
            // The log line records the customer, target VM, cluster, system ID and requested
            // version, together with the exception.
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Failed to Attach for Customer: {0}, VmName: {1}, ClusterId: {2} VmId: {3} Version: {4}", accountId, attachVmName, clusterId, vmSystemId, version), e);

            // Messages that already start with ALTERR keep their code; anything else is mapped to
            // one fixed code. For example, a TimeoutException from ReplicationTargetWait ("Failed
            // to complete AttachVmDoWork.Attach within ...") becomes
            // ALTERR_REPLICATIONTARGETATTACH_001.
            var exceptionToBuildErrorMessageFrom = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e : new Exception("ALTERR_REPLICATIONTARGETATTACH_001");

            ErrorMessage errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exceptionToBuildErrorMessageFrom, 
                                                                             string.Empty, ErrorMessageOperationType.ReplicationBootError, 
                                                                             ErrorMessageSeverity.Error, false);
            // The failure status carries the built error and no BootedVmId, so the summary update
            // below records a null VM ID.
            replBootStatus = new ReplicationBootStatus
                                  {
                                     BootStatus = BootStatus.BootFailed,
                                     VirtualMachineClusterId = clusterId,
                                     VirtualMachineSystemId = vmSystemId,
                                     LastOperationError = errMessage,
                                     AttachVmName = attachVmName,
                                     SourceVmName = sourceVmName
                                  };
         }
         finally
         {
            // For a 2012 or 2012 R2 source host the replication status is set to OK whether the
            // attach succeeded or failed. When the session never started, startSessionRet is null
            // and this step is skipped.
            if (IsWindows2012(startSessionRet))
            {
               replicationSummary.UpdateReplicationStatus(clusterId, vmSystemId, ReplicationSummaryStatus.OK);
            }
            // Writes whichever status object was built last: Booted with its VM ID, or BootFailed
            // with its error.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, replBootStatus.BootStatus, replBootStatus.BootedVmId, replBootStatus.LastOperationError);
            // The same object is queued as the callback, so the callback and the summary always
            // agree on the final state.
            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);
         }
      }

      /// <summary>
      /// Follows the same pattern as the attach work, with SwitchingOff, then Off or TurnOffFailed.
      /// The session is opened in Attach mode and the VM is removed with Detach.
      /// </summary>
      private void TurnOffAndDiscardVmDoWork(string accountId,
         string vmName,
         string clusterId,
         string vmSystemId,
         HostType hostType,
         string replicationHostId)
      {
         // No AttachVmName is set for a discard; only the source name identifies the VM in these
         // status objects.
         ReplicationBootStatus replBootStatus = new ReplicationBootStatus
         {
            BootStatus = BootStatus.SwitchingOff,
            VirtualMachineClusterId = clusterId,
            VirtualMachineSystemId = vmSystemId,
            SourceVmName = vmName
         };

         try
         {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting discard of original system id " + vmSystemId);
            // SwitchingOff is published before the session starts, so a failure to start still
            // moves to TurnOffFailed in the catch.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, BootStatus.SwitchingOff);
            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);

            ReplicationStartSessionResponse startSessionRet = StartSessionForVmOperation(accountId, clusterId, vmName, vmSystemId, hostType, replicationHostId);

            // Success is reported to EndSession only after Detach(session, false, false, false)
            // reports Detached within AttachDiscardTimeout. The make-live path calls the same
            // method with its first two flags set to true.
            var clientStatus = ReplicationClientStatus.ServerError;
            try
            {
               // Call Discard
               ReplicationDetachResponse detachResponse = ReplicationTargetWait(a => a.Detach(startSessionRet.ReplicationSessionId, false, false, false),
                                                                                            c => c.Detached,
                                                                                            ReplicationControllerOptions.AttachDiscardTimeout,                                                                       "DiscardVmDoWork.Detach");
               // Off is published here, but the replication status is left unchanged, unlike the
               // make-live path.
               replBootStatus = new ReplicationBootStatus
               {
                  BootStatus = BootStatus.Off,
                  VirtualMachineClusterId = clusterId,
                  VirtualMachineSystemId = vmSystemId,
                  SourceVmName = vmName
               };

               clientStatus = ReplicationClientStatus.Success;
               logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Successfully discarded original system ID " + vmSystemId);
            }
            finally
            {
               // End Replication Session
               ReplicationTargetWaitSafe(x => x.EndSession(startSessionRet.ReplicationSessionId,
                                                           clientStatus,
                                                           string.Empty,
                                                           string.Empty),
                                    c => !c.Success || c.IsSessionEnded,
                                    ReplicationControllerOptions.EndSessionShortTimeout,
                                    "DiscardVmDoWork.EndSession");
            }
         }
         catch (Exception e)
         {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to Discard for Customer: " + accountId + ", VmName: " + vmName + ", ClusterId: " + clusterId + " VmId: " + vmSystemId, e);

            // Non-ALTERR failures become ALTERR_REPLICATIONTARGETATTACH_002, for example a
            // TimeoutException raised by the Detach polling.
            var exceptionToBuildErrorMessageFrom = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e : new Exception("ALTERR_REPLICATIONTARGETATTACH_002");

            ErrorMessage errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exceptionToBuildErrorMessageFrom, 
                                                                             string.Empty, ErrorMessageOperationType.ReplicationSwitchOffError, 
                                                                             ErrorMessageSeverity.Error, false);
            replBootStatus = new ReplicationBootStatus
                                 {
                                    BootStatus = BootStatus.TurnOffFailed,
                                    VirtualMachineClusterId = clusterId,
                                    VirtualMachineSystemId = vmSystemId,
                                    LastOperationError = errMessage,
                                    SourceVmName = vmName
                                 };
         }
         finally
         {
            // The booted VM ID is passed as null explicitly, because a discard never produces one.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, replBootStatus.BootStatus, null, replBootStatus.LastOperationError);
            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);
         }
      }

      /// <summary>
      /// Same structure as the discard, but it uses MakingLive, MakeLiveFailed and
      /// MakeVmLiveTimeout. On success it also resets the replication status to OK.
      /// </summary>
      private void ShutDownAndMakeVmLiveDoWork(string accountId,
         string vmName,
         string clusterId,
         string vmSystemId,
         HostType hostType,
         string replicationHostId)
      {

         ReplicationBootStatus replBootStatus = new ReplicationBootStatus
         {
            BootStatus = BootStatus.MakingLive,
            VirtualMachineClusterId = clusterId,
            VirtualMachineSystemId = vmSystemId,
            SourceVmName = vmName
         };

         try
         {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Starting making live of original system id " + vmSystemId);
            // MakingLive is recorded and then queued as a callback before any remote call.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, BootStatus.MakingLive);

            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);

            ReplicationStartSessionResponse startSessionRet = StartSessionForVmOperation(accountId, clusterId, vmName, vmSystemId, hostType, replicationHostId);
            // ServerError until Detach(session, true, true, false) reports Detached, so a failed
            // or timed-out make-live ends the session with an error status.
            var clientStatus = ReplicationClientStatus.ServerError;
            try
            {
               // Call Make Live
               ReplicationDetachResponse ret = ReplicationTargetWait(a => a.Detach(startSessionRet.ReplicationSessionId, true, true, false),
                                                                     c => c.Detached,
                                                                     ReplicationControllerOptions.MakeVmLiveTimeout,
                                                                     "MakeVmLiveDoWork.Detach");
               // Replication status becomes OK only after the detach has completed. A failed
               // make-live leaves the replication status as it was.
               replicationSummary.UpdateReplicationStatus(clusterId, vmSystemId, ReplicationSummaryStatus.OK);
               // A successful make-live reports Off, the same boot status as a successful discard.
               replBootStatus = new ReplicationBootStatus
               {
                  BootStatus = BootStatus.Off,
                  VirtualMachineClusterId = clusterId,
                  VirtualMachineSystemId = vmSystemId,
                  SourceVmName = vmName
               };

               clientStatus = ReplicationClientStatus.Success;
               logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Successfully created live VM for original system ID " + vmSystemId);
            }
            finally
            {
               // End Replication Session
               ReplicationTargetWaitSafe(x => x.EndSession(startSessionRet.ReplicationSessionId,
                                                           clientStatus,
                                                           string.Empty,
                                                           string.Empty),
                                    c => !c.Success || c.IsSessionEnded,
                                    ReplicationControllerOptions.EndSessionShortTimeout,
                                    "MakeVmLiveDoWork.EndSession");
            }
         }
         catch (Exception e)
         {
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to make live for Customer: " + accountId + ", VmName: " + vmName + ", ClusterId: " + clusterId + " VmId: " + vmSystemId, e);

            // Non-ALTERR failures become ALTERR_REPLICATIONTARGETATTACH_003 and are recorded as a
            // ReplicationMakeLiveError.
            var exceptionToBuildErrorMessageFrom = e.Message.StartsWith("ALTERR", StringComparison.OrdinalIgnoreCase) ? e : new Exception("ALTERR_REPLICATIONTARGETATTACH_003");

            ErrorMessage errMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, exceptionToBuildErrorMessageFrom, 
                                                                             string.Empty, ErrorMessageOperationType.ReplicationMakeLiveError, 
                                                                             ErrorMessageSeverity.Error, false);
            replBootStatus = new ReplicationBootStatus
                                 {
                                    BootStatus = BootStatus.MakeLiveFailed,
                                    VirtualMachineClusterId = clusterId,
                                    VirtualMachineSystemId = vmSystemId,
                                    LastOperationError = errMessage,
                                    SourceVmName = vmName
                                 };
         }
         finally
         {
            // As with the discard, no booted VM ID is recorded; only the status and any error are
            // written.
            replicationSummary.UpdateBootStatus(clusterId, vmSystemId, replBootStatus.BootStatus, null, replBootStatus.LastOperationError);
            callbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.ReplicationVmsBootStatusCallback, replBootStatus), true);
         }
      }

      /// <summary>
      /// Polls the target by calling performAction repeatedly, checking completedFunc, throwing on
      /// an error response, and sleeping at most 5 seconds between calls until the deadline
      /// expires. With a 30-second limit and a target that never completes, this makes roughly
      /// seven calls before the TimeoutException. completedFunc runs before ThrowIfError, so each
      /// predicate must tolerate reading an error response.
      /// </summary>
      private T ReplicationTargetWait<T>(Func<IReplicationTarget, T> performAction, Func<T, bool> completedFunc, TimeSpan maxWaitTime, string actionBeingPerformed) where T : BaseResponse
      {
         // Stays default only if the loop never runs, because the deadline had already expired on
         // entry; in that case completed is false and the timeout below is thrown.
         T ret = default(T);
         bool completed = false;
         Deadline deadline = new Deadline(maxWaitTime);
         while (!deadline.Expired)
         {
            ret = performAction(replicationTarget);
            completed = completedFunc(ret);
            // An error response stops polling at once by throwing, even when completedFunc already
            // judged it complete.
            ret.ThrowIfError();
            if (completed)
               break;

            deadline.SleepAtMost(TimeSpan.FromSeconds(5));
         }

         // Both conditions are checked because a response can complete on the last pass just as
         // the deadline expires; that response is still returned instead of being treated as a
         // timeout.
         if (deadline.Expired && !completed)
         {
            string errorMessage = string.Format("Failed to complete {0} within {1}", actionBeingPerformed, maxWaitTime);
            logProvider.Trace(this, MethodBase.GetCurrentMethod(), errorMessage);
            // The message has no ALTERR prefix, so the DoWork catch blocks replace it with their
            // own fixed error codes.
            throw new TimeoutException(errorMessage);
         }
         return ret;
      }

      /// <summary>
      /// Wraps ReplicationTargetWait and logs any exception, including timeouts and error
      /// responses, as a warning instead of rethrowing. In this class it is used only for
      /// EndSession in finally blocks, so a failed session end cannot hide the operation's own
      /// result or exception.
      /// </summary>
      private void ReplicationTargetWaitSafe<T>(Func<IReplicationTarget, T> performAction, Func<T, bool> completedFunc, TimeSpan maxWaitTime, string actionBeingPerformed) where T : BaseResponse
      {
         try
         {
            ReplicationTargetWait(performAction, completedFunc, maxWaitTime, actionBeingPerformed);
         }
         catch (Exception ex)
         {
            logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to perform " + actionBeingPerformed, ex);
         }
      }

      /// <summary>
      /// Defaults queryOnly to false, so every background operation opens its session in
      /// ReplicationOpenMode.Attach.
      /// </summary>
      private ReplicationStartSessionResponse StartSessionForVmOperation(string accountId, string clusterId, string vmName, string vmSystemId, HostType hostType, string replicationHostId) 
      {
         return StartSessionForVmOperation(accountId, clusterId, vmName, vmSystemId, false, hostType, replicationHostId);
      }

      /// <summary>
      /// Looks up the account's location details, builds the session request, and starts the
      /// session on the target. Hyper-V hosts use the StartSession overload that also takes the
      /// host details; every other host type omits them.
      /// </summary>
      private ReplicationStartSessionResponse StartSessionForVmOperation(string accountId, string clusterId, string vmName, string vmSystemId, bool queryOnly, HostType hostType, string replicationHostId)
      {
         // Get Location Details
         ReplicationLocationDetails locDetails = ReplicationAosHelper.GetReplicationLocationDetailsByAccountId(accountId, replicationHostId, hostType, configProvider, logProvider);
         // Several request fields are empty strings, the host OS type is sent as Unknown, and the
         // timestamp is the local DateTime.Now. The open mode is the only field that changes
         // between a version query and an operation.
         StartReplicationSessionDetails rep = new StartReplicationSessionDetails(clusterId, string.Empty, vmName, vmSystemId, string.Empty, string.Empty, string.Empty, hostType,
                                                                             HostOperatingSystemType.Unknown, queryOnly ? ReplicationOpenMode.QueryVersions : ReplicationOpenMode.Attach, DateTime.Now, replicationHostId);
         // Start Session
         ReplicationStartSessionResponse startSessionRet;
         if (hostType == HostType.HyperV)
         {
            startSessionRet = replicationTarget.StartSession(accountId, locDetails.CustomerUserName, locDetails.CustomerDisplayName, locDetails.HostDetails, locDetails.BackupLocation, rep);
         }
         else
         {
            startSessionRet = replicationTarget.StartSession(accountId, locDetails.CustomerUserName, locDetails.CustomerDisplayName, locDetails.BackupLocation, rep);
         }
         // An error response throws here, before any caller holds a session ID, which is why
         // callers only end sessions after this call has returned.
         startSessionRet.ThrowIfError();

         return startSessionRet;
      }

      /// <summary>
      /// Null-safe, because callers pass null when StartSessionForVmOperation threw; in that case
      /// it returns false.
      /// </summary>
      private bool IsWindows2012(ReplicationStartSessionResponse startSessionRet)
      {
         return startSessionRet != null && (startSessionRet.SourceVmHostOperatingSystemType == HostOperatingSystemType.WindowsServer2012 || startSessionRet.SourceVmHostOperatingSystemType == HostOperatingSystemType.WindowsServer2012R2);
      }
   }
}
