/*
 * Tracks one client request for a lock on a shared LockData. Because the acquisition can block, it
 * runs on a dedicated task, and the caller polls it instead of waiting. AcquireLock starts the
 * task once. GetLockStatus waits at most PerCallMaxWait per call and reports InProgress until the
 * task ends. ReleaseLock cancels the task, waits for it, and releases the LockData lock only if
 * this holder acquired it. Release does the same and then disposes the cancellation source.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Services.Contracts;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Store.Services.Server.Locking
{
	internal sealed class LockHolder : Releasable
	{
		public LockHolder(ulong lockToken, LockData lockData, LockMode lockMode, TimeSpan timeout, ILockingServiceOptions serviceOptions)
		{
			LockMode = lockMode;
			// The TimeSpan is converted to a Deadline; its Value is later formatted as a point in
			// time.
			Deadline = timeout;
			this.serviceOptions = serviceOptions;
			LockData = lockData;
			LockToken = lockToken;
			cancellationTokenSource = new CancellationTokenSource();
			// The task is created but not started until AcquireLock. It runs as LongRunning
			// because LockData.AcquireLock receives the deadline and this holder's token and may
			// block until then.
			lockingTask = new Task<LockStatus>(AcquireLockTask, cancellationToken, TaskCreationOptions.LongRunning);
		}
		internal LockStatus AcquireLock()
		{
			Tracer.Debug(string.Format("({0:X16}) Start acquire {1} lock on key {2} for {3}", LockToken, LockMode, Key, LockData.GroupId), this);
			// A status of Created means the task was never started; a second call throws, and a
			// client polling an existing request goes through GetLockStatus instead.
			if (lockingTask.Status != TaskStatus.Created) throw new InvalidOperationException("StartAcquireLock already called");
			lockingTask.Start();
			return GetLockStatus();
		}
		private LockStatus AcquireLockTask()
		{
			try
			{
				var oldMustReleaseLock = -1;
				var lockStatus = LockStatus.Acquired;
				Tracer.Debug(string.Format("({0:X16}) Acquire {1} lock on key {2} until {3}", LockToken, LockMode, Key, Deadline.Value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")), this);
				if (LockData.AcquireLock(LockMode, Deadline, cancellationToken))
				{
					// Set only on success, so ReleaseLock knows this holder owns the LockData lock
					// and has to give it back.
					mustReleaseLock = true;
				}
				else
				{
					lockStatus = LockStatus.NotAcquired;
				}
				Tracer.Debug(string.Format("({0:X16}) {1} lock on key {2} {3} (oldMustReleaseLock={4})", LockToken, LockMode, Key, lockStatus, oldMustReleaseLock), this);
				return lockStatus;
			}
			catch (OperationCanceledException ce)
			{
				Tracer.Debug(string.Format("({0:X16}) Task canceled: {1}", LockToken, ce.Message), this);
				// Rethrown so the task ends Canceled or Faulted; GetLockStatus and ReleaseLock
				// then see this through Wait or Result.
				throw;
			}
			catch (Exception ex)
			{
				Tracer.Warn(string.Format("({0:X16}) Failed acquiring lock", LockToken), ex, this);
				throw;
			}
		}
		internal LockStatus GetLockStatus()
		{
			Tracer.Debug(string.Format("({0:X16}) Resume acquire {1} lock on key {2}", LockToken, LockMode, Key), this);
			var task = lockingTask;
			if(task.Status == TaskStatus.Created)
			{
				// Without this check, polling an unstarted task would return InProgress forever.
				throw new InvalidStateException("StartAcquireLock was not called");
			}
			// For example, with PerCallMaxWait at 5 seconds and the key held elsewhere, each call
			// returns InProgress after about 5 seconds and the client calls again. The cast drops
			// fractional milliseconds. If the holder is canceled during the wait, Wait throws
			// OperationCanceledException.
			if (!task.Wait((int)serviceOptions.PerCallMaxWait.TotalMilliseconds, cancellationToken))
			{
				return LockStatus.InProgress;
			}
			// Result rethrows a failed or canceled acquisition wrapped in an AggregateException.
			return task.Result;
		}
		internal bool ReleaseLock()
		{
			// Locking on the holder keeps two concurrent releases from both reading
			// mustReleaseLock as true.
			lock (this)
			{
				try
				{
					// Cancel first so that a task still blocked in LockData.AcquireLock, which
					// holds this token, can stop before the wait below.
					cancellationTokenSource.Cancel();
				}
				catch (ObjectDisposedException)
				{
					// We've already been released
					return false;
				}
				// A task that was never started acquired nothing, and waiting on it would block
				// forever.
				if (lockingTask.Status != TaskStatus.Created)
				{
					try
					{
						// Waiting until the task ends makes mustReleaseLock final before it is
						// read; cancellation and acquisition errors surface here and are only
						// traced.
						lockingTask.Wait();
					}
					catch (AggregateException ae) when (ae.InnerExceptions.Count == 1)
					{
						var inner = ae.InnerException;
						Tracer.Trace(string.Format("({0:X16}) Wait raised {1}: {2} ({3})", LockToken, inner.GetType().FullName, inner.Message, ae.GetType().FullName), this);
					}
					catch (AggregateException ae)
					{
						Tracer.Trace(string.Format("({0:X16}) Wait raised {1}: {2}", LockToken, ae.GetType().FullName, ae.Message), ae.Flatten().InnerExceptions.Select(inner => string.Concat(inner.GetType().FullName, ": ", inner.Message)), this);
					}
					catch (Exception ex)
					{
						Tracer.Trace(string.Format("({0:X16}) Wait raised {1}: {2}", LockToken, ex.GetType().FullName, ex.Message), this);
					}
					if (mustReleaseLock)
					{
						// Cleared before the release, so a later call cannot release the same lock
						// again even if LockData.ReleaseLock throws.
						mustReleaseLock = false;
						// We were the one (and the first) to have acquired that lock - we need to release it
						try
						{
							LockData.ReleaseLock(LockMode);
							Tracer.Debug(string.Format("({0:X16}) Released {1} lock on key {2}", LockToken, LockMode, Key), this);
							return true;
						}
						catch (Exception ex)
						{
							Tracer.Warn(string.Format("({0:X16}) Failed to release {1} lock on key {2}", LockToken, LockMode, Key), ex, this);
						}
					}
				}
				// False covers every case where nothing was freed: never started, not acquired,
				// already released, or the LockData release failed.
				return false;
			}
		}
		public string Key { get { return LockData.Key; } }
		public readonly LockMode LockMode;
		public readonly LockData LockData;
		public readonly Deadline Deadline;
		readonly ILockingServiceOptions serviceOptions;
		public readonly ulong LockToken;
		readonly CancellationTokenSource cancellationTokenSource;
		readonly Task<LockStatus> lockingTask;
		bool mustReleaseLock;
		/// <summary>
		/// Reading this after the source is disposed throws ObjectDisposedException.
		/// </summary>
		CancellationToken cancellationToken { get { return cancellationTokenSource.Token; } }

		public override void Release()
		{
			// The dispose runs in finally, so the cancellation source is freed even if ReleaseLock
			// throws. A later ReleaseLock then gets ObjectDisposedException from Cancel and
			// returns false.
			try
			{
				this.ReleaseLock();
			}
			finally
			{
				try
				{
					this.cancellationTokenSource?.Dispose();
				}
				catch { }
			}
		}
	}
}
