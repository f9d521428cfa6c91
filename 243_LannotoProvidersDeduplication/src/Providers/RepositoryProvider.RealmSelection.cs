/*
 * Tracks which realm of a deduplication repository is active, working on a local copy of the realm
 * database kept in the temp folder. FetchRealmDb downloads that database and records its checksum,
 * SelectRealm looks realms up (or creates them) in the local copy and switches every realm-scoped
 * field, and PutRealmDb uploads the copy again. The realm database must therefore be fetched or
 * created before any realm is selected, because selection opens the local copy with FileMode.Open.
 * FetchFile and PutFile move repository files through ChannelExpress under file locks, comparing
 * checksums recorded with the locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Lannoto.Base;
using Lannoto.Base.Collections;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Utils;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;

using RenvaNor.Contracts.CloudStorage;

using File = System.IO.File;
using IOException = System.IO.IOException;
using Path = System.IO.Path;

using CompressionAlgorithm = Lannoto.Contracts.Data.DataTransfer.Dedup.CompressionAlgorithm;
using Lannoto.Providers.Deduplication.Stores.RecordBased;
namespace Lannoto.Providers.Deduplication.Providers {
	public partial class RepositoryProvider {
		/// <summary>
		/// Setting the id also rebuilds the realm's path provider and a new TrackingFile for it;
		/// Guid.Empty means no realm is selected and clears both.
		/// </summary>
		public Guid SelectedRealmId {
			get { return realmId; }
			private set {
				if (value == Guid.Empty)
				{
					SelectedRealmPathProvider = null;
					trackingFile = null;
				}
				else
				{
					SelectedRealmPathProvider = RepoPathProvider.GetRealmPathProvider(value);
					trackingFile =
						new Lannoto.Providers.Deduplication.Stores.Databases.TrackingFile(
							SelectedRealmPathProvider.TrackingFilePath, SelectedRealmPathProvider.FileLockerPathProvider,
							ConfigurationProvider.DedupFileLockLongTimeout, Logger, memBinaryWriterPool);
				}

				realmId = value;
			}
		}

		/// <summary>
		/// CreateNew makes the open fail if a local copy already exists, so an existing database is
		/// never overwritten. The empty database is uploaded without the realmDbChecksum guard that
		/// PutRealmDb applies.
		/// </summary>
		void CreateRealmDb(FileLocker locker, Deadline deadline) {
			using(var db = new RealmDatabase(Paths.Combine(TempFolder, RepositoryPathProvider.RealmDbUncompressedFilename), Logger)) {
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
							"Creating realm DB: " + db.Path);
				db.Open(FileMode.CreateNew);
			}
			PutRealmDbNoChecksumCheck(locker, deadline);
		}

		void FetchRealmDb(FileLocker locker, Deadline deadline) {
			var realmDbTempPath = Paths.Combine(TempFolder,
												RepositoryPathProvider.RealmDbUncompressedFilename);

			// An existing local copy is reused without downloading, and realmDbChecksum is left as
			// it was in that case.
			if (FileOp.Exists(realmDbTempPath))
			{
				return;
			}

			try {
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
							"Copying Realm DB to: " + realmDbTempPath);
				using(var realmDbFile = new CompatibleFileStream(realmDbTempPath,
																	FileMode.CreateNew, FileAccess.Write,
																	FileShare.None, FileOp.FileAttrib.Temporary,
																	Logger))
				{
					// A non-null default(CompressionAlgorithm) is passed, so the
					// configured-algorithm fallback inside FetchFile is not used for the realm
					// database. The returned checksum is kept for the next upload.
					realmDbChecksum = FetchFile(RepoPathProvider.RealmDbPath, realmDbFile, deadline, locker, null, null, default(CompressionAlgorithm));
				}
			} catch (DedupException exDedup) when (exDedup.ErrorCode == DedupException.Codes.FailedOperationOnFile)
			{
				// The partial copy is removed so that the next call does not take the early return
				// above and reuse a truncated file.
				try { File.Delete(realmDbTempPath); } catch { }
				throw;
			} catch (Exception exc) {
				try { File.Delete(realmDbTempPath); } catch { }
				// Other failures are wrapped with the same code as the filtered case, so callers
				// see FailedOperationOnFile for every download failure.
				throw new DedupException(DedupException.Codes.FailedOperationOnFile, exc,
										RepoPathProvider.RealmDbPath);
			}

			// The realm listing is only traced; any error while reading it is swallowed so
			// diagnostics cannot fail a completed fetch.
			try {
				using(var db = new RealmDatabase(realmDbTempPath, Logger)) {
					db.Open(FileMode.Open);
					var realms = db.GetAllRealms();
					Logger.Trace(this, MethodBase.GetCurrentMethod(),
								$"Dumping realm db contents. Found {realms.Count} realms");
					foreach(var realm in realms) {
						Logger.Trace(this, MethodBase.GetCurrentMethod(), realm, null);
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Uploads the local copy, passing the last known checksum as the previous-version checksum
		/// and storing the checksum PutFile returns for the next upload.
		/// </summary>
		void PutRealmDbNoChecksumCheck(FileLocker locker, Deadline deadline) {
			var realmDbTempPath = Paths.Combine(TempFolder, RepositoryPathProvider.RealmDbUncompressedFilename);

			try {
				using(var realmDbFile = new CompatibleFileStream(realmDbTempPath,
																	FileMode.Open, FileAccess.Read, FileShare.Read,
																	FileOp.FileAttrib.ReadOnly, Logger))
				{
					realmDbChecksum = PutFile(RepoPathProvider.RealmDbPath, realmDbFile, deadline, locker, realmDbChecksum, null, null, default(CompressionAlgorithm));
				}
			} catch (DedupException exDedup) when (exDedup.ErrorCode == DedupException.Codes.FailedPutFile)
			{
				throw;
			} catch (Exception exc) {
				// Any failure other than an existing FailedPutFile is wrapped so callers see a
				// single error code.
				throw new DedupException(DedupException.Codes.FailedPutFile, exc,
										RepoPathProvider.RealmDbPath);
			}
		}


		/// <summary>
		/// realmDbChecksum is set by FetchRealmDb after a real download or by an earlier upload, so
		/// this refuses to upload from an instance that never did either.
		/// </summary>
		internal void PutRealmDb(FileLocker locker, Deadline deadline) {
			if (realmDbChecksum == null) {
				throw new InvalidOperationException(
					"This RepositoryProvider instance was not the one that fetched the realm DB");
			}

			PutRealmDbNoChecksumCheck(locker, deadline);
		}

		/// <summary>
		/// The realm is matched on service id, encoded partition, compression, encryption algorithm
		/// and key check value together. Returns true only when a realm was created here, and a
		/// created realm has its tracking file opened with CreateNew.
		/// </summary>
		bool SelectRealm(RealmSelector realmSelector, bool createIfNotExists) {
			Logger.Trace(this, MethodBase.GetCurrentMethod(), realmSelector,
						"Selecting realm (" + (createIfNotExists ? "create/open" : "open") + ")");

			var realmDbTempPath = Paths.Combine(TempFolder,
												RepositoryPathProvider.RealmDbUncompressedFilename);
			var isNewRealm = false;
			Guid realmId;
			// The database is disposed before the overload below reopens the same file.
			using(var db = new RealmDatabase(realmDbTempPath, Logger)) {
				db.Open(FileMode.Open);
				realmId = db.LookupRealm(realmSelector.DedupServiceId, realmSelector.EncodedPartition,
										realmSelector.Compression, realmSelector.EncryptionAlgo,
										realmSelector.KeyCheckValue);
				if (realmId == Guid.Empty) {
					if (!createIfNotExists) {
						Logger.Trace(this, MethodBase.GetCurrentMethod(), realmSelector,
									"Realm not found, triggering start from scratch");
						throw new ResetException(this,
												ResetCorruptionDetail.CreateRealmMissingDetail(
													realmSelector));
					}
					realmId = db.CreateRealm(realmSelector);
					isNewRealm = true;
				}
			}


			var trackingFileMode = isNewRealm ? FileMode.CreateNew : FileMode.Open;

			SelectRealm(realmId, trackingFileMode);

			return isNewRealm;
		}

		/// <summary>
		/// Calling with the already selected id returns at once, whatever the tracking file mode.
		/// Passing Guid.Empty skips the database lookup, clears the realm-scoped objects, resets
		/// limits to configuration defaults and leaves the selector null.
		/// </summary>
		public void SelectRealm(Guid chosenRealmId, FileMode trackingFileMode = FileMode.Open) {
			if (chosenRealmId == SelectedRealmId) {
				return;
			}

			RealmSelector realmSelector = null;
			var isRealmBloated = false;
			if (chosenRealmId != Guid.Empty) {
				using(var realmDb = new RealmDatabase(
						Paths.Combine(TempFolder, RepositoryPathProvider.RealmDbUncompressedFilename), Logger)) {
					realmDb.Open(FileMode.Open);
					realmSelector = realmDb.GetRealm(chosenRealmId);
					if (realmSelector == null)
					{
						Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Realm not found, triggering start from scratch: id={chosenRealmId}");
                        throw new ResetException(this, ResetCorruptionDetail.CreateRealmMissingDetail(chosenRealmId));
					}

					isRealmBloated = realmDb.IsRealmBloated(chosenRealmId);
				}
			}

			// The previous state is captured before anything changes; limits and block-size
			// parameters are cloned because the ref writes below can change them.
			var prevRealmId = SelectedRealmId;
			var prevRealmBloated = this.SelectedRealmBloated;
			var prevRealmLimit = (RealmLimitConfig)realmLimit.Clone();
			var prevBlockSizeParameters = (BlockSizeParameters)blockSizeParameters.Clone();

			try {
				SelectedRealmId = chosenRealmId;
				SelectedRealmBloated = isRealmBloated;
				// Configuration defaults, replaced below by the realm's own limits file when one
				// exists.
				realmLimit = new RealmLimitConfig
				{
					DedupRealmBloatedThreshold = ConfigurationProvider.DedupRealmBloatedThreshold,
                    DedupRealmBloatedThresholdEntities = ConfigurationProvider.DedupRealmBloatedThresholdEntities
				};

				if (SelectedRealmId != Guid.Empty) {
					// Validation runs after SelectedRealmId has already changed, so an unsupported
					// mode also passes through the catch that restores the previous selection.
					switch (trackingFileMode) {
						case FileMode.CreateNew:
						case FileMode.Open:
						case FileMode.OpenOrCreate:
							break;
						default:
							throw new ArgumentException("Unsupported file mode", nameof(trackingFileMode));
					}

					try {
						// With CreateNew, or when the file is missing, the tracking file is locked
						// with a zero timeout and released at once, which creates or opens it in
						// one step. A lock held by another process is taken as proof that the file
						// exists.
						if ((trackingFileMode == FileMode.CreateNew) || (!FileOp.Exists(trackingFile.Path))) {
							using(var trackingLocker = LockAndOpenTrackingFile(trackingFileMode, FileAccess.ReadWrite,
															TimeSpan.Zero)) {
								//just atomically lock and unlock
								trackingLocker.Unlock();
							}
						}
					} catch (Exception accessException) when (accessException.AsEnumerable().OfType<LannotoIOException>()
																		.Any(exIo => exIo.ErrorCode == LannotoIOException.Codes.LockNotAcquired)) {
						//the tracking file is being used, meaning that the repo selection was successful
						Logger.Trace(this, MethodBase.GetCurrentMethod(),
									"Tracking is locked by another process, assuming that it exists: " + trackingFile.Path,
									accessException);
					} catch (Exception accessException) when (accessException.FindWinError(2) != null) {
						//Tracking file does not exist and we are not about to create it.
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
											"Tracking file not found: " + trackingFile.Path, accessException);
						// Windows error 2 means the file was not found: for Open this is reported
						// as corruption that forces a restart from scratch, while OpenOrCreate
						// rethrows.
						if (trackingFileMode == FileMode.Open) {
							//this means that the realm has been selected, but the tracking file is missing
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
										"Triggering start from scratch");
							throw new ResetException(this,
													ResetCorruptionDetail
														.CreateTrackingFileMissingDetail(
															SelectedRealmId));
						} else {
							throw;
						}
					} catch (Exception accessException) when (accessException.FindWinError(80) != null) {
						//Tracking file has already been created.
						Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
											"Tracking file already exists: " + trackingFile.Path,
											accessException);
						// Windows error 80 means the file already exists, which for CreateNew is
						// reported as TrackingFileAlreadyExists; other modes rethrow.
						if (trackingFileMode == FileMode.CreateNew) {
							throw new DedupException(DedupException.Codes.TrackingFileAlreadyExists,
													trackingFile.Path);
						} else {
							throw;
						}
					}

					Logger.Trace(this, MethodBase.GetCurrentMethod(), "reading realm limits file from " + SelectedRealmPathProvider.BloatedThresholdPath);
					// When no limits file exists, the defaults are written and can be updated
					// through the ref argument.
					if (FileOp.Exists(SelectedRealmPathProvider.BloatedThresholdPath))
					{
						realmLimit = ReadBloatedSettingsFile();
					}
					else {
						Logger.Trace(this, MethodBase.GetCurrentMethod(),
									"file does not exist. Creating default");
						WriteBloatedSettingsFile(ref realmLimit);
					}
					Logger.Trace(this, MethodBase.GetCurrentMethod(), $"realm limits: {realmLimit}");

					// A new realm always gets fresh parameters created with false, written, and
					// its block sizes tracked from scratch.
					if (trackingFileMode == FileMode.CreateNew) {
						blockSizeParameters = CreateBlockSizeParameters(false);
						WriteBlockSizeParameters(ref blockSizeParameters);
						trackingFile.TrackBlockSizes(null);
					} else {
						blockSizeParameters = ReadBlockSizeParameters(true);
						if (blockSizeParameters == null) {
							Logger.Trace(this, MethodBase.GetCurrentMethod(),
										"splitter parameters does not exist in the realm. Will create new file with " +
										(trackingFileMode == FileMode.CreateNew ? "large" : "small")
										+ " block sizes");
							// The mode is never CreateNew in this branch, so the argument here is
							// always true, and the log text above always reads small.
							blockSizeParameters = CreateBlockSizeParameters(trackingFileMode != FileMode.CreateNew);
							WriteBlockSizeParameters(ref blockSizeParameters);
							trackingFile.TrackBlockSizes(null);
						}
					}

					//Verify existance of details and the correct bloated state
					var realmDetailsPath = SelectedRealmPathProvider.RealmDetailsPath;
					// The details file is created under an exclusive write lock so concurrent
					// selections do not both write it. Failures while writing are only traced and
					// selection still succeeds.
					using(
						var realmLocker = CreateFileLocker(realmDetailsPath, true)) {
						realmLocker.LockExclusive(ConfigurationProvider.DedupFileLockShortTimeout,
													FileAccess.Write);
						//Create realm details file if it does not exist
						if (!FileOp.Exists(realmDetailsPath)) {
							try {
								var details = new RealmDetails(chosenRealmId, isRealmBloated, realmSelector);
								Logger.Trace(this, MethodBase.GetCurrentMethod(),
											"Creating realm details: " + realmDetailsPath);
								var serializer = new SafeJsonSerializer();
								serializer.SerializeToDiskSafe(details, realmDetailsPath);

								//Create the Bloated file for existing bloated realms
								if (isRealmBloated) {
									// For a realm already marked bloated in the database, an empty
									// marker file is created and closed at once.
									FileOp.Open(SelectedRealmPathProvider.BloatedPath, FileMode.OpenOrCreate, FileAccess.Read,
												FileShare.ReadWrite, FileOp.FileAttrib.System).Dispose();
								}
							} catch (Exception exRealmDetails) {
								//Failed to write realm deatils
								Logger.Trace(this, MethodBase.GetCurrentMethod(),
											"Failed to create realm details", exRealmDetails);
							}
						}
						realmLocker.Unlock();
					}
					//END Verify Bloated state
				}
				Logger.Trace(this, MethodBase.GetCurrentMethod(),
							"Selected realm " + chosenRealmId);

				// The selector is assigned only on success; it is not restored below because it
				// has not changed when an exception is thrown.
				SelectedRealmSelector = realmSelector;
			} catch {
				// Restoring the id through the property rebuilds the path provider and a new
				// TrackingFile for the previous realm, or clears them if it was Guid.Empty.
				SelectedRealmId = prevRealmId;
				this.SelectedRealmBloated = prevRealmBloated;
				realmLimit = prevRealmLimit;
				blockSizeParameters = prevBlockSizeParameters;
				throw;
			}
		}

		/// <summary>
		/// Reads from the local copy, so FetchRealmDb or CreateRealmDb must have run first.
		/// </summary>
		IList<RealmDetails> GetAllRealms() {
			using(var realmDb = new RealmDatabase(
					Paths.Combine(TempFolder, RepositoryPathProvider.RealmDbUncompressedFilename), Logger)) {
				realmDb.Open(FileMode.Open);
				return realmDb.GetAllRealms();
			}
		}

        /// <summary>
        /// Takes a shared-read lock for the duration of the download. Every exception, including a
        /// DedupException such as a checksum mismatch, is wrapped as FailedOperationOnFile.
        /// </summary>
        byte[] FetchFile(string path, Stream destination, Deadline deadline, EncryptionKey encKey, Telemetry telemetry, bool realmFile, CompressionAlgorithm? compression = null)
        {
            try
            {
                using (var locker = CreateFileLocker(path, realmFile))
                {
                    locker.LockAllowSharedRead(deadline, FileAccess.Read);
                    return FetchFile(path, destination, deadline, locker, encKey, telemetry, compression);
                }
            }
			catch(Exception exc)
			{
				throw new DedupException(DedupException.Codes.FailedOperationOnFile, exc, path);
			}
        }

        /// <summary>
        /// Waits up to 30 seconds, or less if the deadline is nearer, for pending replacement files
        /// to settle, then rolls back any half-finished update. It decompresses into the
        /// destination and compares the result with the checksum stored with the lock.
        /// </summary>
        byte[] FetchFile(string path, Stream destination, Deadline deadline,
                         FileLocker locker,
                         EncryptionKey encKey, Telemetry telemetry, CompressionAlgorithm? compression = null)
		{
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "Downloading " + path);

			WaitForFileSystemToStabilize(path, TimeSpan.FromSeconds(30), deadline.RemainingNonNegative);

			RollbackFile(path, locker, deadline);

			// -1 marks a stream that cannot be rewound; such a stream is never retried, and a
			// mismatch on it always throws.
			var destPosition = destination.CanSeek ? destination.Position : -1L;
			var destLength = destination.CanSeek && destination.CanWrite ? destination.Length : -1L;
			var expectedChecksum = ReadFileLockChecksum(locker);

			var checksum = ChannelExpress.Decompress(path, destination,
													ConfigurationProvider.DegreeOfParallelism,
													compression ?? ConfigurationProvider.CompressionAlgorithm.ToDedup(),
													encKey,
													telemetry, Logger, true);
			Logger.Trace(this, MethodBase.GetCurrentMethod(), "File checksum:             "+BitConverter.ToString(checksum));

			if(!ByteArrayEqualityComparer.Instance.Equals(expectedChecksum, checksum)) {
				// On a mismatch with a rewindable destination, a successful rollback to the older
				// file resets the stream to its starting position and length and downloads again.
				// This repeats until the checksums match or a rollback fails.
				if(destPosition >= 0 && destLength >= 0) {
					if(RollbackOldFile(path, locker, expectedChecksum, ConfigurationProvider.DedupFileLockShortTimeout)) {
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Re-initializing stream");
						destination.Position = destPosition;
						destination.SetLength(destLength);
						Logger.Trace(this, MethodBase.GetCurrentMethod(), "Fetching file again");
						return FetchFile(path, destination, deadline, locker,
										encKey, telemetry, compression);
					}
				}
				throw new DedupException(DedupException.Codes.MismatchedChecksum, locker.FilePath);
			}
			return checksum;
		}

		/// <summary>
		/// Polls once per second while the old-file path exists, or while the new-file path exists
		/// but the main file does not. For example, new present and main missing keeps waiting;
		/// once the main file appears and no old file exists, the loop ends even if the new file
		/// remains. When the deadline runs out the loop stops without an error.
		/// </summary>
		void WaitForFileSystemToStabilize(string path, Deadline deadline) {
			string dummyNewPath, dummyOldPath;

			CalculatePaths(path, out dummyNewPath, out dummyOldPath);
			var waited = false;
			var oldFileExist = FileOp.Exists(dummyOldPath);
			// Waiting for file system to stabilize if NEW or OLD files are found
			for(bool exists = FileOp.Exists(dummyNewPath), fileExist = FileOp.Exists(path);
				oldFileExist || (exists && !fileExist);
				fileExist = FileOp.Exists(path)) {
				if(!waited) {
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Waiting to ensure disk is stable: " + path);
					waited = true;
				}
				Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("File exists: {0}. New exists: {1}. Old exists: {2}.", fileExist, exists, oldFileExist));
				if(!deadline.SleepAtMost(TimeSpan.FromSeconds(1))) {
					Logger.Trace(this, MethodBase.GetCurrentMethod(), "Waited too much");
					break;
				}
				oldFileExist = FileOp.Exists(dummyOldPath);
				exists = FileOp.Exists(dummyNewPath);
			}
			if (waited) {
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Finished.");
			}
		}

		void WaitForFileSystemToStabilize(string path, TimeSpan waitTime, Deadline deadline) {
			// Uses whichever comes first, the caller's deadline or the fixed wait time.
			var waiting = Maths.Min(deadline, new Deadline(waitTime));
			WaitForFileSystemToStabilize(path, waiting);
		}

		/// <summary>
		/// Holds an exclusive read-write lock for the whole upload and releases it explicitly
		/// before disposing. Exceptions are not wrapped here.
		/// </summary>
		byte[] PutFile(string path, Stream source, Deadline deadline, byte[] previousVersionChecksum, EncryptionKey encKey, Telemetry telemetry,
						bool realmFile,
						CompressionAlgorithm? compression = null,
						byte[] extraMetaData = null, int extraMetaDataOffset=0, int extraMetaDataCount=-1)
		{
            using (var locker = CreateFileLocker(path, realmFile))
			{
				locker.LockExclusive(deadline, FileAccess.ReadWrite);
                var checksum = PutFile(path, source, deadline, locker, previousVersionChecksum, encKey, telemetry, compression, extraMetaData, extraMetaDataOffset, extraMetaDataCount);
				locker.Unlock();
				return checksum;
			}
		}

        /// <summary>
        /// SaveFile chooses the target path and receives a callback that compresses the source into
        /// it, using the configured algorithm when none is given. The previous-version checksum and
        /// extra metadata are passed on to SaveFile.
        /// </summary>
        byte[] PutFile(string path, Stream source, Deadline deadline,
						FileLocker locker, byte[] previousVersionChecksum, EncryptionKey encKey, Telemetry telemetry,
						CompressionAlgorithm? compression = null, byte[] extraMetaData = null, int extraMetaDataOffset = 0, int extraMetaDataCount = -1) {
			return SaveFile(path, newPath =>
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Compressing to: " + newPath);
				return ChannelExpress.Compress(source, newPath,
												ConfigurationProvider.DegreeOfParallelism,
												compression ?? ConfigurationProvider.CompressionAlgorithm.ToDedup(),
												encKey,
												telemetry, Logger, false);
			}, deadline, locker, previousVersionChecksum, extraMetaData, extraMetaDataOffset, extraMetaDataCount);
		}

		/// <summary>
		/// Every record's file is locked exclusively before the tracking file is touched, so a
		/// single lock timeout leaves all records tracked and all files in place.
		/// </summary>
		public void ArchiveAndUntrackFiles(IList<Record> records) {
			var lockers = new List<Tuple<FileLocker, Record>>();
			try
			{
				foreach (var record in records)
				{
					var locker = CreateFileLocker(record.GetFilePath(this.SelectedRealmPathProvider), true);
					locker.Lock(FileAccess.ReadWrite, FileShare.None, ConfigurationProvider.DedupFileLockShortTimeout);
					lockers.Add(Tuple.Create(locker, record));
				}

				using (var trackingLocker = LockAndOpenTrackingFile(FileMode.Open, FileAccess.ReadWrite))
				{
					// The tracking file is rewritten without the given records, matched by Record
					// equality, before any file is moved.
					trackingLocker.RewriteTrackingFile(trackingLocker.UpdateAndReadAll().Except(records).ToArray());
					// All files from one call go into the same unique archive folder, together
					// with their .new and .old companions.
					var archiveFolder = RepoPathProvider.GetUniqueArchiveFolder();
					foreach (var locker in lockers)
					{
						var path = locker.Item2.GetFilePath(this.SelectedRealmPathProvider);
						ArchiveFile(path
										, archiveFolder
										, ".new"
										, ".old");
						// The lock file is marked for deletion when its locker is disposed.
						locker.Item1.AutoDelete = true;
					}
				}

			}
			finally
			{
				// Runs on success and on failure, so locks taken before an error are also
				// released.
				foreach (var locker in lockers)
				{
                    locker.Item1.Dispose();
				}
			}
		}
	}
}
