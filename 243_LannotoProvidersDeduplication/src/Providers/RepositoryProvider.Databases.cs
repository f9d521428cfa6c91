/*
 * Manages a repository's per-realm database files. It filters the known realms by backup partition
 * kind and dedup service, creates new raw data files together with their free space databases, and
 * fetches or stores free space, mapping, interim and partial databases. Most fetches and puts
 * first check the tracking file for the database's record, resolve the path through
 * SelectedRealmPathProvider, and hand it to FetchFile or PutFile. Most wrap any other failure in a
 * DedupException with a fixed code (58 for fetches, 9 for puts), while an exception that already
 * carries that code passes through unchanged. Mapping and interim puts record the new file in the
 * tracking file only after the upload returns.
 */
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Databases;
using Lannoto.Providers.Deduplication.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.Providers
{
	public partial class RepositoryProvider
	{
		/// <summary>
		/// Builds a lazy query over every realm. AosOffsite keeps realms whose decoded partition
		/// has AosBackup set, LocalAndLocalOffsite keeps the others, All keeps every realm, and any
		/// other value throws ArgumentException before anything is enumerated. A non-null
		/// dedupServiceId also keeps only realms whose service id matches ordinally, ignoring case;
		/// null skips that filter.
		/// </summary>
		public IList<RealmDetails> GetAllRealms(BackupPartitionType backupPartitionType, string dedupServiceId)
		{
			IEnumerable<RealmDetails> realms = this.GetAllRealms();
			switch (backupPartitionType)
			{
				case BackupPartitionType.AosOffsite:
				{
					realms = realms.Where<RealmDetails>((RealmDetails realm) => Partition.Decode(realm.EncodedPartition).AosBackup);
					break;
				}
				case BackupPartitionType.LocalAndLocalOffsite:
				{
					realms = realms.Where<RealmDetails>((RealmDetails realm) => !Partition.Decode(realm.EncodedPartition).AosBackup);
					break;
				}
				case BackupPartitionType.All:
				{
					break;
				}
				default:
				{
					throw new ArgumentException(string.Concat(backupPartitionType.ToString(), " is not supported"));
				}
			}
			if (dedupServiceId != null)
			{
				realms = realms.Where<RealmDetails>((RealmDetails detail) => dedupServiceId.Equals(detail.DedupServiceId, StringComparison.OrdinalIgnoreCase));
			}
			// When no filter was added and the unfiltered sequence is already an IList, that same
			// instance is returned. Otherwise the query is materialized here, so the Where
			// predicates run at this point and not later.
			return realms as IList<RealmDetails> ?? realms.ToList<RealmDetails>();
		}

		/// <summary>
		/// Same flow as GetAllRealms, but each partition case also requires the partition's entity
		/// type to equal entityType. With All, neither the AOS test nor entityType is applied, so
		/// every realm passes the partition step.
		/// </summary>
		public IList<RealmDetails> GetAllEntityTypeRealms(BackupPartitionType backupPartitionType, EntityIdentifier.EntityTypes entityType, string dedupServiceId)
		{
			IEnumerable<RealmDetails> realms = this.GetAllRealms();
			switch (backupPartitionType)
			{
				case BackupPartitionType.AosOffsite:
				{
					// A realm passes only when its partition is an AOS backup and its entity type
					// matches. For example, an AOS realm of another entity type is dropped.
					realms = realms.Where<RealmDetails>((RealmDetails realm) => {
						if (!Partition.Decode(realm.EncodedPartition).AosBackup)
						{
							return false;
						}
						// The partition stores the entity type as its number.
						return (byte)Partition.Decode(realm.EncodedPartition).EntityType == (byte)entityType;
					});
					break;
				}
				case BackupPartitionType.LocalAndLocalOffsite:
				{
					realms = realms.Where<RealmDetails>((RealmDetails realm) => {
						if (Partition.Decode(realm.EncodedPartition).AosBackup)
						{
							return false;
						}
						// The partition stores the entity type as its number.
						return (byte)Partition.Decode(realm.EncodedPartition).EntityType == (byte)entityType;
					});
					break;
				}
				case BackupPartitionType.All:
				{
					break;
				}
				default:
				{
					throw new ArgumentException(string.Concat(backupPartitionType.ToString(), " is not supported"));
				}
			}
			if (dedupServiceId != null)
			{
				realms = realms.Where<RealmDetails>((RealmDetails detail) => dedupServiceId.Equals(detail.DedupServiceId, StringComparison.OrdinalIgnoreCase));
			}
			return realms as IList<RealmDetails> ?? realms.ToList<RealmDetails>();
		}

		/// <summary>
		/// True when the tracking file holds a free space database record for this id. The raw data
		/// file and its free space database share the same numeric id, as the path lookups below
		/// show.
		/// </summary>
		public bool IsTrackedRawDataFile(int rawDataFileId)
		{
			return this.trackingFile.FindTrackedFreeSpaceDb(rawDataFileId) != null;
		}

		/// <summary>
		/// Creates a raw data file and its empty free space database under one tracking-file lock.
		/// The new record is appended only after both succeed. On success it returns the free space
		/// database lock still held, and the caller owns and must dispose it. On failure that lock
		/// is disposed and a raw data file created by this call is deleted.
		/// </summary>
		internal FileLocker CreateNewRawDataFile(ref int rawDataFileId, int maxFileId, Telemetry telemetry)
		{
			FileLocker fileLocker;
			// Holding the tracking file open for read and write across the whole method keeps
			// booking the id and appending its record under a single lock.
			using (TrackingFile.Locker locker = this.LockAndOpenTrackingFile(System.IO.FileMode.Open, FileAccess.ReadWrite, new TimeSpan?(this.trackingFile.DefaultLockTimeout)))
			{
				// rawDataFileId is passed by ref, and every later path uses its value after this
				// call. The record is held in memory until the end, so any failure before that
				// leaves the tracking file without it.
				Record rdfRecord = locker.CreateNewFreeSpaceDbRecord(ref rawDataFileId, maxFileId);
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Booked RDF ID {0}", ((IdPayload)rdfRecord.Payload).Id));
				string path = this.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
				string tempRawDataFileUncompressedName = Paths.Combine(this.TempFolder, RealmPathProvider.GetFreeSpaceDbUncompressedFilename(rawDataFileId));
				FileLocker writeLocker = this.CreateFileLocker(this.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId), true);
				writeLocker.SuppressErrorLogging = true;
				string rdfPath = null;
				try
				{
					// The free space database path is locked for read and write while still
					// allowing shared readers, and this lock is what the method returns.
					writeLocker.LockAllowSharedRead(Lannoto.Contracts.Data.DataTransfer.Constants.DedupFreeSpaceReleaseTimeout, FileAccess.ReadWrite);
					using (RawDataFile rdbFile = new RawDataFile(this.SelectedRealmPathProvider, (long)rawDataFileId, this.Logger))
					{
						try
						{
							this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Concat("Creating raw data file: ", rdbFile.Path));
							// Refuses to overwrite if either the raw data file or the free space
							// database is already on disk for this id. Both cases throw code 1
							// with the offending path.
							if (FileOp.Exists(rdbFile.Path))
							{
								throw new DedupException((DedupException.Codes)1, new string[] { rdbFile.Path });
							}
							if (FileOp.Exists(path))
							{
								throw new DedupException((DedupException.Codes)1, new string[] { path });
							}
							rdbFile.CreateNew();
							// rdfPath is set only after CreateNew succeeds, so the outer catch
							// deletes only a file this call created.
							rdfPath = rdbFile.Path;
						}
						catch (LannotoException)
						{
							// LannotoException instances pass unchanged. Any other exception is
							// wrapped with code 10 and the raw data file path.
							throw;
						}
						catch (Exception ex)
						{
							throw new DedupException((DedupException.Codes)10, ex, new string[] { rdbFile.Path });
						}
					}
					try
					{
						try
						{
							this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Concat("Creating uncompressed FreeSpaceDB: ", tempRawDataFileUncompressedName));
							long fileSize;
							long dataInUse;
							// Creates a brand-new free space database in the temp folder and reads
							// its file size and data in use. These become the header values sent
							// with the upload. The database is disposed before the file is
							// reopened below.
							using (FreeSpaceDatabase fsdb = new FreeSpaceDatabase(tempRawDataFileUncompressedName, this.Logger))
							{
								fsdb.Open(System.IO.FileMode.CreateNew);
								fsdb.GetMetadata(out fileSize, out dataInUse);
							}
							this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Concat("Compressing FreeSpaceDB to: ", path));
							// The temp file is reopened read-only with FileShare.None and the
							// temporary attribute, and it is streamed as the source of the upload.
							using (CompatibleFileStream uncompressedFSDB = new CompatibleFileStream(tempRawDataFileUncompressedName, System.IO.FileMode.Open, FileAccess.Read, FileShare.None, FileOp.FileAttrib.TEMPORARY, this.Logger))
							{
								// createNew true makes PutFreeSpaceDatabase fail if this id is
								// already tracked. The null checksum means no previous version is
								// compared.
								this.PutFreeSpaceDatabase(rawDataFileId, uncompressedFSDB, fileSize, dataInUse, writeLocker, null, true, telemetry);
							}
						}
						catch (Exception ex)
						{
							// Any failure while creating or uploading the free space database
							// becomes code 11 with the remote free space database path.
							throw new DedupException((DedupException.Codes)11, ex, new string[] { path });
						}
					}
					finally
					{
						// The temp copy is deleted whether or not the upload succeeded.
						FileOp.SafeDelete(tempRawDataFileUncompressedName);
					}
					// Appending the record last means an id becomes tracked only when both files
					// exist remotely.
					locker.AppendRecord(rdfRecord);
					fileLocker = writeLocker;
				}
				catch
				{
					// Cleanup runs for any failure after writeLocker exists. The exception is then
					// rethrown unchanged.
					if (writeLocker != null)
					{
						writeLocker.Dispose();
					}
					if (rdfPath != null)
					{
						FileOp.SafeDelete(rdfPath);
					}
					throw;
				}
			}
			return fileLocker;
		}

		/// <summary>
		/// Fetches a tracked free space database into destination using the caller's lock, with no
		/// deadline. It returns the byte array from FetchFile. An untracked id throws code 12 with
		/// the lock's file path, so freeSpaceDblocker must be non-null. That exception, like any
		/// other except code 58, is then wrapped as code 58.
		/// </summary>
		internal byte[] FetchFreeSpaceDatabase(int rawDataFileId, Stream destination, FileLocker freeSpaceDblocker, Telemetry telemetry = null)
		{
			string freeSpaceDbPath = this.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedFreeSpaceDb(rawDataFileId) == null)
				{
					throw new DedupException((DedupException.Codes)12, new string[] { freeSpaceDblocker.FilePath });
				}
				fetchedFileHash = this.FetchFile(freeSpaceDbPath, destination, Deadline.Infinite, freeSpaceDblocker, null, telemetry, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { freeSpaceDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Variant for retention: the caller supplies the full path, there is no tracking check and
		/// no error wrapping, and exceptions from FetchFile surface as they are.
		/// </summary>
		internal byte[] FetchFreeSpaceDatabaseForRetention(string path, Stream destination, FileLocker freeSpaceDblocker, Telemetry telemetry = null)
		{
			return this.FetchFile(path, destination, Deadline.Infinite, freeSpaceDblocker, null, telemetry, null);
		}

		/// <summary>
		/// Uploads a free space database with a header holding fileSize and then dataInUse. With
		/// createNew false the id must already be tracked (code 12); with createNew true it must
		/// not be (code 2). It returns PutFile's byte array. Every failure surfaces as code 9.
		/// </summary>
		internal byte[] PutFreeSpaceDatabase(int rawDataFileId, Stream source, long fileSize, long dataInUse, FileLocker freeSpaceDblocker, byte[] previousVersionChecksum, bool createNew, Telemetry telemetry)
		{
			string path = this.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawDataFileId);
			byte[] bytes;
			try
			{
				if (!createNew && this.trackingFile.FindTrackedFreeSpaceDb(rawDataFileId) == null)
				{
					throw new DedupException((DedupException.Codes)12, new string[] { freeSpaceDblocker.FilePath });
				}
				if (createNew && this.trackingFile.FindTrackedFreeSpaceDb(rawDataFileId) != null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { path });
				}
				this.Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("FS{0:D3}  Size={1,12} ({2,8}) Used={3,12} ({4,8})", new object[] { rawDataFileId, fileSize, StringUtilities.FormatBytesAsHumanReadable(fileSize), dataInUse, StringUtilities.FormatBytesAsHumanReadable(dataInUse) }));
				BinaryWriter binaryWriter = this.memBinaryWriterPool.ObtainItem();
				// BinaryWriter writes each long as 8 bytes. For example, fileSize 1048576 and
				// dataInUse 4096 produce a 16-byte header in that order.
				binaryWriter.Write(fileSize);
				binaryWriter.Write(dataInUse);
				// Rewinding means the next use of this pooled writer starts writing at offset
				// zero.
				binaryWriter.Seek(0, SeekOrigin.Begin);
				MemoryStream stream = (MemoryStream)binaryWriter.BaseStream;
				// GetBuffer can be longer than the written data, so the header length is taken
				// from stream.Length. The short lock timeout from configuration applies to the
				// remote file.
				byte[] dedupServiceSecret = this.PutFile(path, source, this.ConfigurationProvider.DedupFileLockShortTimeout, freeSpaceDblocker, previousVersionChecksum, null, telemetry, null, stream.GetBuffer(), 0, (int)stream.Length);
				// The writer goes back to the pool only after PutFile has finished reading its
				// buffer.
				this.memBinaryWriterPool.ReleaseItem(binaryWriter);
				bytes = dedupServiceSecret;
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { path });
			}
			return bytes;
		}

		/// <summary>
		/// Variant for retention: the caller supplies the path and there is no tracking check. It
		/// builds the same 16-byte header and applies the same code 9 wrapping as
		/// PutFreeSpaceDatabase.
		/// </summary>
		internal byte[] PutFreeSpaceDatabaseForRetention(string path, Stream source, long fileSize, long dataInUse, FileLocker freeSpaceDblocker, byte[] previousVersionChecksum, Telemetry telemetry)
		{
			byte[] bytes;
			try
			{
				BinaryWriter binaryWriter = this.memBinaryWriterPool.ObtainItem();
				binaryWriter.Write(fileSize);
				binaryWriter.Write(dataInUse);
				binaryWriter.Seek(0, SeekOrigin.Begin);
				MemoryStream stream = (MemoryStream)binaryWriter.BaseStream;
				byte[] dedupServiceSecret = this.PutFile(path, source, this.ConfigurationProvider.DedupFileLockShortTimeout, freeSpaceDblocker, previousVersionChecksum, null, telemetry, null, stream.GetBuffer(), 0, (int)stream.Length);
				this.memBinaryWriterPool.ReleaseItem(binaryWriter);
				bytes = dedupServiceSecret;
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { path });
			}
			return bytes;
		}

		/// <summary>
		/// Requires a tracked mapping database for this customer, cluster, VM and version.
		/// Otherwise it throws code 2, which the catch below turns into code 58. It fetches with
		/// the configured short lock timeout and no caller lock, and returns FetchFile's byte
		/// array.
		/// </summary>
		public byte[] FetchMappingDatabase(string customerId, string clusterId, string vmId, DateTime version, Stream destination, Telemetry telemetry)
		{
			string mappingDbPath = this.SelectedRealmPathProvider.GetMapDbPath(customerId, clusterId, vmId, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedMappingDb(customerId, clusterId, vmId, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { mappingDbPath });
				}
				fetchedFileHash = this.FetchFile(mappingDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { mappingDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Same as the string-keyed overload, with the path and tracking lookup keyed by the entity
		/// and version.
		/// </summary>
		public byte[] FetchMappingDatabase(EntityIdentifier entity, DateTime version, Stream destination, Telemetry telemetry)
		{
			string mappingDbPath = this.SelectedRealmPathProvider.GetMapDbPath(entity, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedMappingDb(entity, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { mappingDbPath });
				}
				fetchedFileHash = this.FetchFile(mappingDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { mappingDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Fetches a tracked partial mapping database keyed by entity and version. A missing record
		/// throws code 2, which then becomes code 58 like any other failure.
		/// </summary>
		internal byte[] FetchPartialMappingDatabase(EntityIdentifier entity, DateTime version, Stream destination, Telemetry telemetry)
		{
			string mappingDbPath = this.SelectedRealmPathProvider.GetPartialMapDbPath(entity, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedPartialMappingDb(entity, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { mappingDbPath });
				}
				fetchedFileHash = this.FetchFile(mappingDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { mappingDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Uploads a mapping database that must not be tracked yet. An existing record raises
		/// InvalidOperationException, which the catch turns into code 9. No header or previous
		/// checksum is sent.
		/// </summary>
		internal void PutMappingDatabase(string customerId, string clusterId, string vmId, DateTime version, Stream source, Telemetry telemetry)
		{
			string mappingDbPath = this.SelectedRealmPathProvider.GetMapDbPath(customerId, clusterId, vmId, version);
			try
			{
				if (this.trackingFile.FindTrackedMappingDb(customerId, clusterId, vmId, version) != null)
				{
					throw new InvalidOperationException("MappingDB already exists");
				}
				this.PutFile(mappingDbPath, source, this.ConfigurationProvider.DedupFileLockShortTimeout, null, null, telemetry, true, null, null, 0, -1);
				// Tracking only after PutFile returns means a failed upload leaves no record
				// pointing at a missing or partial file.
				this.trackingFile.TrackNewMappingDb(customerId, clusterId, vmId, version, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { mappingDbPath });
			}
		}

		/// <summary>
		/// Same as the string-keyed overload, with the entity-based path and tracking calls.
		/// </summary>
		internal void PutMappingDatabase(EntityIdentifier entity, DateTime version, Stream source, Telemetry telemetry)
		{
			string mappingDbPath = this.SelectedRealmPathProvider.GetMapDbPath(entity, version);
			try
			{
				if (this.trackingFile.FindTrackedMappingDb(entity, version) != null)
				{
					throw new InvalidOperationException("MappingDB already exists");
				}
				this.PutFile(mappingDbPath, source, this.ConfigurationProvider.DedupFileLockShortTimeout, null, null, telemetry, true, null, null, 0, -1);
				this.trackingFile.TrackNewMappingDb(entity, version, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { mappingDbPath });
			}
		}

		/// <summary>
		/// Fetches a tracked interim database. An untracked version throws code 2, and that
		/// exception and any other failure become code 58.
		/// </summary>
		public byte[] FetchInterimDatabase(string customerId, string clusterId, string vmId, DateTime version, Stream destination, Telemetry telemetry)
		{
			string interimDbPath = this.SelectedRealmPathProvider.GetInterimDbPath(customerId, clusterId, vmId, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedInterimDb(customerId, clusterId, vmId, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { interimDbPath });
				}
				fetchedFileHash = this.FetchFile(interimDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { interimDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Same as the string-keyed overload, with the path and tracking lookup keyed by entity and
		/// version.
		/// </summary>
		public byte[] FetchInterimDatabase(EntityIdentifier entity, DateTime version, Stream destination, Telemetry telemetry)
		{
			string interimDbPath = this.SelectedRealmPathProvider.GetInterimDbPath(entity, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedInterimDb(entity, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { interimDbPath });
				}
				fetchedFileHash = this.FetchFile(interimDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { interimDbPath });
			}
			return fetchedFileHash;
		}

		/// <summary>
		/// Uploads an interim database that must not be tracked yet, then records it. A duplicate
		/// or any other failure surfaces as code 9.
		/// </summary>
		internal void PutInterimDatabase(string customerId, string clusterId, string vmId, DateTime version, System.IO.Stream source, Telemetry telemetry)
		{
			string interimDbPath = this.SelectedRealmPathProvider.GetInterimDbPath(customerId, clusterId, vmId, version);
			try
			{
				if (this.trackingFile.FindTrackedInterimDb(customerId, clusterId, vmId, version) != null)
				{
					throw new InvalidOperationException("InterimMappingDB already exists");
				}
				this.PutFile(interimDbPath, source, this.ConfigurationProvider.DedupFileLockShortTimeout, null, null, telemetry, true, null, null, 0, -1);
				this.trackingFile.TrackNewInterimDb(customerId, clusterId, vmId, version, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { interimDbPath });
			}
		}

		/// <summary>
		/// Same as the string-keyed overload. The tracking record is added only after the upload
		/// succeeds.
		/// </summary>
		internal void PutInterimDatabase(EntityIdentifier entity, DateTime version, Stream source, Telemetry telemetry)
		{
			string interimDbPath = this.SelectedRealmPathProvider.GetInterimDbPath(entity, version);
			try
			{
				if (this.trackingFile.FindTrackedInterimDb(entity, version) != null)
				{
					throw new InvalidOperationException("InterimMappingDB already exists");
				}
				this.PutFile(interimDbPath, source, this.ConfigurationProvider.DedupFileLockShortTimeout, null, null, telemetry, true, null, null, 0, -1);
				this.trackingFile.TrackNewInterimDb(entity, version, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)9)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)9, ex, new string[] { interimDbPath });
			}
		}

		/// <summary>
		/// Fetches a tracked partial interim database by customer, cluster, VM and version. It
		/// follows the same check-then-fetch pattern, with every failure reported as code 58
		/// carrying the path.
		/// </summary>
		internal byte[] FetchPartialInterimDatabase(string customerId, string clusterId, string vmId, DateTime version, Stream destination, Telemetry telemetry)
		{
			string partialInterimDbPath = this.SelectedRealmPathProvider.GetPartialInterimDbPath(customerId, clusterId, vmId, version);
			byte[] fetchedFileHash;
			try
			{
				if (this.trackingFile.FindTrackedPartialInterimDb(customerId, clusterId, vmId, version) == null)
				{
					throw new DedupException((DedupException.Codes)2, new string[] { partialInterimDbPath });
				}
				fetchedFileHash = this.FetchFile(partialInterimDbPath, destination, this.ConfigurationProvider.DedupFileLockShortTimeout, null, telemetry, true, null);
			}
			catch (DedupException dedupException) when (dedupException.ErrorCode == (DedupException.Codes)58)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new DedupException((DedupException.Codes)58, ex, new string[] { partialInterimDbPath });
			}
			return fetchedFileHash;
		}
	}
}
