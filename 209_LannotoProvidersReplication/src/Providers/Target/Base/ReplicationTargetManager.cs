/*
 * Runs the target side of VM replication as a single per-process manager that keeps one
 * provider-backed session per replication run, keyed by a fresh session id. GetInstance loads or
 * creates a persistent server id on disk, then builds the manager once. StartSession validates the
 * request, opens a per-session trace log, picks a delta or VMware provider and stores the session.
 * Most later calls look up the session by id and forward to its provider, or return a "Session ID
 * not found" response. EndSession and the store's own disposal remove sessions and raise the ended
 * event; the `sessions` object is the lock for the store and for the disposed flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Lannoto.Base.Streams;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.Contracts.OffsiteServer.Data.Replication;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Attach;
using Lannoto.Providers.Replication.Providers.Target.Vmware;
using Lannoto.Providers.Replication.Stores;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.Replication;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
	/// <summary>
	/// Every public session operation reports failure through its response object rather than by
	/// throwing, except where a provider call itself throws.
	/// </summary>
	public sealed class ReplicationTargetManager : IReplicationTarget, IDisposable
	{
		/// <summary>
		/// A new value is made each time the process loads this type, unlike ServerId, which is
		/// read back from disk and so stays the same across restarts.
		/// </summary>
		public static readonly Guid InstanceId = Guid.NewGuid();

		/// <summary>
		/// Capacity given to MergeSemaphore, both as its initial count and as its maximum.
		/// </summary>
		private const int MaximumConcurrentMerges = 5;
		private static readonly object instanceLock = new object();
		/// <summary>
		/// Static, so every session of every instance shares this queue group, and Dispose tears it
		/// down for the whole process.
		/// </summary>
		internal static readonly ReplicationQueueGroup queueManager = new ReplicationQueueGroup(536870912);
		/// <summary>
		/// Built lazily by GetInstance under instanceLock and kept for the life of the process.
		/// </summary>
		private static ReplicationTargetManager instance;

		private readonly ILogProvider logger;
		private readonly IOffsiteServerProviderFactory factory;

		/// <summary>
		/// Read from or written to ReplicationServerId.txt by GetInstance, and never the empty
		/// Guid, because the constructor rejects that.
		/// </summary>
		public readonly Guid ServerId;
		/// <summary>
		/// Allows at most five concurrent holders; it is created here and disposed by Dispose.
		/// </summary>
		public readonly Semaphore MergeSemaphore;

		private readonly ReplicationTargetTraceManager replicationTargetTraceManager;
		/// <summary>
		/// Bound to the factory's temp-folder method and handed unchanged to every provider this
		/// manager creates.
		/// </summary>
		private readonly Func<ILogProvider, string, string, IDisposableTemporaryFolderProvider> tempFolderBuilder;

		/// <summary>
		/// Holds the live sessions keyed by session id; every read or change of it happens under
		/// lock (this.sessions).
		/// </summary>
		private readonly ReplicationSessionStore<Guid, ReplicationSession> sessions;
		private bool disposed;

		/// <summary>
		/// Only the factory from the first successful call is used; later calls return the existing
		/// instance and ignore their argument.
		/// </summary>
		public static ReplicationTargetManager GetInstance(IOffsiteServerProviderFactory factory)
		{
			// Double-checked: the outer test skips the lock once the instance exists, and the
			// inner test stops a second thread that waited on the lock from building another one.
			if (instance == null)
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						string serverIdFilePath = Path.Combine(factory.ProfileFolderProvider.AosFolderParent, "Config", "ReplicationServerId.txt");
						// The profile's Config folder is made when missing (a new profile has none yet).
						Directory.CreateDirectory(Path.GetDirectoryName(serverIdFilePath));
						// Up to ten tries: each failure decrements the count and sleeps 6 seconds,
						// and the tenth failure (count reaching 0) rethrows, so a locked file can
						// delay startup by about 54 seconds while instanceLock is held.
						int attemptsLeft = 10;
						Guid serverId = default(Guid);
						while (attemptsLeft > 0)
						{
							try
							{
								// FileShare.None makes an open by another process fail, which
								// lands in the catch below and is retried.
								using (CompatibleFileStream compatibleFileStream = new CompatibleFileStream(serverIdFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
								{
									bool needsNewId = true;
									// An id stored in "N" format is exactly 32 hex characters, so
									// 32 UTF-8 bytes; a file of any other length, including a
									// freshly created empty one, gets a new id.
									if (compatibleFileStream.Length == 32L)
									{
										byte[] buffer = new byte[32];
										compatibleFileStream.Seek(0L, SeekOrigin.Begin);
										if (Lannoto.Base.Streams.StreamExtension.ReadFull(compatibleFileStream, buffer, 0, 32) == 32)
										{
											string s = null;
											try
											{
												s = Encoding.UTF8.GetString(buffer, 0, 32);
												// Parsing must succeed in "N" format exactly; on
												// failure, or any exception while decoding,
												// needsNewId stays true and the file is overwritten.
												if (s != null && Guid.TryParseExact(s, "N", out serverId))
												{
													needsNewId = false;
												}
											}
											catch
											{
											}
										}
									}
									if (needsNewId)
									{
										serverId = Guid.NewGuid();
										factory.ReplicationLogger.Trace(null, MethodBase.GetCurrentMethod(), string.Format("New Replication Server Id Created: {0}", serverId));
										string serverIdText = serverId.ToString("N");
										byte[] bytes = Encoding.UTF8.GetBytes(serverIdText);
										compatibleFileStream.Seek(0L, SeekOrigin.Begin);
										// Writes from the start of the file and then truncates to
										// 32 bytes, so a longer file with bad content is cut back
										// to exactly the new id.
										compatibleFileStream.Write(bytes, 0, 32);
										compatibleFileStream.SetLength(32L);
									}
								}
								// Leaves the retry loop after the first attempt that got through
								// the using block without an exception.
								break;
							}
							catch
							{
								if (0 >= --attemptsLeft)
								{
									throw;
								}
							}
							Thread.Sleep(6000);
						}
						factory.ReplicationLogger.Trace(null, MethodBase.GetCurrentMethod(), string.Format("Using Replication Server Id: {0}", serverId));
						factory.ReplicationLogger.Trace(null, MethodBase.GetCurrentMethod(), string.Format("Using Replication Instance Id: {0}", InstanceId));
						// Assigned only after serverId is settled, so other threads that pass the
						// outer null test see a manager with a valid id.
						instance = new ReplicationTargetManager(factory, serverId);
					}
				}
			}
			return ReplicationTargetManager.instance;
		}

		/// <summary>
		/// Private: instances come only from GetInstance, which supplies a non-empty serverId.
		/// </summary>
		private ReplicationTargetManager(IOffsiteServerProviderFactory factory, Guid serverId)
		{
			if (factory == null)
			{
				throw new ArgumentNullException("factory");
			}
			// The empty Guid is rejected the same way as a null reference.
			if (serverId == default(Guid))
			{
				throw new ArgumentNullException("serverId");
			}
			this.tempFolderBuilder = new Func<ILogProvider, string, string, IDisposableTemporaryFolderProvider>(factory.GetIDisposableTempFolderProvider);
			this.ServerId = serverId;

			this.factory = factory;
			this.logger = factory.ReplicationLogger;
			this.MergeSemaphore = new Semaphore(MaximumConcurrentMerges, MaximumConcurrentMerges);
			this.sessions = new ReplicationSessionStore<Guid, ReplicationSession>(this.logger);
			// These handlers run when the store disposes a session on its own rather than through
			// EndSession, so those sessions still raise an ended event and close their trace log.
			this.sessions.ItemOnDisposing += StaleItemDisposing;
			this.sessions.ItemOnDisposed += StateItemDisposed;
			this.replicationTargetTraceManager = new ReplicationTargetTraceManager(factory.PathTimestampProvider, factory.ProfileFolderProvider);
		}

		#region Session store handlers

		/// <summary>
		/// Reports the session as Closed with a TimeoutException carrying the error code, using the
		/// session's own job, mode and version data.
		/// </summary>
		private void StaleItemDisposing(ReplicationSession item)
		{
			this.RaiseSessionEndedEvent(item, ReplicationSessionStatus.Closed, new TimeoutException("ALTERR_REPLICATIONTARGETMANAGER_001"));
		}

		/// <summary>
		/// Closes the session's trace log with a Closed status; EndSession does the same with the
		/// final response status instead.
		/// </summary>
		private void StateItemDisposed(ITraceSource sessionTracer)
		{
			this.replicationTargetTraceManager.DisposeSessionTraceSource(sessionTracer, ReplicationSessionStatus.Closed);
		}

		/// <summary>
		/// Returns null for the empty Guid without logging, and logs a trace line when a non-empty
		/// id is not in the store.
		/// </summary>
		private ReplicationSession GetSession(Guid sessionId)
		{
			MethodBase currentMethod = MethodBase.GetCurrentMethod();
			if (sessionId == default(Guid))
			{
				return null;
			}
			// Taken here so that lookups cannot overlap StartSession adding a session or
			// EndSession removing one.
			lock (sessions)
			{
				ReplicationSession replicationSession;
				if (!this.sessions.TryGetValue(sessionId, out replicationSession))
				{
					this.logger.Trace(this, currentMethod, string.Format("Replication:{0} - session not found", sessionId));
					return null;
				}
				return replicationSession;
			}
		}

		#endregion

		#region IReplicationTarget Members

		/// <summary>
		/// Adds the session's ExtraDetails, kept from StartSession, to the caller's arguments
		/// before forwarding to the provider.
		/// </summary>
		public ReplicationAddVersionResponse AddVersion(Guid sessionId, ReplicationFileDescriptor[] fileDescriptors, DateTime versionTimestamp, bool isMilestone, bool isAppConsistent, string restoreOSExtraDetails, string configurationVersion, string vmConfiguration)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.AddVersion(fileDescriptors, versionTimestamp, isMilestone, isAppConsistent, session.ExtraDetails, restoreOSExtraDetails, configurationVersion, vmConfiguration);
			}
			return new ReplicationAddVersionResponse(new Exception("Session ID not found"));
		}

		public ReplicationPerformRollbackResponse PerformRollback(Guid sessionId, bool abort)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.PerformRollback(abort);
			}
			return new ReplicationPerformRollbackResponse(new Exception("Session ID not found"));
		}

		/// <summary>
		/// The provider decides whether the session is really over; if IsSessionEnded is false the
		/// response is returned as it is and the session stays in the store.
		/// </summary>
		public ReplicationEndSessionResponse EndSession(Guid sessionId, ReplicationClientStatus clientStatus, string errorCode, string errorMessage)
		{
			MethodBase currentMethod = MethodBase.GetCurrentMethod();
			ReplicationSession session = this.GetSession(sessionId);
			if (session == null)
			{
				return new ReplicationEndSessionResponse(new Exception("Session ID not found"));
			}
			ReplicationEndSessionResponse replicationEndSessionResponse = session.Provider.EndSession(clientStatus, errorCode, errorMessage);
			if (replicationEndSessionResponse.IsSessionEnded)
			{
				lock (this.sessions)
				{
					this.logger.Trace(this, currentMethod, string.Format("replication session has ended: {0} response status is: {1} client: {2}", sessionId, replicationEndSessionResponse.Status, clientStatus));
					// The status is finalised before the ended event is raised and before the
					// trace log is closed, so both carry the adjusted status.
					replicationEndSessionResponse = this.FinaliseEndSessionResponseStatus(clientStatus, replicationEndSessionResponse, errorCode);
					this.logger.Trace(this, currentMethod, string.Format("final response status is: {0}", replicationEndSessionResponse.Status));
					this.logger.Trace(this, currentMethod, string.Format("disposing replication session: {0}", sessionId));
					// Raised before Remove, while the session is still stored, using the session's
					// job and provider data.
					this.RaiseSessionEndedEvent(session, replicationEndSessionResponse);
					this.sessions.Remove(sessionId);
					// Closes the per-session log with the final status, as the last step after the
					// session has left the store.
					this.replicationTargetTraceManager.DisposeSessionTraceSource(session.SessionTracer, replicationEndSessionResponse.Status);
					this.logger.Trace(this, currentMethod, string.Format("replication session disposed: {0}", sessionId));
				}
			}
			return replicationEndSessionResponse;
		}

		public ReplicationGetLatestMappingPathResponse GetLatestMappingPath(Guid sessionId)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.GetLatestMappingPath();
			}
			return new ReplicationGetLatestMappingPathResponse(new Exception("Session ID not found"));
		}

		public Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse SetMappingPath(Guid sessionId, string path, uint crc)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.SetMappingPath(path, crc);
			}
			return new Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse(new Exception("Session ID not found"));
		}

		public event EventHandler<ReplicationSessionEventArgs> OnSessionStarted;

		/// <summary>
		/// Fires OnSessionStarted only when there are subscribers and the mode is ReSyncWithOod;
		/// any other mode raises nothing, and a handler's exception is logged as a warning, never
		/// rethrown.
		/// </summary>
		private void RaiseSessionStartedEvent(StartReplicationSessionDetails sessionDetails, BackupLocation backupLocationDetails, Guid sessionId, string customerId, string customerAccountName, Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob slimJob, ReplicationOpenMode replicationOpenMode, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOperatingSystemType, DateTime sourceOperationStartTime)
		{
			try
			{
				if (this.OnSessionStarted != null && replicationOpenMode == ReplicationOpenMode.ReSyncWithOod)
				{
					ReplicationSessionEventArgs args = new ReplicationSessionEventArgs(slimJob, customerAccountName, customerId,
						backupLocationDetails, replicationOpenMode, hostOperatingSystemType, sourceOperationStartTime);
					this.OnSessionStarted(this, args);
				}
			}
			catch (Exception ex)
			{
				this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Concat("Failed to handle OnSessionStarted for VM ", sessionDetails.VmName), ex);
			}
		}

		/// <summary>
		/// Pulls the customer id, job, open mode, OS type and start time from a stored session and
		/// delegates to the overload above.
		/// </summary>
		private void RaiseSessionStartedEvent(ReplicationSession session, StartReplicationSessionDetails sessionDetails, BackupLocation backupLocationDetails, Guid sessionId, string customerAccountName)
		{
			try
			{
				RaiseSessionStartedEvent(sessionDetails, backupLocationDetails, sessionId, session.Provider.Vm.CustomerId, customerAccountName, session.slimJob, session.OpenMode, session.OsType, session.SourceOperationStartTime);
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed to handle OnSessionStarted for session {0}", session.Key), ex);
			}
		}

		public event EventHandler<ReplicationSessionEventArgs> OnSessionEnded;

		/// <summary>
		/// Turns an end response into an error for the event: Closed gets an exception holding the
		/// response's error code, even if that code is blank. Error gets the response code, or the
		/// fallback code when it is blank, and any other status gets no exception.
		/// </summary>
		private void RaiseSessionEndedEvent(ReplicationEndSessionResponse endResponse, Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob slimJob, ReplicationOpenMode replicationOpenMode, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOperatingSystemType, DateTime sourceOperationStartTime, bool isMilestone, DateTime? version, bool isVmAttached)
		{
			try
			{
				if (OnSessionEnded != null && replicationOpenMode == ReplicationOpenMode.ReSyncWithOod)
				{
					ReplicationSessionStatus status = endResponse.Status;
					Exception errorException = null;
					switch (endResponse.Status)
					{
						case ReplicationSessionStatus.Closed:
							errorException = new Exception(endResponse.ErrorCode);
							break;
						case ReplicationSessionStatus.Error:
							if (string.IsNullOrWhiteSpace(endResponse.ErrorCode))
							{
								errorException = new Exception("ALTERR_REPLICATIONTARGETMANAGER_002");
							}
							else
							{
								errorException = new Exception(endResponse.ErrorCode);
							}
							break;
					}
					RaiseSessionEndedEvent(status, errorException, slimJob, replicationOpenMode, hostOperatingSystemType, sourceOperationStartTime, isMilestone, version, isVmAttached);
				}
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to handle OnSessionStarted ", ex);
			}
		}

		/// <summary>
		/// Used by EndSession; passes the provider's milestone flag and current version, with
		/// isVmAttached always false.
		/// </summary>
		private void RaiseSessionEndedEvent(ReplicationSession session, ReplicationEndSessionResponse endResponse)
		{
			try
			{
				RaiseSessionEndedEvent(endResponse, session.slimJob, session.OpenMode, session.OsType, session.SourceOperationStartTime, session.Provider.isMilestone, session.Provider.CurrentAddVersion, false);
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed to handle OnSessionStarted for session {0}", session.Key), ex);
			}
		}

		/// <summary>
		/// Builds the ended event arguments and invokes OnSessionEnded, again only for
		/// ReSyncWithOod with at least one subscriber and with handler exceptions logged.
		/// </summary>
		private void RaiseSessionEndedEvent(ReplicationSessionStatus status, Exception errorException, Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob slimJob, ReplicationOpenMode replicationOpenMode, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOperatingSystemType, DateTime sourceOperationStartTime, bool isMilestone, DateTime? version, bool isVmAttached)
		{
			try
			{
				if (OnSessionEnded != null && replicationOpenMode == ReplicationOpenMode.ReSyncWithOod)
				{
					ReplicationSessionEventArgs args = new ReplicationSessionEventArgs(slimJob, version, replicationOpenMode, isMilestone, hostOperatingSystemType,
						status, sourceOperationStartTime, isVmAttached, errorException);

					this.OnSessionEnded(this, args);
				}
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to handle OnSessionStarted", ex);
			}
		}

		/// <summary>
		/// Used by the store's disposing handler, where no end response exists, so the status and
		/// exception are given directly.
		/// </summary>
		private void RaiseSessionEndedEvent(ReplicationSession session, ReplicationSessionStatus status, Exception errorException)
		{
			try
			{
				RaiseSessionEndedEvent(status, errorException, session.slimJob, session.OpenMode, session.OsType, session.SourceOperationStartTime, session.Provider.isMilestone, session.Provider.CurrentAddVersion, false);
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodBase.GetCurrentMethod(), string.Format("Failed to handle OnSessionEnded for session {0}", session.Key), ex);
			}
		}


		/// <summary>
		/// Idempotent under the sessions lock: the first call disposes the store, the shared static
		/// queue group and the semaphore, and later calls return at once.
		/// </summary>
		public void Dispose()
		{
			lock (this.sessions)
			{
				if (this.disposed)
				{
					return;
				}
				this.disposed = true;
				this.sessions.Dispose();
				ReplicationTargetManager.queueManager.Dispose();
				this.MergeSemaphore.Dispose();
			}
		}

		/// <summary>
		/// A session without a replication host (Hyper-V): the repository keeps each disk as
		/// delta files and attaches through the local Hyper-V host.
		/// </summary>
		public ReplicationStartSessionResponse StartSession(
			string customerId,
			string customerAccountName,
			string customerDisplayName,
			BackupLocation backupLocationDetails,
			StartReplicationSessionDetails sessionDetails)
		{
			// Forwards with a null replication host; StartSession passes that host on only to the
			// VMware provider and to the start-session checks.
			return StartSession(customerId, customerAccountName, customerDisplayName, null, backupLocationDetails, sessionDetails);
		}

		public ReplicationStartSessionResponse StartSession(
			string customerId,
			string customerAccountName,
			string customerDisplayName,
			ReplicationHostDetails replicationHost,
			BackupLocation backupLocationDetails,
			StartReplicationSessionDetails sessionDetails)
		{
			MethodBase currentMethod = MethodBase.GetCurrentMethod();
			// The id is made before any validation so that every log line and any failure event
			// for this attempt carry it.
			Guid sessionId = Guid.NewGuid();
			TraceLogProvider traceLogProvider;
			logger.Trace(this, currentMethod, string.Format(
				"replication:{0} - starting replication\ncustomerId: {1}\nclusterId:  {2}\nvmId:       {3}\nvmName:     {4}\nlocation:   {5}",
				/* 0 */ sessionId,
				/* 1 */ customerId,
				/* 2 */ sessionDetails.ClusterId,
				/* 3 */ sessionDetails.VmSystemId,
				/* 4 */ sessionDetails.VmName,
				/* 5 */ backupLocationDetails));
			ITraceSource traceSource = null;
			// Every exception below, including the validation ArgumentNullExceptions, ends in the
			// outer catch and comes back as a failed response rather than being thrown.
			try
			{
				if (string.IsNullOrWhiteSpace(customerId))
				{
					throw new ArgumentNullException("customerId");
				}
				if (string.IsNullOrWhiteSpace(customerAccountName))
				{
					throw new ArgumentNullException("customerAccountName");
				}
				if (string.IsNullOrWhiteSpace(customerDisplayName))
				{
					throw new ArgumentNullException("customerDisplayName");
				}
				if (string.IsNullOrWhiteSpace(sessionDetails.ClusterId))
				{
					throw new ArgumentNullException("ClusterId");
				}
				if (string.IsNullOrWhiteSpace(sessionDetails.VmSystemId))
				{
					throw new ArgumentNullException("VmSystemId");
				}
				if (string.IsNullOrWhiteSpace(sessionDetails.VmName))
				{
					throw new ArgumentNullException("VmName");
				}
				if (backupLocationDetails == null)
				{
					throw new ArgumentNullException("backupLocationDetails");
				}
				// Trimmed and upper-cased with invariant culture, so " abc-1 " becomes "ABC-1";
				// the VmIdentifier is built from these normalised values.
				customerId = customerId.Trim().ToUpperInvariant();
				string clusterId = sessionDetails.ClusterId.Trim().ToUpperInvariant();
				string vmSystemId = sessionDetails.VmSystemId.Trim().ToUpperInvariant();

				logger.Trace(this, currentMethod, string.Format(
					"replication:{0} - creating replication logger",
					/* 0 */ sessionId));
				ReplicationTargetTraceManager.SessionInfo sessionInfo = new ReplicationTargetTraceManager.SessionInfo(sessionId, sessionDetails.VmName, vmSystemId, sessionDetails.HostType, DateTime.Now, sessionDetails.ReplicationOpenMode);
				// Created before the start-session checks so the checks write into this session's
				// own log; kept in traceSource so a failure path can close it.
				traceSource = replicationTargetTraceManager.CreateSessionTraceSource(sessionInfo);
				traceLogProvider = new TraceLogProvider(traceSource, true);
				ReplicationAllowedOperationsProvider replicationAllowedOperationsProvider = ReplicationAllowedOperationsProvider.GetInstance(this.factory);
				replicationAllowedOperationsProvider.PerformStartSessionChecks(sessionDetails, backupLocationDetails, traceLogProvider, replicationHost);
				// Held across provider creation, the rollback check and the insert, so concurrent
				// starts are serialised and no lookup sees a half-built session.
				lock (this.sessions)
				{
					Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType startSessionHostOs = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType.Unknown;
					ReplicationTargetProvider replicationTargetProvider;
					try
					{
						logger.Trace(this, currentMethod, string.Format("replication:{0} - creating replication provider - open mode: {1}", sessionId, sessionDetails.ReplicationOpenMode));
						// Worked out before the provider is built because the VMware VDDK callback
						// below captures this value.
						startSessionHostOs = GetHostOperatingSystemTypeForSession(backupLocationDetails, customerId, sessionDetails);
						// VMware replicas live on the replication host; any other VM is kept as
						// delta files here.
						replicationTargetProvider = sessionDetails.HostType != HostType.VmWare
							? (ReplicationTargetProvider)new Delta.ReplicationTargetProvider(ServerId, InstanceId, new VmIdentifier(customerId, clusterId, vmSystemId), backupLocationDetails
								, new Func<ReplicationQueueGroup.ReplicationQueue>(ReplicationTargetManager.queueManager.CreateQueue)
								, factory.GetHyperVSharedRestoreOperations
								, (string sourceVmSystemId) => ReplicationHostAttachProvider.GetInstance(sourceVmSystemId, factory, traceLogProvider)
								, sessionDetails.ReplicationOpenMode, replicationAllowedOperationsProvider, tempFolderBuilder
								, traceSource, traceLogProvider)
							: new Vmware.ReplicationTargetProvider(ServerId, InstanceId, new VmIdentifier(customerId, clusterId, vmSystemId), backupLocationDetails
							, replicationHost, new Func<ReplicationQueueGroup.ReplicationQueue>(ReplicationTargetManager.queueManager.CreateQueue)
								, sessionDetails.ReplicationOpenMode, replicationAllowedOperationsProvider, tempFolderBuilder
							, (DateTime operationTime, IVmwareControllerOptions vmwareControllerOptions) =>
							{
								// Runs later, whenever the provider asks for a VDDK instance, and
								// uses the host OS and session id captured at start.
								return factory.GetVddkManagedInstance(startSessionHostOs, sessionId.ToString("d"), operationTime, vmwareControllerOptions, traceLogProvider);
							}
						, traceSource, traceLogProvider);
						// Reading NeedsRollback here makes any failure of the repository check
						// surface now; the provider is then disposed before the exception
						// continues outward.
						try
						{
							logger.Trace(this, currentMethod, string.Format("replication:{0} - checking if repository needs to be rolled back", sessionId));
							bool needsRollback = replicationTargetProvider.NeedsRollback;
						}
						catch (Exception ex)
						{
							logger.Trace(this, currentMethod, string.Format("replication:{0} - an error occurred while checking if repository needs to be rolled back. Disposing provider", sessionId), ex);
							replicationTargetProvider.Dispose();
							logger.Trace(this, currentMethod, string.Format("replication:{0} - provider disposed", sessionId));
							throw;
						}
					}
					catch (Exception ex)
					{
						logger.Trace(this, currentMethod, string.Format("replication:{0} - an error occurred while starting provider or checking if repository needs to be rolled back", sessionId), ex);
						throw;
					}
					logger.Trace(this, currentMethod, string.Format("replication:{0} - adding session to session list", sessionId));
					ReplicationSession replicationSession = new ReplicationSession(sessionId, replicationTargetProvider, sessionDetails, customerDisplayName);
					// If the insert throws (for example for an id already in the store) the
					// session is disposed and the exception goes to the outer catch.
					try
					{
						this.sessions.Add(sessionId, replicationSession);
					}
					catch
					{
						replicationSession.Dispose();
						throw;
					}
					logger.Trace(this, currentMethod, string.Format("replication:{0} - session started", sessionId));
					// Raised only after the session is stored, and its own failures are logged, so
					// the start cannot be undone by an event handler.
					RaiseSessionStartedEvent(replicationSession, sessionDetails, backupLocationDetails, sessionId, customerAccountName);
					// NeedsRollback is read again here and returned to the client with the
					// first-version flag, last successful version and resolved host OS.
					ReplicationStartSessionResponse replicationStartSessionResponse = new ReplicationStartSessionResponse(sessionId, replicationTargetProvider.IsFirstVersion, replicationTargetProvider.LastSuccessful, replicationTargetProvider.NeedsRollback, startSessionHostOs);
					return replicationStartSessionResponse;
				}
			}
			catch (Exception ex)
			{
				logger.Trace(this, currentMethod, string.Format("replication:{0} - an error occurred while starting replication session", sessionId), ex);
				// At this point customerId is the normalised value if validation passed and the
				// raw argument otherwise; traceSource is null when the failure came before the
				// trace log was created.
				HandleFailedStartSession(sessionDetails, backupLocationDetails, sessionId, customerId, customerAccountName, customerDisplayName, ex, traceSource, logger);

				// IsVmAttached lets the caller tell a VM-already-attached refusal apart from other
				// start failures.
				return new ReplicationStartSessionResponse(ex) { IsVmAttached = (ex is VmAttachedException) };
			}
		}

		public ReplicationDestroyResponse Destroy(Guid sessionId, bool abort)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.Destroy(abort);
			}
			return new ReplicationDestroyResponse(new Exception("Session ID not found"));
		}

		public ReplicationAttachResponse Attach(Guid sessionId, DateTime versionTimestamp, string attachVmName, bool abort)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session == null)
			{
				return new ReplicationAttachResponse(new Exception("Session ID not found"));
			}
			return session.Provider.Attach(versionTimestamp, attachVmName, abort);
		}

		public ReplicationDetachResponse Detach(Guid sessionId, bool leaveVm, bool makeLive, bool abort)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session == null)
			{
				return new ReplicationDetachResponse(new Exception("Session ID not found"));
			}
			return session.Provider.Detach(leaveVm, makeLive, abort);
		}

		public Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse TransferVmData(Guid sessionId, ulong fileId, ReplicationBlockDetails[] blocks)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.TransferVmData(fileId, blocks);
			}
			return new Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse(new Exception("Session ID not found"));
		}

		/// <summary>
		/// Reads the store-wide progress under the sessions lock; any exception becomes an error
		/// response instead of propagating.
		/// </summary>
		public ReplicationGetProgressResponse GetProgress()
		{
			ReplicationGetProgressResponse result;
			try
			{
				lock (this.sessions)
				{
					result = new ReplicationGetProgressResponse(this.sessions.Progress);
				}
			}
			catch (Exception ex)
			{
				result = new ReplicationGetProgressResponse(ex);
			}
			return result;
		}

		/// <summary>
		/// Wraps the one session's progress in a single-element array so the response has the same
		/// shape as the store-wide overload.
		/// </summary>
		public ReplicationGetProgressResponse GetProgress(Guid sessionId)
		{
			ReplicationGetProgressResponse result;
			try
			{
				ReplicationSession session = this.GetSession(sessionId);
				result = ((session == null) ? new ReplicationGetProgressResponse(new Exception("Session ID not found")) : new ReplicationGetProgressResponse(new ProgressContainer[]
				{
					session.Progress
				}));
			}
			catch (Exception ex)
			{
				result = new ReplicationGetProgressResponse(ex);
			}
			return result;
		}

		/// <summary>
		/// Only checks that the id is still in the store and returns an empty success response if
		/// it is.
		/// </summary>
		public Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse Keepalive(Guid sessionId)
		{
			if (this.GetSession(sessionId) == null)
			{
				return new Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse(new Exception("Session ID not found"));
			}
			return new Lannoto.Obs.SharedContracts.Service.Data.Responses.BaseResponse();
		}

		public ReplicationGetAvailableVersionsResponse GetAvailableVersions(Guid sessionId)
		{
			ReplicationSession session = this.GetSession(sessionId);
			if (session != null)
			{
				return session.Provider.GetAvailableVersions();
			}
			return new ReplicationGetAvailableVersionsResponse(new Exception("Session ID not found"));
		}
		#endregion

		/// <summary>
		/// For ReSyncWithOodSmallVm and AttachFromOodAtFailback the OS type is read from the VM's
		/// database in the backup location; for any other mode the caller's value is used.
		/// </summary>
		private Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType GetHostOperatingSystemTypeForSession(BackupLocation location, string customerId, StartReplicationSessionDetails startDetails)
		{
			try
			{
				if (startDetails.ReplicationOpenMode == ReplicationOpenMode.ReSyncWithOodSmallVm || startDetails.ReplicationOpenMode == ReplicationOpenMode.AttachFromOodAtFailback)
				{
					ReplicationRepositoryPathProvider path = new ReplicationRepositoryPathProvider(location.ToString());
					return ReplicationDatabase.GetExtraDetails(path.VmDbPath(customerId, startDetails.ClusterId, startDetails.VmSystemId), logger).OsType;
				}
				return startDetails.HostOperatingSystemType;
			}
			catch (Exception ex) when (startDetails.ReplicationOpenMode == ReplicationOpenMode.AttachFromOodAtFailback)
			{
				// The filter converts failures only for AttachFromOodAtFailback; a failure in
				// ReSyncWithOodSmallVm mode passes through unchanged to StartSession's handlers.
				logger.Trace(this, MethodInfo.GetCurrentMethod(), "Failed to get host os type", ex);
				throw new Exception("ALTERR_REPLICATIONTARGETMANAGER_004");
			}
		}

		/// <summary>
		/// Changes the provider's response in place and returns the same object.
		/// </summary>
		private ReplicationEndSessionResponse FinaliseEndSessionResponseStatus(ReplicationClientStatus clientStatus, ReplicationEndSessionResponse response, string errorCode)
		{
			// If this is still the FinaliseEndSessionResponseStatus, then the final response status we want to log is the end result of the overall session.
			// This may have been set to Failed by a previous part of this process however change it if in this method the session is to be treated as closed.
			string finalErrorCode = string.IsNullOrWhiteSpace(response.ErrorCode) ? "ALTERR_REPLICATIONTARGETMANAGER_003" : errorCode;
			// Client CompleteNoNewVersion with provider Error becomes Closed, and client Success
			// with ClosedWithWarnings or Error becomes Closed. In both cases a blank error code is
			// filled in: for example Success with Error and no code gives Closed with the fallback
			// code.
			if (clientStatus == ReplicationClientStatus.CompleteNoNewVersion && response.Status == ReplicationSessionStatus.Error)
			{
				response.Status = ReplicationSessionStatus.Closed;
				if (string.IsNullOrWhiteSpace(response.ErrorCode))
				{
					response.ErrorCode = finalErrorCode;
				}
			}
			else if (clientStatus == ReplicationClientStatus.Success && (response.Status == ReplicationSessionStatus.ClosedWithWarnings || response.Status == ReplicationSessionStatus.Error))
			{
				response.Status = ReplicationSessionStatus.Closed;
				if (string.IsNullOrWhiteSpace(response.ErrorCode))
				{
					response.ErrorCode = finalErrorCode;
				}
			}
			else if (clientStatus == ReplicationClientStatus.Error)
			{
				// A client-reported error always wins, whatever status the provider gave;
				// combinations not matched above are returned unchanged.
				response.Status = ReplicationSessionStatus.Error;
			}
			return response;
		}

		/// <summary>
		/// Reports a start that never produced a session, so monitors still see a paired start and
		/// end; it swallows its own exceptions so StartSession can always return its failed
		/// response.
		/// </summary>
		private void HandleFailedStartSession(StartReplicationSessionDetails sessionDetails, BackupLocation backupLocationDetails, Guid sessionId, string customerId, string customerAccountName, string customerDisplayName, Exception startSessionException, ITraceSource replicationSessionTracer, ILogProvider logger)
		{
			MethodBase method = MethodBase.GetCurrentMethod();
			// Built from the start exception, so its Status is what closes the trace log and
			// drives the ended event's error mapping.
			ReplicationEndSessionResponse endSessionResponse = new ReplicationEndSessionResponse(startSessionException);
			try
			{
				// Create a slim job object, so we can raise a session start/end event, for monitoring and logging purposes
				Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob slimJob = new Lannoto.Vmb.SharedContracts.Data.Jobs.SlimJob()
				{
					ID = sessionId.ToString("D"),
					ClusterId = sessionDetails.ClusterId,
					HostLabel = sessionDetails.HostLabel,
					HostName = sessionDetails.HostName,
					JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType.Replication,
					JobSubOperationType = sessionDetails.ReplicationOpenMode == ReplicationOpenMode.ReSyncWithOod ? Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType.ReplicationStart : Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType.ReplicationStop,
					OperationResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Failed,
					VirtualMachineSystemId = sessionDetails.VmSystemId,
					VmName = sessionDetails.VmName,
					CustomerDisplayName = customerDisplayName,
					HostId = sessionDetails.HostId,
					HostType = sessionDetails.HostType,
					VirtualMachineDbId = sessionDetails.VmId,
				};

				// raise the session start event in case any external monitoring/logging has been set up.
				this.RaiseSessionStartedEvent(sessionDetails, backupLocationDetails, sessionId, customerId, customerAccountName, slimJob, sessionDetails.ReplicationOpenMode, sessionDetails.HostOperatingSystemType, sessionDetails.SourceOperationStartTime);

				// Null when the failure came before the trace log was created, such as a
				// validation error, so there is nothing to close.
				if (replicationSessionTracer is null)
				{
					logger.Trace(this, method, $"The session tracer was not initiated: {sessionDetails}");
				}
				else
				{
					// Dispose the tracer of the session.
					replicationTargetTraceManager.DisposeSessionTraceSource(replicationSessionTracer, endSessionResponse.Status);
				}

				// Passed with DateTime.Now as the version and false for the milestone flag, since
				// no version was added.
				bool isVmAttached = startSessionException is VmAttachedException;

				// raise the session end event in case any external monitoring/logging has been set up.
				this.RaiseSessionEndedEvent(endSessionResponse, slimJob, sessionDetails.ReplicationOpenMode, sessionDetails.HostOperatingSystemType, sessionDetails.SourceOperationStartTime, false, DateTime.Now, isVmAttached);
				logger.Trace(this, method, $"HandleFailedStartSession complete");
			}
			catch (Exception ex)
			{
				logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("HandleFailedStartSession failed for session {0}", sessionId), ex);
			}
		}
	}
}
