/*
 * Implements IDeduplicationService without any remote calls: each method returns at once, at most
 * writing a Verbose or Info trace line, so the order of session, track and untrack calls does not
 * matter. ClientInstaller registers it under the name NoDedupService with DisconnectedOperation
 * set to true, beside the WCF-backed RobustDedupSvcClient.
 */
using System;
using System.Collections.Generic;

using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Client.Dedup
{
	/// <summary>
	/// A 'dummy' dedup service - client side
	/// </summary>
	public class NoDedupService : IDeduplicationService
	{
		public NoDedupService() { }

		#region Duplicate Check

		/// <summary>
		/// Ignores canPerformRebuild and reports NotRequired on every call, so a caller that
		/// branches on the result never starts a rebuild.
		/// </summary>
		public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild)
		{
			Tracer.Verbose("Not required", this, nameof(CheckRealmRebuildStatus));
			return RebuildState.NotRequired;
		}

		/// <summary>
		/// Returns null for every checksum, including a null or empty array, so no caller ever
		/// receives a BlockDedup from this class.
		/// </summary>
		public BlockDedup LookupBlock(byte[] plaintextChecksum)
		{
			return null;
		}

		public void StartSession(ServiceAuthDetails authDetails, Guid operationId)
		{
			Tracer.Info("No deduplication!", this, nameof(StartSession));
		}

		public void StopSession() { }

		public void TrackBlock(TrackBlockInfo block, bool rebuilding = false) { }

		public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false) { }

		#endregion

		#region Untrack

		public bool StartUntracking()
		{
			Tracer.Verbose("No need to start untracking", this, nameof(StartUntracking));
			return true;
		}

		public bool StopUntracking()
		{
			Tracer.Verbose("No need to stop untracking", this, nameof(StopUntracking));
			return true;
		}

		public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
		{
			Tracer.Verbose("No need to untrack", this, nameof(UntrackBlocks));
		}

		public void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals)
		{
			Tracer.Verbose("No need to untrack", this, nameof(UntrackBlocksByFreeSpace));
		}

		#endregion

		public void RebuildCompleted(bool success)
		{
			Tracer.Verbose("Rebuild complete (ignored)", this, nameof(RebuildCompleted));
		}
	}
}
