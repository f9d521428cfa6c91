/*
 * Runs the target side of one replication session for a single VM as a state machine guarded by
 * lockObj. Each entry point checks the State field and does one of three things: rejects the call,
 * starts a long-running repository operation on asyncTask, or polls that task and moves to the
 * next state. Clients drive rollback, destroy, mapping-path lookup and commit or abort by calling
 * the same method again until the response stops reporting work in progress. Blocks arrive through
 * TransferVmData into a queue that writeTask drains into a ReplicationTargetWriter. FlushQueue is
 * handed to the repository's commit or abort and waits for that drain. Dispose cancels both token
 * sources, waits for both tasks, then releases the repository, logger and options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
	/// <summary>
	/// Derived types supply Attach, Detach and AddVersion; this base owns the shared lifecycle.
	/// Apart from the constructor, Progress and FlushQueue, the operations here catch every
	/// exception, ObjectDisposedException included, and return it inside a response object instead
	/// of throwing to the caller.
	/// </summary>
	abstract class ReplicationTargetProvider : IDisposable
	{
		#region local types
		/// <summary>
		/// Lifecycle of the session. The states that name an ongoing action (RollingBack,
		/// Destroying, GettingMappingPath, Finalizing, Attaching, Detaching) mean a background task
		/// may still be running, and most operations refuse to start while in them.
		/// </summary>
		protected enum State
		{
			/// <summary>
			/// Set by Dispose and by a failed constructor. Every state check in this class throws
			/// ObjectDisposedException from it.
			/// </summary>
			Disposed,
			Created,
			/// <summary>
			/// Chosen in Add mode when the repository reports a pending rollback. PerformRollback
			/// and GetLatestMappingPath start the rollback from here, and a cancelled or faulted
			/// rollback falls back to this state so it can be retried.
			/// </summary>
			CreatedNeedsRollback,
			RollingBack,
			/// <summary>
			/// Only state in which TransferVmData accepts blocks and SetMappingPath accepts a path.
			/// </summary>
			Updating,
			/// <summary>
			/// Reached from Updating by SetMappingPath, so a second SetMappingPath is rejected.
			/// EndSession treats it exactly like Updating.
			/// </summary>
			MappingPathUpdated,
			Attaching,
			Attached,
			/// <summary>
			/// EndSession has started the commit or abort task and later EndSession calls poll it.
			/// </summary>
			Finalizing,
			Detaching,
			/// <summary>
			/// Also the end state of a destroy, whether the destroy task completed, was cancelled
			/// or faulted.
			/// </summary>
			Detached,
			/// <summary>
			/// Terminal for the session; a repeated EndSession rebuilds its answer from the stored
			/// clientStatus.
			/// </summary>
			Finished,
			GettingMappingPath,
			Destroying,			
		}

		#endregion
		/// <summary>
		/// Identifies the VM whose data folder is looked up through repo.Paths when logging file
		/// lists.
		/// </summary>
		public readonly VmIdentifier Vm;
		/// <summary>
		/// Guards state and every transition that reads or writes it. TransferVmData, FlushQueue
		/// and WritingTask do not take it; the writer thread synchronises on writeTask instead.
		/// </summary>
		protected readonly object lockObj = new object();
		
		///<summary>
		///The repository provider
		///</summary>
		protected readonly ReplicationRepositoryProvider repo;

		/// <summary>
		/// Session-wide cancellation. Its token is handed to the write task and to the commit or
		/// abort task. EndSession cancels it once finalizing ends, and Dispose cancels it.
		/// </summary>
		protected readonly CancellationTokenSource cancelTokenSource;

		///<summary>
		///Asynchronous writing queue creation function
		///</summary>
		protected readonly Func<ReplicationQueueGroup.ReplicationQueue> queueCreationFunc;

		/// <summary>
		/// Replication session tracer source for ETW logging
		/// </summary>
		public readonly ITraceSource SessionTracer;

		/// <summary>
		/// Log provider for logging purposes
		/// </summary>
		protected readonly ILogProvider logger;

		/// <summary>
		/// The state of the session
		/// </summary>
		protected ReplicationTargetProvider.State state;

		/// <summary>
		/// Copy of cancelTokenSource.Token, read by the write loop and by TransferVmData to stop
		/// accepting work once the session is cancelled.
		/// </summary>
		protected CancellationToken cancelToken;
		/// <summary>
		/// Created by StartWritingTask. Progress reads its counters, and FlushQueue and Dispose
		/// dispose it.
		/// </summary>
		protected ReplicationTargetWriter writer;
		/// <summary>
		/// Fed by TransferVmData and drained by WritingTask. FlushQueue enqueues a block with file
		/// id 0 and null details as its final block, and WritingTask stops when DequeueBlock
		/// returns null.
		/// </summary>
		protected ReplicationQueueGroup.ReplicationQueue queue;

		///<summary>
		///client status for the added version
		///</summary>
		protected ReplicationClientStatus clientStatus;

		///<summary>
		///A task used by asynchronous operations
		///</summary>
		protected Task asyncTask;

		///<summary>
		///A task used for actual writing of the queued blocks
		///</summary>
		protected Task writeTask;

		///<summary>
		///An exception needed by the write task when an exception is thrown
		///</summary>
		protected Exception writeException;

		///<summary>
		///Indicates whether write queue flushing has completed
		///</summary>
		protected bool writesCompleted;

		protected readonly IReplicationAllowedOperationsProvider allowedOpProvider;

		///<summary>
		///Dictionary for storing file mappings
		///</summary>
		protected Dictionary<string, ulong> fileMappings;

		///<summary>
		///Says whether the version being added is a milestone or not
		///</summary>
		public bool isMilestone;

		///<summary>
		///Version mapping path
		///</summary>
		protected string uploadedMappingPath;

		///<summary>
		///The CRC for the version mapping path file
		///</summary>
		protected uint uploadedMappingCrc;

		///<summary>
		///Set to true when an abort has been called on asyncTask
		///</summary>
		protected bool asyncTaskAborted;

		///<summary>
		///Cancel token for asyncTask
		///</summary>
		protected CancellationTokenSource asyncTaskCancelTokenSource;

		/// <summary>
		/// Built from SblStoreHelper.GetInception() in the constructor and disposed in Dispose;
		/// BackupControllerOptions reads through it.
		/// </summary>
		protected readonly OptionSupport.OptionsManager OptionsManager;

		/// <summary>
		/// Selects the initial state in the constructor. EndSession uses it to let query sessions
		/// finish with Success and to reject a Success status in Add mode before any version was
		/// added.
		/// </summary>
		protected readonly ReplicationOpenMode OpenMode;
		protected readonly bool deltaMode;

		protected Guid attachedVmGuid = Guid.Empty;

		/// <summary>
		/// Written by VmStateUpdate from the commit or abort task thread without lockObj, and read
		/// by EndSession under the lock. Volatile makes each new value visible to the polling
		/// thread.
		/// </summary>
		protected volatile ReplicationSessionStatus sessionStatus = ReplicationSessionStatus.Unknown;

		/// <summary>
		/// Results of the mapping-path task. They are written on the task thread and returned only
		/// after GetLatestMappingPath sees the task RanToCompletion under the lock.
		/// </summary>
		private string latestMappingPath;
		private uint latestMappingCrc;

		#region Backup Options

		/// <summary>
		/// Looked up from the options manager on every access rather than cached.
		/// </summary>
		protected Lannoto.Contracts.Interfaces.OptionSupport.IBackupControllerOptions BackupControllerOptions
		{
			get { return this.OptionsManager.GetOption<Lannoto.Contracts.Interfaces.OptionSupport.IBackupControllerOptions>(); }
		}

		#endregion

		#region abstract methods
		/// <summary>
		/// Implemented by derived types and not called from this base class.
		/// </summary>
		internal abstract ReplicationAttachResponse Attach(DateTime version, string attachVmName, bool abort);
		internal abstract ReplicationDetachResponse Detach(bool leaveVm, bool makeLive, bool abort);
		internal abstract ReplicationAddVersionResponse AddVersion(
			ReplicationFileDescriptor[] fileDescriptors,
			DateTime versionTimestamp,
			bool isMilestone,
			bool isAppConsistent,
			ReplicationExtraDetails extraDetails,
			string osExtraDetails,
			string configurationVersion,
			string vmConfiguration
			);

		public DateTime? CurrentAddVersion { get; protected set; }
		#endregion

		/// <summary>
		/// Read live from the repository on each access. The constructor uses it once to choose
		/// between Created and CreatedNeedsRollback.
		/// </summary>
		public bool NeedsRollback
		{
			get { return this.repo.IsRollbackNeeded; }
		}

		/// <summary>
		/// Maps the state to a ReplicationProgress. Only Updating, MappingPathUpdated and
		/// Finalizing report the writer's counters; every other state reports 0 of 0 with a
		/// matching progress state. Unlike the operations below, this property throws instead of
		/// returning an error.
		/// </summary>
		public ReplicationProgress Progress
		{
			get
			{
				lock (lockObj)
				{
					switch (state)
					{
						case State.Disposed:
							// Not caught here, so the caller sees ObjectDisposedException
							// directly.
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.CreatedNeedsRollback:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Started);
						case State.RollingBack:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Rollback);
						case State.Updating:
						case State.MappingPathUpdated:
							// Reads writer without a null check, so it depends on a writer
							// existing in these two states.
							return new ReplicationProgress(
								this.writer.MaxProgress,
								this.writer.CurrentProgress,
								ReplicationProgressState.Transferring);
						case State.Attaching:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Attaching);
						case State.Attached:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Attached);
						case State.Finalizing:
							// Finalizing tolerates a missing writer and reports 0 of 0 in that
							// case.
							return new ReplicationProgress(
								this.writer?.MaxProgress ?? 0,
								this.writer?.CurrentProgress ?? 0,
								ReplicationProgressState.Merging);
						case State.Detaching:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Detaching);
						case State.Detached:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Detached);
						case State.Finished:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Finished);
						// A mapping-path lookup is reported to the client as Started, not as a
						// separate progress state.
						case State.GettingMappingPath:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Started);
						case State.Destroying:
							return new ReplicationProgress(0, 0, ReplicationProgressState.Destroying);
						default:
							throw new NotSupportedException(string.Format("state not supported: {0}", this.state));
					}
				}
			}
		}

		/// <summary>
		/// Validates arguments, creates the repository through repoFactory, picks the initial state
		/// from openMode and the repository's attached and rollback flags, reads the last
		/// successful version and creates the session token source. Any failure marks the instance
		/// Disposed, logs the VM folder, releases whatever was already created and rethrows.
		/// </summary>
		public ReplicationTargetProvider(
			VmIdentifier vm,
			BackupLocation location,
			Func<ReplicationQueueGroup.ReplicationQueue> queueCreationFunc,
			bool deltaMode,
			ReplicationOpenMode openMode,
			Func<ReplicationRepositoryProvider> repoFactory,
			IReplicationAllowedOperationsProvider allowedOpProvider,
			ITraceSource tracer,
			ILogProvider logger)
		{
			var currentMethod = MethodBase.GetCurrentMethod();

			// A tracer is required, but a null logger falls back to BlankLogProvider.Instance so
			// later Trace calls need no null checks.
			this.SessionTracer = tracer ?? throw new ArgumentNullException("tracer");

			this.logger = logger ?? BlankLogProvider.Instance;

			try
			{
				this.logger.Trace(this, currentMethod, String.Format(
					"Starting session for vm:\ncustomerid: {0}\nclusterid:  {1}\nvmid:       {2}\nlocation:   {3}",
					vm.CustomerId, vm.ClusterId, vm.VmId, location
				));

				this.deltaMode = deltaMode;
				this.logger.Trace(this, currentMethod, String.Format("deltaMode: {0}", deltaMode));

				this.logger.Trace(this, currentMethod, String.Format("OpenMode:  {0}", openMode));
				this.OpenMode = openMode;

				if (vm == null)
				{
					throw new ArgumentNullException("vm");
				}
				if (location == null)
				{
					throw new ArgumentNullException("location");
				}
				if (queueCreationFunc == null)
				{
					throw new ArgumentNullException("queueCreationFunc");
				}
				this.queueCreationFunc = queueCreationFunc;

				if (allowedOpProvider == null)
				{
					new ArgumentNullException("allowedOpProvider");
				}
				this.allowedOpProvider = allowedOpProvider;

				this.OptionsManager = new OptionSupport.OptionsManager(Lannoto.Providers.SblStore.SblStoreHelper.GetInception());

				this.Vm = vm;

				this.logger.Trace(this, currentMethod, "opening repo provider");
				// The repository is created only after the argument checks. Everything below that
				// uses this.repo relies on the factory returning an instance.
				this.repo = repoFactory();

				var vmFolder = this.repo.Paths.VmPath(vm);
				this.logger.DebugLogFileList(vmFolder, "Start Vm data folder file list");

				switch (openMode)
				{
					// Adding a version to a VM that is currently attached is refused with
					// VmAttachedException carrying a message code string.
					case ReplicationOpenMode.Add:
						if (this.repo.IsVmAttached)
						{
							this.logger.Trace(this, currentMethod, "Vm is attached and cannot add a version");
							throw new VmAttachedException("ALTERR_REPLICATIONTARGETPROVIDER_001");
						}

						if (this.NeedsRollback)
						{
							this.logger.Trace(this, currentMethod, "NeedsRollback: true");
							this.state = State.CreatedNeedsRollback;
						}
						else
						{
							this.logger.Trace(this, currentMethod, "NeedsRollback: false");
							this.state = State.Created;
						}
						break;
					// In Attach mode an already attached VM resumes straight in Attached, so the
					// session can go on to detach it; otherwise it starts from Created.
					case ReplicationOpenMode.Attach:
						if (this.repo.IsVmAttached)
						{
							this.logger.Trace(this, currentMethod, "IsVmAttached: true");
							this.state = State.Attached;
						}
						else
						{
							this.logger.Trace(this, currentMethod, "IsVmAttached: false");
							this.state = State.Created;
						}
						break;
					// QueryVersions starts in Created like the other modes; any other open mode is
					// rejected.
					default:
						if (openMode == ReplicationOpenMode.QueryVersions)
						{
							this.state = State.Created;
						}
						else
						{
							throw new NotSupportedException();
						}
						break;
				}

				this.logger.Trace(this, currentMethod, "getting latest successful version");
				DateTime latestSuccessful;
				// IsFirstVersion is true when the repository reports no successful version.
				// LastSuccessful is assigned the out value in either case.
				this.IsFirstVersion = !this.repo.GetLastSuccessful(out latestSuccessful);
				this.logger.Trace(this, currentMethod, string.Format("IsFirstversion:  {0}", this.IsFirstVersion));
				this.logger.Trace(this, currentMethod, string.Format("lastSuccessful:  {0}", latestSuccessful));
				LastSuccessful = latestSuccessful;

				this.logger.Trace(this, currentMethod, "creating cancellation token source");
				// Created last, so if an earlier step throws, the token source is still null,
				// which is why the catch block disposes it with a null-conditional call.
				this.cancelTokenSource = new CancellationTokenSource();
				this.cancelToken = this.cancelTokenSource.Token;

				this.logger.Trace(this, currentMethod, "session started successfully");
			}
			catch (Exception e)
			{
				this.state = State.Disposed;
				try
				{
					// Builds a fresh path provider from location because the failure may have
					// happened before or inside repoFactory, leaving this.repo null.
					string vmFolder = new ReplicationRepositoryPathProvider(location.ToString()).VmPath(vm);
					this.logger.DebugLogFileList(vmFolder, "Start Vm data folder file list");
				}
				catch (Exception ex)
				{
					this.logger.Trace(this, currentMethod, "cannot log file list", ex);
				}

				this.logger.Trace(this, currentMethod, "An error occurred while starting session", e);

				this.logger.Trace(this, currentMethod, "disposing repository provider");
				// Null-conditional calls cover failures that happen before the repository or token
				// source exist.
				this.repo?.Dispose();

				this.logger.Trace(this, currentMethod, "disposing cancellation token");
				this.cancelTokenSource?.Dispose();

				this.logger.Trace(this, currentMethod, "session startup aborted");
				// A bare throw rethrows the original exception with its stack trace after the
				// cleanup.
				throw;
			}
		}

		/// <summary>
		/// Deletes the VM's repository data in two phases. A call from Created or
		/// CreatedNeedsRollback starts repo.Destroy on a background task, switches to Destroying
		/// and returns true. Each later call polls that task: it returns true while the task runs,
		/// then disposes the task and its token source, moves to Detached and returns false or the
		/// fault. Example: first call returns true, a call while the task runs returns true, a call
		/// after it completes returns false and the state is Detached.
		/// </summary>
		public ReplicationDestroyResponse Destroy(bool abort)
		{
			MethodBase currentMethod = MethodBase.GetCurrentMethod();

			try
			{
				lock (lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.CreatedNeedsRollback:
							this.logger.Trace(this, currentMethod, "destroying version");
							// Each background operation gets its own token source, so aborting it
							// does not cancel the session token used by the writer.
							this.asyncTaskCancelTokenSource = new CancellationTokenSource();
							// The task is constructed with the same token it observes, so a
							// cancellation before the task starts leaves it Canceled without
							// running repo.Destroy.
							this.asyncTask = new Task(() =>
							{
								this.repo.Destroy(this.asyncTaskCancelTokenSource.Token);
							}, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							this.asyncTaskAborted = false;
							this.asyncTask.Start();

							this.state = State.Destroying;
							return new ReplicationDestroyResponse(true);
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
						case State.Detaching:
							throw new Exception("A vm is currently being detached");
						case State.Detached:
							throw new Exception("A vm has been detached");
						case State.Finished:
							throw new Exception("The session has ended");
						case State.GettingMappingPath:
							throw new Exception("A mapping database is being built for recovery");
						case State.Destroying:
							// abort cancels the destroy at most once; asyncTaskAborted stops
							// repeated abort calls from cancelling again.
							if (!this.asyncTaskAborted & abort)
							{
								this.asyncTaskCancelTokenSource.Cancel();
								this.asyncTaskAborted = true;
							}
							// Created is not listed because the task is started before the lock is
							// released, so a polling call never sees it unstarted.
							switch (this.asyncTask.Status)
							{
								case TaskStatus.WaitingForActivation:
								case TaskStatus.WaitingToRun:
								case TaskStatus.Running:
								case TaskStatus.WaitingForChildrenToComplete:
									return new ReplicationDestroyResponse(true);
								case TaskStatus.RanToCompletion:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Detached;
									return new ReplicationDestroyResponse(false);
								// A cancelled destroy also ends in Detached, the same as a
								// completed one.
								case TaskStatus.Canceled:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Detached;
									return new ReplicationDestroyResponse(false);
								case TaskStatus.Faulted:
									// The exception is read before Dispose so it can still be
									// returned to the client afterwards.
									var ex = this.asyncTask.Exception;
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Detached;
									return new ReplicationDestroyResponse(ex);
								default:
									throw new NotSupportedException(
										string.Format("replication session async task status value not supported: {0}",
											this.asyncTask.Status));
							}
						default:
							throw new NotSupportedException(
								string.Format("replication session state value not supported: {0}", this.state));
					}
				}
			}
			catch (Exception e)
			{
				this.logger.Trace(this, currentMethod, "An error occurred while processing Destroy", e);
				return new ReplicationDestroyResponse(e);
			}
		}

		/// <summary>
		/// Both values are fixed in the constructor from repo.GetLastSuccessful.
		/// </summary>
		public DateTime LastSuccessful { get; }

		public bool IsFirstVersion { get; }

		/// <summary>
		/// Runs a pending repository rollback, polled the same way as Destroy. Only
		/// CreatedNeedsRollback starts it. A completed rollback moves to Created, while a cancelled
		/// or faulted one returns to CreatedNeedsRollback so a later call can start it again.
		/// </summary>
		internal ReplicationPerformRollbackResponse PerformRollback(bool abort)
		{
			try
			{
				lock (lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.Updating:
						case State.MappingPathUpdated:
						case State.Attaching:
						case State.Attached:
						case State.Finalizing:
						case State.Detaching:
						case State.Detached:
						case State.Finished:
						case State.GettingMappingPath:
						case State.Destroying:
							// ok to call multiple times, just returning not rolling
							return new ReplicationPerformRollbackResponse(false);
						case State.CreatedNeedsRollback:
							this.asyncTaskCancelTokenSource = new CancellationTokenSource();
							this.asyncTask = new Task(() =>
							{
								this.repo.Rollback(this.asyncTaskCancelTokenSource.Token);
							}, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							this.asyncTaskAborted = false;
							this.asyncTask.Start();

							this.state = State.RollingBack;
							return new ReplicationPerformRollbackResponse(true);
						// abort cancels the running rollback at most once; the status switch then
						// reports whether the task has ended.
						case State.RollingBack:
							if (!this.asyncTaskAborted & abort)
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
									return new ReplicationPerformRollbackResponse(true);
								case TaskStatus.RanToCompletion:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Created;
									return new ReplicationPerformRollbackResponse(false);
								case TaskStatus.Canceled:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.CreatedNeedsRollback;
									return new ReplicationPerformRollbackResponse(false);
								case TaskStatus.Faulted:
									var ex = this.asyncTask.Exception;
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.CreatedNeedsRollback;
									return new ReplicationPerformRollbackResponse(ex);
								default:
									throw new NotSupportedException(
										string.Format("replication session async task status value not supported: {0}",
											this.asyncTask.Status));
							}
						default:
							throw new NotSupportedException(
								string.Format("replication session state value not supported: {0}", this.state));
					}
				}
			}
			catch (Exception e)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while procesing PerformRollback", e);
				return new ReplicationPerformRollbackResponse(e);
			}
		}

		/// <summary>
		/// Lists the versions a client may restore: only those fully committed, not deleted and not
		/// locked. For example, versions A (committed), B (committed but locked) and C (not yet
		/// committed) yield only A. The call is refused while a destroy, attach, detach, rollback
		/// or finalization is in progress.
		/// </summary>
		internal ReplicationGetAvailableVersionsResponse GetAvailableVersions()
		{
			try
			{
				lock (lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.CreatedNeedsRollback:
						case State.Updating:
						case State.MappingPathUpdated:
						case State.Attached:
						case State.Detached:
						case State.GettingMappingPath:
							return new ReplicationGetAvailableVersionsResponse(
								this.repo.Versions.Where(
									x => x.FullyCommitted && !x.Deleted && !x.Locked
									).Select(
										x => new ReplicationAvailableVersion
										{
											VersionTimestamp = x.Version,
											IsCrashConsistent = x.CrashConsistent,
											IsMilestone = x.Milestone
										}
									).ToArray()
							);
						case State.Destroying:
							throw new Exception("a vm is currently being destroyed");
						case State.Attaching:
							throw new Exception("a vm is currently being attached");
						case State.Detaching:
							throw new Exception("a vm is currently being detached");
						case State.RollingBack:
							throw new Exception("The repository is currently performing a rollback");
						case State.Finalizing:
							throw new Exception("The repository is currently performing finalization");
						case State.Finished:
							throw new Exception("the session has ended");
						default:
							throw new NotSupportedException(string.Format("invalid enum value: {0}", this.state));
					}
				}
			}
			catch (Exception e)
			{
				// Unlike the other operations, this catch returns the error without tracing it.
				return new ReplicationGetAvailableVersionsResponse(e);
			}
		}

		/// <summary>
		/// Handed as a callback to repo.CommitVersion and repo.AbortVersion, so it runs on the
		/// commit or abort task thread. It needs StartWritingTask to have run, because it uses
		/// queue, writeTask and writer. It enqueues the final block, waits until WritingTask
		/// reports completion, rethrows any write error wrapped in a new exception, and always
		/// disposes writer and queue.
		/// </summary>
		internal void FlushQueue()
		{
			var currentMethod = MethodBase.GetCurrentMethod();
			try
			{
				this.logger.Trace(this, currentMethod, "enqueueing final block to write queue");
				// File id 0 with null details is the final block; TransferVmData refuses file id 0
				// from clients.
				this.queue.EnqueueBlock(0, null);

				// writeTask is the monitor object; WritingTask locks the same object when it
				// records an error and when it pulses completion.
				lock (this.writeTask)
				{
					this.logger.Trace(this, currentMethod, "waiting for write task to finish");
					// The flag is checked in a loop, so no wait happens when the writer already
					// finished before this point, and a wake-up without the flag set goes back to
					// waiting.
					while (!this.writesCompleted)
					{
						Monitor.Wait(this.writeTask);
					}
					if (this.writeException != null)
					{
						this.logger.Trace(this, currentMethod, "an exception occurred on the write task", this.writeException);
						throw new Exception("An error occurred during writing", this.writeException);
					}

					this.logger.Trace(this, currentMethod, "queue flushed");
				}
			}
			finally
			{
				this.logger.Trace(this, currentMethod, "disposing writer");
				this.writer.Dispose();

				this.logger.Trace(this, currentMethod, "disposing queue");
				this.queue.Dispose();
				this.logger.Trace(this, currentMethod, "queue flush finished");
			}
		}

		/// <summary>
		/// Body of writeTask. It writes each dequeued block through the writer until DequeueBlock
		/// returns null, then flushes the writer. The session token is checked after every block.
		/// </summary>
		protected void WritingTask()
		{
			var currentMethod = MethodBase.GetCurrentMethod();
			try
			{

				Tuple<UInt64, ReplicationBlockDetails> block;
				while ((block = this.queue.DequeueBlock()) != null)
				{
					this.writer.WriteBlock(block.Item1, block.Item2);
					this.cancelToken.ThrowIfCancellationRequested();
				}
				this.logger.Trace(this, currentMethod, "write queue is empty. Flushing");
				this.writer.Flush();
				this.logger.Trace(this, currentMethod, "flushed");
			}
			catch (Exception e)
			{
				this.logger.Trace(this, currentMethod, "an error occurred on the write task", e);

				// Only the first error is kept; later ones are logged and dropped.
				lock (this.writeTask)
				{
					if (this.writeException == null)
					{
						this.logger.Trace(this, currentMethod, "setting write exception");
						this.writeException = e;
					}
					else
					{
						this.logger.Trace(this, currentMethod, "write exception has already been set");
					}
				}

				this.logger.Trace(this, currentMethod, "will keep dequeueing until write queue is empty");
				// After an error, the remaining blocks are dequeued and discarded without writing
				// until DequeueBlock returns null. A cancellation here throws out of the catch,
				// but the finally block still runs.
				while (this.queue.DequeueBlock() != null)
				{
					this.cancelToken.ThrowIfCancellationRequested();
				}
				this.logger.Trace(this, currentMethod, "write queue is empty");
			}
			finally
			{
				// Runs on every exit path, so a FlushQueue waiting on writeTask wakes up whether
				// the loop ended normally, by error or by cancellation.
				lock (this.writeTask)
				{
					this.logger.Trace(this, currentMethod, "pulsing writeTask");
					this.writesCompleted = true;
					Monitor.PulseAll(this.writeTask);
				}
			}
		}

		/// <summary>
		/// Creates the queue, then the writer, and only then starts the write task, because
		/// WritingTask reads both fields as soon as it runs. The task is tied to the session token
		/// and runs as LongRunning.
		/// </summary>
		protected void StartWritingTask(Func<ReplicationTargetWriter> writerFactory)
		{
			var currentMethod = MethodBase.GetCurrentMethod();

			this.logger.Trace(this, currentMethod, "started processing StartWritingTask");

			this.logger.Trace(this, currentMethod, "creating queue");
			this.queue = this.queueCreationFunc();

			this.logger.Trace(this, currentMethod, "creating writer");
			this.writer = writerFactory();

			this.logger.Trace(this, currentMethod, "creating write task");
			this.writeTask = new Task(this.WritingTask, this.cancelToken, TaskCreationOptions.LongRunning);

			this.logger.Trace(this, currentMethod, "starting write task");
			this.writeTask.Start();
			this.logger.Trace(this, currentMethod, "write task started");
		}

		/// <summary>
		/// updates the status of the VM
		/// </summary>
		/// <param name="state">Current state of the VM</param>
		protected void VmStateUpdate(ReplicationSessionStatus state)
		{
			this.sessionStatus = state;
		}

		/// <summary>
		/// Ends the session according to the current state and the client's status. Work still
		/// running is either cancelled and waited for synchronously under the lock, or, for
		/// Updating and MappingPathUpdated, replaced by a commit or abort task that later calls
		/// poll in Finalizing. Errors are returned in the response, and the finally block logs the
		/// VM folder whenever the call leaves the session Finished.
		/// </summary>
		internal ReplicationEndSessionResponse EndSession(ReplicationClientStatus clientStatus, string clientErrorCode,
			string clientErrorMessage)
		{
			var currentMethod = MethodBase.GetCurrentMethod();

			try
			{
				lock (this.lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.CreatedNeedsRollback:
							// A query-only session ends with Success whatever status the client
							// reports.
							if (this.OpenMode == ReplicationOpenMode.QueryVersions)
							{
								this.logger.Trace(this, currentMethod,
									string.Format("ending query session. ClientStatus: {0}", clientStatus));
								this.state = State.Finished;
								return new ReplicationEndSessionResponse(ReplicationSessionStatus.Success);
							}

							// end session has been called before AddVersion. Nothing to abort				
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called before AddVersion was called. Nothing to abort. ClientStatus: {0}",
									clientStatus));
							// Throwing here happens before the state assignment, so the session
							// stays in its created state and the client receives an error
							// response.
							if (this.OpenMode == ReplicationOpenMode.Add &&
							    clientStatus == ReplicationClientStatus.Success)
							{
								throw new Exception("replication wasn't started, so client can't be successful");
							}
							this.state = State.Finished;
							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						case State.GettingMappingPath:
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called while a mapping database was being build for recovery. Aborting. ClientStatus: {0}",
									clientStatus));

							// The lookup is cancelled, then waited for while lockObj is held, so
							// other calls block until the task stops. The task's own error is
							// logged and ignored.
							if (this.asyncTaskCancelTokenSource != null)
							{
								this.asyncTaskCancelTokenSource.Cancel();
							}

							//wait for task to finish
							try
							{
								this.logger.Trace(this, currentMethod, "waiting for mapping database task to finish");
								this.asyncTask?.Wait();
							}
							catch (Exception e)
							{
								this.logger.Trace(this, currentMethod, "mapping database task error, ignoring due to an abort", e);
							}

							this.logger.Trace(this, currentMethod, "disposing mapping database task");
							if (this.asyncTask != null)
							{
								this.asyncTask.Dispose();
								this.asyncTask = null;
							}

							this.logger.Trace(this, currentMethod, "disposing mapping database cancellation token");
							this.asyncTaskCancelTokenSource.Dispose();
							this.asyncTaskCancelTokenSource = null;

							this.state = State.Finished;
							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						// An interrupted destroy ends in Detached with LastKnownDetached, whatever
						// status the client reported.
						case State.Destroying:
							// the session has been aborted during the destroy version
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called while a destroy was being performed. Aborting destroy session. ClientStatus: {0}",
									clientStatus));

							if (this.asyncTaskCancelTokenSource != null)
							{
								this.asyncTaskCancelTokenSource.Cancel();
							}

							//wait for task to finish
							try
							{
								this.logger.Trace(this, currentMethod, "waiting for rollback task to finish");
								this.asyncTask?.Wait();
							}
							catch (Exception e)
							{
								this.logger.Trace(this, currentMethod, "destroy task error, ignoring due to an abort", e);
							}

							this.logger.Trace(this, currentMethod, "disposing destroy task");
							if (this.asyncTask != null)
							{
								this.asyncTask.Dispose();
								this.asyncTask = null;
							}

							this.logger.Trace(this, currentMethod, "disposing destroy cancellation token");
							this.asyncTaskCancelTokenSource.Dispose();
							this.asyncTaskCancelTokenSource = null;

							this.state = State.Detached;
							return new ReplicationEndSessionResponse(ReplicationSessionStatus.LastKnownDetached);
						case State.RollingBack:
							// the session has been aborted during the rollback
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called while a rollback was being performed. Aborting rollback session. ClientStatus: {0}",
									clientStatus));
							// Success is rejected before anything is cancelled, so the rollback
							// keeps running and the state stays RollingBack.
							if (clientStatus == ReplicationClientStatus.Success)
							{
								throw new Exception("replication wasn't started, so client can't be successful");
							}

							if (this.asyncTaskCancelTokenSource != null)
							{
								this.asyncTaskCancelTokenSource.Cancel();
							}

							//wait for task to finish
							try
							{
								this.logger.Trace(this, currentMethod, "waiting for rollback task to finish");
								this.asyncTask?.Wait();
							}
							catch (Exception e)
							{
								this.logger.Trace(this, currentMethod, "rollback task error, ignoring due to an abort", e);
							}

							this.logger.Trace(this, currentMethod, "disposing rollback task");
							if (this.asyncTask != null)
							{
								this.asyncTask.Dispose();
								this.asyncTask = null;
							}

							this.logger.Trace(this, currentMethod, "disposing rollback cancellation token");
							this.asyncTaskCancelTokenSource.Dispose();
							this.asyncTaskCancelTokenSource = null;

							this.state = State.Finished;
							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						case State.Attaching:
							// the session has been aborted during the attach
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called while a vm was being attached. ClientStatus: {0}", clientStatus));
							// As with rollback, a Success status is refused before the attach task
							// is touched.
							if (clientStatus == ReplicationClientStatus.Success)
							{
								throw new Exception("attach wasn't completed, so client can't be successful");
							}

							if (this.asyncTaskCancelTokenSource != null)
							{
								this.asyncTaskCancelTokenSource.Cancel();
							}

							//wait for task to finish
							try
							{
								this.logger.Trace(this, currentMethod, "waiting for attach task to finish");
								this.asyncTask?.Wait();
							}
							catch (Exception e)
							{
								this.logger.Trace(this, currentMethod, "attach task error, ignoring due to an abort", e);
							}

							this.logger.Trace(this, currentMethod, "disposing attach task");
							if (this.asyncTask != null)
							{
								this.asyncTask.Dispose();
								this.asyncTask = null;
							}

							this.logger.Trace(this, currentMethod, "disposing attach cancellation token");
							this.asyncTaskCancelTokenSource.Dispose();
							this.asyncTaskCancelTokenSource = null;

							this.state = State.Finished;
							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						// Attach and detach are already complete here, so Success is returned
						// directly and other statuses go through GetErrorEndSessionResponse.
						case State.Attached:
						case State.Detached:
							this.state = State.Finished;

							if (clientStatus == ReplicationClientStatus.Success)
							{
								return new ReplicationEndSessionResponse(ReplicationSessionStatus.Success);
							}

							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						// Success commits the uploaded version with the mapping path and CRC from
						// SetMappingPath; Error and Abort both abort it. In both cases FlushQueue
						// is passed so the repository can drain the pending writes, and the
						// session token lets Dispose or a later EndSession cancel the work.
						case State.Updating:
						case State.MappingPathUpdated:
							this.logger.Trace(this, currentMethod, "ending session: client status = " + clientStatus.ToString());
							switch (clientStatus)
							{
								case ReplicationClientStatus.Success:
									this.logger.Trace(this, currentMethod, "will commit the added version");
									this.asyncTask = new Task(() =>
									{
										this.repo.CommitVersion(this.uploadedMappingPath, this.uploadedMappingCrc, this.VmStateUpdate,
											this.cancelToken, this.FlushQueue);
									}, this.cancelToken, TaskCreationOptions.LongRunning);
									break;
								case ReplicationClientStatus.Error:
									this.logger.Trace(this, currentMethod, "will abort the added version due to a client error");
									this.asyncTask = new Task(() => { this.repo.AbortVersion(this.VmStateUpdate, this.cancelToken, this.FlushQueue); },
										this.cancelToken, TaskCreationOptions.LongRunning);
									break;
								case ReplicationClientStatus.Abort:
									this.logger.Trace(this, currentMethod, "will abort the added version due to an abort");
									this.asyncTask = new Task(() => { this.repo.AbortVersion(this.VmStateUpdate, this.cancelToken, this.FlushQueue); },
										this.cancelToken, TaskCreationOptions.LongRunning);
									break;
								default:
									throw new NotSupportedException(string.Format("invalid clientStatus: {0}", clientStatus));
							}
							// Remembered so later calls in Finalizing or Finished can compare the
							// new status with the first one.
							this.clientStatus = clientStatus;

							this.logger.Trace(this, currentMethod, "starting EndSession task");
							this.asyncTask.Start();
							this.state = State.Finalizing;
							this.logger.Trace(this, currentMethod, "EndSession task started");

							// Returns sessionStatus as it stands when the task has only just
							// started; later calls poll for newer values.
							return new ReplicationEndSessionResponse(this.sessionStatus);
						// Polls the commit or abort task. A switch from an earlier Success to
						// Error or Abort cancels the session token to force the running work to
						// stop, and the stored status is replaced.
						case State.Finalizing:
							// check to see if client status is abort, but a Success client status has previously been used,
							// if so, a ReplicationCommitVersion must have come through and committed the version.
							if (this.clientStatus == ReplicationClientStatus.Success)
							{
								if (clientStatus == ReplicationClientStatus.Error || clientStatus == ReplicationClientStatus.Abort)
								{
									this.logger.Trace(this, currentMethod,
										string.Format(
											"EndSession has previously been called with a Success status. Now it has been called with {0} status. Will force abort any rollbacks", clientStatus));
									this.clientStatus = clientStatus;
									this.cancelTokenSource.Cancel();
									this.logger.Trace(this, currentMethod, "cancelToken signaled");
								}
							}

							switch (this.asyncTask.Status)
							{
								case TaskStatus.Created:
								case TaskStatus.WaitingForActivation:
								case TaskStatus.WaitingToRun:
								case TaskStatus.Running:
								case TaskStatus.WaitingForChildrenToComplete:
									var response = new ReplicationEndSessionResponse(this.sessionStatus);
									// The session can end before the task finishes when the
									// reported status already marks it ended; the token is
									// cancelled so the remaining work stops.
									if (response.IsSessionEnded)
									{
										this.cancelTokenSource.Cancel();
										this.state = State.Finished;
									}
									return response;
								case TaskStatus.RanToCompletion:
									this.logger.Trace(this, currentMethod,
										string.Format("EndSession task status: {0}", TaskStatus.RanToCompletion));
									this.cancelTokenSource.Cancel();
									this.logger.Trace(this, currentMethod, "cancelToken signaled");
									this.state = State.Finished;
									return new ReplicationEndSessionResponse(this.sessionStatus);
								// A cancelled commit or abort is reported as LastKnownDetached
								// rather than as an error.
								case TaskStatus.Canceled:
									this.logger.Trace(this, currentMethod,
										string.Format("EndSession task status: {0}", TaskStatus.Canceled));
									this.cancelTokenSource.Cancel();
									this.logger.Trace(this, currentMethod, "cancelToken signaled");
									this.state = State.Finished;
									return new ReplicationEndSessionResponse(ReplicationSessionStatus.LastKnownDetached);
								case TaskStatus.Faulted:
									this.logger.Trace(this, currentMethod, string.Format("EndSession task status: {0}", TaskStatus.Faulted),
										this.asyncTask.Exception);
									this.cancelTokenSource.Cancel();
									this.logger.Trace(this, currentMethod, "cancelToken signaled");
									this.state = State.Finished;
									// The task's AggregateException is returned to the client.
									return new ReplicationEndSessionResponse(this.asyncTask.Exception);
								default:
									throw new NotSupportedException(
										string.Format("replication session async task status value not supported: {0}",
											this.asyncTask.Status));
							}
						case State.Detaching:
							// the session has been aborted during the detach
							this.logger.Trace(this, currentMethod,
								string.Format(
									"end session has been called while a vm was being Detached. ClientStatus: {0}", clientStatus));
							// As with attach and rollback, Success is refused before the detach
							// task is cancelled.
							if (clientStatus == ReplicationClientStatus.Success)
							{
								throw new Exception("detach wasn't completed, so client can't be successful");
							}

							if (this.asyncTaskCancelTokenSource != null)
							{
								this.asyncTaskCancelTokenSource.Cancel();
							}

							//wait for task to finish
							try
							{
								this.logger.Trace(this, currentMethod, "waiting for detach task to finish");
								this.asyncTask?.Wait();
							}
							catch (Exception e)
							{
								this.logger.Trace(this, currentMethod, "detach task error, ignoring due to an abort", e);
							}

							this.logger.Trace(this, currentMethod, "disposing detach task");
							if (this.asyncTask != null)
							{
								this.asyncTask.Dispose();
								this.asyncTask = null;
							}

							this.logger.Trace(this, currentMethod, "disposing detach cancellation token");
							this.asyncTaskCancelTokenSource.Dispose();
							this.asyncTaskCancelTokenSource = null;

							this.state = State.Finished;
							return this.GetErrorEndSessionResponse(clientStatus, clientErrorCode, clientErrorMessage);
						// A repeated call after the end rebuilds the answer from the stored
						// clientStatus, combined with the error code and message passed in this
						// call.
						case State.Finished:
							// already finished, just return the previous 'cached' response
							this.logger.Trace(this, currentMethod, "session has finished.");
							if (this.clientStatus == ReplicationClientStatus.Success)
							{
								return new ReplicationEndSessionResponse(ReplicationSessionStatus.Success);
							}

							return this.GetErrorEndSessionResponse(this.clientStatus, clientErrorCode, clientErrorMessage);
						default:
							throw new NotSupportedException(
								string.Format("replication session state value not supported: {0}", this.state));
					}
				}
			}
			catch (Exception e)
			{
				this.logger.Trace(this, currentMethod, "An error occurred while ending session", e);
				return new ReplicationEndSessionResponse(e);
			}
			finally
			{
				if (this.state == State.Finished)
				{
					var vmFolder = this.repo.Paths.VmPath(this.Vm);
					this.logger.DebugLogFileList(vmFolder, "Final Vm data folder file list");
				}
			}
		}

		/// <summary>
		/// Turns a non-success end into a response in one of three ways. Error with a code becomes
		/// an exception whose message is the code. No code, for any status, becomes
		/// LastKnownDetached. A code with a status other than Error becomes an abort-with-error
		/// response. Example: Abort with code "X" takes the third branch; Error with an empty code
		/// takes the second.
		/// </summary>
		private ReplicationEndSessionResponse GetErrorEndSessionResponse(ReplicationClientStatus clientStatus, string clientErrorCode, string clientErrorMessage)
		{
			if (clientStatus == ReplicationClientStatus.Error && !String.IsNullOrWhiteSpace(clientErrorCode))
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Client failed with code " + clientErrorCode + " : " + clientErrorMessage);
				return new ReplicationEndSessionResponse(new Exception(clientErrorCode));
			}
			else if (String.IsNullOrWhiteSpace(clientErrorCode))
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Client aborted without error");
				return new ReplicationEndSessionResponse(ReplicationSessionStatus.LastKnownDetached);
			}
			else
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Client aborted with code " + clientErrorCode + " : " + clientErrorMessage);
				return ReplicationEndSessionResponse.GetAbortWithError(new Exception(clientErrorCode));
			}
		}

		/// <summary>
		/// Finds the latest mapping database path and its CRC, polled like Destroy. From
		/// CreatedNeedsRollback it first starts a rollback; when a later poll sees the rollback
		/// complete, it starts the lookup on the same token source. Example: call 1 starts the
		/// rollback, call 2 after it finishes starts the lookup, call 3 after that returns the path
		/// and CRC and the state goes back to Created. Empty responses mean the work is still
		/// running.
		/// </summary>
		internal ReplicationGetLatestMappingPathResponse GetLatestMappingPath()
		{
			try
			{
				lock (lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
							this.asyncTaskCancelTokenSource = new CancellationTokenSource();
							this.asyncTask = new Task(() =>
							{
								// latestMappingCrc is filled through the out parameter on the task
								// thread; both fields are read only once the task has completed.
								this.latestMappingPath = this.repo.GetLatestMappingPath(
									this.asyncTaskCancelTokenSource.Token, out this.latestMappingCrc);
							}, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							this.asyncTaskAborted = false;
							this.asyncTask.Start();

							this.state = State.GettingMappingPath;
							return new ReplicationGetLatestMappingPathResponse();
						case State.CreatedNeedsRollback:
							this.asyncTaskCancelTokenSource = new CancellationTokenSource();
							this.asyncTask = new Task(() => { this.repo.Rollback(this.asyncTaskCancelTokenSource.Token); },
								this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
							this.asyncTaskAborted = false;
							this.asyncTask.Start();

							this.state = State.RollingBack;
							return new ReplicationGetLatestMappingPathResponse();
						case State.GettingMappingPath:
							switch (this.asyncTask.Status)
							{
								case TaskStatus.WaitingForActivation:
								case TaskStatus.WaitingToRun:
								case TaskStatus.Running:
								case TaskStatus.WaitingForChildrenToComplete:
									return new ReplicationGetLatestMappingPathResponse();
								case TaskStatus.RanToCompletion:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Created;
									return new ReplicationGetLatestMappingPathResponse(this.latestMappingPath,
										this.latestMappingCrc);
								case TaskStatus.Canceled:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									// The token is read before Dispose, because reading Token from
									// a disposed CancellationTokenSource throws.
									var token = this.asyncTaskCancelTokenSource.Token;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Created;
									// The cancellation is thrown so that the catch below turns it
									// into an error response.
									throw new OperationCanceledException(token);
								case TaskStatus.Faulted:
									var ex = this.asyncTask.Exception;
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.Created;
									return new ReplicationGetLatestMappingPathResponse(ex);
								default:
									throw new NotSupportedException(
										string.Format("replication session async task status value not supported: {0}",
											this.asyncTask.Status));
							}
						case State.RollingBack:
							switch (this.asyncTask.Status)
							{
								case TaskStatus.WaitingForActivation:
								case TaskStatus.WaitingToRun:
								case TaskStatus.Running:
								case TaskStatus.WaitingForChildrenToComplete:
									return new ReplicationGetLatestMappingPathResponse();
								case TaskStatus.RanToCompletion:
									this.asyncTask.Dispose();
									// The rollback's token source is reused for the lookup, so an
									// abort of either step cancels the same source.
									this.asyncTask = new Task(() =>
									{
										this.latestMappingPath = this.repo.GetLatestMappingPath(
											this.asyncTaskCancelTokenSource.Token, out this.latestMappingCrc);
									}, this.asyncTaskCancelTokenSource.Token, TaskCreationOptions.LongRunning);
									this.asyncTaskAborted = false;
									this.asyncTask.Start();
									this.state = State.GettingMappingPath;
									return new ReplicationGetLatestMappingPathResponse();
								case TaskStatus.Canceled:
									this.asyncTask.Dispose();
									this.asyncTask = null;
									var token = this.asyncTaskCancelTokenSource.Token;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.CreatedNeedsRollback;
									throw new OperationCanceledException(token);
								case TaskStatus.Faulted:
									var ex = this.asyncTask.Exception;
									this.asyncTask.Dispose();
									this.asyncTask = null;
									this.asyncTaskCancelTokenSource.Dispose();
									this.asyncTaskCancelTokenSource = null;
									this.state = State.CreatedNeedsRollback;
									return new ReplicationGetLatestMappingPathResponse(ex);
								default:
									throw new NotSupportedException(
										string.Format("replication session async task status value not supported: {0}",
											this.asyncTask.Status));
							}
						// Updating, Attached, Finalizing and the remaining states cannot run a
						// lookup.
						default:
							throw new NotSupportedException(
								string.Format("{0} is not supported in the current state: {1}", nameof(GetLatestMappingPath),
									this.state));
					}
				}
			}
			catch (Exception e)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while procesing PerformRollback", e);
				return new ReplicationGetLatestMappingPathResponse(e);
			}
		}

		/// <summary>
		/// Records the client-built mapping path and CRC for the Success commit started by
		/// EndSession. It is accepted once, and only in Updating, which it moves to
		/// MappingPathUpdated. A null path is rejected; any CRC value is accepted.
		/// </summary>
		internal BaseResponse SetMappingPath(string path, uint crc)
		{
			try
			{
				lock (lockObj)
				{
					switch (this.state)
					{
						case State.Disposed:
							throw new ObjectDisposedException("ReplicationTargetProvider");
						case State.Created:
						case State.CreatedNeedsRollback:
						case State.RollingBack:
						case State.GettingMappingPath:
							throw new Exception("a new version has not been added yet");
						case State.Updating: // have already called AddVersion
							if (path == null)
							{
								throw new ArgumentNullException("path");
							}
							this.uploadedMappingPath = path;
							this.uploadedMappingCrc = crc;

							this.state = State.MappingPathUpdated;
							break;
						case State.MappingPathUpdated:
							throw new Exception("mapping path has already been set");
						case State.Attaching:
							throw new Exception("A VM is currently being attached");
						case State.Attached:
							throw new Exception("A VM is currently attached");
						case State.Finalizing:
							throw new Exception("session is ending");
						case State.Detaching:
							throw new Exception("a vm is currently being detached");
						case State.Destroying:
							throw new Exception("a vm is currently being deleted");
						case State.Detached:
							throw new Exception("a vm has been detached");
						case State.Finished:
							throw new Exception("session is ended");
						default:
							throw new NotSupportedException(
								string.Format("replication session state value not supported: {0}", this.state));
					}
				}

				// Reached only from the Updating branch, since every other branch throws.
				return new BaseResponse();
			}
			catch (Exception e)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while setting mapping path", e);
				return new BaseResponse(e);
			}
		}

		/// <summary>
		/// Queues a client's blocks for the write task. It does not take lockObj and reads the
		/// state directly. A file id of 0 or a null block array is rejected, and blocks are
		/// accepted only in Updating.
		/// </summary>
		internal BaseResponse TransferVmData(ulong fileId, ReplicationBlockDetails[] blocks)
		{
			try
			{
				if (fileId == 0)
				{
					throw new ArgumentNullException("fileId");
				}

				if (blocks == null)
				{
					throw new ArgumentNullException("blocks");
				}

				switch (this.state)
				{
					case State.Disposed:
						throw new ObjectDisposedException("ReplicationTargetProvider");
					case State.Updating:
						// An earlier writer failure is reported on the next transfer, so the
						// client stops sending data.
						if (this.writeException != null)
						{
							throw new Exception("An error occurred on the writing thread", this.writeException);
						}
						// Once the session token is cancelled by EndSession or Dispose, further
						// blocks are refused.
						this.cancelToken.ThrowIfCancellationRequested();

						this.queue.EnqueueBlocks(fileId, blocks);
						break;
					default:
						throw new Exception(string.Format("not in an updating state: {0}", this.state));
				}

				return new BaseResponse();
			}
			catch (Exception e)
			{
				this.logger.Trace(this, MethodBase.GetCurrentMethod(), "An error occurred while procesing TransferVmData", e);
				return new BaseResponse(e);
			}
		}

		/// <summary>
		/// Tears the session down once; the Disposed state guards against a second run. Tokens are
		/// cancelled first so both tasks can stop, the queue is disposed, then the write task is
		/// waited for and disposed with its writer, then the operation task. The repository is
		/// released only after both waits, because the task bodies call into it; the tokens, logger
		/// and options follow. All of this runs while lockObj is held.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			lock (lockObj)
			{
				// Uses a non-short-circuit &, but both operands are plain booleans, so the effect
				// is the same as &&.
				if (this.state != State.Disposed & disposing)
				{
					var currentMethod = MethodBase.GetCurrentMethod();

					this.state = State.Disposed;

					this.logger.Trace(this, currentMethod, "disposing session");

					this.cancelTokenSource.Cancel();
					if (this.asyncTaskCancelTokenSource != null)
					{
						this.asyncTaskCancelTokenSource.Cancel();
					}
					this.logger.Trace(this, currentMethod, "cancelToken signaled");

					this.queue?.Dispose();
					this.logger.Trace(this, currentMethod, "write queue disposed");

					//wait for writing task
					try
					{
						// A failed or cancelled write task surfaces as an exception from Wait; it
						// is logged as a warning and teardown continues.
						this.logger.Trace(this, currentMethod, "waiting for write task");
						this.writeTask?.Wait();
					}
					catch (Exception e)
					{
						this.logger.TraceWarning(this.logger, MethodBase.GetCurrentMethod(), "Failed to wait for write task", e);
					}

					this.logger.Trace(this, currentMethod, "disposing write task");
					this.writeTask?.Dispose();

					this.logger.Trace(this, currentMethod, "disposing writer");
					this.writer?.Dispose();

					//wait for endsession task
					try
					{
						this.logger.Trace(this, currentMethod, "waiting for EndSession task");
						// Waits for whichever operation task is still set, whether commit, abort,
						// rollback, destroy or lookup, and only warns if it failed.
						this.asyncTask?.Wait();
					}
					catch (Exception e)
					{
						this.logger.TraceWarning(this.logger, MethodBase.GetCurrentMethod(), "Failed to wait for EndSession task", e);
					}

					this.logger.Trace(this, currentMethod, "disposing EndSession task");
					this.asyncTask?.Dispose();

					this.logger.Trace(this, currentMethod, "disposing repo provider");
					this.repo.Dispose();

					this.logger.Trace(this, currentMethod, "disposing cancellation token");
					this.cancelTokenSource.Dispose();
					this.asyncTaskCancelTokenSource?.Dispose();

					this.logger.Trace(this, currentMethod, "disposing logger");
					this.logger.Dispose();
					OptionsManager.Dispose();
				}
			}
		}

		/// <summary>
		/// Public entry point that runs the full teardown with disposing set to true.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
		}
	}
}
