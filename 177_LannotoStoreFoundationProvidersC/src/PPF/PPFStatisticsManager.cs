/*
 * Keeps PPF statistics as a base collection loaded from the backup location plus an in-memory
 * delta of per-id replacements. Readers get the base merged with the delta, and the base is loaded
 * on first access under a read file lock. An upload takes a write lock, re-syncs the base, writes
 * the merged collection, adopts it as the new base and then clears the delta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Providers.Common.Locking;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Kernel.Utilities;
using Lannoto.Store.Services.Contracts;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Common.PPF
{
	public class PPFStatisticsManager
	{
		private readonly IRealmInfoProvider _realmInfoProvider;
		private readonly IRealmPathProvider _realmPathProvider;
		private readonly IBackupOptions _backupOptions;
		private readonly IBackupLocationManager _backupLocationManager;
		private readonly ILockProvider _lockProvider;
		private readonly TimestampedFileManager _timestampedFileManager;
		private FileMetadata _statisticsFileMetadata;
		private PPFStatisticsCollection _statisticsCollection;
		/// <summary>
		/// Pending per-PPF replacements since the last upload; they are cleared only after Upload
		/// returns without throwing.
		/// </summary>
		private readonly PPFStatisticsCollection _deltaStatisticsCollection = new PPFStatisticsCollection();

		/// <summary>
		/// While nothing is loaded, every read builds a new metadata object, so UploadStatistics
		/// stores one in the field before using it.
		/// </summary>
		private FileMetadata StatisticsFileMetadata => _statisticsFileMetadata ?? new FileMetadata(FileCategory.StatisticsCloud, new EmptyPayload());

		public PPFStatisticsCollection PPFStatisticsCollection
		{
			get
			{
				// Double-checked lock on this instance, so only one thread runs the first sync and
				// later reads skip the lock.
				if (_statisticsCollection == null)
				{
					lock (this)
					{
						if (_statisticsCollection == null)
						{
							SyncStatistics();
						}
					}
				}
				// Each read returns a new merged collection in which delta entries override base
				// entries with the same PPF id.
				return _statisticsCollection.Aggregate(_deltaStatisticsCollection);
			}
		}

		public PPFStatisticsManager(IRealmInfoProvider realmInfoProvider, IRealmPathProvider realmPathProvider, IBackupOptions backupOptions, IBackupLocationManager backupLocationManager, ILockProvider lockProvider,
			TimestampedFileManager timestampedFileManager)
		{
			_realmInfoProvider = realmInfoProvider;
			_realmPathProvider = realmPathProvider;
			_backupOptions = backupOptions;
			_backupLocationManager = backupLocationManager;
			_lockProvider = lockProvider;
			_timestampedFileManager = timestampedFileManager;
		}

		public void AddOrReplace(int ppfId, IPPFStatistics ppfStatistics)
		{
			_deltaStatisticsCollection.Statistics.AddOrUpdate(ppfId, ppfStatistics, (_, stats) => ppfStatistics);
		}

		public void UploadStatistics(TimeSpan timeout)
		{
			if (_deltaStatisticsCollection.Statistics.IsEmpty)
			{
				Tracer.Info("No delta statistics recorded. Skipping upload");
				return;

			}
			Tracer.Info("Uploading PPF statistics");
			_lockProvider.WhileLocked(_realmPathProvider.GetLockFilePath(StatisticsFileMetadata), LockMode.Write, timeout, () =>
			{
				// Re-reads the stored metadata under the write lock, so the merge below starts
				// from the stored base rather than one loaded earlier.
				SyncStatisticsThreadUnsafe();
				_statisticsFileMetadata = StatisticsFileMetadata;
				_timestampedFileManager.AssignTimestamp(_statisticsFileMetadata, _statisticsFileMetadata.Timestamp);
				Upload();
				// The merged result becomes the new base before the delta is cleared; if Upload
				// throws, both steps are skipped and the delta is kept.
				_statisticsCollection = PPFStatisticsCollection;
				_deltaStatisticsCollection.Statistics.Clear();
			});
		}

		public void SyncStatistics()
		{
			_lockProvider.WhileLocked(_realmPathProvider.GetLockFilePath(StatisticsFileMetadata), LockMode.Read, _backupOptions.FileLockShortTimeout, () =>
			{
				SyncStatisticsThreadUnsafe();
			});
		}

		private void SyncStatisticsThreadUnsafe()
		{
			Tracer.Info("Syncing PPF statistics from backup location");
			var latestMetadataInfo = _realmInfoProvider.GetPPFStatistics();

			var currentStatsInfo = new Dictionary<string, object>
			{
				{ "Current loaded stats", _statisticsFileMetadata?.Timestamp },
				{ "Latest stats", latestMetadataInfo?.Timestamp },
			};
			Tracer.Info("PPF statistics info", currentStatsInfo);
			// Downloads only when the stored timestamp differs from the loaded one; when nothing
			// is stored, the current base is kept.
			if (latestMetadataInfo != null && latestMetadataInfo.Timestamp != _statisticsFileMetadata?.Timestamp)
			{
				_statisticsFileMetadata = latestMetadataInfo;
				_statisticsCollection = Download();
			}
			else
			{
				Tracer.Info("PPF statistics already in sync");
			}

			// Guarantees a non-null base, so the getter can merge even before any statistics file
			// exists.
			if (_statisticsCollection == null)
			{
				_statisticsCollection = new PPFStatisticsCollection();
			}
		}

		private void Upload()
		{
			Tracer.Info($"Uploading PPF statistics {_statisticsFileMetadata.Timestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
			var fileName = _realmPathProvider.GetFilePath(_statisticsFileMetadata);
			using (var hasher = HashAlgorithmHelpers.CreateHashAlgorithm())
			using (var ms = new MemoryStream())
			using (var hashingStream = new HashComputingStream(ms, hasher))
			{
				// Serializes the merged base-plus-delta view through the hashing stream into ms,
				// then rewinds ms so the upload reads from its start.
				PPFStatisticsCollectionSerializer.Serialize(PPFStatisticsCollection, hashingStream);
				ms.Position = 0;
				_backupLocationManager.UploadFile(ms, fileName, checksum: hashingStream.Hash);
			}
		}

		private PPFStatisticsCollection Download()
		{
			Tracer.Info($"Downloading PPF statistics {_statisticsFileMetadata.Timestamp:yyyy'-'MM'-'dd'T'HH':'mm':'ssK}");
			var fileName = _realmPathProvider.GetFilePath(_statisticsFileMetadata);
			// Reads the file named by the metadata that SyncStatisticsThreadUnsafe assigns just
			// before calling this.
			using (var stream = _backupLocationManager.DownloadFile(fileName))
			{
				return PPFStatisticsCollectionSerializer.Deserialize(stream);
			}
		}
	}
}
