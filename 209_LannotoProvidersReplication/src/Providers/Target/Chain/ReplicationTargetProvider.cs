/*
 * Drives the target side of a chain replication session through a state machine kept in the base
 * class: each operation locks lockObj, switches on state, and then acts, polls or throws. Attach
 * and Detach are polled. The first call in the right state starts a long-running cancellable task
 * against the repository and returns at once. Later calls report progress, or collect the task's
 * outcome and move state on. AddVersion runs synchronously from Created, keeps the file mappings
 * and hands the writing to a chain ReplicationTargetWriter. Every exception, including those for a
 * wrong state, is logged and returned inside a response object instead of being thrown.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Data;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;

namespace Lannoto.Providers.Replication.Providers.Target.Chain
{
    /// <summary>
    /// Provider for handling chain replication results on the target instance.
    /// </summary>
    internal class ReplicationTargetProvider: Base.ReplicationTargetProvider
    {
        /// <summary>
        /// Create a new instance of <see cref="ReplicationTargetProvider"/>.
        /// </summary>
        /// <param name="instanceId">This target instance id.</param>
        /// <param name="serverId">This target server id.</param>
        /// <param name="vm">VM identifier details.</param>
        /// <param name="location">Target folder location for the replication data.</param>
        /// <param name="queueCreationFunc">Function for creating a queue and returning it.</param>
        /// <param name="openMode">Indication how to open the session - Read Only, Standard etc.</param>
        /// <param name="allowedOpProvider">An instance of an allowed operations provider.</param>
        /// <param name="logger">A log provider.</param>
        public ReplicationTargetProvider(Guid serverId, Guid instanceId, VmIdentifier vm,
            BackupLocation location, Func<ReplicationQueueGroup.ReplicationQueue> queueCreationFunc,
            Func<string, ILogProvider, Lannoto.Contracts.Interfaces.HyperV.IHyperVSharedRestoreOperations> hyperVRestoreOperations,
            Func<string, Contracts.IReplicationHostAttachProvider> attachProvider, ReplicationOpenMode openMode,
            Contracts.IReplicationAllowedOperationsProvider allowedOpProvider, Func<ILogProvider, string, string, IDisposableTemporaryFolderProvider> tempFolderBuilder,
            ITraceSource tracer, ILogProvider logger):
            base(vm, location, queueCreationFunc, false, openMode,
                () => 
                new ReplicationRepositoryProvider(serverId, instanceId, vm, location, openMode, hyperVRestoreOperations, attachProvider, allowedOpProvider, tempFolderBuilder(logger, "", ""), logger ?? BlankLogProvider.Instance), 
                allowedOpProvider, tracer, logger)
        {
        }

        /// <summary>
        /// Attach a version and start to read from it.
        /// </summary>
        /// <param name="version">Version to be attached.</param>
        /// <param name="attachVmName">Name of the VM to be attached. Use null to use the same name as the source VM.</param>
        /// <param name="abort">Abort to asynchronous operation.</param>
        /// <returns>Result of the attach operation.</returns>
        internal override ReplicationAttachResponse Attach(DateTime version, string attachVmName, bool abort)
        {
            // Captured once so every trace in this call names this method, including the trace in
            // the outer catch.
            var mthBase = MethodBase.GetCurrentMethod();

            try
            {
                // All reads and changes of state, task and token source happen under lockObj, so
                // concurrent polls always see them consistent with each other.
                lock (lockObj)
                {
                    switch (state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        case State.Created:
                            // An abort before anything has started creates no task, leaves state
                            // at Created and reports neither running nor attached.
                            if (abort)
                            {
                                return new ReplicationAttachResponse(false, false, Guid.Empty);
                            }

                            // A fresh token source for each attach. It goes to the Task
                            // constructor and to AttachVersion, so cancelling it either stops the
                            // task before it starts or asks the repository to stop partway
                            // through.
                            asyncTaskCancelTokenSource = new CancellationTokenSource();
                            asyncTask = new Task(() =>
                            {
                                // The pre-attach checks run on the task thread, so a failing check
                                // shows up on a later poll as a Faulted status, not from this
                                // call.
                                var osType = repo.ExtraDetails.OsType;
                                allowedOpProvider.PerformPreAttachChecks(osType, logger);
                                var vmID = repo.AttachVersion(version, attachVmName, asyncTaskCancelTokenSource.Token);
                                // The VM id is written under the same lock the polling branch
                                // holds when it reads attachedVmGuid after completion.
                                lock (lockObj)
                                {
                                    attachedVmGuid = vmID;
                                }

                            }, asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
                            // Reset before starting so a flag left over from an earlier attempt
                            // cannot suppress cancellation of this one.
                            asyncTaskAborted = false;
                            asyncTask.Start();
                            // State changes while the lock is still held, so the task's own lock
                            // waits and the next poll is sure to land in the Attaching branch.
                            state = State.Attaching;
                            // Positions in the response: true/false/empty while running,
                            // false/true/VM id on success, and false/false/empty after
                            // cancellation or an early abort.
                            return new ReplicationAttachResponse(true, false, Guid.Empty);

                        // Every state other than Created and Attaching rejects an attach. The
                        // outer catch turns the exception into an error response.
                        case State.CreatedNeedsRollback:
                            throw new Exception("repository needs rollback before a version can be attached");
                        case State.RollingBack:
                            throw new Exception("repository is currently performing a rollback");
                        case State.Updating:
                        case State.MappingPathUpdated:
                            throw new Exception("session is currently adding a new replication version");
                        case State.Attaching:
                            // asyncTaskAborted makes Cancel run at most once per task, however
                            // many polls ask to abort. The caller keeps polling until the task
                            // leaves its running statuses.
                            if (!asyncTaskAborted && abort)
                            {
                                asyncTaskCancelTokenSource.Cancel();
                                asyncTaskAborted = true;
                            }
                            // The status is read without waiting, so each poll returns
                            // immediately.
                            switch (asyncTask.Status)
                            {
                                // Still pending or running gives the same in-progress answer as
                                // the starting call.
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    return new ReplicationAttachResponse(true, false, Guid.Empty);
                                // On success the task and token source are disposed and set to
                                // null, so a later operation starts clean, and the id recorded by
                                // the task is returned.
                                case TaskStatus.RanToCompletion:
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    state = State.Attached;
                                    return new ReplicationAttachResponse(false, true, attachedVmGuid);
                                // Canceled arises when the token fires before the task starts, or
                                // when the task ends with an OperationCanceledException tied to
                                // that token. State returns to Created so the attach can be
                                // retried.
                                case TaskStatus.Canceled:
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    state = State.Created;
                                    logger.Trace(this, mthBase, "Attaching VM has been cancelled");
                                    return new ReplicationAttachResponse(false, false, Guid.Empty);
                                // Any other exception faults the task. Its AggregateException is
                                // kept before disposal, state returns to Created, and the
                                // exception is sent back in the response.
                                case TaskStatus.Faulted:
                                    var exception = asyncTask.Exception;
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    state = State.Created;
                                    logger.Trace(this, mthBase, "An error occurred while attaching VM", exception);
                                    return new ReplicationAttachResponse(exception);
                                default:
                                    throw new NotSupportedException(string.Format("replication session async task status value not supported: {0}", asyncTask.Status));
                            }
                        case State.Attached:
                            throw new Exception("a vm is already attached");
                        case State.Finalizing:
                            throw new Exception("session is ending");
                        case State.Destroying:
                            throw new Exception("a vm is currently being deleted");
                        case State.Detaching:
                            throw new Exception("a vm is currently being detached");
                        case State.Detached:
                            throw new Exception("a vm has been detached");
                        case State.Finished:
                            throw new Exception("session is ended");
                        case State.GettingMappingPath:
                            throw new Exception("A mapping database is being built for recovery");

                        default:
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", state));
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid-state exceptions, ObjectDisposedException and unsupported status values
                // all end here and become an error response instead of propagating.
                logger.Trace(this, mthBase, "an error occurred while attaching VM", ex);
                return new ReplicationAttachResponse(ex);
            }
        }

        /// <summary>
        /// Detach a version and stop reading from it.
        /// </summary>
        /// <param name="leaveVm">Leave the VM running or not.</param>
        /// <param name="makeLive">Make VM live or just attach.</param>
        /// <param name="abort">Abort to asynchronous operation.</param>
        /// <returns>Result of the detach operation.</returns>
        internal override ReplicationDetachResponse Detach(bool leaveVm, bool makeLive, bool abort)
        {
            var mthBase = MethodBase.GetCurrentMethod();

            try
            {
                lock (lockObj)
                {
                    switch (state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        // Detach is accepted only after Attach has completed and moved state to
                        // Attached.
                        case State.Created:
                            throw new Exception("a VM has not been attached");
                        case State.CreatedNeedsRollback:
                            throw new Exception("repository needs rollback before a version can be attached");
                        case State.RollingBack:
                            throw new Exception("repository is currently performing a rollback");
                        case State.Updating:
                        case State.MappingPathUpdated:
                            throw new Exception("session is currently adding a new replication version");
                        case State.Attaching:
                            throw new Exception("session is currently attaching a replication version");
                        case State.Destroying:
                            throw new Exception("a vm is currently being deleted");
                        case State.Attached:
                            // An abort with no detach in progress starts nothing and leaves state
                            // at Attached.
                            if (abort)
                            {
                                return new ReplicationDetachResponse(false, false);
                            }

                            // Same pattern as Attach: a new token source shared by the Task
                            // constructor and the repository call.
                            asyncTaskCancelTokenSource = new CancellationTokenSource();
                            asyncTask = new Task(() =>
                            {
                                // The negation of leaveVm is passed as both the first and the
                                // third argument, so both change together; makeLive is passed
                                // through unchanged.
                                repo.DetachVersion(!leaveVm, makeLive, !leaveVm, asyncTaskCancelTokenSource.Token);

                            }, asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
                            asyncTaskAborted = false;
                            asyncTask.Start();
                            // From here on, calls land in the Detaching branch and poll the task.
                            state = State.Detaching;
                            return new ReplicationDetachResponse(true, false);
                        case State.Finalizing:
                            throw new Exception("session is ending");
                        case State.Detaching:
                            // Cancel runs at most once per task, as in Attach.
                            if (!asyncTaskAborted && abort)
                            {
                                asyncTaskCancelTokenSource.Cancel();
                                asyncTaskAborted = true;
                            }
                            switch (asyncTask.Status)
                            {
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    return new ReplicationDetachResponse(true, false);
                                // Success clears attachedVmGuid and moves to Detached. Attach,
                                // Detach and AddVersion all refuse to proceed from that state.
                                case TaskStatus.RanToCompletion:
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    attachedVmGuid = Guid.Empty;
                                    state = State.Detached;
                                    return new ReplicationDetachResponse(false, true);
                                // A cancelled detach goes back to Attached, so the VM is again
                                // treated as attached and Detach can be called again.
                                case TaskStatus.Canceled:
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    state = State.Attached;
                                    logger.Trace(this, mthBase, "Detaching VM has been cancelled");
                                    return new ReplicationDetachResponse(false, false);
                                // A failed detach also goes back to Attached and returns the
                                // task's exception.
                                case TaskStatus.Faulted:
                                    var exception = asyncTask.Exception;
                                    asyncTask.Dispose();
                                    asyncTask = null;
                                    asyncTaskCancelTokenSource.Dispose();
                                    asyncTaskCancelTokenSource = null;
                                    state = State.Attached;
                                    logger.Trace(this, mthBase, "An error occurred while detaching VM", exception);
                                    return new ReplicationDetachResponse(exception);
                                default:
                                    throw new NotSupportedException(string.Format("replication session async task status value not supported: {0}", asyncTask.Status));
                            }
                        case State.Detached:
                            throw new Exception("A vm has been detached");
                        case State.Finished:
                            throw new Exception("session is ended");
                        case State.GettingMappingPath:
                            throw new Exception("A mapping database is being built for recovery");

                        default:
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", state));
                    }
                }
            }
            catch (Exception ex)
            {
                // As in Attach, every error becomes a response instead of an exception.
                logger.Trace(this, mthBase, "an error occurred while detaching VM", ex);
                return new ReplicationDetachResponse(ex);
            }
        }

        /// <summary>
        /// Add a new version to the queue session.
        /// </summary>
        /// <param name="fileDescriptors">File descriptors for each used file.</param>
        /// <param name="versionTimestamp">New version timestamp.</param>
        /// <param name="isMilestone">Is a milescore version.</param>
        /// <param name="isAppConsistent">Is an app consistent version.</param>
        /// <param name="extraDetails">Extra details regarding the version.</param>
        /// <param name="configurationVersion">Version</param>
        ///  <param name="vmConfiguration">Configuration for VM for use when starting up VM</param>
        /// <returns>List of files that require synchronization with the source.</returns>
        internal override ReplicationAddVersionResponse AddVersion(ReplicationFileDescriptor[] fileDescriptors,
                                                          DateTime versionTimestamp, bool isMilestone,
                                                          bool isAppConsistent, ReplicationExtraDetails extraDetails, string OSExtraDetails, string configurationVersion, string vmConfiguration)
        {
            var mthBase = MethodBase.GetCurrentMethod();

            try
            {
                lock (lockObj)
                {
                    // Traced inside the lock, so it marks the point where this call got past any
                    // concurrent Attach, Detach or poll.
                    logger.Trace(this, mthBase, "started processing AddVersion");
                    switch (state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        case State.Created:
                            // Only a session in Created accepts a version. The checks receive the
                            // descriptors, repository location, OS type, configuration version and
                            // BackupControllerOptions.MaxSupportedVmConfigVersion, and run before
                            // the repository is touched.
                            allowedOpProvider.PerformPreAddVersionChecks(fileDescriptors, repo.location,
                                    extraDetails.OsType, configurationVersion, BackupControllerOptions.MaxSupportedVmConfigVersion, isMilestone, logger);

                            // The session's cancelToken is checked between steps rather than
                            // passed into them. A cancellation ends the call with an error
                            // response at the next check.
                            cancelToken.ThrowIfCancellationRequested();
                            // The mappings are kept in the field as well as returned to the
                            // caller.
                            fileMappings = repo.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent,
                            extraDetails, OSExtraDetails, configurationVersion, vmConfiguration);
                            cancelToken.ThrowIfCancellationRequested();
                            // this. separates the field from the parameter of the same name.
                            this.isMilestone = isMilestone;
                            this.CurrentAddVersion = versionTimestamp;
                            // The writer is built by a factory handed to StartWritingTask. The
                            // cast depends on repo having been created as a
                            // ReplicationRepositoryProvider by the constructor's factory.
                            StartWritingTask(() => new ReplicationTargetWriter(versionTimestamp, (ReplicationRepositoryProvider)repo, logger, fileDescriptors));
                            // In Updating, Attach, Detach and a second AddVersion all throw.
                            state = State.Updating;
                            cancelToken.ThrowIfCancellationRequested();
                            logger.Trace(this, mthBase, "version has been successfully added");

                            return new ReplicationAddVersionResponse(fileMappings);
                        case State.CreatedNeedsRollback:
                            throw new Exception("The folder is pending a rollback");
                        case State.RollingBack:
                            throw new Exception("The repository is currently performing a rollback");
                        case State.Updating:
                            throw new Exception("A new version has already been added");
                        case State.MappingPathUpdated:
                            throw new Exception("A new version has already been added and is waiting to be committed");
                        case State.Attaching:
                            throw new Exception("A vm is currently being attached");
                        case State.Attached:
                            throw new Exception("A vm is currently attached");
                        case State.Finalizing:
                            throw new Exception("A new version has already been added and is being committed");
                        case State.Destroying:
                            throw new Exception("a vm is currently being deleted");
                        case State.Detaching:
                            throw new Exception("A vm is currently being detached");
                        case State.Detached:
                            throw new Exception("A vm has been detached");
                        case State.Finished:
                            throw new Exception("The session has ended");
                        case State.GettingMappingPath:
                            throw new Exception("A mapping database is being built for recovery");

                        default:
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", state));
                    }
                }
            }
            catch (Exception ex)
            {
                // Check failures, wrong-state errors and cancellations all come back as an error
                // response.
                logger.Trace(this, mthBase, "An error occurred while processing AddVersion", ex);
                return new ReplicationAddVersionResponse(ex);
            }
        }
    }
}
