using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Common.Castle;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Contracts.Intervals;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Deduplication;
using Lannoto.Store.Services.Server.Operations;
using Lannoto.Store.Services.Server.Terms;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// The dedup service: a term per running operation (TermOperationIdParams, started on the
	/// operation service) over a dedup core, which tracks and looks up the blocks of the
	/// operation's realm.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
	public sealed class DedupService : TermService<DedupServiceTermData>, IDedupServiceWcf
	{
		private readonly IComponentContainer container;
		private readonly OperationManager operationManager;

		public DedupService(IAuthenticator authenticator, TermManager<DedupServiceTermData> termManager, IComponentContainer container, OperationManager operationManager)
			: base(authenticator, termManager)
		{
			this.container = container;
			this.operationManager = operationManager;
		}

		protected override DedupServiceTermData StartCore(ServiceAuthDetails authDetails, TermParams startTermParams, out Guid operationId)
		{
			operationId = ((TermOperationIdParams)startTermParams).OperationId;
			var core = new ComponentWrapper<IDeduplicationService>(container);
			try
			{
				core.Component.StartSession(authDetails, operationId);
				return new DedupServiceTermData(operationManager.GetOperation(operationId), core);
			}
			catch
			{
				core.Dispose();
				throw;
			}
		}

		protected override void StopCore(DedupServiceTermData termData, TermParams stopTermParams)
		{
			termData.Core.StopSession();
		}

		public BlockDedup LookupBlock(byte[] plaintextChecksum)
		{
			return Call(termData => termData.Core.LookupBlock(plaintextChecksum));
		}

		public void TrackBlock(TrackBlockInfo block, bool rebuilding)
		{
			Call(termData => termData.Core.TrackBlock(block, rebuilding));
		}

		public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding)
		{
			Call(termData => termData.Core.TrackBlocks(blocks, rebuilding));
		}

		public bool StartUntracking()
		{
			return Call(termData => termData.Core.StartUntracking());
		}

		public bool StopUntracking()
		{
			return Call(termData => termData.Core.StopUntracking());
		}

		public void UntrackBlocksByFreeSpace(int ppfId, IEnumerable<UInt32ClosedInterval> freeSpaceIntervals)
		{
			Call(termData => termData.Core.UntrackBlocksByFreeSpace(ppfId, freeSpaceIntervals));
		}

		public void UntrackBlocks(IEnumerable<TrackBlockInfo> blocks)
		{
			Call(termData => termData.Core.UntrackBlocks(blocks));
		}

		public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild)
		{
			return Call(termData => termData.Core.CheckRealmRebuildStatus(canPerformRebuild));
		}

		public void RebuildCompleted(bool success)
		{
			Call(termData => termData.Core.RebuildCompleted(success));
		}
	}
}
