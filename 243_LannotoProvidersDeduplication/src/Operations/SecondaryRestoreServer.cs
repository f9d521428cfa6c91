using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Data;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Stores.Databases;
using SecondaryProgressEventArgs = Lannoto.Store.Buses.SecondaryProgressEventArgs;
using BlockTransferRestore = Lannoto.Store.Contracts.BlockTransferRestore;

namespace Lannoto.Providers.Deduplication.Operations
{
    /// <summary>
    /// Serves the mapping data and individual blocks for one restore. Blacklisted blocks are
    /// answered from their healed copy or marked unreadable.
    /// </summary>
    public class SecondaryRestoreServer : ISecondaryTargetRestoreProvider, IDisposable
    {
        private readonly ILogProvider logger;
        private readonly RepositoryProvider repoProvider;
        private readonly RestoreDescriptor desc;
        private readonly IDisposableTemporaryFolderProvider temp;
        public BaseProgressObject ProgressObject = null;
        public Action<BaseProgressObject> SetProgressObject = null;
        /// <summary>
        /// Set when disposal starts so that errors from work still in flight are not reported to
        /// the client.
        /// </summary>
        bool ending;
        readonly SortedDictionary<BlockBlack, BlockBlack> blacklist;
        string mappingTemp = null;
        FileLocker[] freespaceLocks = null;
        MappingDatabase blocktransfermapping = null;
        readonly Dictionary<int, RawDataFile> rawfiles = new Dictionary<int, RawDataFile>();

        public SecondaryRestoreServer(RepositoryProvider repoProvider, RestoreDescriptor desc, IConfigurationProvider cfg, IDisposableTemporaryFolderProvider tempFolder, IDataVerificationProvider verificationProvider, ILogProvider logger)
        {
            if (tempFolder == null)
                throw new ArgumentNullException(nameof(tempFolder));
            if (cfg == null)
                throw new ArgumentNullException(nameof(cfg));
            if (repoProvider == null)
                throw new ArgumentNullException(nameof(repoProvider));

            // Keyed by the block itself so a lookup built from raw file id, offset and checksum
            // finds the stored entry, including its healed location.
            blacklist = new SortedDictionary<BlockBlack, BlockBlack>();
            if (verificationProvider != null)
            {
                var blacks = verificationProvider.GetBlacklist(repoProvider.SelectedRealmPathProvider.RealmBasePath);
                if (blacks.Count == 0)
                    desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), "blacklist is empty");
                else
                {
                    var blStr = new StringBuilder($"logging blacklist. Entries: {blacks.Count}");
                    foreach (var b in blacks)
                    {
                        b.LogTo(blStr.Append('\n'));
                        blacklist[b] = b;
                    }
                    desc.Logger.Trace(this, MethodBase.GetCurrentMethod(), blStr.ToString());
                }
            }

            this.temp = tempFolder;

            this.repoProvider = repoProvider;
            this.logger = logger ?? BlankLogProvider.Instance;
            this.desc = desc;

