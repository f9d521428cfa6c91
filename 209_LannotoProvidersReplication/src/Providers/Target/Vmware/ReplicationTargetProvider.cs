/*
 * Runs the VMware side of a replication target session as a state machine on the inherited `state`
 * field, with every transition made under `lockObj`. Attach and Detach are polled. The first call
 * starts a long-running task and moves to Attaching or Detaching, later calls report whether it is
 * still pending, and the call that sees the task finished disposes it and records the final state.
 * AddVersion is synchronous: it registers the version with the repository and starts a writing
 * task built around a ReplicationTargetWriter. All three methods catch every exception, including
 * the state errors they throw themselves, and return it inside a response object instead of
 * rethrowing.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware
{
	internal class ReplicationTargetProvider : Base.ReplicationTargetProvider
	{
		/// <summary>
		/// Handed unchanged to each ReplicationTargetWriter that AddVersion creates; the
		/// constructor rejects null so the writer never receives a missing factory.
		/// </summary>
		private readonly Func<DateTime, IVmwareControllerOptions, IVddkManaged> vddkFactory;

		/// <summary>
		/// Passed to the pre-attach and pre-add-version checks so they can judge the operation
		/// against this host.
		/// </summary>
		private readonly ReplicationHostDetails replicationHost;

		private IVmwareControllerOptions VmwareControllerOptions =>
			OptionsManager.GetOption<IVmwareControllerOptions>();

		/// <summary>
		/// The repository is not built here: a factory delegate is handed to the base, and it
		/// substitutes BlankLogProvider.Instance for the repository when logger is null. Delta mode
		/// is fixed to false for this target.
		/// </summary>
		public ReplicationTargetProvider(Guid serverId, Guid instanceId, VmIdentifier vm, BackupLocation location, ReplicationHostDetails replicationHost, Func<ReplicationQueueGroup.ReplicationQueue> queueCreationFunc, ReplicationOpenMode openMode, IReplicationAllowedOperationsProvider allowedOpProvider, Func<ILogProvider, string, string, Lannoto.Contracts.Interfaces.PathBuilders.IDisposableTemporaryFolderProvider> tempFolderBuilder, Func<DateTime, IVmwareControllerOptions, IVddkManaged> vddkFactory, ITraceSource tracer, ILogProvider logger)
			: base(vm, location, queueCreationFunc, deltaMode: false, openMode, () => new ReplicationRepositoryProvider(serverId, instanceId, vm, location, replicationHost, openMode, allowedOpProvider, tempFolderBuilder(logger, "", ""), logger ?? BlankLogProvider.Instance), allowedOpProvider, tracer, logger)
		{
			this.vddkFactory = vddkFactory ?? throw new ArgumentNullException(nameof(vddkFactory));
			this.replicationHost = replicationHost;
		}

		/// <summary>
		/// Polling protocol traced from the code: Attach(v, name, false) in Created starts the task
		/// and returns (true, false, Empty). Repeated calls return the same while the task is
		/// pending. Once it has run to completion, one call returns (false, true, guid) and the
		/// state becomes Attached.
		/// </summary>
		internal override ReplicationAttachResponse Attach(DateTime version, string attachVmName, bool abort)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			try
			{
				// The attach task writes attachedVmGuid from another thread, so every read and
				// change of shared session fields here happens under this lock.
				lock (lockObj)
				{
					switch (state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
							// Aborting before anything has started is a no-op: the state stays
							// Created and the response reports no work pending and none done.
							if (abort)
							{
								return new ReplicationAttachResponse(false, false, Guid.Empty);
							}
							// A fresh token source is created for each operation and disposed,
							// along with the task, by whichever poll observes the task's end.
							asyncTaskCancelTokenSource = new CancellationTokenSource();
							// The task is only constructed here; it starts after asyncTaskAborted
							// is reset. Its body runs the pre-attach checks against the
							// repository's OS type, then AttachVersion with the cancellation
							// token, so a failed check faults the task before any attach work.
							asyncTask = new Task(delegate
							{
								Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType osType = repo.ExtraDetails.OsType;
								allowedOpProvider.PerformPreAttachChecks(osType, logger, replicationHost);
								Guid guid = repo.AttachVersion(version, attachVmName, asyncTaskCancelTokenSource.Token);
								// The result is published under the same lock that the
								// RanToCompletion branch holds when it reads attachedVmGuid.
								lock (lockObj)
								{
									attachedVmGuid = guid;
								}
							}, asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							// Reset so that the first abort during this attach is the one that
							// triggers cancellation.
							asyncTaskAborted = false;
							asyncTask.Start();
							state = State.Attaching;
							return new ReplicationAttachResponse(true, false, Guid.Empty);
						case State.CreatedNeedsRollback:
							throw new Exception("repository needs rollback before a version can be attached");
						case State.RollingBack:
							throw new Exception("repository is currently performing a rollback");
						case State.Updating:
						case State.MappingPathUpdated:
							throw new Exception("session is currently adding a new replication version");
						case State.Attaching:
							// Cancellation is requested only once per operation and is
							// cooperative. After it, the task may still end as RanToCompletion or
							// Faulted, not only Canceled.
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
									return new ReplicationAttachResponse(true, false, Guid.Empty);
								case TaskStatus.RanToCompletion:
								{
									// The task and token source are cleared before the state
									// change, so a later operation always starts with fresh ones.
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									state = State.Attached;
									return new ReplicationAttachResponse(false, true, attachedVmGuid);
								}
								case TaskStatus.Canceled:
								{
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									// A cancelled attach returns to Created so an attach can be
									// requested again.
									state = State.Created;
									logger.Trace(this, methodBase, "Attaching VM has been cancelled");
									return new ReplicationAttachResponse(false, false, Guid.Empty);
								}
								case TaskStatus.Faulted:
								{
									// The exception is read before Dispose because the task object
									// must not be used after disposal.
									AggregateException exception = asyncTask.Exception;
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									// A faulted attach also returns to Created, making the
									// operation retryable; the failure travels back in the
									// response.
									state = State.Created;
									logger.Trace(this, methodBase, "An error occurred while attaching VM", exception);
									return new ReplicationAttachResponse(exception);
								}
								default:
									throw new NotSupportedException($"replication session async task status value not supported: {asyncTask.Status}");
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
							throw new NotSupportedException($"replication session state value not supported: {state}");
					}
				}
			}
			catch (Exception inner)
			{
				logger.Trace(this, methodBase, "an error occurred while attaching VM", inner);
				return new ReplicationAttachResponse(inner);
			}
		}

		/// <summary>
		/// Mirrors Attach's polling pattern but starts from Attached. On success the session ends
		/// in Detached, a state from which Attach, Detach and AddVersion all refuse further work.
		/// </summary>
		internal override ReplicationDetachResponse Detach(bool leaveVm, bool makeLive, bool abort)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			try
			{
				lock (lockObj)
				{
					switch (state)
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
							// Aborting before a detach has started leaves the VM attached and
							// reports no work.
							if (abort)
							{
								return new ReplicationDetachResponse(false, false);
							}
							asyncTaskCancelTokenSource = new CancellationTokenSource();
							asyncTask = new Task(delegate
							{
								// leaveVm is inverted: with leaveVm false, true is passed in both
								// the first and third positions of DetachVersion.
								repo.DetachVersion(!leaveVm, makeLive, !leaveVm, asyncTaskCancelTokenSource.Token);
							}, asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							asyncTaskAborted = false;
							asyncTask.Start();
							state = State.Detaching;
							return new ReplicationDetachResponse(true, false);
						case State.Finalizing:
							throw new Exception("session is ending");
						case State.Detaching:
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
								case TaskStatus.RanToCompletion:
								{
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									// The attached VM id is cleared only on a successful detach;
									// cancelled or faulted detaches keep it, because the VM
									// remains attached.
									attachedVmGuid = default(Guid);
									state = State.Detached;
									return new ReplicationDetachResponse(false, true);
								}
								case TaskStatus.Canceled:
								{
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									// A cancelled detach returns to Attached so the detach can be
									// retried.
									state = State.Attached;
									logger.Trace(this, methodBase, "Detaching VM has been cancelled");
									return new ReplicationDetachResponse(false, false);
								}
								case TaskStatus.Faulted:
								{
									AggregateException exception = asyncTask.Exception;
									asyncTask.Dispose();
									asyncTask = null;
									asyncTaskCancelTokenSource.Dispose();
									asyncTaskCancelTokenSource = null;
									// A faulted detach returns to Attached, just like
									// cancellation, and reports the exception in the response.
									state = State.Attached;
									logger.Trace(this, methodBase, "An error occurred while detaching VM", exception);
									return new ReplicationDetachResponse(exception);
								}
								default:
									throw new NotSupportedException($"replication session async task status value not supported: {asyncTask.Status}");
							}
						case State.Detached:
							throw new Exception("A vm has been detached");
						case State.Finished:
							throw new Exception("session is ended");
						case State.GettingMappingPath:
							throw new Exception("A mapping database is being built for recovery");
						default:
							throw new NotSupportedException($"replication session state value not supported: {state}");
					}
				}
			}
			catch (Exception inner)
			{
				logger.Trace(this, methodBase, "an error occurred while detaching VM", inner);
				return new ReplicationDetachResponse(inner);
			}
		}

		/// <summary>
		/// Unlike Attach and Detach this is not polled. Only the Created state accepts a new
		/// version, and the call returns the file mappings produced by the repository.
		/// </summary>
		internal override ReplicationAddVersionResponse AddVersion(ReplicationFileDescriptor[] fileDescriptors, DateTime versionTimestamp, bool isMilestone, bool isAppConsistent, ReplicationExtraDetails extraDetails, string OSExtraDetails, string configurationVersion, string vmConfiguration)
		{
			MethodBase methodBase = MethodBase.GetCurrentMethod();
			try
			{
				lock (lockObj)
				{
					logger.Trace(this, methodBase, "started processing AddVersion");
					switch (state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
							// The checks run before any repository change; if they throw, the
							// catch below turns the error into a failure response and the state
							// stays Created.
							allowedOpProvider.PerformPreAddVersionChecks(fileDescriptors, repo.location, extraDetails.OsType, configurationVersion, BackupControllerOptions.MaxSupportedVmConfigVersion, isMilestone, logger, replicationHost);
							// cancelToken is checked between steps. A cancellation seen before
							// state is set to Updating leaves the state at Created; one seen
							// afterwards leaves it at Updating while still returning a failure
							// response.
							cancelToken.ThrowIfCancellationRequested();
							fileMappings = repo.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent, extraDetails, OSExtraDetails, configurationVersion, vmConfiguration);
							cancelToken.ThrowIfCancellationRequested();
							this.isMilestone = isMilestone;
							CurrentAddVersion = versionTimestamp;
							// The writer is built through a delegate. The cast requires repo to be
							// the VMware ReplicationRepositoryProvider, which is what this class's
							// constructor supplies to the base.
							StartWritingTask(() => new ReplicationTargetWriter(versionTimestamp, (ReplicationRepositoryProvider)repo, logger, fileDescriptors, vddkFactory));
							// Updating makes later AddVersion, Attach and Detach calls fail until
							// the session moves on.
							state = State.Updating;
							cancelToken.ThrowIfCancellationRequested();
							logger.Trace(this, methodBase, "version has been successfully added");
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
							throw new NotSupportedException($"replication session state value not supported: {state}");
					}
				}
			}
			catch (Exception inner)
			{
				logger.Trace(this, methodBase, "An error occurred while processing AddVersion", inner);
				return new ReplicationAddVersionResponse(inner);
			}
		}
	}
}
