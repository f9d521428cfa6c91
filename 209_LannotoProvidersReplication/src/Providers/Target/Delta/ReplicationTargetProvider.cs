/*
 * Runs one delta replication session on the target as a state machine held in the base class's
 * state field, with every transition made under lockObj. AddVersion is accepted only in Created.
 * It runs the allowed-operation checks, records the version in the repository, starts a writer and
 * moves to Updating. Attach and Detach are polled: the first call starts a long-running task and
 * returns at once, and later calls read the task's status to complete, cancel or fail the
 * transition. No exception leaves these methods; each is caught, traced and returned inside the
 * response object.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.Providers.Replication.Providers.Target.Delta
{
    /// <summary>
    /// Delta variant of the target provider: passes deltaMode true to the base and
    /// builds its repository lazily through repoFactory, so nothing is opened until the base
    /// asks for it.
    /// </summary>
    internal class ReplicationTargetProvider : Base.ReplicationTargetProvider
    {
        /// <summary>
        /// The repository factory captures serverId, instanceId and the delegate arguments, so it
        /// builds a fresh ReplicationRepositoryProvider, and calls tempFolderBuilder again, each
        /// time it is invoked. A null logger is replaced by BlankLogProvider only for the
        /// repository; the base receives the logger exactly as passed.
        /// </summary>
        public ReplicationTargetProvider(
            Guid serverId,
            Guid instanceId,
            VmIdentifier vm,
            BackupLocation location,
            Func<Providers.Target.Base.ReplicationQueueGroup.ReplicationQueue> queueCreationFunc,
            Func<string, ILogProvider, IHyperVSharedRestoreOperations> hyperVRestoreOperations,
            Func<string, IReplicationHostAttachProvider> attachProvider,
            ReplicationOpenMode openMode,
            IReplicationAllowedOperationsProvider allowedOpProvider,
            Func<ILogProvider, string, string, IDisposableTemporaryFolderProvider> tempFolderBuilder,            
            ITraceSource tracer,
            ILogProvider logger
            )
            : base(
                  vm,
                  location,
                  queueCreationFunc,
                  deltaMode: true,
                  openMode: openMode,
                  repoFactory: () => new ReplicationRepositoryProvider(
                      serverId,
                      instanceId,
                      vm,
                      location,
                      openMode,
                      hyperVRestoreOperations,
                      attachProvider,
                      allowedOpProvider,
                      tempFolderBuilder(logger, "", ""),
                      logger ?? BlankLogProvider.Instance
                      ),
                  allowedOpProvider: allowedOpProvider,
                  tracer: tracer,
                  logger: logger)
        {
        }

        /// <summary>
        /// Returns the file mappings produced by the repository, or a response wrapping the
        /// exception. Disposal, cancellation, failed checks and wrong-state rejections all end up
        /// in that error response.
        /// </summary>
        internal override ReplicationAddVersionResponse AddVersion(ReplicationFileDescriptor[] fileDescriptors, DateTime versionTimestamp, bool isMilestone, bool isAppConsistent, ReplicationExtraDetails extraDetails, string OSExtraDetails, string configurationVersion, string vmConfiguration)
        {
            var methodInfo = MethodBase.GetCurrentMethod();
            try
            {
                // Set before the lock and before the state check, so CurrentAddVersion changes
                // even when the call is then rejected.
                CurrentAddVersion = versionTimestamp;

                lock (this.lockObj)
                {
                    logger.Trace(this, methodInfo, "started processing AddVersion");

                    switch (this.state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        case State.Created:
                            // The checks run before the repository is touched. If one throws, the
                            // state stays Created and the caller gets an error response.
                            this.allowedOpProvider.PerformPreAddVersionChecks(
                                fileDescriptors,
                                this.repo.location,
                                extraDetails.OsType,
                                configurationVersion,
                                BackupControllerOptions.MaxSupportedVmConfigVersion,
                                isMilestone,
                                this.logger);
                            // Each cancellation check throws OperationCanceledException into the
                            // catch below. The state is only assigned further down, so a cancelled
                            // call leaves it at Created.
                            this.cancelToken.ThrowIfCancellationRequested();
                            this.fileMappings = this.repo.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent, extraDetails, OSExtraDetails, configurationVersion, vmConfiguration);
                            this.cancelToken.ThrowIfCancellationRequested();

                            this.isMilestone = isMilestone;
                            // The cast relies on repo being the ReplicationRepositoryProvider that
                            // the constructor's factory builds. The writer receives the same
                            // timestamp and descriptors that were passed to the repository.
                            StartWritingTask(() => new ReplicationTargetWriter(versionTimestamp, (ReplicationRepositoryProvider)this.repo, this.logger, fileDescriptors));
                            // Updating is set only after the writer task has been started. If
                            // StartWritingTask throws, the session stays in Created.
                            this.state = State.Updating;
                            this.cancelToken.ThrowIfCancellationRequested();
                            logger.Trace(this, methodInfo, "version has been successfully added");
                            // Returns the mappings kept in fileMappings, the same array the
                            // repository produced above.
                            return new ReplicationAddVersionResponse(this.fileMappings);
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
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", this.state));
                    }
                }

            }
            catch (Exception ex)
            {
                // Logs the failure and turns it into a response, so callers must inspect the
                // response rather than catch.
                logger.Trace(this, methodInfo, "An error occurred while processing AddVersion", ex);
                return new ReplicationAddVersionResponse(ex);
            }
        }

        /// <summary>
        /// Called repeatedly to poll. In Created, abort returns a (false, false) response without
        /// starting anything. Otherwise the call starts the attach task, moves to Attaching and
        /// returns (true, false). Calls made in Attaching return (true, false) while the task runs.
        /// When it ends, they return (false, true, guid) and move to Attached, or revert to Created
        /// on cancel or fault.
        /// </summary>
        internal override ReplicationAttachResponse Attach(DateTime version, string attachVmName, bool abort)
        {
            var methodInfo = MethodBase.GetCurrentMethod();
            try
            {
                lock (this.lockObj)
                {
                    switch (this.state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        case State.Created:
                            if (abort)
                            {
                                return new ReplicationAttachResponse(false, false, default(Guid));
                            }

                            // A new token source is created for each operation. The poll disposes
                            // it and clears the field once the task has been observed to finish.
                            this.asyncTaskCancelTokenSource = new CancellationTokenSource();
                            // The task body runs without holding lockObj. Only publishing the
                            // attached VM's Guid takes the lock, so status polls are not blocked
                            // during the long attach.
                            this.asyncTask = new Task(() =>
                            {
                                //check guest os allowed for attach while not holding the lock
                                HostOperatingSystemType osType = repo.ExtraDetails.OsType;
                                // A failing pre-attach check here does not return an immediate
                                // error. It faults the task and is reported on a later poll, which
                                // also puts the state back to Created.
                                this.allowedOpProvider.PerformPreAttachChecks(osType, this.logger);

                                Guid attachedVmGuid = this.repo.AttachVersion(version, attachVmName, this.asyncTaskCancelTokenSource.Token);
                                // The write is locked because the poll reads attachedVmGuid under
                                // the same lock once it sees RanToCompletion.
                                lock (this.lockObj)
                                {
                                    this.attachedVmGuid = attachedVmGuid;
                                }
                            }, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
                            this.asyncTaskAborted = false;
                            this.asyncTask.Start();
                            // Start is called while lockObj is held, so the task's inner lock
                            // waits until this method returns. By then the state already reads
                            // Attaching.
                            this.state = State.Attaching;
                            return new ReplicationAttachResponse(true, false, default(Guid));
                        case State.CreatedNeedsRollback:
                            throw new Exception("repository needs rollback before a version can be attached");
                        case State.RollingBack:
                            throw new Exception("repository is currently performing a rollback");
                        case State.Updating:
                        case State.MappingPathUpdated:
                            throw new Exception("session is currently adding a new replication version");
                        case State.Attaching:
                            // Cancel is issued at most once per operation. Cancellation is
                            // cooperative: the task reaches Canceled only if AttachVersion throws
                            // on the token, or if the task had not started yet. Otherwise it may
                            // still complete and move the session to Attached after an abort.
                            if (!this.asyncTaskAborted && abort)
                            {
                                this.asyncTaskCancelTokenSource.Cancel();
                                this.asyncTaskAborted = true;
                            }
                            // Maps task status to the session. Running statuses give in-progress,
                            // RanToCompletion gives Attached with the Guid, and Canceled or
                            // Faulted return to Created so a later Attach can start over.
                            switch (this.asyncTask.Status)
                            {
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    return new ReplicationAttachResponse(true, false, default(Guid));
                                case TaskStatus.RanToCompletion:
                                    // The task and token source are disposed and nulled on every
                                    // terminal status, so the next operation starts with fresh
                                    // ones.
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    this.state = State.Attached;
                                    return new ReplicationAttachResponse(false, true, this.attachedVmGuid);
                                case TaskStatus.Canceled:
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    this.state = State.Created;
                                    logger.Trace(this, methodInfo, "Attaching VM has been cancelled");
                                    return new ReplicationAttachResponse(false, false, default(Guid));
                                case TaskStatus.Faulted:
                                    // The AggregateException is read before the task is disposed.
                                    // It is then both traced and returned to the caller.
                                    var aggException = this.asyncTask.Exception;
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    this.state = State.Created;
                                    logger.Trace(this, methodInfo, "An error occurred while attaching VM", aggException);
                                    return new ReplicationAttachResponse(aggException);
                                default:
                                    // Reached only for a TaskStatus not listed above, for example
                                    // Created if the task had not been started.
                                    throw new NotSupportedException(string.Format("replication session async task status value not supported: {0}", this.asyncTask.Status));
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
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", this.state));
                    }

                }

            }
            catch (Exception ex)
            {
                // Covers the wrong-state rejections and the NotSupportedException cases alike,
                // returning them inside the response.
                logger.Trace(this, methodInfo, "an error occurred while attaching VM", ex);
                return new ReplicationAttachResponse(ex);
            }
        }

        /// <summary>
        /// Mirrors Attach, starting from Attached. Abort in Attached returns (false, false) without
        /// starting anything. Otherwise a detach task is started and the state moves to Detaching.
        /// Success moves to Detached; cancel or fault returns to Attached so the detach can be
        /// retried.
        /// </summary>
        internal override ReplicationDetachResponse Detach(bool leaveVm, bool makeLive, bool abort)
        {
            var methodInfo = MethodBase.GetCurrentMethod();
            try
            {
                lock (this.lockObj)
                {
                    switch (this.state)
                    {
                        case State.Disposed:
                            throw new ObjectDisposedException("ReplicationTargetProvider");
                        case State.Created:
                            throw new Exception("a VM has not been attached");
                        case State.CreatedNeedsRollback:
                            throw new Exception("repository needs rollback before a version can be attached");
                        case State.RollingBack:
                            throw new Exception("repository is currently performing a rollback");
                        case State.Updating:
                        case State.MappingPathUpdated:
                            throw new Exception("session is currently adding a new replication version");
                        case State.Destroying:
                            throw new Exception("a vm is currently being deleted");
                        case State.Attaching:
                            throw new Exception("session is currently attaching a replication version");
                        case State.Attached:
                            if (abort)
                            {
                                return new ReplicationDetachResponse(false, false);
                            }

                            this.asyncTaskCancelTokenSource = new CancellationTokenSource();
                            this.asyncTask = new Task(() =>
                            {
                                // leaveVm is inverted into the first and third arguments. For
                                // example, leaveVm = false with makeLive = true passes (true,
                                // true, true), while leaveVm = true passes (false, makeLive,
                                // false).
                                this.repo.DetachVersion(!leaveVm, makeLive, !leaveVm, this.asyncTaskCancelTokenSource.Token);
                            }, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
                            this.asyncTaskAborted = false;
                            this.asyncTask.Start();
                            this.state = State.Detaching;
                            return new ReplicationDetachResponse(true, false);
                        case State.Finalizing:
                            throw new Exception("session is ending");
                        case State.Detaching:
                            // Same single-cancel rule as Attach. The task may still finish
                            // normally if DetachVersion ignores the token.
                            if (!this.asyncTaskAborted && abort)
                            {
                                this.asyncTaskCancelTokenSource.Cancel();
                                this.asyncTaskAborted = true;
                            }
                            switch (this.asyncTask.Status)
                            {
                                case TaskStatus.WaitingForActivation:
                                case TaskStatus.WaitingToRun:
                                case TaskStatus.Running:
                                case TaskStatus.WaitingForChildrenToComplete:
                                    return new ReplicationDetachResponse(true, false);
                                case TaskStatus.RanToCompletion:
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    // attachedVmGuid is cleared only on a successful detach. A
                                    // cancelled or failed detach keeps it, together with the
                                    // Attached state.
                                    this.attachedVmGuid = default(Guid);
                                    this.state = State.Detached;
                                    return new ReplicationDetachResponse(false, true);
                                case TaskStatus.Canceled:
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    // Reverting to Attached keeps the VM usable and lets a new
                                    // Detach call start a fresh task.
                                    this.state = State.Attached;
                                    logger.Trace(this, methodInfo, "Detaching VM has been cancelled");
                                    return new ReplicationDetachResponse(false, false);
                                case TaskStatus.Faulted:
                                    var aggException = this.asyncTask.Exception;
                                    this.asyncTask.Dispose();
                                    this.asyncTask = null;
                                    this.asyncTaskCancelTokenSource.Dispose();
                                    this.asyncTaskCancelTokenSource = null;
                                    this.state = State.Attached;
                                    logger.Trace(this, methodInfo, "An error occurred while detaching VM", aggException);
                                    return new ReplicationDetachResponse(aggException);
                                default:
                                    throw new NotSupportedException(string.Format("replication session async task status value not supported: {0}", this.asyncTask.Status));
                            }
                        case State.Detached:
                            throw new Exception("A vm has been detached");
                        case State.Finished:
                            throw new Exception("session is ended");
                        case State.GettingMappingPath:
                            throw new Exception("A mapping database is being built for recovery");
                        default:
                            throw new NotSupportedException(string.Format("replication session state value not supported: {0}", this.state));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Trace(this, methodInfo, "an error occurred while detaching VM", ex);
                return new ReplicationDetachResponse(ex);
            }
        }
    }
}
