/*
 * Loads the deduplication and replication settings once, from a JSON override file named
 * DedupOverride.txt in the parent of the profile's override folder, or from an empty Configuration
 * when that file is absent. Configuration.CheckValid then runs on the result. It replaces each
 * listed numeric or time setting that is still zero with its default, and raises a
 * ConfigurationException for out-of-range values. The constructor is the only place the private
 * Configuration is set, and most properties just forward its fields. ZeroChecksum lazily hashes an
 * all-zero block and pins the block parameters of its first call. OverrideRunRetention reads and
 * then moves aside a separate retention override file, the legacy retention members decode a
 * seven-bit day mask, and RenderTo writes a readable dump of many of the settings.
 */
namespace Lannoto.Providers.Deduplication.Providers
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.Security.Cryptography;
	using System.Text;
	using Lannoto.Base.IO;
	using Lannoto.Base.Utilities.DataSerializers;
	using Lannoto.Common.Compression;
	using Lannoto.Common.Tracing.Formatters;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
	using Lannoto.Contracts.Data.Vmware;
	using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Contracts.Interfaces.PathBuilders;
	using Lannoto.Providers.Deduplication.Errors;
	using Lannoto.Resources.Strings;
	using Environment = System.Environment;

	/// <summary>
	/// Abstracts access to configuration for the deduplication provider.
	/// </summary>
	public class ConfigurationProvider : IConfigurationProvider, IRenderable
	{
		#region Private Fields

		/// <summary>
		/// Supplies OverrideFolderParent, where both override files are looked up, and
		/// VerificationFolder, which is passed through as is rather than read from the
		/// configuration.
		/// </summary>
		private readonly IProfileFolderProvider profileFolderProvider;
		/// <summary>
		/// The parameters passed on the first ZeroChecksum call. They are written before
		/// zeroChecksum, so any thread that sees a non-null checksum also sees them.
		/// </summary>
		private BlockSizeParameters zeroChecksumParameters;
		/// <summary>
		/// Null until the first ZeroChecksum call. After that it holds the MD5 hash of MaxBlockSize
		/// zero bytes and is never recomputed.
		/// </summary>
		private byte[] zeroChecksum;
		/// <summary>
		/// Serialises the one-time computation in ZeroChecksum, so threads that arrive together on
		/// the first call hash only once.
		/// </summary>
		private readonly object zeroChecksumLock = new object();
		/// <summary>
		/// Set once in the constructor and already validated. RetentionTime, MaximumCorruptedBlocks
		/// and the two logging flags hold values by the time any getter runs, because CheckValid
		/// assigns them when they are null.
		/// </summary>
		private readonly Configuration config;
		private readonly ILogProvider logger;

		#endregion

		#region
		/// <summary>
		/// The configuration is built and validated before the constructor returns, so a
		/// constructed instance always holds checked settings; if any step fails, no instance is
		/// produced.
		/// </summary>
		public ConfigurationProvider(IProfileFolderProvider profileFolderProvider, ILogProvider logger)
		{
			this.logger = logger;
			this.profileFolderProvider = profileFolderProvider;

			// The override file lives in the parent of the override folder. Its absence is normal
			// and selects the built-in defaults.
			string overrideFilePath = Paths.Combine(
											profileFolderProvider.OverrideFolderParent, 
											"DedupOverride.txt");
			// Every failure inside this block reaches the catch below and is rethrown wrapped with
			// the file path. That covers an existence check that throws, a read or parse error,
			// and a range error from CheckValid.
			try
			{
				if (FileOp.Exists(overrideFilePath))
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Loading dedup override file '" + overrideFilePath + "'");

					JsonSerializer serializer = new JsonSerializer();
					this.config = serializer.DeserializeFromDisk<Configuration>(overrideFilePath);
					// Any field still zero or null after loading is treated by CheckValid as unset
					// and given its default. The file therefore only needs to name the settings it
					// changes.
					this.config.CheckValid();
				}
				else
				{
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "No dedup override file '" + overrideFilePath + "'");
					this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Using default dedup config");
					// An empty Configuration has every field at zero, false or null, so CheckValid
					// fills in all defaults. This is the same path that the omitted settings of an
					// override file take.
					this.config = new Configuration();
					this.config.CheckValid();
				}
			}
			catch (Exception e)
			{
				// ErrorInOverrideFile is used even when no file exists and only the default
				// configuration was being validated. The caught exception is passed along with the
				// path.
				throw new ConfigurationException(ConfigurationException.Codes.ErrorInOverrideFile, e, overrideFilePath);
			}
		}

		#endregion

		/// <summary>
		/// Clamps value into the range min to max in place. For example 300 with min 1 and max 256
		/// becomes 256, and -5 becomes 1. The min test runs first, so if min exceeds max, values
		/// below min become min and all others become max.
		/// </summary>
		public static void Restrict(ref int value, int min, int max)
		{
			value = value < min ? min : value > max ? max : value;
		}

		/// <summary>
		/// The same clamp for time spans. For example 90 minutes with bounds of 1 minute and 1 hour
		/// becomes 1 hour.
		/// </summary>
		public static void Restrict(ref TimeSpan value, TimeSpan min, TimeSpan max)
		{
			value = value < min ? min : value > max ? max : value;
		}

		#region IConfigurationProvider Members

		/// <summary>
		/// These getters forward fields of the validated configuration unchanged, so a setting the
		/// file left at zero already reads as its default here.
		/// </summary>
		public int DedupMinBlockSize { get { return this.config.DedupMinBlockSize; } }
		public int DedupMaxBlockSize { get { return this.config.DedupMaxBlockSize; } }
		public int DegreeOfParallelism { get { return this.config.DegreeOfParallelism; } }
		public int BufferDegreeOfParallelism { get { return this.config.BufferDegreeOfParallelism; } }
		public TimeSpan DedupPerBlockTimeout { get { return this.config.DedupPerBlockTimeout; } }
		public TimeSpan DedupGetBlockTimeout { get { return this.config.DedupGetBlockTimeout; } }
		public TimeSpan DedupCheckKeepAliveInterval { get { return this.config.DedupCheckKeepAliveInterval; } }
		public TimeSpan DedupConsecutiveFailedConnectionAttemptsTimeout { get { return this.config.DedupConsecutiveFailedConnectionAttemptsTimeout; } }
		public TimeSpan DedupKeepAliveDeafTimeout { get { return this.config.DedupKeepAliveDeafTimeout; } }
		public int DedupMaxConsecutiveFailedAosConnectionAttempts { get { return this.config.DedupMaxConsecutiveFailedAosConnectionAttempts; } }
		public TimeSpan DedupConsecutiveFailedConnectionAttemptsDelay { get { return this.config.DedupConsecutiveFailedConnectionAttemptsDelay; } }
		public int DedupMaxFailedAosConnectionAttempts { get { return this.config.DedupMaxFailedAosConnectionAttempts; } }
		public TimeSpan DedupSecondaryRemoteOffsiteInitStateChangeTime { get { return this.config.DedupSecondaryRemoteOffsiteInitStateChangeTime; } }
		public TimeSpan DedupRestoreBlockTimeout { get { return this.config.DedupRestoreBlockTimeout; } }
		public TimeSpan DedupSecondaryBlockTimeout { get { return this.config.DedupSecondaryBlockTimeout; } }
		public TimeSpan DedupFileLockShortTimeout { get { return this.config.DedupFileLockShortTimeout; } }
		public TimeSpan DedupFileLockLongTimeout { get { return this.config.DedupFileLockLongTimeout; } }
		public TimeSpan DedupRealmDbLockTimeout { get { return this.config.DedupRealmDbLockTimeout; } }
		public TimeSpan DedupDbQueryTimeout { get { return this.config.DedupDbQueryTimeout; } }
		public TimeSpan DedupDbCloseTimeout { get { return this.config.DedupDbCloseTimeout; } }
		public TimeSpan DedupSecondaryBackupInitTimeout { get { return this.config.DedupSecondaryBackupInitTimeout; } }
		public TimeSpan DedupEndSecondaryBackupTimeout { get { return this.config.DedupEndSecondaryBackupTimeout; } }
		public TimeSpan DedupEndWaitBeforeBusDispose { get { return this.config.DedupEndWaitBeforeBusDispose; } }
		public int DedupBusMaxPayloadSize { get { return this.config.DedupBusMaxPayloadSize; } }
		public TimeSpan DedupSecondaryRemoteOffsiteInitTime { get { return this.config.DedupSecondaryRemoteOffsiteInitTime; } }
		public TimeSpan V7MigrateTimeout { get { return this.config.V7MigrateTimeout; } }
		/// <summary>
		/// Value cannot be null here. CheckValid replaces a missing RetentionTime with the default
		/// constant and rejects anything outside zero up to, but not including, 24 hours.
		/// </summary>
		public TimeSpan RetentionTime { get { return this.config.RetentionTime.Value; } }
		public CompressionAlgorithm CompressionAlgorithm { get { return this.config.CompressionAlgorithm; } }
		public bool SkipInlineRetention { get { return this.config.SkipInlineRetention; } }
		/// <summary>
		/// Reads 11.0 when the file leaves it at zero. Values above 1000 or below zero never get
		/// this far, because CheckValid rejects them.
		/// </summary>
		public decimal MaxSupportedVmConfigVersion { get { return this.config.MaxSupportedVmConfigVersion; } }
		/// <summary>
		/// Comes from the profile folder provider, not from the override file, so the override file
		/// cannot change it.
		/// </summary>
		public string VerificationFolder { get { return this.profileFolderProvider.VerificationFolder; } }
		/// <summary>
		/// Never null after validation. A missing value becomes 256, and an explicit 0 is kept as a
		/// real limit instead of being defaulted.
		/// </summary>
		public int MaximumCorruptedBlocks { get { return this.config.MaximumCorruptedBlocks.Value; } }
		
		/// <summary>
		/// Returns the lines of the retention override file, or null when that file does not exist.
		/// An empty array means the file existed but was empty or could not be read.
		/// </summary>
		public string[] OverrideRunRetention
		{
			get
			{
				// RetentionOverrideText builds the same path, so the two stay in step only if both
				// are changed together.
				string textOverridePath = Paths.Combine(
					this.profileFolderProvider.OverrideFolderParent,
					FileAndFolderNames.RetentionOverride);
				if (FileOp.Exists(textOverridePath))
				{
					string[] overrideLines;
					try
					{
						overrideLines = File.ReadAllLines(textOverridePath);
					}
					catch
					{
						// An unreadable file is treated as having no lines. It is still moved
						// aside below, so its contents are not offered again.
						overrideLines = new string[0];
					}
					// Reading this property moves the file aside to ".bkp", so each override is
					// returned once and later reads return null until a new file appears. RenderTo
					// reads the file directly and leaves it in place.
					FileOp.SafeMove(textOverridePath, textOverridePath + ".bkp", false);
					return overrideLines;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the MD5 hash of a block of MaxBlockSize zero bytes, computed once with
		/// double-checked locking. The first caller's parameters are kept. Every later call must
		/// pass parameters that compare equal under the != operator, or it throws
		/// InvalidOperationException. Every successful caller receives the same array instance.
		/// </summary>
		public byte[] ZeroChecksum(BlockSizeParameters blockSizeParameters)
		{
			// Null is rejected before the cache test. Even after the checksum exists, a null
			// argument throws ArgumentNullException rather than the mismatch error.
			if (blockSizeParameters == null)
			{
				throw new ArgumentNullException("blockSizeParameters");
			}

			// Once the checksum is published, callers take this path without the lock. The lock
			// and the second null test inside it make sure that at most one thread computes the
			// hash.
			if (zeroChecksum == null)
			{
				lock (this.zeroChecksumLock)
				{
					if (this.zeroChecksum == null)
					{
						using (MD5 md5 = MD5.Create())
						{
							// For example, a MaxBlockSize of 1048576 hashes a 1 MiB buffer of
							// zeros. The buffer is allocated only for this one hash, and the local
							// shadows the field until it is published below.
							byte[] zeroChecksum = md5.ComputeHash(new byte[blockSizeParameters.MaxBlockSize]);
							Lannoto.Common.Tracing.Tracer.Info(string.Format("Calculated zero checksum for max block size {0}", blockSizeParameters.MaxBlockSize), zeroChecksum, this, "ZeroChecksum");
							this.zeroChecksumParameters = blockSizeParameters;
							// The barrier keeps the parameters write ahead of the checksum write.
							// A thread that passes the unlocked null test above therefore sees the
							// matching parameters in the comparison below.
							System.Threading.Thread.MemoryBarrier();
							this.zeroChecksum = zeroChecksum;
						}
					}
				}
			}

			// The cached hash is only correct for the MaxBlockSize it was computed with. Any call
			// after the first is therefore held to the first call's parameters.
			if (blockSizeParameters != this.zeroChecksumParameters)
			{
				throw new InvalidOperationException(string.Format("Supplied splitter parameters ({0}) don't match the parameters supplied on the first call ({1})",
								blockSizeParameters,
								this.zeroChecksumParameters));
			}

			return this.zeroChecksum;
		}

		/// <summary>
		/// Merge, milestone, VSS and VDDK settings, forwarded from the validated configuration.
		/// Each time span here was defaulted from its constant when zero.
		/// </summary>
		public TimeSpan MergeVhdWaitTimeoutDefault { get { return this.config.MergeVhdWaitTimeoutDefault; } }
		public TimeSpan MergeVhdWaitTimeoutCdp { get { return this.config.MergeVhdWaitTimeoutCdp; } }
		public TimeSpan TimeInBetweenMilestones { get { return this.config.TimeInBetweenMilestones; } }
		public TimeSpan VssSnapshotNewerThan { get { return this.config.VssSnapshotNewerThan; } }
		public TimeSpan VssMaximumTimeout2012 { get { return this.config.VssMaximumTimeout2012; } }
		public TimeSpan VssMaximumTimeout2008 { get { return this.config.VssMaximumTimeout2008; } }
		public TimeSpan VssMaximumOperationTimeout { get { return this.config.VssMaximumOperationTimeout; } }
		public VddkManagedProcessMode VddkManagedProcessMode { get { return this.config.VddkManagedProcessMode; } }
		/// <summary>
		/// GetValueOrDefault only matters if the field were null, and CheckValid sets both flags to
		/// false when the file omits them.
		/// </summary>
		public bool PelveviaDebugLogging { get { return this.config.PelveviaDebugLogging.GetValueOrDefault(); } }
		public bool PelveviaTraceLogging { get { return this.config.PelveviaTraceLogging.GetValueOrDefault(); } }

		/// <summary>
		/// A bit mask with bit 0 for Monday through bit 6 for Sunday. CheckValid rejects values of
		/// 128 or more.
		/// </summary>
		public byte LegacyRetentionSkipDaysFlags { get { return this.config.LegacyRetentionSkipDaysFlags; } }
		/// <summary>
		/// These booleans are false when the file omits them; CheckValid leaves them as loaded.
		/// </summary>
		public bool ForceVShpere65SslThumbprintRetrievalMode { get { return this.config.ForceVShpere65SslThumbprintRetrievalMode; } }
		public bool KeepDataOnFailedRestore { get { return this.config.KeepDataOnFailedRestore; } }
		
		/// <summary>
		/// Maps a day to its bit in LegacyRetentionSkipDaysFlags, from Monday on bit 0 up to Sunday
		/// on bit 6. This differs from DayOfWeek numbering, where Sunday is 0. For example, flags
		/// 65 (1 + 64) skip Monday and Sunday. The default branch answers false for any value
		/// outside the seven named days.
		/// </summary>
		public bool SkipLegacyRetention(DayOfWeek day)
		{
			switch (day)
			{
				case DayOfWeek.Monday: return (LegacyRetentionSkipDaysFlags & 1) != 0;
				case DayOfWeek.Tuesday: return (LegacyRetentionSkipDaysFlags & 2) != 0;
				case DayOfWeek.Wednesday: return (LegacyRetentionSkipDaysFlags & 4) != 0;
				case DayOfWeek.Thursday: return (LegacyRetentionSkipDaysFlags & 8) != 0;
				case DayOfWeek.Friday: return (LegacyRetentionSkipDaysFlags & 16) != 0;
				case DayOfWeek.Saturday: return (LegacyRetentionSkipDaysFlags & 32) != 0;
				case DayOfWeek.Sunday: return (LegacyRetentionSkipDaysFlags & 64) != 0;
				default: return false;
			}
		}

		/// <summary>
		/// Lists the days that are not skipped, in DayOfWeek order, so Sunday comes first when it
		/// is included. Flags 0 return all seven days; flags 127 return an empty list.
		/// </summary>
		public List<DayOfWeek> LegacyRetentionDays
		{
			get 
			{
				return ((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)))
								.Where((x) => !SkipLegacyRetention(x))
								.ToList();
			}
		}

		/// <summary>
		/// Renders the skip mask as day names for RenderTo, using the same bit order as
		/// SkipLegacyRetention. For example, flags 5 give "Monday, Wednesday" and flags 0 give
		/// "None". The separator is added before every name except the first.
		/// </summary>
		private string LegacyRetentionSkipDays
		{
			get
			{
				byte flags = LegacyRetentionSkipDaysFlags;

				if (flags == 0)
				{
					return "None";
				}

				StringBuilder builder = new StringBuilder();
				bool first = true;

				string[] dayNames = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

				// Only seven bits are examined; CheckValid has already rejected any value with bit
				// 7 set.
				for (int i = 0; i < 7; i++)
				{
					if ((flags & (1 << i)) != 0)
					{
						if (!first)
						{
							builder.Append(", ");
						}
						else
						{
							first = false;
						}

						builder.Append(dayNames[i]);
					}
				}

				return builder.ToString();
			}
		}
		#endregion
		#region Replication

		/// <summary>
		/// Replication settings, each filled by CheckValid from its constant default when the file
		/// left it at zero.
		/// </summary>
		public TimeSpan ReplicationQueueBlockTimeout { get { return this.config.ReplicationQueueBlockTimeout; } }
		public int ReplicationSendingThreadCount { get { return this.config.ReplicationSendingThreadCount; } }
		public int ReplicationSendingMaxConcurrentConnections { get { return this.config.ReplicationSendingMaxConcurrentConnections; } }
		public TimeSpan ReplicationDeQueueBlockTimeout { get { return this.config.ReplicationDeQueueBlockTimeout; } }
		public TimeSpan ReplicationEndFileTimeout { get { return this.config.ReplicationEndFileTimeout; } }
		public TimeSpan ReplicationWaitResourceTimeout { get { return this.config.ReplicationWaitResourceTimeout; } }
		public TimeSpan ReplicationEndSessionTimeout { get { return this.config.ReplicationEndSessionTimeout; } }
		public TimeSpan ReplicationEndSessionTimeout2012 { get { return this.config.ReplicationEndSessionTimeout2012; } }
		public TimeSpan ReplicationEndSessionShortTimeout { get { return this.config.ReplicationEndSessionShortTimeout; } }
		public TimeSpan ReplicationAttachDiscardTimeout { get { return this.config.ReplicationAttachDiscardTimeout; } }
		public TimeSpan ReplicationAttachTimeout2012 { get { return this.config.ReplicationAttachTimeout2012; } }
		public TimeSpan ReplicationWaitLockTimeout { get { return this.config.ReplicationWaitLockTimeout; } }
		public TimeSpan ReplicationMakeVmLiveTimeout { get { return this.config.ReplicationMakeVmLiveTimeout; } }
		public TimeSpan ReplicationRollbackTimeout { get { return this.config.ReplicationRollbackTimeout; } }
		public TimeSpan ReplicationRollbackTimeout2012 { get { return this.config.ReplicationRollbackTimeout2012; } }
		public TimeSpan ReplicationSeedImportKeepAliveSourceInterval { get { return this.config.ReplicationSeedImportKeepAliveSourceInterval; } }

		#endregion

		#region Dedup service, kill list, rebuild, optimisation, verification and Azure

		/// <summary>
		/// The service id, address and port are not passed through CheckValid. They carry whatever
		/// the file gives, and are null or zero when it gives nothing.
		/// </summary>
		public string DedupServiceId { get { return this.config.DedupServiceId; } }
		public string DedupServiceAddress { get { return this.config.DedupServiceAddress; } }
		public int DedupServicePort { get { return this.config.DedupServicePort; } }
		/// <summary>
		/// Defaults to 35114 when zero, and values above 65535 or below zero are rejected.
		/// </summary>
		public int DedupServiceServerPort { get { return this.config.DedupServiceServerPort; } }
		public bool DisableDedupServiceErrorDetection { get { return this.config.DisableDedupServiceErrorDetection; } }
		/// <summary>
		/// Defaults to 768 KiB (786432 bytes). It is not compared with the minimum and maximum
		/// block sizes.
		/// </summary>
		public int DedupMeanBlockSize { get { return this.config.DedupMeanBlockSize; } }
		public TimeSpan DedupClientHandshakeSignalTimeout { get { return this.config.DedupClientHandshakeSignalTimeout; } }
		public TimeSpan DedupClientLookupBlockTimeout { get { return this.config.DedupClientLookupBlockTimeout; } }
		public TimeSpan DedupClientTrackBlockTimeout { get { return this.config.DedupClientTrackBlockTimeout; } }
		public TimeSpan DedupClientUntrackBlocksExactTimeout { get { return this.config.DedupClientUntrackBlocksExactTimeout; } }
		public TimeSpan DedupClientUntrackBlocksExactReceiveTimeout { get { return this.config.DedupClientUntrackBlocksExactReceiveTimeout; } }
		public TimeSpan DedupClientKillListOperationTimeout { get { return this.config.DedupClientKillListOperationTimeout; } }
		public TimeSpan DedupClientUnloadHashDb { get { return this.config.DedupClientUnloadHashDb; } }
		public TimeSpan DedupClientPingInterval { get { return this.config.DedupClientPingInterval; } }
		public TimeSpan DedupClientPingTimeout { get { return this.config.DedupClientPingTimeout; } }
		public int KillListServiceBatchSize { get { return this.config.KillListServiceBatchSize; } }
		public TimeSpan RetentionActiveVmTime { get { return this.config.RetentionActiveVmTime; } }
		public TimeSpan RebuildMaxMinutesTimeout { get { return this.config.RebuildMaxMinutesTimeout; } }
		/// <summary>
		/// Defaults to 4 GiB (4294967296 bytes); only negative values are rejected.
		/// </summary>
		public long MaxRawDataFileSize { get { return this.config.MaxRawDataFileSize; } }
		/// <summary>
		/// Defaults to 64 MiB (67108864 bytes), the same default as OffsiteRestoreDedupWindow.
		/// </summary>
		public long RdfOptimisationCappingSize { get { return this.config.RdfOptimisationCappingSize; } }
		/// <summary>
		/// A realm's tracked size and entity count at which it counts as bloated; long.MaxValue
		/// (the default) sets no limit.
		/// </summary>
		public long DedupRealmBloatedThreshold { get { return this.config.DedupRealmBloatedThreshold; } }
		/// <summary>
		/// Follows the same rule as DedupRealmBloatedThreshold: zero becomes long.MaxValue and
		/// negative values are rejected.
		/// </summary>
		public long DedupRealmBloatedThresholdEntities { get { return this.config.DedupRealmBloatedThresholdEntities; } }
		public long OffsiteRestoreDedupWindow { get { return this.config.OffsiteRestoreDedupWindow; } }
		public int MergeInterimsMaxGroupSize { get { return this.config.MergeInterimsMaxGroupSize; } }
		/// <summary>
		/// These two booleans are not validated and read false when the file omits them.
		/// </summary>
		public bool MergeInterimsSuppressCheckValidBoundaries { get { return this.config.MergeInterimsSuppressCheckValidBoundaries; } }
		public bool ReclaimLeakedAreas { get { return this.config.ReclaimLeakedAreas; } }
		public int DataVerificationMaxBlackBlocks { get { return this.config.DataVerificationMaxBlackBlocks; } }
		public int DataVerificationMaxBlackBlocksAllowedInDatabase { get { return this.config.DataVerificationMaxBlackBlocksAllowedInDatabase; } }
		/// <summary>
		/// Defaults to the processor count capped at 4, like DegreeOfParallelism, but its upper
		/// limit is int.MaxValue rather than 256.
		/// </summary>
		public int AzureDegreeOfParallelism { get { return this.config.AzureDegreeOfParallelism; } }
		public int AzureProcessFailBlockRetries { get { return this.config.AzureProcessFailBlockRetries; } }
		public TimeSpan AzureRestorePayloadCloseTimeout { get { return this.config.AzureRestorePayloadCloseTimeout; } }
		/// <summary>
		/// The S3 timings default to 1 minute slow, 10 minutes stuck, 10 seconds polling, 5 minutes
		/// read and write, and 100 seconds connect, each bounded by DedupTimeoutMax. S3MaxRetries
		/// defaults to 4, and S3DisableTransferUtility is not validated.
		/// </summary>
		public TimeSpan S3SlowOperationTime { get { return this.config.S3SlowOperationTime; } }
		public TimeSpan S3StuckOperationTimeout { get { return this.config.S3StuckOperationTimeout; } }
		public TimeSpan S3PollingOperationInterval { get { return this.config.S3PollingOperationInterval; } }
		public TimeSpan S3ReadWriteTimeout { get { return this.config.S3ReadWriteTimeout; } }
		public TimeSpan S3ConnectionTimeout { get { return this.config.S3ConnectionTimeout; } }
		public int S3MaxRetries { get { return this.config.S3MaxRetries; } }
		public bool S3DisableTransferUtility { get { return this.config.S3DisableTransferUtility; } }
		/// <summary>
		/// Defaults to 1000 when zero.
		/// </summary>
		public int ConsistentServiceBatchSize { get { return this.config.ConsistentServiceBatchSize; } }
		/// <summary>
		/// Kept in memory only: the override file does not set it.
		/// </summary>
		public DateTime SuperParanoidEnabledUntil { get; set; } = DateTime.MinValue;

		#endregion

		#region IRenderable Members

		/// <summary>
		/// Returns the retention override lines joined for display, or null when there is no such
		/// file. The file is left in place.
		/// </summary>
		private string RetentionOverrideText()
		{
			// The same path that OverrideRunRetention reads and moves.
			string textOverridePath = Paths.Combine(
				this.profileFolderProvider.OverrideFolderParent,
				FileAndFolderNames.RetentionOverride);
			// A null result makes RenderTo print the label with nothing after it.
			if (!FileOp.Exists(textOverridePath))
			{
				return null;
			}
			try
			{
				// The lines are joined with commas, so the whole override fits on one output line.
				return string.Join(", ", File.ReadAllLines(textOverridePath));
			}
			catch
			{
				// An empty string marks a file that exists but could not be read, as opposed to
				// null for no file. Both print as an empty value.
				return string.Empty;
			}
		}

		/// <summary>
		/// Writes one line per setting for diagnostics. It reads the retention override file, if
		/// present, without moving it aside.
		/// </summary>
		public void RenderTo(IndentedTextWriter writer)
		{
			// Each line is a tab, a label padded to a fixed column, and the value's ToString form.
			// TimeSpan values appear in the invariant [d.]hh:mm:ss layout, for example 00:10:00
			// for ten minutes.
			writer.WriteLine("\tDegreeOfParallelism:                             " + this.DegreeOfParallelism.ToString());
			writer.WriteLine("\tBufferDegreeOfParallelism:                       " + this.BufferDegreeOfParallelism.ToString());
			writer.WriteLine("\tDedupPerBlockTimeout:                            " + this.DedupPerBlockTimeout.ToString());
			writer.WriteLine("\tDedupGetBlockTimeout:                            " + this.DedupGetBlockTimeout.ToString());
			writer.WriteLine("\tDedupCheckKeepAliveInterval:                     " + this.DedupCheckKeepAliveInterval.ToString());
			writer.WriteLine("\tDedupConsecutiveFailedConnectionAttemptsDelay:   " + this.DedupConsecutiveFailedConnectionAttemptsDelay.ToString());
			writer.WriteLine("\tDedupConsecutiveFailedConnectionAttemptsTimeout: " + this.DedupConsecutiveFailedConnectionAttemptsTimeout.ToString());
			writer.WriteLine("\tDedupKeepAliveDeafTimeout:                       " + this.DedupKeepAliveDeafTimeout.ToString());
			writer.WriteLine("\tDedupRestoreBlockTimeout:                        " + this.DedupRestoreBlockTimeout.ToString());
			writer.WriteLine("\tDedupSecondaryBlockTimeout:                      " + this.DedupSecondaryBlockTimeout.ToString());
			writer.WriteLine("\tDedupFileLockShortTimeout:                       " + this.DedupFileLockShortTimeout.ToString());
			writer.WriteLine("\tDedupFileLockLongTimeout:                        " + this.DedupFileLockLongTimeout.ToString());
			writer.WriteLine("\tDedupRealmDbLockTimeout:                         " + this.DedupRealmDbLockTimeout.ToString());
			writer.WriteLine("\tDedupDbQueryTimeout:                             " + this.DedupDbQueryTimeout.ToString());
			writer.WriteLine("\tDedupDbCloseTimeout:                             " + this.DedupDbCloseTimeout.ToString());
			writer.WriteLine("\tDedupSecondaryBackupInitTimeout:                 " + this.DedupSecondaryBackupInitTimeout.ToString());
			writer.WriteLine("\tDedupEndSecondaryBackupTimeout:                  " + this.DedupEndSecondaryBackupTimeout.ToString());
			writer.WriteLine("\tDedupEndWaitBeforeBusDispose:                    " + this.DedupEndWaitBeforeBusDispose.ToString());
			writer.WriteLine("\tDedupBusMaxPayloadSize:                          " + this.DedupBusMaxPayloadSize.ToString());
			writer.WriteLine("\tDedupSecondaryRemoteOffsiteInitStateChangeTime:  " + this.DedupSecondaryRemoteOffsiteInitStateChangeTime.ToString());
			writer.WriteLine("\tDedupSecondaryRemoteOffsiteInitTime:             " + this.DedupSecondaryRemoteOffsiteInitTime.ToString());
			writer.WriteLine("\tDedupMaxConsecutiveFailedAosConnectionAttempts:  " + this.DedupMaxConsecutiveFailedAosConnectionAttempts.ToString());
			writer.WriteLine("\tDedupMaxFailedAosConnectionAttempts:             " + this.DedupMaxFailedAosConnectionAttempts.ToString());
			writer.WriteLine("\tDedupMinBlockSize:                               " + this.DedupMinBlockSize.ToString());
			writer.WriteLine("\tDedupMaxBlockSize:                               " + this.DedupMaxBlockSize.ToString());
			writer.WriteLine("\tCompressionAlgorithm:                            " + this.CompressionAlgorithm.ToString());
			writer.WriteLine("\tSkipInlineRetention:                             " + this.SkipInlineRetention.ToString());
			// Uses RetentionOverrideText rather than the OverrideRunRetention property, because
			// reading the property would move the file aside and consume the override just by
			// rendering it.
			writer.WriteLine("\tOverrideRunRetention:                            " + this.RetentionOverrideText());
			writer.WriteLine("\tV7MigrateTimeout:                                " + this.V7MigrateTimeout.ToString());
			writer.WriteLine("\tMergeVhdWaitTimeout:                             " + this.MergeVhdWaitTimeoutDefault.ToString());
			writer.WriteLine("\tMergeVhdWaitTimeoutCdp:                          " + this.MergeVhdWaitTimeoutCdp.ToString());
			writer.WriteLine("\tRetentionTime:                                   " + this.RetentionTime.ToString());
			writer.WriteLine("\tTimeInBetweenMilestones:                         " + this.TimeInBetweenMilestones.ToString());
			writer.WriteLine("\tVssSnapshotNewerThan:                            " + this.VssSnapshotNewerThan.ToString());
			writer.WriteLine("\tVssMaximumTimeout2012:                           " + this.VssMaximumTimeout2012.ToString());
			writer.WriteLine("\tVssMaximumTimeout2008:                           " + this.VssMaximumTimeout2008.ToString());
			writer.WriteLine("\tVssMaximumOperationTimeout:                      " + this.VssMaximumOperationTimeout.ToString());
			writer.WriteLine("\tVddkmanagedProcessMode:                          " + this.VddkManagedProcessMode.ToString());
			writer.WriteLine("\tPelveviaDebugLogging:                              " + this.PelveviaDebugLogging.ToString());
			writer.WriteLine("\tPelveviaTraceLogging:                              " + this.PelveviaTraceLogging.ToString());
			// Prints the decoded day names from LegacyRetentionSkipDays rather than the raw byte.
			writer.WriteLine("\tLegacyRetentionSkipDaysFlags:                    " + this.LegacyRetentionSkipDays);
			writer.WriteLine("\tMaxSupportedVmConfigVersion:                     " + this.MaxSupportedVmConfigVersion.ToString());
			
			// The replication settings follow. The dedup service, kill list, rebuild,
			// verification, Azure and S3 settings are not written by this method.
			writer.WriteLine("\tReplicationQueueBlockTimeout:                    " + this.ReplicationQueueBlockTimeout.ToString());
			writer.WriteLine("\tReplicationSendingThreadCount:                   " + this.ReplicationSendingThreadCount.ToString());
			writer.WriteLine("\tReplicationSendingMaxConcurrentConnections:      " + this.ReplicationSendingMaxConcurrentConnections.ToString());
			writer.WriteLine("\tReplicationDeQueueBlockTimeout:                  " + this.ReplicationDeQueueBlockTimeout.ToString());
			writer.WriteLine("\tReplicationEndFileTimeout:                       " + this.ReplicationEndFileTimeout.ToString());
			writer.WriteLine("\tReplicationWaitResourceTimeout:                  " + this.ReplicationWaitResourceTimeout.ToString());
			writer.WriteLine("\tReplicationEndSessionTimeout:                    " + this.ReplicationEndSessionTimeout.ToString());
			writer.WriteLine("\tReplicationEndSessionTimeout2012:                " + this.ReplicationEndSessionTimeout2012.ToString());
			writer.WriteLine("\tReplicationEndSessionShortTimeout:               " + this.ReplicationEndSessionShortTimeout.ToString());
			writer.WriteLine("\tReplicationAttachDiscardTimeout:                 " + this.ReplicationAttachDiscardTimeout.ToString());
			writer.WriteLine("\tReplicationAttachTimeout2012:                    " + this.ReplicationAttachTimeout2012.ToString());
			writer.WriteLine("\tReplicationWaitLockTimeout:                      " + this.ReplicationWaitLockTimeout.ToString());
			writer.WriteLine("\tReplicationMakeVmLiveTimeout:                    " + this.ReplicationMakeVmLiveTimeout.ToString());
			writer.WriteLine("\tReplicationRollbackTimeout:                      " + this.ReplicationRollbackTimeout.ToString());
			writer.WriteLine("\tReplicationRollbackTimeout2012:                  " + this.ReplicationRollbackTimeout2012.ToString());
			writer.WriteLine("\tReplicationSeedImportKeepAliveSourceInterval:    " + this.ReplicationSeedImportKeepAliveSourceInterval.ToString());
			writer.WriteLine("\tForceVShpere65SslThumbprintRetrievalMode:        " + this.ForceVShpere65SslThumbprintRetrievalMode.ToString());
		}
		#endregion

		/// <summary>
		/// The serialised shape of the override file, where each DataMember field is a setting the
		/// file may name. Fields it leaves out start at zero, false or null, and CheckValid turns
		/// that state into the final settings in place.
		/// </summary>
		[DataContract]
		private class Configuration
		{
			#region data members
			/// <summary>
			/// Value-type settings start at zero when absent, which the CheckValid overloads read
			/// as unset and replace with a default.
			/// </summary>
			[DataMember]
			public int DegreeOfParallelism;
			[DataMember]
			public int BufferDegreeOfParallelism;
			[DataMember]
			public TimeSpan DedupPerBlockTimeout;
			[DataMember]
			public TimeSpan DedupGetBlockTimeout;
			[DataMember]
			public TimeSpan DedupCheckKeepAliveInterval;
			[DataMember]
			public TimeSpan DedupConsecutiveFailedConnectionAttemptsDelay;
			[DataMember]
			public TimeSpan DedupConsecutiveFailedConnectionAttemptsTimeout;
			[DataMember]
			public TimeSpan DedupKeepAliveDeafTimeout;
			[DataMember]
			public int DedupMaxConsecutiveFailedAosConnectionAttempts;
			[DataMember]
			public TimeSpan DedupSecondaryRemoteOffsiteInitStateChangeTime;
			[DataMember]
			public TimeSpan DedupRestoreBlockTimeout;
			[DataMember]
			public TimeSpan DedupSecondaryBlockTimeout;
			[DataMember]
			public TimeSpan DedupFileLockShortTimeout;
			[DataMember]
			public TimeSpan DedupFileLockLongTimeout;
			[DataMember]
			public TimeSpan DedupRealmDbLockTimeout;
			[DataMember]
			public TimeSpan DedupDbQueryTimeout;
			[DataMember]
			public TimeSpan DedupDbCloseTimeout;
			[DataMember]
			public TimeSpan DedupSecondaryBackupInitTimeout;
			[DataMember]
			public TimeSpan DedupEndSecondaryBackupTimeout;
			[DataMember]
			public TimeSpan DedupEndWaitBeforeBusDispose;
			[DataMember]
			public int DedupBusMaxPayloadSize;
			[DataMember]
			public TimeSpan DedupSecondaryRemoteOffsiteInitTime;
			[DataMember]
			public int DedupMinBlockSize;
			[DataMember]
			public int DedupMaxBlockSize;
			[DataMember]
			public TimeSpan V7MigrateTimeout;
			[DataMember]
			public CompressionAlgorithm CompressionAlgorithm;
			[DataMember]
			public bool RunRetention;
			[DataMember]
			public long OffsiteRestoreDedupWindow;
			[DataMember]
			public int DedupMaxFailedAosConnectionAttempts;
			[DataMember]
			public TimeSpan MergeVhdWaitTimeoutDefault;
			[DataMember]
			public TimeSpan MergeVhdWaitTimeoutCdp;

			/// <summary>
			/// Nullable so that an explicit zero can be kept. The TimeSpan CheckValid overload
			/// would replace zero with a default, so this field is checked separately instead.
			/// </summary>
			[DataMember]
			public TimeSpan? RetentionTime;
			/// <summary>
			/// Nullable for the same reason: 0 is accepted as a real value, while null becomes 256.
			/// </summary>
			[DataMember]
			public int? MaximumCorruptedBlocks;
			[DataMember]
			public TimeSpan ExclusiveOperationWaitTimeout;
			[DataMember]
			public TimeSpan TimeInBetweenMilestones;
			[DataMember]
			public TimeSpan VssSnapshotNewerThan;
			[DataMember]
			public TimeSpan VssMaximumTimeout2012;
			[DataMember]
			public TimeSpan VssMaximumTimeout2008;
			[DataMember]
			public TimeSpan VssMaximumOperationTimeout;

			[DataMember]
			public VddkManagedProcessMode VddkManagedProcessMode;
			/// <summary>
			/// Null when absent; CheckValid sets both logging flags to false in that case.
			/// </summary>
			[DataMember]
			public bool? PelveviaDebugLogging;
			[DataMember]
			public bool? PelveviaTraceLogging;

			/// <summary>
			/// Seven day bits, Monday in bit 0. Any value from 128 upward fails validation.
			/// </summary>
			[DataMember]
			public byte LegacyRetentionSkipDaysFlags;
			[DataMember]
			public bool SkipInlineRetention;
			[DataMember]
			public decimal MaxSupportedVmConfigVersion;

			/// <summary>
			/// The service id and address are strings with no validation; null means the file did
			/// not set them.
			/// </summary>
			[DataMember]
			public string DedupServiceId;
			[DataMember]
			public string DedupServiceAddress;
			[DataMember]
			public int DedupServicePort;
			[DataMember]
			public int DedupServiceServerPort;
			[DataMember]
			public bool DisableDedupServiceErrorDetection;
			[DataMember]
			public int DedupMeanBlockSize;
			[DataMember]
			public TimeSpan DedupClientHandshakeSignalTimeout;
			[DataMember]
			public TimeSpan DedupClientLookupBlockTimeout;
			[DataMember]
			public TimeSpan DedupClientTrackBlockTimeout;
			[DataMember]
			public TimeSpan DedupClientUntrackBlocksExactTimeout;
			[DataMember]
			public TimeSpan DedupClientUntrackBlocksExactReceiveTimeout;
			[DataMember]
			public TimeSpan DedupClientKillListOperationTimeout;
			[DataMember]
			public TimeSpan DedupClientUnloadHashDb;
			[DataMember]
			public TimeSpan DedupClientPingInterval;
			[DataMember]
			public TimeSpan DedupClientPingTimeout;
			[DataMember]
			public int KillListServiceBatchSize;
			[DataMember]
			public TimeSpan RetentionActiveVmTime;
			[DataMember]
			public TimeSpan RebuildMaxMinutesTimeout;
			[DataMember]
			public long MaxRawDataFileSize;
			[DataMember]
			public long RdfOptimisationCappingSize;
			[DataMember]
			public long DedupRealmBloatedThreshold;
			[DataMember]
			public long DedupRealmBloatedThresholdEntities;
			[DataMember]
			public int MergeInterimsMaxGroupSize;
			[DataMember]
			public bool MergeInterimsSuppressCheckValidBoundaries;
			[DataMember]
			public bool ReclaimLeakedAreas;
			[DataMember]
			public int DataVerificationMaxBlackBlocks;
			[DataMember]
			public int DataVerificationMaxBlackBlocksAllowedInDatabase;
			[DataMember]
			public int AzureDegreeOfParallelism;
			[DataMember]
			public int AzureProcessFailBlockRetries;
			[DataMember]
			public TimeSpan AzureRestorePayloadCloseTimeout;
			[DataMember]
			public TimeSpan S3SlowOperationTime;
			[DataMember]
			public TimeSpan S3StuckOperationTimeout;
			[DataMember]
			public TimeSpan S3PollingOperationInterval;
			[DataMember]
			public TimeSpan S3ReadWriteTimeout;
			[DataMember]
			public TimeSpan S3ConnectionTimeout;
			[DataMember]
			public int S3MaxRetries;
			[DataMember]
			public bool S3DisableTransferUtility;
			[DataMember]
			public int ConsistentServiceBatchSize;

			#region Replication

			[DataMember]
			public TimeSpan ReplicationQueueBlockTimeout;
			[DataMember]
			public int ReplicationSendingThreadCount;
			[DataMember]
			public int ReplicationSendingMaxConcurrentConnections;
			[DataMember]
			public TimeSpan ReplicationDeQueueBlockTimeout;
			[DataMember]
			public TimeSpan ReplicationEndFileTimeout;
			[DataMember]
			public TimeSpan ReplicationWaitResourceTimeout;
			[DataMember]
			public TimeSpan ReplicationEndSessionTimeout;
			[DataMember]
			public TimeSpan ReplicationEndSessionTimeout2012;
			[DataMember]
			public TimeSpan ReplicationEndSessionShortTimeout;
			[DataMember]
			public TimeSpan ReplicationAttachDiscardTimeout;
			[DataMember]
			public TimeSpan ReplicationAttachTimeout2012;
			[DataMember]
			public TimeSpan ReplicationWaitLockTimeout;
			[DataMember]
			public TimeSpan ReplicationMakeVmLiveTimeout;
			[DataMember]
			public TimeSpan ReplicationRollbackTimeout;
			[DataMember]
			public TimeSpan ReplicationRollbackTimeout2012;
			[DataMember]
			public TimeSpan ReplicationSeedImportKeepAliveSourceInterval;

			#endregion
			#endregion

			#region
			[DataMember]
			public bool ForceVShpere65SslThumbprintRetrievalMode;
			[DataMember]
			public bool KeepDataOnFailedRestore;
			#endregion
			#region check valid

			/// <summary>
			/// Treats zero as unset and replaces it with defaultValue, then requires 0 &lt;= value
			/// &lt;= maxValue, so the default is checked as well. Negative input is never replaced
			/// and always throws. The values are formatted with the invariant culture, so a
			/// fractional version such as 11.5 prints with a dot.
			/// </summary>
			private static void CheckValid(ref decimal value, string valueName, decimal defaultValue, decimal maxValue)
			{
				if (value == 0.0m)
				{
					value = defaultValue;
				}
				if (value < 0 || value > maxValue)
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange,
						valueName, value.ToString(CultureInfo.InvariantCulture), 0.ToString(), maxValue.ToString(CultureInfo.InvariantCulture));
				}
			}

			/// <summary>
			/// The integer version of the same rule. For example, 0 with default 10 becomes 10, and
			/// 300 with maximum 256 throws ParamNotInRange, naming 0 and 256 as the bounds.
			/// </summary>
			private static void CheckValid(ref int value, string valueName, int defaultValue, int maxValue)
			{
				if (value == 0)
				{
					value = defaultValue;
				}
				if (value < 0 || value > maxValue)
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange,
						valueName, value.ToString(), 0.ToString(), maxValue.ToString());
				}
			}

			/// <summary>
			/// The long version, used for byte sizes and thresholds. Where the maximum is
			/// long.MaxValue, only negative values can fail.
			/// </summary>
			private static void CheckValid(ref long value, string valueName, long defaultValue, long maxValue)
			{
				if (value == 0)
				{
					value = defaultValue;
				}
				if (value < 0 || value > maxValue)
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange,
						valueName, value.ToString(), 0.ToString(), maxValue.ToString());
				}
			}

			/// <summary>
			/// The TimeSpan version. Zero takes the default, and the upper bound is maxValue when
			/// given, otherwise the shared DedupTimeoutMax constant. Failures use
			/// InvalidSettingValue and report only the name and value, not the bounds.
			/// </summary>
			private static void CheckValid(ref TimeSpan value, string valueName, TimeSpan defaultValue, TimeSpan? maxValue = null)
			{
				if (value == TimeSpan.Zero)
				{
					value = defaultValue;
				}
				TimeSpan max = maxValue ?? Lannoto.Contracts.Data.DataTransfer.Constants.DedupTimeoutMax;
				if (value < TimeSpan.Zero || value > max)
				{
					throw new ConfigurationException(ConfigurationException.Codes.InvalidSettingValue, valueName, value.ToString());
				}
			}

			/// <summary>
			/// Runs the per-setting checks first, which fill in defaults in place, then the
			/// cross-setting and special-case checks, which therefore see defaulted values. The
			/// first failing check throws, and nothing after it is processed.
			/// </summary>
			public void CheckValid()
			{
				// An unset value becomes the processor count capped at 4: 4 on an 8-processor
				// machine, 2 on a 2-processor one. Explicit values above 256 are rejected.
				CheckValid(ref this.DegreeOfParallelism, "DegreeOfParallelism", Math.Min(Environment.ProcessorCount, 4), 256);
				// Runs after DegreeOfParallelism, so its default is derived from the already
				// defaulted value. A value of 4 gives 4 * 3 / 2 = 6, and 1 gives 1 because of
				// integer division.
				CheckValid(ref this.BufferDegreeOfParallelism, "BufferDegreeOfParallelism", this.DegreeOfParallelism * 3 / 2, 256);
				CheckValid(ref this.DedupPerBlockTimeout, "DedupPerBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupPerBlockTimeout);
				CheckValid(ref this.DedupGetBlockTimeout, "DedupGetBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupGetBlockTimeout);
				// As the store's own check keep-alive interval (OBSCommonOptions.CheckKeepAliveInterval).
				CheckValid(ref this.DedupCheckKeepAliveInterval, "DedupCheckKeepAliveInterval", TimeSpan.FromMinutes(1));
				CheckValid(ref this.DedupConsecutiveFailedConnectionAttemptsDelay, "DedupConsecutiveFailedConnectionAttemptsDelay", Lannoto.Contracts.Data.DataTransfer.Constants.DedupConsecutiveFailedConnectionAttemptsDelay);
				CheckValid(ref this.DedupConsecutiveFailedConnectionAttemptsTimeout, "DedupConsecutiveFailedConnectionAttemptsTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupConsecutiveFailedConnectionAttemptsTimeout);
				// The connection attempt counts default to 10 consecutive and 50 in total, with no
				// upper limit beyond int.MaxValue.
				CheckValid(ref this.DedupMaxConsecutiveFailedAosConnectionAttempts, "DedupMaxConsecutiveFailedAosConnectionAttempts", 10, Int32.MaxValue);
				CheckValid(ref this.DedupMaxFailedAosConnectionAttempts, "DedupMaxFailedAosConnectionAttempts", 50, Int32.MaxValue);
				CheckValid(ref this.DedupSecondaryRemoteOffsiteInitStateChangeTime, "DedupSecondaryRemoteOffsiteInitStateChangeTime", Lannoto.Contracts.Data.DataTransfer.Constants.DedupSecondaryRemoteOffsiteInitStateChangeTime);
				CheckValid(ref this.DedupRestoreBlockTimeout, "DedupRestoreBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupRestoreBlockTimeout);
				CheckValid(ref this.DedupSecondaryBlockTimeout, "DedupSecondaryBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupSecondaryBlockTimeout);
				CheckValid(ref this.DedupFileLockShortTimeout, "DedupFileLockShortTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupFileLockShortTimeout);
				CheckValid(ref this.DedupFileLockLongTimeout, "DedupFileLockLongTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupFileLockLongTimeout);
				CheckValid(ref this.DedupRealmDbLockTimeout, "DedupRealmDbLockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupRealmDbLockTimeout);
				CheckValid(ref this.DedupDbQueryTimeout, "DedupDbQueryTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupDbQueryTimeout);
				CheckValid(ref this.DedupDbCloseTimeout, "DedupDbCloseTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupDbCloseTimeout);
				CheckValid(ref this.DedupKeepAliveDeafTimeout, "DedupKeepAliveDeafTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupKeepAliveDeafTimeout);
				CheckValid(ref this.DedupSecondaryBackupInitTimeout, "DedupSecondaryBackupInitTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupSecondaryBackupInitTimeout);
				CheckValid(ref this.DedupEndSecondaryBackupTimeout, "DedupEndSecondaryBackupTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.DedupEndSecondaryBackupTimeout);
				CheckValid(ref this.DedupEndWaitBeforeBusDispose, "DedupEndWaitBeforeBusDispose", Lannoto.Contracts.Data.DataTransfer.Constants.DedupEndWaitBeforeBusDispose);
				CheckValid(ref this.DedupBusMaxPayloadSize, "DedupBusMaxPayloadSize", Lannoto.Contracts.Data.DataTransfer.Constants.DedupBusMaxPayloadSize, Int32.MaxValue);
				CheckValid(ref this.DedupSecondaryRemoteOffsiteInitTime, "DedupSecondaryRemoteOffsiteInitTime", Lannoto.Contracts.Data.DataTransfer.Constants.DedupSecondaryRemoteOffsiteInitTime);
				// The maximum block size defaults to 1 MiB (1048576) and the minimum to 512 KiB
				// (524288). Their relation is checked further down, after all defaults are in.
				CheckValid(ref this.DedupMaxBlockSize, "DedupMaxBlockSize", 1 * 1024 * 1024, Int32.MaxValue);
				CheckValid(ref this.DedupMinBlockSize, "DedupMinBlockSize", 512 * 1024, Int32.MaxValue);
				CheckValid(ref this.V7MigrateTimeout, "V7MigrateTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.V7MigrateTimeout);
				CheckValid(ref this.MergeVhdWaitTimeoutDefault, "MergeVhdWaitTimeoutDefault", Lannoto.Contracts.Data.DataTransfer.Constants.MergeVhdWaitTimeoutDefault);
				CheckValid(ref this.MergeVhdWaitTimeoutCdp, "MergeVhdWaitTimeoutCdp", Lannoto.Contracts.Data.DataTransfer.Constants.MergeVhdWaitTimeoutCdp);
				// The only time span here with its own cap, 3650 days, instead of DedupTimeoutMax.
				CheckValid(ref this.TimeInBetweenMilestones, "TimeInBetweenMilestones", Lannoto.Contracts.Data.DataTransfer.Constants.TimeInBetweenMilestones, TimeSpan.FromDays(3650));
				CheckValid(ref this.VssSnapshotNewerThan, "VssSnapshotNewerThan", Lannoto.Contracts.Data.DataTransfer.Constants.VssSnapshotNewerThan);
				CheckValid(ref this.VssMaximumTimeout2012, "VssMaximumTimeout2012", Lannoto.Contracts.Data.DataTransfer.Constants.VssMaximumTimeout2012);
				CheckValid(ref this.VssMaximumTimeout2008, "VssMaximumTimeout2008", Lannoto.Contracts.Data.DataTransfer.Constants.VssMaximumTimeout2008);
				CheckValid(ref this.VssMaximumOperationTimeout, "VssMaximumOperationTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.VssMaximumOperationTimeout);
				// Zero becomes 11.0; anything from 0 up to 1000 is otherwise accepted, including
				// fractional values.
				CheckValid(ref this.MaxSupportedVmConfigVersion, "MaxSupportedVmConfigVersion", 11.0m, 1000.0m);

				// Each replication time span falls back to its constant when zero and is bounded
				// by DedupTimeoutMax. The two counts below it are bounded only by int.MaxValue.
				CheckValid(ref this.ReplicationQueueBlockTimeout, "ReplicationQueueBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationQueueBlockTimeout);
				CheckValid(ref this.ReplicationSendingThreadCount, "ReplicationSendingThreadCount", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationSendingThreadCount, Int32.MaxValue);
				CheckValid(ref this.ReplicationSendingMaxConcurrentConnections, "ReplicationSendingMaxConcurrentConnections", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationSendingMaxConcurrentConnections, Int32.MaxValue);
				CheckValid(ref this.ReplicationDeQueueBlockTimeout, "ReplicationDeQueueBlockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationDeQueueBlockTimeout);
				CheckValid(ref this.ReplicationEndFileTimeout, "ReplicationEndFileTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationEndFileTimeout);
				CheckValid(ref this.ReplicationWaitResourceTimeout, "ReplicationWaitResourceTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationWaitResourceTimeout);
				CheckValid(ref this.ReplicationEndSessionTimeout, "ReplicationEndSessionTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationEndSessionTimeout);
				CheckValid(ref this.ReplicationEndSessionTimeout2012, "ReplicationEndSessionTimeout2012", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationEndSessionTimeout2012);
				CheckValid(ref this.ReplicationEndSessionShortTimeout, "ReplicationEndSessionShortTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationEndSessionShortTimeout);
				CheckValid(ref this.ReplicationAttachDiscardTimeout, "ReplicationAttachDiscardTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationAttachDiscardTimeout);
				CheckValid(ref this.ReplicationAttachTimeout2012, "ReplicationAttachTimeout2012", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationAttachTimeout2012);
				CheckValid(ref this.ReplicationWaitLockTimeout, "ReplicationWaitLockTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationWaitLockTimeout);
				CheckValid(ref this.ReplicationMakeVmLiveTimeout, "ReplicationMakeVmLiveTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationMakeVmLiveTimeout);
				CheckValid(ref this.ReplicationRollbackTimeout, "ReplicationRollbackTimeout", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationRollbackTimeout);
				CheckValid(ref this.ReplicationRollbackTimeout2012, "ReplicationRollbackTimeout2012", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationRollbackTimeout2012);
				CheckValid(ref this.ReplicationSeedImportKeepAliveSourceInterval, "ReplicationSeedImportKeepAliveSourceInterval", Lannoto.Contracts.Data.DataTransfer.Constants.ReplicationSeedImportKeepAliveSourceInterval);

				// Settings of the dedup service clients and of the kill list, rebuild, optimisation,
				// verification and Azure paths; an unset value gets its default.
				CheckValid(ref this.DedupMeanBlockSize, "DedupMeanBlockSize", 768 * 1024, Int32.MaxValue);
				// The dedup client timeouts default to between 30 seconds and 1 hour, each bounded
				// by DedupTimeoutMax.
				CheckValid(ref this.DedupClientHandshakeSignalTimeout, "DedupClientHandshakeSignalTimeout", TimeSpan.FromMinutes(1));
				CheckValid(ref this.DedupClientLookupBlockTimeout, "DedupClientLookupBlockTimeout", TimeSpan.FromMinutes(10));
				CheckValid(ref this.DedupClientTrackBlockTimeout, "DedupClientTrackBlockTimeout", TimeSpan.FromMinutes(10));
				CheckValid(ref this.DedupClientUntrackBlocksExactTimeout, "DedupClientUntrackBlocksExactTimeout", TimeSpan.FromMinutes(10));
				CheckValid(ref this.DedupClientUntrackBlocksExactReceiveTimeout, "DedupClientUntrackBlocksExactReceiveTimeout", TimeSpan.FromMinutes(30));
				CheckValid(ref this.DedupClientKillListOperationTimeout, "DedupClientKillListOperationTimeout", TimeSpan.FromMinutes(30));
				CheckValid(ref this.DedupClientUnloadHashDb, "DedupClientUnloadHashDb", TimeSpan.FromHours(1));
				CheckValid(ref this.DedupClientPingInterval, "DedupClientPingInterval", TimeSpan.FromSeconds(30));
				CheckValid(ref this.DedupClientPingTimeout, "DedupClientPingTimeout", TimeSpan.FromMinutes(2));
				// The kill list batch size defaults to 10000.
				CheckValid(ref this.KillListServiceBatchSize, "KillListServiceBatchSize", 10000, Int32.MaxValue);
				// The port the optimize-storage tool's admin client connects to by default.
				CheckValid(ref this.DedupServiceServerPort, "DedupServiceServerPort", 35114, 65535);
				CheckValid(ref this.RetentionActiveVmTime, "RetentionActiveVmTime", TimeSpan.FromDays(7));
				CheckValid(ref this.RebuildMaxMinutesTimeout, "RebuildMaxMinutesTimeout", TimeSpan.FromHours(24));
				// The 4L literal keeps the arithmetic in long; with int operands, 4 * 1024 * 1024
				// * 1024 would overflow.
				CheckValid(ref this.MaxRawDataFileSize, "MaxRawDataFileSize", 4L * 1024 * 1024 * 1024, Int64.MaxValue);
				CheckValid(ref this.RdfOptimisationCappingSize, "RdfOptimisationCappingSize", 64L * 1024 * 1024, Int64.MaxValue);
				// The default equals the maximum, so an unset threshold means no limit and any
				// non-negative value is accepted.
				CheckValid(ref this.DedupRealmBloatedThreshold, "DedupRealmBloatedThreshold", Int64.MaxValue, Int64.MaxValue);
				CheckValid(ref this.DedupRealmBloatedThresholdEntities, "DedupRealmBloatedThresholdEntities", Int64.MaxValue, Int64.MaxValue);
				CheckValid(ref this.OffsiteRestoreDedupWindow, "OffsiteRestoreDedupWindow", 64L * 1024 * 1024, Int64.MaxValue);
				CheckValid(ref this.MergeInterimsMaxGroupSize, "MergeInterimsMaxGroupSize", 100, Int32.MaxValue);
				CheckValid(ref this.DataVerificationMaxBlackBlocks, "DataVerificationMaxBlackBlocks", 256, Int32.MaxValue);
				CheckValid(ref this.DataVerificationMaxBlackBlocksAllowedInDatabase, "DataVerificationMaxBlackBlocksAllowedInDatabase", 100000, Int32.MaxValue);
				// Same default as DegreeOfParallelism, evaluated separately.
				CheckValid(ref this.AzureDegreeOfParallelism, "AzureDegreeOfParallelism", Math.Min(Environment.ProcessorCount, 4), Int32.MaxValue);
				CheckValid(ref this.AzureProcessFailBlockRetries, "AzureProcessFailBlockRetries", 3, Int32.MaxValue);
				CheckValid(ref this.AzureRestorePayloadCloseTimeout, "AzureRestorePayloadCloseTimeout", TimeSpan.FromMinutes(30));
				CheckValid(ref this.S3SlowOperationTime, "S3SlowOperationTime", TimeSpan.FromMinutes(1));
				CheckValid(ref this.S3StuckOperationTimeout, "S3StuckOperationTimeout", TimeSpan.FromMinutes(10));
				CheckValid(ref this.S3PollingOperationInterval, "S3PollingOperationInterval", TimeSpan.FromSeconds(10));
				CheckValid(ref this.S3ReadWriteTimeout, "S3ReadWriteTimeout", TimeSpan.FromMinutes(5));
				CheckValid(ref this.S3ConnectionTimeout, "S3ConnectionTimeout", TimeSpan.FromSeconds(100));
				CheckValid(ref this.S3MaxRetries, "S3MaxRetries", 4, Int32.MaxValue);
				CheckValid(ref this.ConsistentServiceBatchSize, "ConsistentServiceBatchSize", 1000, Int32.MaxValue);

				// For example, a file that sets only DedupMinBlockSize to 2097152 leaves the
				// maximum at its 1048576 default, and this check throws.
				if (this.DedupMinBlockSize > this.DedupMaxBlockSize)
				{
					throw new ConfigurationException(ConfigurationException.Codes.Param1MustBeLessThanOrEqualToParam2,
						"DedupMinBlockSize", this.DedupMinBlockSize.ToString(), "DedupMaxBlockSize", this.DedupMaxBlockSize.ToString());
				}

				// The maximum block size is capped at 16 MiB (16777216) and reported against the
				// bus payload length named in the message. The cap applies whether the value came
				// from the file or from the default.
				if (this.DedupMaxBlockSize > 16 * 1024 * 1024)
				{
					throw new ConfigurationException(ConfigurationException.Codes.Param1MustBeLessThanOrEqualToParam2,
						"DedupMaxBlockSize", this.DedupMaxBlockSize.ToString(), "Lannoto.Providers.Buses.Bus.MaxPayloadLength", (16 * 1024 * 1024).ToString());
				}

				// An enum field can hold any integer of its underlying type, so a number outside
				// the declared members is rejected here. This setting has no zero-to-default
				// replacement.
				if (!Enum.IsDefined(typeof(CompressionAlgorithm), this.CompressionAlgorithm))
				{
					throw new ConfigurationException(ConfigurationException.Codes.InvalidSettingValue, "CompressionAlgorithm", this.CompressionAlgorithm.ToString());
				}

				// RetentionTime does not use the zero-as-unset rule. Null takes the default
				// constant, and any explicit value from zero up to, but not including, 24 hours is
				// kept. For example, 23:59:59 passes, while 1.00:00:00 throws.
				if (this.RetentionTime == null)
				{
					this.RetentionTime = Lannoto.Contracts.Data.DataTransfer.Constants.DefaultRetentionTime;
				}
				else if (this.RetentionTime.Value < TimeSpan.Zero || this.RetentionTime.Value >= TimeSpan.FromHours(24))
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange, 
						"RetentionTime", this.RetentionTime.ToString(), TimeSpan.Zero.ToString(), TimeSpan.FromHours(24).ToString());
				}

				// Null becomes 256; 0 and any positive value pass unchanged.
				if (this.MaximumCorruptedBlocks == null)
				{
					this.MaximumCorruptedBlocks = 256;
				}
				else if (this.MaximumCorruptedBlocks.Value < 0)
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange, 
						"MaximumCorruptedBlocks", this.MaximumCorruptedBlocks.Value.ToString(CultureInfo.InvariantCulture), 0.ToString(CultureInfo.InvariantCulture), int.MaxValue.ToString(CultureInfo.InvariantCulture));
				}

				// Same declared-member check as CompressionAlgorithm, again without a default for
				// zero.
				if (!Enum.IsDefined(typeof(VddkManagedProcessMode), this.VddkManagedProcessMode))
				{
					throw new ConfigurationException(ConfigurationException.Codes.InvalidSettingValue, "VddkManagedProcessMode", this.VddkManagedProcessMode.ToString());
				}

				// Both logging flags become false when absent, so their getters never see null.
				if (this.PelveviaDebugLogging == null)
				{
					this.PelveviaDebugLogging = false;
				}

				if (this.PelveviaTraceLogging == null)
				{
					this.PelveviaTraceLogging = false;
				}

				// Seven day bits allow values from 0 to 127. In the reported maximum, + binds
				// tighter than <<, so the expression is 1 << 7 minus 1, which gives 127.
				if (this.LegacyRetentionSkipDaysFlags >= 128)
				{
					throw new ConfigurationException(ConfigurationException.Codes.ParamNotInRange, 
						"LegacyRetentionSkipDaysFlags", this.LegacyRetentionSkipDaysFlags.ToString(), 0.ToString(), ((1 << (int)DayOfWeek.Saturday + 1) - 1).ToString());
				}
			}

			#endregion
		}
	}
}
