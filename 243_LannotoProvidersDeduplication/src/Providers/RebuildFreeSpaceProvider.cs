/*
 * Rebuilds a realm's free space databases from its lifetime databases. The static entry points
 * start a dedup service, and an instance reads the tracking file records and locks the free space
 * and lifetime databases. It then clears realm data and the kill list for each opened raw data
 * file and downloads the lifetime databases locally. Each block's range is marked used in a new
 * local free space database, and those databases are committed and uploaded back. RebuildItem
 * objects hold each lock and open handle until the provider is disposed. An optional list of free
 * space database ids limits which ones are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;

using FileMode = System.IO.FileMode;
using Lannoto.Providers.Deduplication.Stores.RecordBased;

namespace Lannoto.Providers.Deduplication.Providers
{
   public class RebuildFreeSpaceProvider : IDisposable
   {
      private readonly RepositoryProvider repo;

      /// <summary>
      /// Pairs a tracking record with its file locker. For free space records selected for rebuild,
      /// it also holds the raw data file and the new local free space database. Dispose releases
      /// whichever of these were opened, then the lock.
      /// </summary>
      internal class RebuildItem : IDisposable
      {
         public readonly Record Record;
         public readonly FileLocker FileLocker;
         public RawDataFile Rdf;
         public FreeSpaceDatabase FreeSpaceDatabase;
         /// <summary>
         /// Set by CloseFreeSpaceDatabase; its two items are passed to PutFreeSpaceDatabase when
         /// the rebuilt database is uploaded.
         /// </summary>
         public LannotoTuple<long, long> FreeSpaceMetadata;

         public RebuildItem(Record record, FileLocker fileLocker)
         {
            this.Record = record;
            this.FileLocker = fileLocker;
         }

         /// <summary>
         /// The payload must be an IdPayload, whose id selects both the raw data file and the free
         /// space database. The database is opened with FileMode.CreateNew and a transaction is
         /// begun here; CloseFreeSpaceDatabase commits it.
         /// </summary>
         public void OpenRdfAndFreeSpaceDb(RealmPathProvider realmPathProvider, string fsDbPath, ILogProvider logger)
         {
            var idsPayload = (IdPayload)this.Record.Payload;

            this.Rdf = new RawDataFile(realmPathProvider, idsPayload.Id, logger);
            this.Rdf.OpenForRestore();
            this.FreeSpaceDatabase = new FreeSpaceDatabase(fsDbPath, logger);
            this.FreeSpaceDatabase.Open(FileMode.CreateNew);
            this.FreeSpaceDatabase.BeginTransaction();
         }

         public void CloseFreeSpaceDatabase()
         {
            // Metadata is read while the database is still open, before the commit and Dispose.
            this.FreeSpaceMetadata = this.FreeSpaceDatabase.GetMetadata();
            this.FreeSpaceDatabase.CommitTransaction(shouldSerialiseFreeSpaceDb: true);
            this.FreeSpaceDatabase.Dispose();
         }

         public void Dispose()
         {
            this.Rdf?.Dispose();
            this.FreeSpaceDatabase?.Dispose();
            this.FileLocker.Dispose();
         }
      }

      private Record[] records;
      private readonly FileLockerPathProviderSeparateFolder pathMapper;
      /// <summary>
      /// Owns every RebuildItem created by LockDatabases, so disposing the provider releases all
      /// locks and handles together.
      /// </summary>
      private readonly DisposableCollection<RebuildItem> items = new DisposableCollection<RebuildItem>();
      /// <summary>
      /// Sum of lifetime blocks marked across all lifetime databases; read back by the static
      /// RebuildSelectedRealm.
      /// </summary>
      private long totalBlocks;

      private ILogProvider Logger => this.repo.Logger;


      private RealmPathProvider RealmPathProvider => this.repo.SelectedRealmPathProvider;

      /// <summary>
      /// Lock paths are mapped under TempFolder combined with the realm id, so local copies of
      /// different realms land in separate folders.
      /// </summary>
      private RebuildFreeSpaceProvider(RepositoryProvider repository)
      {
         this.repo = repository;
         var tempFolder = Paths.Combine(this.repo.TempFolder, this.repo.SelectedRealmId.ToString());
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Base temp folder: " + tempFolder);
         this.pathMapper =
            new FileLockerPathProviderSeparateFolder(this.RealmPathProvider.RealmBasePath, tempFolder);
      }

      /// <summary>
      /// Throws InvalidOperationException unless the dedup service reaches StartedAndFunctional.
      /// The service is stopped in the finally block whether the rebuild succeeds or fails. Returns
      /// the number of blocks processed.
      /// </summary>
      public static long RebuildSelectedRealm(
         RepositoryProvider repository,
         IDedupProvider dedupProvider,
         string jobId,
         string jobAuthToken,
         DedupService DedupServiceDetails,
         ConfigurationProvider config,
         IList<int> freeSpaceDbList = null)
      {
         IDedupService dedupService = dedupProvider.CreateDedupService(DedupServiceDetails, true, jobId, jobAuthToken, repository.SelectedRealmId, config, repository.Logger);
         try
         {
            dedupService.Start(repository.SelectedRealmId);

            if (dedupService.ServiceState != DedupServiceState.StartedAndFunctional)
            {
               throw new InvalidOperationException("DedupService is not functional");
            }

            using (repository.Logger.TraceRegion(null, MethodInfo.GetCurrentMethod(),
               $"Rebuilding realm: {repository.SelectedRealmPathProvider.RealmBasePath}"))
            {
               var s = new Stopwatch();
               s.Start();

               long totalBlocks;
               // The provider is disposed, releasing all database locks, before the timing is
               // logged.
               using (var provider = new RebuildFreeSpaceProvider(repository))
               {
                  provider.RebuildSelectedRealm(dedupService, freeSpaceDbList);
                  totalBlocks = provider.totalBlocks;
               }

               s.Stop();
               repository.Logger.Trace(
                  null,
                  MethodInfo.GetCurrentMethod(),
                  $"Processed {totalBlocks:N0} blocks in {s.Elapsed.FormatTimeSpanAsHumanReadable()} for the realm");
               return totalBlocks;
            }
         }
         finally
         {
            dedupService.Stop();
         }
      }

      /// <summary>
      /// Selects each realm in turn and sums the results. For example, realms with 100 and 250
      /// blocks return 350. The finally block reselects the realm that was selected on entry, even
      /// if one rebuild throws. Each realm starts and stops its own dedup service.
      /// </summary>
      public static long RebuildAllRealms(
         RepositoryProvider repository,
         RepositoryProvider.BackupPartitionType backupPartitionType,
         string dedupServiceId,
         IDedupProvider dedupProvider,
         string jobId,
         string jobAuthToken,
         DedupService DedupServiceDetails,
         ConfigurationProvider config,
         List<int> freeSpaceDbList = null)
      {
         Guid selectedRealmId = repository.SelectedRealmId;
         try
         {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var totalBlocks = 0L;
            var realmCount = 0L;
            foreach(RealmDetails realmDetails in repository.GetAllRealms(backupPartitionType, dedupServiceId))
            {
               realmCount++;
               repository.SelectRealm(realmDetails.RealmId, FileMode.Open);
               totalBlocks += RebuildSelectedRealm(
                  repository,
                  dedupProvider,
                  jobId,
                  jobAuthToken,
                  DedupServiceDetails,
                  config,
                  freeSpaceDbList);
            }
            stopwatch.Stop();
            repository.Logger.Trace(
               null,
               MethodInfo.GetCurrentMethod(),
               $"Processed {totalBlocks:N0} blocks in {stopwatch.Elapsed.FormatTimeSpanAsHumanReadable()} in {realmCount} realms");
            return totalBlocks;
         }
         finally
         {
            repository.SelectRealm(selectedRealmId, FileMode.Open);
         }
      }

      private string LocalPathOf(Record rec)
      {
         return this.pathMapper.GetLockFilePath(rec.GetFilePath(this.RealmPathProvider));
      }

      /// <summary>
      /// Creates a locker for every record of the category, applies lockAction with a deadline of
      /// 1000 and keeps the item. downloadAndLockAll is accepted only for FreeSpaceDb; any other
      /// category with a list throws. All free space databases are locked, but only those in the
      /// list, or all when it is null, get a raw data file and a local database opened.
      /// </summary>
      private void LockDatabases(Categories category, Action<FileLocker, Deadline> lockAction, IList<int> downloadAndLockAll = null)
      {
         if (category != Categories.FreeSpaceDb && downloadAndLockAll != null)
         {
            throw new Exception($"The param {nameof(downloadAndLockAll)} is only intended to be used when you Category is {nameof(Categories.FreeSpaceDb)}");
         }

         foreach (var rec in this.records.Where(rec => rec.Category == category))
         {
            var fileLocker = this.repo.CreateFileLocker(rec.GetFilePath(this.RealmPathProvider), create: true);
            lockAction(fileLocker, 1000);
            var i = new RebuildItem(rec, fileLocker);
            // The item is added right after locking, so its lock is released on dispose even if a
            // later step throws.
            this.items.Add(i);

            if (rec.Category == Categories.FreeSpaceDb)
            {
               if (downloadAndLockAll == null || downloadAndLockAll.Contains(((IdPayload)rec.Payload).Id))
               {
                  var path = this.LocalPathOf(rec);
                  // The local database sits beside the mapped lock path, under the uncompressed
                  // file name for that id.
                  var fragment = RealmPathProvider.GetFreeSpaceDbUncompressedFilename(((IdPayload)rec.Payload).Id);
                  var dir = Paths.GetDirectoryName(path);
                  path = Paths.Combine(dir, fragment);
                  i.OpenRdfAndFreeSpaceDb(this.RealmPathProvider, path, this.Logger);
               }
            }                        
         }
      }

      /// <summary>
      /// Writes each tracked lifetime database to its mapped local path, under that item's file
      /// locker. RebuildFreeSpaceDatabases later opens the same paths.
      /// </summary>
      private void FetchLifetimeDatabases()
      {
         foreach (var item in this.items.Where(i => i.Record.Category == Categories.LifetimeDb))
         {
            string path = this.LocalPathOf(item.Record);
            FolderOp.Create(Paths.GetDirectoryName(path));
            EntityIdentifier identifier = ((EntityPayload)item.Record.Payload).Entity;

            using (var stream = new CompatibleFileStream(path, CompatibleFileStream.OpenMode.WriteOrCreate, this.Logger))
            {
               this.repo.FetchTrackedLifetimeDatabase(identifier, stream, item.FileLocker, null);
            }
         }
      }

      private void ClearRealmDataAndKillList(IDedupService dedupService)
      {
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Updating Kill List");
         // Only items with an opened raw data file are included, that is, the free space databases
         // selected in LockDatabases. ToList fixes the set before the service calls.
         foreach (RawDataFile rdf in this.items.Where(x => x.Rdf != null).Select(x => x.Rdf).ToList())
         {
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Updating Kill List for RDF", rdf.Id);
            dedupService.ClearRealmDataAndKillList((int)rdf.Id);
         }
      }

      /// <summary>
      /// Walks every block of every local lifetime database, filtered by freeSpaceDbList and sorted
      /// by raw data file offset from high to low. For each block it looks up the block's treated
      /// length in its raw data file and marks that range used. For example, a block at offset 4096
      /// with a treated length of 512 marks 4096 to 4608.
      /// </summary>
      private void RebuildFreeSpaceDatabases(IList<int> freeSpaceDbList = null)
      {
         foreach (var item in this.items.Where(i => i.Record.Category == Categories.LifetimeDb))
         {
            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Processing " + item.Record);

            var blockCount = 0L;
            using (var lifetime = new LifetimeDatabase(this.LocalPathOf(item.Record), Logger))
            {
               lifetime.Open(FileMode.Open);

               foreach (var block in lifetime.GetAllBlocks(" ORDER BY RawDataFileOffset DESC", freeSpaceDbList))
               {
                  // Single throws unless exactly one item has an open raw data file with the
                  // block's id, so every returned block must belong to a database opened in
                  // LockDatabases.
                  var i = this.items.Single(r => r.Rdf?.Id == block.RawDataFileId);
                  var treatedLength = i.Rdf.GetBlockTreatedLength(block.RawDataFileOffset);
                  i.FreeSpaceDatabase.MarkAsUsed(block.RawDataFileOffset, treatedLength);
                  blockCount++;
               }

               Logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Processed {blockCount:N0} lifetime blocks");

               this.totalBlocks += blockCount;
            }
         }
      }

      /// <summary>
      /// Uses the same id filter as LockDatabases, so only databases that were opened are
      /// committed.
      /// </summary>
      private void CloseLocalFreeSpaceDatabases(ICollection<int> freeSpaceDbList = null)
      {
         foreach (var item in this.items.Where(i => i.Record.Category == Categories.FreeSpaceDb && (freeSpaceDbList == null || freeSpaceDbList.Contains(((IdPayload)i.Record.Payload).Id))))
         {
            item.CloseFreeSpaceDatabase();
         }
      }

      /// <summary>
      /// Must run after CloseLocalFreeSpaceDatabases, which commits each file and sets the
      /// FreeSpaceMetadata that is uploaded here with it under the item's lock.
      /// </summary>
      private void ReplaceFreeSpaceDatabases(ICollection<int> freeSpaceDbList = null)
      {
         foreach (var item in this.items.Where(i => i.Record.Category == Categories.FreeSpaceDb && (freeSpaceDbList == null || freeSpaceDbList.Contains(((IdPayload)i.Record.Payload).Id))))
         {
            var payload = (IdPayload)item.Record.Payload;

            using (var stream = new CompatibleFileStream(item.FreeSpaceDatabase.Path,CompatibleFileStream.OpenMode.OpenRead, this.Logger))
            {
               this.repo.PutFreeSpaceDatabase(
                  payload.Id,
                  stream,
                  item.FreeSpaceMetadata.Item1,
                  item.FreeSpaceMetadata.Item2,
                  item.FileLocker);
            }
         }
      }

      /// <summary>
      /// The tracking file lock is held while records are read, databases are locked and lifetimes
      /// are checked. The database locks outlive it, held by items until Dispose. Free space
      /// databases are locked exclusively, lifetime databases for shared read. The stopwatch covers
      /// only the local rebuild and commit.
      /// </summary>
      private void RebuildSelectedRealm(IDedupService dedupService, IList<int> freeSpaceDbList = null)
      {
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Reading tracking file");
         using (var locker = this.repo.LockAndOpenTrackingFile(
            FileMode.Open,
            FileAccess.Read,
            timeout: null))
         {
            this.records = locker.UpdateAndReadAll().ToArray();

            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Locking free space databases");

            this.LockDatabases(
               Categories.FreeSpaceDb,
               (locker1, deadline) => locker1.LockExclusive(deadline, access: FileAccess.ReadWrite), freeSpaceDbList);
            this.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Locking lifetime databases");

            this.LockDatabases(
               Categories.LifetimeDb,
               (locker1, deadline) => locker1.LockAllowSharedRead(deadline, access: FileAccess.ReadWrite));

            Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Making sure lifetimes are latest in realm");
            // Every lock taken above is passed in, so the check works with the databases already
            // held.
            var filelockers = this.items.Select(x => x.FileLocker).ToList();
            RepositoryBackupContextHelper.MakeSureLifetimesAreLatestInRealm(locker,
               repo.TempFolder, repo,
               backupId: null,
               JobOperationType.RebuildFreeSpace,
               Logger,
               filelockers);
         }

         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Updating kill List");
         this.ClearRealmDataAndKillList(dedupService);
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Fetching lifetime databases");
         this.FetchLifetimeDatabases();
         var s = new Stopwatch();
         s.Start();
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Rebuilding free space databases locally");
         this.RebuildFreeSpaceDatabases(freeSpaceDbList);
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Committing free space databases locally");

         this.CloseLocalFreeSpaceDatabases(freeSpaceDbList);
         s.Stop();
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Replacing free space databases");
         this.ReplaceFreeSpaceDatabases(freeSpaceDbList);
         Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Rebuild realm time: " + s.Elapsed.FormatTimeSpanAsHumanReadable());
      }


      /// <summary>
      /// Releases every lock and open database handle held by the items.
      /// </summary>
      public void Dispose()
      {
         this.items.Dispose();
      }

   }
}
