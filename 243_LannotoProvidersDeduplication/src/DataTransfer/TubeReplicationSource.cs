/*
 * Forwards backup blocks to a replication source manager and counts the work in per-thread
 * statistics. A block that needs no treatment and is not zero is copied and compressed here with
 * QuickLZ. A block that needs treatment is sent with an unchanged copy of its payload, and a zero
 * block is sent with no payload. Inactive blocks are skipped, and the null end block is passed on
 * as is.
 */
using System;
using System.Threading;
using Lannoto.Common.Compression.QuickLz;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeReplicationSource : TubeConnector
	{
		/// <summary>
		/// One instance per worker thread, created in OpenOnWorkerThread; on a thread that did not
		/// run that method, ProcessBlock finds null here.
		/// </summary>
		[ThreadStatic]
		private static ReplicationSourceBlocksStatistics s_threadStatistics;

		private readonly IVmReplicationSourceManager _replicationSourceManager;
		private readonly BackupStatistics _backupStatistics;

		public TubeReplicationSource(
			Tube innerTube,
			IVmReplicationSourceManager replicationSourceManager,
			ref BackupStatistics backupStatistics) : base(innerTube)
		{
			_replicationSourceManager = replicationSourceManager ?? throw new ArgumentNullException(nameof(replicationSourceManager));
			_backupStatistics = backupStatistics ?? throw new ArgumentNullException(nameof(backupStatistics));
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block == null)
			{
				// Forwarding the null block lets the manager see the end of the stream.
				_replicationSourceManager.TransferBlock(null);
				return;
			}

			if (!block.IsInactive)
			{
				ReplicationBlockDetails replicationBlock;
				if (!block.NeedsTreatment && !block.IsZero)
				{
					s_threadStatistics.IncrementCompressedByReplication();
					// Compressing a copy leaves block.Payload unchanged for any later step.
					var payload = GetBlockPayloadCopy(block);
					s_threadStatistics.StartCompress();
					payload = QuickLz.Compress(payload, 1);
					s_threadStatistics.StopCompress();
					replicationBlock = new ReplicationBlockDetails
						(
							block.OffsetInSource,
							block.PlaintextLength, // the uncompressed size of this block
							payload
						);
				}
				else
				{
					replicationBlock = ConvertToReplicationBlock(block);
				}

				s_threadStatistics.StartSendToQueue();
				// Take the compressed block from backup and send it to replication
				_replicationSourceManager.TransferBlock(replicationBlock);
				s_threadStatistics.StopSendToQueue();
			}
		}

		protected override internal void OpenOnWorkerThread()
		{
			_replicationSourceManager.OpenWorkerThread();
			s_threadStatistics = new ReplicationSourceBlocksStatistics(Thread.CurrentThread.ManagedThreadId);
			// Each thread's statistics are added to the shared backup statistics when the thread
			// opens; closing does not remove them.
			_backupStatistics.AddReplicationStatistics(s_threadStatistics);
		}

		protected override internal void CloseOnWorkerThread()
		{
			_replicationSourceManager.CloseWorkerThread();
		}

		private static ReplicationBlockDetails ConvertToReplicationBlock(BlockInfo blockSource)
		{
			byte[] payload = null;
			if (blockSource.IsZero)
			{
				s_threadStatistics.IncrementZeroBlocks();
			}
			else
			{
				s_threadStatistics.IncrementCompressedByBackup();
				payload = GetBlockPayloadCopy(blockSource);
			}

			if (blockSource.NeedsTreatment || blockSource.IsZero)
			{
				return new ReplicationBlockDetails
				(
					blockSource.OffsetInSource,
					blockSource.PlaintextLength, // the uncompressed size of this block
					payload
				);
			}

			// Reached only when neither flag is set; ProcessBlock calls this method only when at
			// least one of them is.
			throw new InvalidOperationException(
				$"NeedsTreatment: {blockSource.NeedsTreatment} IsZero: {blockSource.IsZero}");
		}

		private static byte[] GetBlockPayloadCopy(BlockInfo blockSource)
		{
			var payloadCopy = new byte[blockSource.Payload.Length];
			Buffer.BlockCopy(blockSource.Payload, 0, payloadCopy, 0, blockSource.Payload.Length);
			return payloadCopy;
		}
	}
}