            Setup();
        }

        /// <summary>
        /// Fetches the mapping db, and for a partial mapping also the lifetime db, into the temp
        /// folder. It then takes a shared read lock on the free-space db of every raw data file the
        /// mapping uses. The locks are held until Dispose.
        /// </summary>
        private void Setup()
        {
            var mapRecord = repoProvider.TrackingFile.FindTrackedMappingDbOrPartialMappingDb(desc.Entity, desc.BackupTimestamp);
            if (mapRecord == null)
                throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");

            mappingTemp = Path.Combine(temp.FolderPath, Path.GetFileName(mapRecord.GetFilePath(repoProvider.SelectedRealmPathProvider)));
            using (var f = File.Create(mappingTemp, 32768, FileOptions.None))
                repoProvider.FetchFile(mapRecord, f, desc.EncKey, null);

            string lifetimeTemp = null;
            if (mapRecord.Category == Categories.PartialMappingDb)
            {
                var lifeRecord = repoProvider.TrackingFile.FindTrackedLifetimeDb(desc.Entity);
                if (lifeRecord == null)
                    throw new Exception("ALTERR_DEDUP_PARTIALMAPPING_001");

                lifetimeTemp = Path.Combine(temp.FolderPath, Path.GetFileName(lifeRecord.GetFilePath(repoProvider.SelectedRealmPathProvider)));
                using (var f = File.Create(lifetimeTemp, 32768, FileOptions.None))
                    repoProvider.FetchFile(lifeRecord, f, desc.EncKey, null);
            }

            using (var mappingDB = new MappingDatabase(mappingTemp, lifetimeTemp, logger))
            {
                mappingDB.Open(FileMode.Open);

                var allRawFileIds = Enumerable.Empty<int>();
                // Union drops duplicate ids, so each raw file is locked only once. Id 0 is
                // skipped.
                foreach (var sf in mappingDB.GetSourceFiles())
                    allRawFileIds = allRawFileIds.Union(mappingDB.GetRawDataFiles(sf.Id).Where(rdfId => rdfId != 0));
                var rawFileIds = allRawFileIds.ToArray();
                freespaceLocks = new FileLocker[rawFileIds.Length];
                for (int i = 0; i < freespaceLocks.Length; i++)
                {
                    freespaceLocks[i] = repoProvider.CreateFileLocker(repoProvider.SelectedRealmPathProvider.GetFreeSpaceDbPath(rawFileIds[i]), true);
                    freespaceLocks[i].LockAllowSharedReadWrite(Lannoto.Contracts.Data.DataTransfer.Constants.DedupFileLockLongTimeout, FileAccess.Read);
                }
            }
        }

        /// <summary>
        /// Sends the error to the client through the Progress event, then updates local progress as
        /// well. Failures of the first step are swallowed so the second still runs.
        /// </summary>
        private void SignalError(Exception ex)
        {
            var forClient = Provider.Deduplication.Utils.ExceptionHelpers.BuildExceptionForClient(ex);
            try
            {
                Progress?.Invoke(this, new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RestoreError, forClient));
            }
            catch (ObjectDisposedException)
            { } // don't care, nobody is listening
            catch (Exception ex2)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to propagate error over progress", ex2);
            }
            ServerProgress(new SecondaryProgressEventArgs(SecondaryProgressEventArgs.OperationType.RestoreError, forClient));
        }

        /// <summary>
        /// Writes the source file count, then each source file with all its mapping records and its
        /// size. The whole buffer is copied to the stream only after it is fully built.
        /// </summary>
        public void DownloadMappingData(Stream stream)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream()) // In memory to avoid being slow
                using (var br = new BinaryWriter(ms, Encoding.UTF8))
                using (var mappingDB = new MappingDatabase(mappingTemp, null, logger))
                {
                    mappingDB.Open(FileMode.Open);
                    br.Write(mappingDB.GetSourceFiles().Count());
                    foreach (var sf in mappingDB.GetSourceFiles())
                    {
                        sf.WriteTo(br);
                        foreach (var kill in mappingDB.ReadAllWithLength(sf.Id, sf.Size))
                            kill.WriteToSecondary(br);
                        br.Write(sf.Size);
                        logger.Trace(this, MethodBase.GetCurrentMethod(), "Finalised " + sf.Filename);
                    }
                    ms.Position = 0;
                    try
                    {
                        ms.LannotoCopyTo(stream);
                    }
                    catch (ObjectDisposedException)
                    { // The entire operation is done and this may have been sent
                        // The restore may already be over and this stream closed, so the data is
                        // just dropped.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ending)
                {
                    SignalError(ex);
                }
            }
        }

        /// <summary>
        /// File id -1 with offset -1 asks for the end-of-transfer marker, which is sent back with
        /// length 0.
        /// </summary>
        public void RequestBlock(int sourceFileId, long sourceFileOffset)
        {
            try
            {
                if (sourceFileId == -1 && sourceFileOffset == -1)
                {
                    var lastBlock = new BlockTransferRestore() { PlaintextLength = 0, FileOffset = -1, FileId = -1 };
                    try
                    {
                        BlockReceived?.Invoke(this, lastBlock);
                    }
                    catch (ObjectDisposedException)
                    { } // don't care, nobody is listening
                    return;
                }

                // Opened on first request and kept open until Dispose.
                if (blocktransfermapping == null)
                {
                    blocktransfermapping = new MappingDatabase(mappingTemp, null, logger);
                    blocktransfermapping.Open(FileMode.Open);
                }

                var killBlock = blocktransfermapping.Read(sourceFileId, sourceFileOffset, true);

                BlockTransferRestore block;
                // Zero blocks are sent with length 0 and no raw data is read.
                if (killBlock.IsZero) // zero block
                    block = new BlockTransferRestore() { PlaintextLength = 0 };
                else
                {
                    var rdfId = killBlock.SharedBlock.RawDataFileId;
                    var offset = killBlock.SharedBlock.RawDataFileOffset;
                    var forceBlacklist = false;
                    // A healed entry sends the read to its good copy. An unhealed one answers with
                    // length -1 and the raw file is not touched.
                    blacklist.TryGetValue(new BlockBlack() { RawDataFileId = killBlock.SharedBlock.RawDataFileId, RawDataFileOffset = killBlock.SharedBlock.RawDataFileOffset, PlaintextChecksum = killBlock.SharedBlock.PlaintextChecksum }, out var knownBlack);
                    if (!(knownBlack is null))
                    {
                        if (knownBlack.IsHealed)
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), knownBlack, "block was found in black block list in a healed state");
                            rdfId = knownBlack.GoodRawDataFileId;
                            offset = knownBlack.GoodRawDataFileOffset;
                        }
                        else
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), knownBlack, "block was found in black block list in a not healed state");
                            forceBlacklist = true;
                        }
                    }
                    if (forceBlacklist == false)
                    {
                        RawDataFile rdf;
                        // Raw data files are opened once per id and cached for later requests.
                        if (!rawfiles.TryGetValue(rdfId, out rdf))
                        {
                            rdf = new RawDataFile(repoProvider.SelectedRealmPathProvider, rdfId, logger);
                            rdf.OpenForRestore();
                            rawfiles.Add(rdfId, rdf);
                        }
                        try
                        {
                            block = rdf.ReadBlock(offset);
                        }
                        catch
                        {
                            logger.Trace(this, MethodBase.GetCurrentMethod(), knownBlack, $"unable to read block from rdf {rdfId}, offset {offset}");
                            // A read failure also answers with length -1, so the client gets a
                            // reply for every block requested.
                            block = new BlockTransferRestore() { PlaintextLength = -1 };
                        }
                    }
                    else
                        block = new BlockTransferRestore() { PlaintextLength = -1 };
                }

                // The reply always carries the requested file id and offset, even when the block
                // came from a healed location.
                block.FileOffset = sourceFileOffset;
                block.FileId = sourceFileId;

                try
                {
                    BlockReceived?.Invoke(this, block);
                }
                catch (ObjectDisposedException)
                { } // don't care, nobody is listening
            }
            catch (Exception ex)
            {
                if (!ending)
                {
                    SignalError(ex);
                }
            }
        }

        #region ISecondaryTargetRestoreProvider

        public event EventHandler<BlockTransferRestore> BlockReceived;
        public event EventHandler<SecondaryProgressEventArgs> Progress;
        /// <summary>
        /// Assumes ProgressObject and SetProgressObject have been assigned. Any exception,
        /// including from their being null, is swallowed.
        /// </summary>
        public void ServerProgress(SecondaryProgressEventArgs progress)
        {
            try
            {
                if (!progress.IsProgressAvailable)
                {
                    ProgressObject.AllowAbort = false;
                    ProgressObject.CurrentSubOperationCode = "PREPARING";
                }
                else if (progress.ProcessedUnits == progress.TotalUnits)
                {
                    ProgressObject.CurrentSubOperationCode = "COMPLETING";
                    ProgressObject.ShowMarquee = true;
                }
                else
                {
                    // A Total of 0 means this is the first real progress update, so the display
                    // moves to the data-transfer state.
                    if (ProgressObject.Total == 0)
                    {
                        ProgressObject.AllowAbort = false;
                        ProgressObject.ShowMarquee = false;
                        ProgressObject.CurrentSubOperationCode = "TRANSFERRINGDATA";
                    }

                    ProgressObject.Current = progress.ProcessedUnits;
                    ProgressObject.Total = progress.TotalUnits;
                }
                SetProgressObject(ProgressObject);
            }
            catch { }
        }

        public void Abort()
        {
            End();
        }

        public void End()
        {
            Dispose();
        }

        /// <summary>
        /// Setting ending first stops in-flight requests from reporting errors caused by resources
        /// being closed. The locks array is cleared so a second call does not dispose the locks
        /// again.
        /// </summary>
        public void Dispose()
        {
            ending = true;
            foreach (var kvp in rawfiles)
                kvp.Value?.Dispose();
            if (freespaceLocks != null)
            {
                foreach (var fl in freespaceLocks)
                    fl?.Dispose();
                freespaceLocks = null;
            }
            blocktransfermapping?.Dispose();
        }
        #endregion
    }
}
