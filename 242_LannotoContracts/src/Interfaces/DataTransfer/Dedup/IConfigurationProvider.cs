/*
 * Exposes the tuning values read by the dedup transfer code. These cover parallelism, block sizes,
 * compression, retention, VSS, replication, the dedup service, Azure and S3, and most are TimeSpan
 * timeouts or integer limits. The interface extends IRenderable from the tracing formatters
 * namespace, so an implementation must meet that contract too. Every member is read-only except
 * SuperParanoidEnabledUntil. Two values are methods because they depend on an argument:
 * ZeroChecksum depends on the block size parameters, and SkipLegacyRetention on a day of the week.
 */
using Lannoto.Common.Compression;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Vmware;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
	public interface IConfigurationProvider : IRenderable
	{
		int DegreeOfParallelism { get; }

		int BufferDegreeOfParallelism { get; }

		TimeSpan DedupPerBlockTimeout { get; }

		TimeSpan DedupGetBlockTimeout { get; }

		TimeSpan DedupCheckKeepAliveInterval { get; }

		TimeSpan DedupConsecutiveFailedConnectionAttemptsTimeout { get; }

		TimeSpan DedupKeepAliveDeafTimeout { get; }

		int DedupMaxConsecutiveFailedAosConnectionAttempts { get; }

		TimeSpan DedupConsecutiveFailedConnectionAttemptsDelay { get; }

		/// <summary>
		/// This is a second cap on failed connection attempts, separate from the
		/// consecutive-failure cap and its delay and timeout above.
		/// </summary>
		int DedupMaxFailedAosConnectionAttempts { get; }

		TimeSpan DedupSecondaryRemoteOffsiteInitStateChangeTime { get; }

		TimeSpan DedupRestoreBlockTimeout { get; }

		TimeSpan DedupSecondaryBlockTimeout { get; }

		TimeSpan DedupFileLockShortTimeout { get; }

		TimeSpan DedupFileLockLongTimeout { get; }

		TimeSpan DedupRealmDbLockTimeout { get; }

		TimeSpan DedupDbQueryTimeout { get; }

		TimeSpan DedupDbCloseTimeout { get; }

		TimeSpan DedupSecondaryBackupInitTimeout { get; }

		TimeSpan DedupEndSecondaryBackupTimeout { get; }

		TimeSpan DedupEndWaitBeforeBusDispose { get; }

		/// <summary>
		/// An int, so the largest payload this can express is int.MaxValue; the unit is not fixed
		/// by this interface.
		/// </summary>
		int DedupBusMaxPayloadSize { get; }

		TimeSpan DedupSecondaryRemoteOffsiteInitTime { get; }

		TimeSpan V7MigrateTimeout { get; }

		TimeSpan RetentionTime { get; }

		/// <summary>
		/// DedupMinBlockSize, DedupMaxBlockSize and DedupMeanBlockSize further down are three
		/// independent ints. Nothing here checks that min does not exceed mean or that mean does
		/// not exceed max.
		/// </summary>
		int DedupMinBlockSize { get; }

		int DedupMaxBlockSize { get; }

		CompressionAlgorithm CompressionAlgorithm { get; }

		/// <summary>
		/// An array, so nothing in the type rules out null or an empty list.
		/// </summary>
		string[] OverrideRunRetention { get; }

		/// <summary>
		/// A method rather than a property, because the checksum returned depends on the
		/// BlockSizeParameters passed in.
		/// </summary>
		byte[] ZeroChecksum(BlockSizeParameters blockSizeParameters);

		TimeSpan MergeVhdWaitTimeoutDefault { get; }

		TimeSpan MergeVhdWaitTimeoutCdp { get; }

		string VerificationFolder { get; }

		int MaximumCorruptedBlocks { get; }

		TimeSpan TimeInBetweenMilestones { get; }

		TimeSpan VssSnapshotNewerThan { get; }

		TimeSpan VssMaximumTimeout2012 { get; }

		TimeSpan VssMaximumTimeout2008 { get; }

		TimeSpan VssMaximumOperationTimeout { get; }

		VddkManagedProcessMode VddkManagedProcessMode { get; }

		bool PelveviaDebugLogging { get; }

		bool PelveviaTraceLogging { get; }

		/// <summary>
		/// Three members describe the legacy retention days: a byte of flags, a per-day test and a
		/// list of days. This interface does not tie them to one another.
		/// </summary>
		byte LegacyRetentionSkipDaysFlags { get; }

		bool SkipLegacyRetention(DayOfWeek day);

		List<DayOfWeek> LegacyRetentionDays { get; }

		bool SkipInlineRetention { get; }

		/// <summary>
		/// A decimal, so versions compare by number. For example, 10.0 counts as higher than 9.1,
		/// which a text comparison would get wrong.
		/// </summary>
		decimal MaxSupportedVmConfigVersion { get; }

		TimeSpan ReplicationQueueBlockTimeout { get; }

		int ReplicationSendingThreadCount { get;}

		int ReplicationSendingMaxConcurrentConnections { get;}

		TimeSpan ReplicationDeQueueBlockTimeout { get; }

		TimeSpan ReplicationEndFileTimeout { get; }

		TimeSpan ReplicationWaitResourceTimeout { get; }

		TimeSpan ReplicationEndSessionTimeout { get; }

		/// <summary>
		/// Several timeouts come in a plain and a 2012 form, and the VSS limits in 2012 and 2008
		/// forms. Each is a separate value, so changing one leaves the others as they are.
		/// </summary>
		TimeSpan ReplicationEndSessionTimeout2012 { get; }

		TimeSpan ReplicationEndSessionShortTimeout { get; }

		TimeSpan ReplicationAttachDiscardTimeout { get; }

		TimeSpan ReplicationAttachTimeout2012 { get; }

		TimeSpan ReplicationWaitLockTimeout { get; }

		TimeSpan ReplicationMakeVmLiveTimeout { get; }

		TimeSpan ReplicationRollbackTimeout { get; }

		TimeSpan ReplicationRollbackTimeout2012 { get; }

		TimeSpan ReplicationSeedImportKeepAliveSourceInterval { get; }

		bool ForceVShpere65SslThumbprintRetrievalMode { get; }

		bool KeepDataOnFailedRestore{ get; }
	
		// The dedup service, its clients, kill list, rebuild, optimisation, verification and
		// Azure settings.
		string DedupServiceId { get; }

		string DedupServiceAddress { get; }

		/// <summary>
		/// This port pairs with DedupServiceAddress and is kept apart from DedupServiceServerPort
		/// below.
		/// </summary>
		int DedupServicePort { get; }

		/// <summary>
		/// The port the dedup service itself listens on, and whether it leaves out its error
		/// detection.
		/// </summary>
		int DedupServiceServerPort { get; }

		bool DisableDedupServiceErrorDetection { get; }

		int DedupMeanBlockSize { get; }

		TimeSpan DedupClientHandshakeSignalTimeout { get; }

		TimeSpan DedupClientLookupBlockTimeout { get; }

		TimeSpan DedupClientTrackBlockTimeout { get; }

		TimeSpan DedupClientUntrackBlocksExactTimeout { get; }

		TimeSpan DedupClientUntrackBlocksExactReceiveTimeout { get; }

		TimeSpan DedupClientKillListOperationTimeout { get; }

		TimeSpan DedupClientUnloadHashDb { get; }

		TimeSpan DedupClientPingInterval { get; }

		TimeSpan DedupClientPingTimeout { get; }

		int KillListServiceBatchSize { get; }

		TimeSpan RetentionActiveVmTime { get; }

		TimeSpan RebuildMaxMinutesTimeout { get; }

		/// <summary>
		/// MaxRawDataFileSize through OffsiteRestoreDedupWindow are long rather than int, so they
		/// can go beyond int.MaxValue (2,147,483,647).
		/// </summary>
		long MaxRawDataFileSize { get; }

		long RdfOptimisationCappingSize { get; }

		long DedupRealmBloatedThreshold { get; }

		long DedupRealmBloatedThresholdEntities { get; }

		long OffsiteRestoreDedupWindow { get; }

		int MergeInterimsMaxGroupSize { get; }

		bool MergeInterimsSuppressCheckValidBoundaries { get; }

		bool ReclaimLeakedAreas { get; }

		/// <summary>
		/// Two separate black-block limits are kept: one for data verification and one for how many
		/// may stay in the database.
		/// </summary>
		int DataVerificationMaxBlackBlocks { get; }

		int DataVerificationMaxBlackBlocksAllowedInDatabase { get; }

		int AzureDegreeOfParallelism { get; }

		int AzureProcessFailBlockRetries { get; }

		TimeSpan AzureRestorePayloadCloseTimeout { get; }

		// S3 stores: SDK client timeouts and retries, the times after which a running S3 call is
		// reported as slow or stuck and how often that is checked, and how many deleted block
		// checksums go to the consistent service in one call.
		TimeSpan S3SlowOperationTime { get; }

		TimeSpan S3StuckOperationTimeout { get; }

		TimeSpan S3PollingOperationInterval { get; }

		TimeSpan S3ReadWriteTimeout { get; }

		TimeSpan S3ConnectionTimeout { get; }

		int S3MaxRetries { get; }

		bool S3DisableTransferUtility { get; }

		int ConsistentServiceBatchSize { get; }

		/// <summary>
		/// Until this time (UTC) every block is verified after it is written; EnableSuperParanoid
		/// moves it forward.
		/// </summary>
		DateTime SuperParanoidEnabledUntil { get; set; }
	}
}
