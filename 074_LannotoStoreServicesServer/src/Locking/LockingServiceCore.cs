/*
 * Serves one client term of the locking service. StartTerm binds the term to a lock group once.
 * AcquireLock creates or reuses one LockHolder per client token, on the shared LockData that
 * LockManager provides, and ReleaseLock frees one holder. Release, also reached through StopTerm,
 * detaches the group and the holder table and releases every holder left. It rethrows a single
 * failure as it is and several failures as an AggregateException. A client polls by repeating
 * AcquireLock with the same token and parameters until the status is no longer InProgress.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Services.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Lannoto.Store.Services.Server.Locking
{
	public sealed class LockingServiceCore : Releasable, ILockingServiceCoreWcf
	{
		public LockingServiceCore(LockManager lockManager, Store.Contracts.OptionSupport.ILockingServiceOptions serviceOptions)
		{
			this.lockManager = lockManager;
			this.serviceOptions = serviceOptions;
		}
		public override void Release()
		{
			// Both fields are swapped to null atomically, so a second Release finds no table and
			// does nothing.
			var oldGroupId = Interlocked.Exchange(ref groupId, null);
			var oldOwnLocks = Interlocked.Exchange(ref ownLocks, null);
			if (oldOwnLocks != null)
			{
				Tracer.Trace(string.Format("(Term {0}) Releasing", TermKey), this);
				List<ExceptionDispatchInfo> disposalErrors = null;
				ulong disposeCount = 0;
				foreach (var item in oldOwnLocks)
				{
					try
					{
						disposeCount++;
						// Each holder is released even after an earlier one fails; errors are
						// collected so one bad holder does not leave the rest held.
						item.Value.Release();
					}
					catch(Exception ex)
					{
						disposalErrors = disposalErrors ?? new List<ExceptionDispatchInfo>();
						disposalErrors.Add(ExceptionDispatchInfo.Capture(ex));
					}
				}
				if (disposeCount > 0)
				{
					var errorCount = disposalErrors?.Count ?? 0;
					Tracer.Trace(errorCount > 0 ? TraceLevel.Error : TraceLevel.Debug, string.Format("(Term {0}) Freed up {1} lock holders ({2} failures)", TermKey, disposeCount, errorCount), this);
					if(disposalErrors != null)
					{
						if (disposalErrors.Count == 1)
						{
							// Throwing through the dispatch info keeps the original stack trace of
							// the single failure.
							disposalErrors[0].Throw();
						}
						else
						{
							throw new AggregateException(disposalErrors.Select(edi => edi.SourceException));
						}
					}
				}
			}
		}
		public void StartTerm(string lockGroupId)
		{
			// Both null and empty group ids are rejected with ArgumentNullException.
			if (string.IsNullOrEmpty(lockGroupId)) throw new ArgumentNullException(nameof(lockGroupId));
			// The group is set only while it is unset, so a term binds to one group and a second
			// call throws.
			if (Interlocked.CompareExchange(ref groupId, lockGroupId, null) != null) throw new InvalidStateException("StartTerm was already called");
		}
		public void StopTerm()
		{
			this.Release();
		}
		public TermKey TermKey { get; set; }
		public LockStatus AcquireLock(ulong lockToken, string key, LockMode lockMode, TimeSpan timeout)
		{
			if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
			// Read once into a local, so a concurrent Release cannot null the group between the
			// check and its use.
			var tmpGroupId = groupId;
			if (tmpGroupId == null) throw new InvalidStateException("Term not started");
			Tracer.Debug(string.Format("(Term {0}) Acquiring {1} lock on key {2} for {3}", TermKey, lockMode, key, tmpGroupId), this);
			var lockData = lockManager.GetOrAddLockData(tmpGroupId, key);
			var newLockHolder = new LockHolder(lockToken, lockData, lockMode, timeout, serviceOptions);
			// The first call with a token stores its holder and owns it; later calls with that
			// token get the stored holder and only poll it.
			var ourLockHolder = ownLocks.GetOrAdd(lockToken, newLockHolder);
			LockStatus lockStatus;
			if(ReferenceEquals(ourLockHolder, newLockHolder))
			{
				lockStatus = ourLockHolder.AcquireLock();
			}
			else
			{
				// The spare holder built on a repeat call is disposed; it was never started, so it
				// has nothing to wait for or release.
				using (newLockHolder)
				{
					// A reused token must match the stored key and mode; for example, reusing
					// token 7 for key "b" after it was first used for key "a" throws.
					if (ourLockHolder.LockToken != lockToken || ourLockHolder.Key != key || ourLockHolder.LockMode != lockMode) throw new ArgumentException("Mismatch in lock parameter(s)");
					lockStatus = ourLockHolder.GetLockStatus();
				}
			}
			if(lockStatus == LockStatus.NotAcquired)
			{
				// A failed acquisition removes its holder at once, so the token can be used again
				// and the term keeps no dead entry.
				ReleaseLock(lockToken);
			}
			return lockStatus;
		}
		public bool ReleaseLock(ulong lockToken)
		{
			LockHolder lockHolder;
			// Removal comes first, so only one caller releases a given holder; the result tells
			// whether a held lock was actually freed.
			if (ownLocks.TryRemove(lockToken, out lockHolder))
			{
				var result = lockHolder.ReleaseLock();
				lockHolder.Dispose();
				return result;
			}
			return false;
		}
		string groupId;
		/// <summary>
		/// Keyed by the client's lock token, so each token maps to at most one holder in this term.
		/// </summary>
		System.Collections.Concurrent.ConcurrentDictionary<ulong, LockHolder> ownLocks = new System.Collections.Concurrent.ConcurrentDictionary<ulong, LockHolder>();
		readonly LockManager lockManager;
		readonly Store.Contracts.OptionSupport.ILockingServiceOptions serviceOptions;
	}
}
