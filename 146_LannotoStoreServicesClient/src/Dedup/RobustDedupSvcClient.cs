/*
 * Forwards each IDeduplicationService call to the remote IDedupServiceWcf channel through
 * RobustExecute, inherited from RobustSvcClient. Every call passes the method name as its
 * operation label and CancellationToken.None, so a caller cannot cancel any of them. StartSession
 * opens a term that carries the operation id, and StopSession ends it. The constructor hands the
 * WCF client cache, the Polly registry and the dedup options to the base class; ClientInstaller
 * registers this client with DisconnectedOperation set to false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Client.Dedup
{
	class RobustDedupSvcClient : RobustSvcClient<IDedupServiceWcf>, IDeduplicationService
	{
		public RobustDedupSvcClient(WcfRobustClientCache<IDedupServiceWcf> wcfClientCache, PollyRegistry pollyRegistry, IDedupClientOptions dedupClientOptions) : base(wcfClientCache, pollyRegistry, dedupClientOptions) { }

		#region Session

		public void StartSession(ServiceAuthDetails authDetails, Guid operationId)
		{
			// The operation id is wrapped in TermOperationIdParams, which is how StartTerm
			// receives it together with the auth details.
			StartTerm(authDetails, new TermOperationIdParams{ OperationId = operationId });
		}

		public void StopSession()
		{
			// Passes null, so no extra parameters are supplied when the term ends.
			StopTerm(null);
		}

		#endregion

		#region Duplicate Check

		/// <summary>
		/// The default of true applies only to calls made through this class type. Calls made
		/// through IDeduplicationService use the interface's own default, because C# takes optional
		/// values from the static type.
		/// </summary>
		public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild = true)
		{
			return RobustExecute(
				(context, cancellation) => Channel.CheckRealmRebuildStatus(canPerformRebuild),
				CancellationToken.None, $"{nameof(CheckRealmRebuildStatus)}"
			);
		}

		public BlockDedup LookupBlock(byte[] plaintextChecksum)
		{
			return RobustExecute(
				(context, cancellation) => Channel.LookupBlock(plaintextChecksum),
				CancellationToken.None, nameof(LookupBlock)
			);
		}

		public void RebuildCompleted(bool success)
		{
			RobustExecute(
				(context, cancellation) => Channel.RebuildCompleted(success),
				CancellationToken.None, nameof(RebuildCompleted)
			);
		}

		public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
		{
			RobustExecute(
				(context, cancellation) => Channel.TrackBlock(block, rebuilding),
				CancellationToken.None, nameof(TrackBlock)
			);
		}

		public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
		{
			RobustExecute(
				(context, cancellation) => Channel.TrackBlocks(blocks, rebuilding),
				CancellationToken.None, nameof(TrackBlocks)
			);
		}

		#endregion

		#region Untrack

		public bool StartUntracking()
		{
			return RobustExecute(
				(context, cancellation) => Channel.StartUntracking(),
				CancellationToken.None, nameof(StartUntracking)
			);
		}

		public bool StopUntracking()
		{
			return RobustExecute(
				(context, cancellation) => Channel.StopUntracking(),
				CancellationToken.None, nameof(StopUntracking)
			);
		}

		public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
		{
			RobustExecute(
				(context, cancellation) => Channel.UntrackBlocks(blocks),
				CancellationToken.None, nameof(UntrackBlocks)
			);
		}

		public void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals)
		{
			RobustExecute(
				(context, cancellation) => Channel.UntrackBlocksByFreeSpace(ppfId, freeSpaceIntervals),
				CancellationToken.None, nameof(UntrackBlocksByFreeSpace)
			);
		}

		#endregion
	}
}
