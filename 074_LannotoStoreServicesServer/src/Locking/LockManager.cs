/*
 * Keeps one LockData per group and key pair, shared by every locking core that asks for that pair,
 * and purges entries that have been idle too long. GetOrAddLockData creates entries on demand.
 * PurgeStaleLocks, scheduled in the constructor every IdleTermPurgeInterval, removes and disposes
 * the entries whose purge lock it can take and whose last release is older than
 * IdleTermInactivityTimeout. Dispose stops that schedule and disposes all remaining entries.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Kernel;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Terms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lannoto.Store.Services.Server.Locking
{
	public sealed class LockManager : TermPurgeManager<IComponentWrapper<LockingServiceCore>>
	{
		/// <summary>
		/// The key includes the group, so the same key in two groups gets two separate LockData
		/// objects.
		/// </summary>
		ConcurrentDictionary<(string GroupId, string Key), LockData> locks = new ConcurrentDictionary<(string GroupId, string Key), LockData>();
		public LockManager(TermManager<IComponentWrapper<LockingServiceCore>> termManager, IPeriodically periodically, ILockingServiceOptions serviceOptions) : base(periodically, termManager, serviceOptions)
		{
			this.serviceOptions = serviceOptions;
			// The returned id is kept so Dispose can stop the schedule; zero stands for no active
			// schedule.
			periodicPurgeStaleLocksId = periodically.CallPeriodically(PurgeStaleLocks, serviceOptions.IdleTermPurgeInterval, GetType().Name + " cleanup");
		}
		public override void Dispose()
		{
			base.Dispose();
			if(periodicPurgeStaleLocksId != 0)
			{
				periodically.StopCalling(periodicPurgeStaleLocksId);
				periodicPurgeStaleLocksId = 0;
			}
			int count = 0;
			ulong disposeCount = 0;
			try
			{
				// The whole table is detached in one atomic swap, so the loop below disposes a set
				// that no longer hangs off this manager.
				var oldLocks = Interlocked.Exchange(ref locks, null);
				if(oldLocks != null && oldLocks.Any())
				{
					count = oldLocks.Count;
					Tracer.Warn(string.Format("Disposing {0} stale locks", count), this);
					// An exception while disposing one entry ends the loop; the warning then
					// reports progress, for example "disposed 2 of 5".
					foreach (var item in oldLocks)
					{
						item.Value.Dispose();
						disposeCount++;
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Warn(string.Format("Failed to dispose all stale locks, disposed {0} of {1}", disposeCount, count), ex, this);
			}
		}
		public LockData GetOrAddLockData(string groupId, string key)
		{
			// Callers for the same group and key get the LockData stored for that pair, which is
			// created on the first request.
			return locks.GetOrAddDisposable((GroupId: groupId, Key: key), k => new LockData(k.GroupId, k.Key));
		}
		void PurgeStaleLocks()
		{
			try
			{
				var sw = DateTime.UtcNow;
				// Entries released at or before this cutoff are purged. For example, with a
				// 10-minute timeout at 12:00, a lock last released at 11:49 is purged and one
				// released at 11:55 is kept.
				var deadline = sw - serviceOptions.IdleTermInactivityTimeout;

				Tracer.Debug(string.Format("Purging stale locks that were inactive for {0}", serviceOptions.IdleTermInactivityTimeout), this);
				ulong purgedLocks = 0, staleLocks = 0, acquiredLocks = 0, unexpectedCount = 0;
				foreach (var item in locks)
				{
					// If the purge lock cannot be taken, the entry is left untouched and counted
					// under Acquired.
					if (item.Value.AcquirePurgeLock())
					{
						try
						{
							if (item.Value.ReleaseTimeUtc <= deadline)
							{
								Tracer.Info("Purging lock", item.Value, this);
								// TryRemove fails only if the pair is already gone from the table;
								// that entry is then not disposed here and is counted as
								// unexpected.
								if (locks.TryRemove(item.Key, out var _))
								{
									purgedLocks++;
									item.Value.Dispose();
								}
								else
								{
									unexpectedCount++;
									Tracer.Warn("Failed to remove purging lock", item.Value, this);
								}
							}
							else
							{
								staleLocks++;
							}
						}
						finally
						{
							// Released in finally, so a failed check, removal or disposal never
							// leaves the entry purge-locked.
							item.Value.ReleasePurgeLock();
						}
					}
					else
					{
						acquiredLocks++;
					}
				}
				var duration = DateTime.UtcNow - sw;
				// The labels differ from the counter names: Idle reports entries kept because they
				// were released recently, and Stale reports entries that were purged.
				var logParams = new Dictionary<string, object> {
					{ "Acquired", string.Format("{0,15}", acquiredLocks) },
					{ "Idle", string.Format("{0,15}", staleLocks) },
					{ "Stale", string.Format("{0,15}", purgedLocks) },
					{ "Purge duration", duration }
				};
				if (unexpectedCount > 0)
				{
					logParams.Add("Unexpected", string.Format("{0,15}", unexpectedCount));
				}
				Tracer.Debug("Purge summary", logParams, this);
			}
			catch(Exception ex)
			{
				// Errors are traced and swallowed here, so none reaches the periodic caller.
				Tracer.Warn("Error while purging locks", ex, this);
			}
		}
		// purge
		long periodicPurgeStaleLocksId;
		readonly ILockingServiceOptions serviceOptions;
	}
}
