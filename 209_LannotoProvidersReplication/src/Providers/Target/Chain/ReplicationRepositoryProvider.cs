using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Common.Utils.IO;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Data;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Providers.Replication.Stores;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Providers.Target.Chain
{
    /// <summary>
    /// Chain-based target store. Each disk file is kept as a chain of per-version differencing
    /// disks, and deleting a version merges it into its neighbour through persisted states, so an
    /// interrupted delete can be resumed.
    /// </summary>
    internal class ReplicationRepositoryProvider : Base.ReplicationRepositoryProvider
    {
        /// <summary>
        /// Both boolean flags passed to the base are false for this store. The rest of the
        /// arguments are passed through unchanged.
        /// </summary>
        public ReplicationRepositoryProvider(
            Guid serverId, 
            Guid instanceId, 
            VmIdentifier vm, 
            BackupLocation location, 
            ReplicationOpenMode mode,
            Func<string, ILogProvider, IHyperVSharedRestoreOperations> hyperVRestoreOperations,
            Func<string, IReplicationHostAttachProvider> attachProvider,
            IReplicationAllowedOperationsProvider replicationAllowedOperationsProvider,
            IDisposableTemporaryFolderProvider tempFolder,
            ILogProvider logger) : 
            base(
                serverId, 
                instanceId, 
                vm, 
                location, 
                mode, 
                false,
                false,
                hyperVRestoreOperations,
                attachProvider,
                replicationAllowedOperationsProvider,
                tempFolder,
                logger
            )
        { 
        }

        /// <summary>
        /// Marks the version deleted and moves the folder state to Merging before any file is
        /// touched. A crash after this point leaves a Merging state that Rollback resumes through
        /// RollbackPartialDelete instead of undeleting.
        /// </summary>
        protected override void DeleteVersion(DateTime version, CancellationToken token)
        {
            //in order to save time, we have to delay flushing 
            //pending operations to disk. A crash in the middle
            //of such an operation will cause the version being
            //deleted to be left as a partial set, and an attempt
            //to perform a rollback will be performed
            //we will check this case by looking for a version's state
            //as MERGING - meaning it was deleted successfully, yet
            //some files were merged and hence the set may be partial
            //we will than attempt to delete thosefiles and continue
            //from there on. all we need to make sure is that at the
            //end of all delete operations, we update our database
            //to the correct final state and those, and flush changes
            //to disk at once
            //note: we're relying on the fact that there is no concurrency
            //      in this process. this function may not be called more
            //      than once at a time
            //      this is enforced by checking the rollback lock
            //      if flushing pending operations should mean
            //      anything else, then chage how it is acquired


            MethodBase methodInfo = MethodInfo.GetCurrentMethod();

            //mark version as delete...
            //this also starts the second phase, in which we'll check whether the version is in
            //the middle of deletion, or has yet to be deleted
            logger.Trace(this, methodInfo, string.Format("Deleting version {0}", ReplicationRepositoryPathProvider.FormatDateTime(version)));
            
            // The db object is shared, so every access to it is serialized on dbPath.
            lock (dbPath)
                db.MarkVersionDeleted(version);
            logger.Trace(this, methodInfo, "Version marked deleted");
            token.ThrowIfCancellationRequested();

            //...and begin merging
            State = VmFolderState.Merging;
            logger.Trace(this, methodInfo, "State changed to MERGING");
            token.ThrowIfCancellationRequested();

            // The work shared with a resumed rollback starts here. From now on the persisted State
            // decides which step runs.
            RollbackPartialDelete(version, token);
        }
        /// <summary>
        /// Runs the delete as four ordered steps: Merging, Renaming, Moving, Deleting. Each step
        /// sets State to the next one only after every file in it has succeeded. If the process
        /// dies, a rerun skips the steps already done and repeats the interrupted one, and every
        /// step is written to tolerate a partial earlier pass. The order must not change, because a
        /// later step relies on the file names the earlier ones produce.
        /// </summary>
        private void RollbackPartialDelete(DateTime version, CancellationToken token)
        {
            var methodInfo = MethodInfo.GetCurrentMethod();

            //acquire delete order list and force flushing pending queries
            logger.Trace(this, methodInfo, "generating delete instructions");
            // The instructions are recomputed from the database on every call, resumes included.
            // They must therefore come out the same as on the interrupted run for the idempotent
            // checks below to hold.
            ReplicationDatabase.DeleteInstruction[] deleteInstructions;
            lock (dbPath)
                deleteInstructions = db.MarkVersionDeletedWithInstructions(version);
            logger.Trace(this, methodInfo, "delete instructons retrieved");
            foreach (ReplicationDatabase.DeleteInstruction di in deleteInstructions)
                logger.Trace(this, methodInfo, string.Format("delete instruction for file: {0:X16}\n    name:        {1}\n    version:     {2} ({3:X16})\n    nextVersion: {4} ({5:X16})\n    lastInChain: {6}\n    deleteChain: {7}", di.FileId, di.Name, di.Version, di.Version.Ticks, di.NextVersion, di.NextVersion.Ticks, di.LastInChain, di.DeleteChain));
            logger.Trace(this, methodInfo, "delete instructions list complete");
            token.ThrowIfCancellationRequested();

            //second phase, in case merge has begun but hasn't finished all the renames (if any) yet
            if (State == VmFolderState.Merging)
            {
                logger.Trace(this, methodInfo, "repo is in MERGING state");
                //first step - merge
                foreach (ReplicationDatabase.DeleteInstruction di in deleteInstructions)
                {
                    logger.Trace(this, methodInfo, string.Format("processing file: {0:X16} - {1}", di.FileId, di.Name));

                    //if no chain supported, continue to next step
                    if (!ReplicationRepositoryPathProvider.IsChainAllowedForFile(di.Name))
                        logger.Trace(this, methodInfo, "file does not support chains. skipping merge");
                    //if no version exists after this one, rename rather than merge
                    else if (di.LastInChain)
                        logger.Trace(this, methodInfo, "file is the last one in its chain. nothing to merge");
                    else
                    {
                        string currentPath = Paths.FileChainVersionPath(Vm, di.FileId, di.Version, Path.GetFileName(di.Name));
                        string nextPath = Paths.FileChainVersionPath(Vm, di.FileId, di.NextVersion, Path.GetFileName(di.Name));
                        logger.Trace(this, methodInfo, "next version filepath: " + nextPath);

                        logger.Trace(this, methodInfo, "acquiring merge lock");
                        // MergeSemaphore caps how many merges run at once across the process. The
                        // wait is done in one-second slices so cancellation is still checked while
                        // the limit is reached.
                        if (!ReplicationTargetManager.GetInstance(null).MergeSemaphore.WaitOne(1000))
                        {
                            logger.Trace(this, methodInfo, "concurrent merge limit exceeded. Waiting...");
                            do
                                token.ThrowIfCancellationRequested();
                            while (!ReplicationTargetManager.GetInstance(null).MergeSemaphore.WaitOne(1000));
                        }
                        // The semaphore is released in finally only because it was acquired above.
                        // An exception thrown while waiting never reaches this try, so nothing is
                        // released that was not acquired.
                        try
                        {
                            logger.Trace(this, methodInfo, "acquiring merge lock");

                            logger.Trace(this, methodInfo, "starting merge");
                            // A file is treated as VHDX whenever it is not a legacy VHD. This flag
                            // picks both the disk type and the merge path below.
                            bool vhdx = !SourceFileTypes.IsHyperVLegacyVHD(di.Name);

                            //remove readonly attributes from files before attempting changes
                            NativeMethods.ClearReadonlyFileAttribute(currentPath);
                            try
                            {
                                NativeMethods.ClearReadonlyFileAttribute(nextPath);

                                try
                                {
                                    //perform merge - in case of versions 2008 and 2012 we need to check target guid
                                    //and update only if necessary
                                    if (vhdx)
                                    {
                                        // The next version's disk is opened and merged two levels
                                        // deep, which folds this version's data into it as its
                                        // parent. Inside this branch vhdx is always true, so the
                                        // ternary always picks Diff.
                                        using (VhdStream vs = new VhdStream(false, nextPath, true, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing))
                                            vs.Merge(2, token);
                                    }
                                    else
                                    {
                                        //not necessary to compare CRC nor strings - we've just completed a differencing disk
                                        //so we're comparing two crc-validated guids
                                        byte[] tmpGuid = new byte[16];
                                        byte[] crc = new byte[4];
                                        string linkFilepath = Paths.FileChainVersionIdentifierPath(Vm, di.FileId, di.Version, Path.GetFileName(di.Name));
                                        Guid attachedGuid = Guid.Empty;

                                        //if linkfile exists and is readable, try to read guid
                                        if (FileOp.Exists(linkFilepath))
                                        {
                                            using (CompatibleFileStream cfs = new CompatibleFileStream(linkFilepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                                            {
                                                // A link file of any other length, a short read or a
                                                // failed CRC check is treated as absent. The merge
                                                // then rewrites the identifier and the link file.
                                                if (cfs.Length == 20 && Lannoto.Base.Streams.StreamExtension.ReadFull(cfs, tmpGuid, 0, 16) == 16 && Lannoto.Base.Streams.StreamExtension.ReadFull(cfs, crc, 0, 4) == 4)
                                                {
                                                    uint data = ((uint)crc[0] << 24) | ((uint)crc[1] << 16) | ((uint)crc[2] << 8) | ((uint)crc[3]);
                                                    // Folding the stored CRC into the computed one has
                                                    // to give zero for the GUID to be accepted.
                                                    if (CRC32Builder.AppendWithCrc(data, CRC32Builder.ComputeChecksum(tmpGuid, 0, 16)) == 0)
                                                    {
                                                        using (VhdStream vs = new VhdStream(false, currentPath, true, VhdStream.DiskType.Differencing))
                                                        {
                                                            // The stored GUID is trusted only if the current
                                                            // disk already carries it. Otherwise the identifier
                                                            // update is redone.
                                                            if (vs.Identifier == new Guid(tmpGuid))
                                                                attachedGuid = new Guid(tmpGuid);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        //link file was invalid or missing; force set identifier in currentfile to the differencing
                                        //file's identifier
                                        if (attachedGuid == Guid.Empty)
                                        {
                                            using (VhdStream vs = new VhdStream(false, nextPath, true, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing))
                                            {
                                                attachedGuid = vs.Identifier;

                                                //write link file
                                                tmpGuid = new byte[20];
                                                Buffer.BlockCopy(attachedGuid.ToByteArray(), 0, tmpGuid, 0, 16);
                                                uint checksum = CRC32Builder.ComputeChecksum(tmpGuid, 0, 16);
                                                tmpGuid[16] = (byte)((checksum >> 24) & 0xFF);
                                                tmpGuid[17] = (byte)((checksum >> 16) & 0xFF);
                                                tmpGuid[18] = (byte)((checksum >> 8) & 0xFF);
                                                tmpGuid[19] = (byte)((checksum >> 0) & 0xFF);
                                                using (CompatibleFileStream cfs = new CompatibleFileStream(linkFilepath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                                                    cfs.Write(tmpGuid, 0, 20);

                                                //set link file to read only. next steps caused this bit to
                                                //be cleared, since the link file has been overwritten
                                                NativeMethods.SetReadonlyFileAttribute(linkFilepath);

                                                // The merge runs while the next disk is still open,
                                                // after its identifier has been read.
                                                vs.Merge(2, token);
                                            }

                                            //change guid of current file
                                            using (VhdStream vs = new VhdStream(false, currentPath, false, VhdStream.DiskType.Differencing))
                                                vs.Identifier = attachedGuid;                                            
                                        }
                                    }
                                }
                                catch
                                {
                                    //rollback next file integrity
                                    try
                                    {
                                        NativeMethods.SetReadonlyFileAttribute(nextPath);
                                    }
                                    catch
                                    {
                                    }

                                    throw;
                                }
                            }
                            catch
                            {
                                //rollback file integrity
                                try
                                {
                                    NativeMethods.SetReadonlyFileAttribute(currentPath);
                                }
                                catch
                                {
                                }

                                throw;
                            }

                            //reset readonly attribute
                            NativeMethods.SetReadonlyFileAttribute(currentPath);
                            NativeMethods.SetReadonlyFileAttribute(nextPath);
                            logger.Trace(this, methodInfo, "merge complete");
                        }
                        finally
                        {
                            //release semaphore
                            ReplicationTargetManager.GetInstance(null).MergeSemaphore.Release();
                        }
                    }
                }
                // Set only after every file has merged. A crash before this line redoes the merge
                // pass, and the link-file check above keeps the legacy identifier step from being
                // applied twice.
                State = VmFolderState.Renaming;
                logger.Trace(this, methodInfo, "state set to RENAMING");
            }
            else
                logger.Trace(this, methodInfo, "repo is not in MERGING state");

            //second step - rename
            if (State == VmFolderState.Renaming)
            {
                logger.Trace(this, methodInfo, "repo is in RENAMING state");
                // The Renaming step moves the next version's file to its "old" name. This frees
                // the next-version name for the merged current file that the Moving step places
                // there.
                foreach (ReplicationDatabase.DeleteInstruction di in deleteInstructions)
                {
                    logger.Trace(this, methodInfo, string.Format("processing file: {0:X16} - {1}", di.FileId, di.Name));

                    //second phase, in case rename has begun but hasn't finished the copy
                    //step yet
                    //if no chain supported, continue to next step
                    if (!ReplicationRepositoryPathProvider.IsChainAllowedForFile(di.Name))
                        logger.Trace(this, methodInfo, "file does not support chains. nothing to rename");
                    //if no version exists after this one, rename rather than merge
                    else if (di.LastInChain)
                        logger.Trace(this, methodInfo, "file is the last one in its chain. rename");
                    else
                    {
                        string vp = Paths.FileChainVersionPath(Vm, di.FileId, di.NextVersion, Path.GetFileName(di.Name));
                        logger.Trace(this, methodInfo, "next version filepath: " + vp);

                        string newVp = Paths.FileChainVersionPathOld(Vm, di.FileId, di.NextVersion, Path.GetFileName(di.Name));
                        logger.Trace(this, methodInfo, "next version new filepath: " + newVp);

                        //if filename still the same, attempt move
                        //otherwise, we won't have permissions for the folder, and thus won't
                        //be able to tell whether the file itself has been moved (or doesn't exist
                        //whatsoever)
                        if (FileOp.Exists(vp))
                        {
                            logger.Trace(this, methodInfo, "file has not been renamed yet. renaming");

                            if (FolderOp.Exists(newVp))
                                throw new Exception("\"" + newVp + "\" is a directory");
                            if (FileOp.Exists(newVp))
                                throw new Exception("\"" + newVp + "\" already exists");
                            FileOp.SafeMove(vp, newVp, false);

                            logger.Trace(this, methodInfo, "file renamed");
                        }
                        else
                        {
                            logger.Trace(this, methodInfo, "file might have been renamed. checking for updated filename");

                            if (!FileOp.Exists(newVp))
                                throw new Exception("missing file: " + newVp);

                            logger.Trace(this, methodInfo, "file had been renamed successfully");
                        }
                        token.ThrowIfCancellationRequested();
                    }
                }
                // The Moving step starts only after every rename is done, so each next-version
                // name is free.
                State = VmFolderState.Moving;
                logger.Trace(this, methodInfo, "state set to MOVING");
            }
            else
                logger.Trace(this, methodInfo, "repo is not in RENAMING state");

            //third step - move
            if (State == VmFolderState.Moving)
            {
                logger.Trace(this, methodInfo, "repo is in MOVING state");
                // The current version's merged file is moved onto the next version's name. It now
                // stands in for the next version in the chain. The same exists/missing logic as
                // the Renaming step makes a repeated pass harmless.
                foreach (ReplicationDatabase.DeleteInstruction di in deleteInstructions)
                {
                    logger.Trace(this, methodInfo, string.Format("processing file: {0:X16} - {1}", di.FileId, di.Name));

                    //second phase, in case move has begun but hasn't finished the copy
                    //step yet

                    //if no chain supported, continue to next step
                    if (!ReplicationRepositoryPathProvider.IsChainAllowedForFile(di.Name))
                        logger.Trace(this, methodInfo, "file does not support chains. nothing to rename");
                    //if no version exists after this one, rename rather than merge
                    else if (di.LastInChain)
                        logger.Trace(this, methodInfo, "file is the last one in its chain. rename");
                    else
                    {
                        string vp = Paths.FileChainVersionPath(Vm, di.FileId, di.Version, Path.GetFileName(di.Name));
                        logger.Trace(this, methodInfo, "version filepath: " + vp);

                        string newVp = Paths.FileChainVersionPath(Vm, di.FileId, di.NextVersion, Path.GetFileName(di.Name));
                        logger.Trace(this, methodInfo, "next version filepath: " + newVp);

                        //if filename still the same, attempt move
                        //otherwise, we won't have permissions for the folder, and thus won't
                        //be able to tell whether the file itself has been moved (or doesn't exist
                        //whatsoever)
                        if (FileOp.Exists(vp))
                        {
                            logger.Trace(this, methodInfo, "file has not been moved yet. moving");

                            if (FolderOp.Exists(newVp))
                                throw new Exception("\"" + newVp + "\" is a directory");
                            if (FileOp.Exists(newVp))
                                throw new Exception("\"" + newVp + "\" already exists");
                            FileOp.SafeMove(vp, newVp, false);

                            logger.Trace(this, methodInfo, "file moved");
                        }
                        else
                        {
                            logger.Trace(this, methodInfo, "file might have been moved. checking for updated filename");

                            if (!FileOp.Exists(newVp))
                                throw new Exception("missing file: " + newVp);

                            logger.Trace(this, methodInfo, "file had been moved successfully");
                        }
                        token.ThrowIfCancellationRequested();
                    }
                }
                // The Deleting step removes only leftovers, so repeating it after a crash is
                // harmless. Every delete is guarded by an existence check.
                State = VmFolderState.Deleting;
                logger.Trace(this, methodInfo, "state set to DELETING");
            }
            else
                logger.Trace(this, methodInfo, "repo is not in MOVING state");

            //fourth step - delete
            if (State == VmFolderState.Deleting)
            {
                logger.Trace(this, methodInfo, "repo is in DELETING state");
                foreach (ReplicationDatabase.DeleteInstruction di in deleteInstructions)
                {
                    logger.Trace(this, methodInfo, string.Format("processing file: {0:X16} - {1}", di.FileId, di.Name));

                    //second phase, in which we check whether we're supposed to
                    //delete the actual, last file of the chain, or the merged
                    //version of the file (we don't bother checking whether the
                    //file was deleted deliberately, since the necessary steps
                    //have already occurred)

                    //if chain not supported, continue to next step
                    if (!ReplicationRepositoryPathProvider.IsChainAllowedForFile(di.Name))
                        logger.Trace(this, methodInfo, "file does not support chains. nothing to delete");
                    else
                    {
                        //if file is last in a chain, delete last file
                        if (di.LastInChain)
                        {
                            string vp = Paths.FileChainVersionPath(Vm, di.FileId, di.Version, Path.GetFileName(di.Name));
                            logger.Trace(this, methodInfo, "file is last in the chain. deleting: " + vp);

                            //delete the file and release the descriptor
                            if (FileOp.Exists(vp))
                                FileOp.SafeDeleteEx(vp, deleteWait);

                            logger.Trace(this, methodInfo, "file deleted");

                            token.ThrowIfCancellationRequested();
                        }
                        //else, delete the merged one
                        else
                        {
                            // The outer branch already proved that chains are allowed for this
                            // file, so this check never fires here.
                            if (!ReplicationRepositoryPathProvider.IsChainAllowedForFile(di.Name))
                                throw new Exception("Only virtual disks can have a chain of length > 1");

                            // This is the pre-merge copy of the next version that was renamed
                            // aside in the Renaming step. It is no longer referenced by anything.
                            string vp = Paths.FileChainVersionPathOld(Vm, di.FileId, di.NextVersion, Path.GetFileName(di.Name));
                            logger.Trace(this, methodInfo, "file is a merged file. deleting: " + vp);
                            if (FileOp.Exists(vp))
                                FileOp.SafeDeleteEx(vp, deleteWait);
                            logger.Trace(this, methodInfo, "file deleted");

                            //delete the 2012 link file
                            if (SourceFileTypes.IsHyperVLegacyVHD(di.Name))
                            {
                                // For a legacy VHD the link file belongs to the merged-away
                                // version and can go now.
                                vp = Paths.FileChainVersionIdentifierPath(Vm, di.FileId, di.Version, Path.GetFileName(di.Name));
                                logger.Trace(this, methodInfo, "file is a vhd file. deleting ident file at \"" + vp + "\"");
                                if (FileOp.Exists(vp))
                                    FileOp.SafeDeleteEx(vp, deleteWait);
                            }

                            token.ThrowIfCancellationRequested();
                        }

                        //actual file has been deleted. If this is the last file in the
                        //chain, delete the folder and its wrapper to keep tidy
                        if (di.DeleteChain)
                        {
                            string fp = Paths.FileChainPath(Vm, di.FileId);
                            logger.Trace(this, methodInfo, "chain is empty. deleting chain folder: " + fp);
                            if (FolderOp.Exists(fp))
                                FolderOp.Delete(fp);
                            DateTime start = DateTime.UtcNow;
                            while (DateTime.UtcNow - start < deleteWait && FolderOp.Exists(fp))
                                System.Threading.Thread.Sleep(100);
                            if (FolderOp.Exists(fp))
                                throw new Exception("could not delete chain folder");
                            logger.Trace(this, methodInfo, "chain folder deleted");
                        }
                    }
                }

                //delete files in folder - just in case
                {
                    // The version's config folder is removed in full, whatever it still holds,
                    // with the same bounded wait.
                    string folder = Paths.ConfigFolder(Vm, version);
                    logger.Trace(this, methodInfo, "deleting all config files from folder: " + folder);
                    FolderOp.Delete(folder);
                    DateTime start = DateTime.UtcNow;
                    while (DateTime.UtcNow - start < deleteWait && FolderOp.Exists(folder))
                        System.Threading.Thread.Sleep(100);
                    if (FolderOp.Exists(folder))
                        throw new Exception("could not delete folder: " + folder);
                }

                {
                    //if version wasn't fully committed, delete the mapping files and database.
                    //otherwise, files with the corresponding info will be left, and
                    //then the mapping files will be recovered if the same version
                    //is re-added later and a rollback is initiated
                    ReplicationVersion rv = Versions.First(x => x.Version == version);
                    // Mapping data of a committed version is kept on purpose. Only uncommitted
                    // versions lose it, so leftovers cannot be picked up if the same version is
                    // added again.
                    if (!rv.FullyCommitted)
                    {
                        //delete mapping file
                        string mappingFilepath = Paths.MappingPath(Vm, version, rv.Milestone);
                        logger.Trace(this, methodInfo, "Deleting mapping file: " + mappingFilepath);
                        if (FileOp.Exists(mappingFilepath))
                            FileOp.SafeDeleteEx(mappingFilepath, deleteWait);
                        string mappingCrcFilepath = Paths.MappingCrcPath(Vm, version);
                        logger.Trace(this, methodInfo, "Deleting mapping crc file: " + mappingCrcFilepath);
                        if (FileOp.Exists(mappingCrcFilepath))
                            FileOp.SafeDeleteEx(mappingCrcFilepath, deleteWait);

                        //delete database
                        lock (dbPath)
                            db.DeleteMappingDatabase(version);
                    }
                }

                logger.Trace(this, methodInfo, "deletion successful. committing in database");

                // Removing the db row and setting State to Clean happen in one transaction. A
                // crash before the commit leaves State at Deleting, and the whole step reruns.
                PerformTransaction(() =>
                {
                    //commit delete
                    db.DeleteVersion(version);
                    logger.Trace(this, methodInfo, "version deleted from db");

                    //update state
                    State = VmFolderState.Clean;
                    logger.Trace(this, methodInfo, "state set to CLEAN");
                });

                logger.Trace(this, methodInfo, "version has been fully deleted");
            }
        }
        /// <summary>
        /// Finishes whatever an interrupted add or delete left behind. This is only allowed in Add
        /// mode and only while holding the rollback lock, which is what prevents concurrent
        /// deletes.
        /// </summary>
        public override void Rollback(CancellationToken token)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();
            logger.Trace(this, methodInfo, "performing rollback");
            // Any mode other than Add is rejected with an exception.
            if (mode != ReplicationOpenMode.Add)
                throw new Exception("repository must be opened in Add mode");
            // The check is made twice: once here to avoid taking the lock when nothing is pending,
            // and once again under the lock because another session may have finished the work in
            // between.
            if (IsRollbackNeeded)
            {
                //acquire rollback lock
                logger.Trace(this, methodInfo, "acquiring rollback lock");
                bool lockAcquired;
                lock (dbPath)
                    lockAcquired = db.AcquireRollbackLock(mode, ServerId, ServerInstance, token);
                if (!lockAcquired)
                {
                    logger.Trace(this, methodInfo, "rollback cannot be performed because an add session is in progress");
                    // A failed lock acquisition means another session is active. This is not an
                    // error, and the rollback is left for later.
                    return;
                }

                try
                {
                    if (IsRollbackNeeded)
                    {
                        logger.Trace(this, methodInfo, "rollback lock acquired");

                        //check state
                        VmFolderState state = State;
                        logger.Trace(this, methodInfo, string.Format("repo state: {0}", state));

                        //extract version
                        ReplicationVersion v;
                        lock (dbPath)
                            v = db.VersionToRollback;
                        logger.Trace(this, methodInfo, string.Format("version to be deleted:\nversion:         {0}\nmilestone:       {1}\ncrashconsistent: {2}\nlocked:          {3}\nfullycommitted:  {4}\ndeleted:         {5}", ReplicationRepositoryPathProvider.FormatDateTime(v.Version), v.Milestone, v.CrashConsistent, v.Locked, v.FullyCommitted, v.Deleted));

                        //determine what needs to be done, delete or undelete
                        switch (state)
                        {
                            // In the Clean state only the deleted flag was written, so undeleting
                            // is the correct recovery. No file was changed.
                            case VmFolderState.Clean:
                                //version was deleted, but no step in process of deletion was taken
                                logger.Trace(this, methodInfo, "version marked as deleted, but deletion had not yet started. clearing deleted flag");
                                lock (dbPath)
                                    db.MarkVersionUndeleted(v.Version);
                                logger.Trace(this, methodInfo, "deleted flag cleared");
                                break;
                            // A version caught in Updating or CopyingMapping never committed, so
                            // it is deleted from scratch.
                            case VmFolderState.Updating:
                            case VmFolderState.CopyingMapping:
                                //uncommitted version waiting in database
                                logger.Trace(this, methodInfo, "uncommitted version found. deleting");
                                DeleteVersion(v.Version, token);
                                logger.Trace(this, methodInfo, "version deleted");
                                break;
                            // A delete was in the middle of one of its steps. It is resumed at the
                            // persisted step instead of being restarted, because restarting would
                            // repeat merges that already happened.
                            case VmFolderState.Merging:
                            case VmFolderState.Renaming:
                            case VmFolderState.Moving:
                            case VmFolderState.Deleting:
                                //there is a partial delete state in progress, resume
                                logger.Trace(this, methodInfo, "a previous delete operation in progress was detected. resuming");
                                RollbackPartialDelete(v.Version, token);
                                logger.Trace(this, methodInfo, "version deleted");
                                break;
                            // Any state not listed above throws an exception.
                            default:
                                throw new Exception("Invalid state");
                        }

                        //rewrite extradetails - forcefully rewrites stale cache
                        logger.Trace(this, methodInfo, "rewriting ExtraDetails");
                        // ExtraDetails are rewritten from the db because the cached copy may
                        // reflect the session that was rolled back.
                        lock (dbPath)
                            WriteExtraDetails((string)db.ExtraDetails);

                        logger.Trace(this, methodInfo, "rollback complete");
                    }
                }
                finally
                {
                    // The rollback lock is always released once it has been acquired, even when
                    // the rollback throws.
                    logger.Trace(this, methodInfo, "releasing rollback lock");
                    lock (dbPath)
                        db.ReleaseRollbackLock();
                    logger.Trace(this, methodInfo, "rollback lock released");
                }
            }
            else
                logger.Trace(this, methodInfo, "rollback is not needed");
        }

        /// <summary>
        /// Returns an acceptable path to store an updating (augmenting) governing backup session until completion
        /// eg: a .vhd file being backed-up to a vhd/vhdx or a .vmdk file being backed-up to .vmdk/.vhdx 
        /// NOTE: only some augmenting backup types supports in-place augmenting of governed files.
        /// eg.: Hyper-V standard backups do not support this, so we cannot store the chain file locations in the repository db
        /// </summary>
        /// <param name="version">used to find the parent version on the repo filesystem</param>
        public override string FilePathForUpdate(ulong fileId, DateTime version, out bool isVirtual, out bool isVhdx)
        {
            // A zero file id counts as missing, which is why ArgumentNullException is thrown for a
            // value type.
            if (fileId == default(ulong))
                throw new ArgumentNullException(nameof(fileId));
            if (version == default(DateTime))
                throw new ArgumentNullException(nameof(version));
            if (version.Kind != DateTimeKind.Utc)
                throw new ArgumentException(nameof(version));

            string filename;
            lock (dbPath)
                filename = this.db.FileName(fileId);
            isVirtual = ReplicationRepositoryPathProvider.IsChainAllowedForFile(filename);
            if (isVirtual)
            {
                isVhdx = !SourceFileTypes.IsHyperVLegacyVHD(filename);
                return Paths.FileChainVersionPath(this.Vm, fileId, version, Path.GetFileName(filename));
            }
            isVhdx = false;
            //not a chained file; find the latest config version storing the governed file and return its full path
            return Paths.ConfigPath(
                this.Vm,
                version,
                filename,
                this.Files(version),
                hyperVRestoreOperations,
                true
            );
        }

        /// <summary>
        /// Deletes eligible versions one at a time until the db chooses none. Each version is first
        /// marked inside a transaction so it cannot be chosen again. Any exception from
        /// DeleteVersion ends the loop, and the partial delete is then left to Rollback.
        /// </summary>
        protected override void PerformMaintenance(CancellationToken token)
        {
            var methodInfo = MethodInfo.GetCurrentMethod();
            logger.Trace(this, methodInfo, "performing maintenance");

            //perform delete of all files from older backups
            base.PerformMaintenance(token);

            //repeat as long as versions exist that are to be deleted and no
            //transaction interrupts the process - this forces the user to
            //deal with external interruptions explicitly
            bool shouldBreak = false;
            while (true)
            {
                // A default DateTime is the sentinel for "nothing to delete".
                DateTime versionToDelete = default(DateTime);

                //first, choose one and mark it
                PerformTransaction(() =>
                {
                    //choose one to delete
                    versionToDelete = db.ChooseVersionToDelete();
                    logger.Trace(this, methodInfo, "version to delete: " + ReplicationRepositoryPathProvider.FormatDateTime(versionToDelete));
                    if (versionToDelete == default(DateTime))
                    {
                        //signal to break loop
                        logger.Trace(this, methodInfo, "nothing to delete");
                        shouldBreak = true;
                        return;
                    }

                    //set deleted flag so it wouldn't be chosen again
                    logger.Trace(this, methodInfo, "marking version as deleted");
                    // The version is marked here and marked again inside DeleteVersion. Both calls
                    // target the same flag.
                    db.MarkVersionDeleted(versionToDelete);
                });
                if (shouldBreak)
                    break;

                //then, delete the chosen one - this process will cause
                //an update to both the database unlocking it and
                //the repository config version state to Deleting
                logger.Trace(this, methodInfo, "deleting");
                DeleteVersion(versionToDelete, token);

                //as long as the process is not interrupted, it will
                //continue to the next version
            }
            logger.Trace(this, methodInfo, "maintenance complete");
        }
        /// <summary>
        /// Sets up a folder from which a version can boot. Every chain-capable disk gets a fresh
        /// differencing disk whose parent is the repository file, so the repository chain stays
        /// untouched while the VM writes. This always returns Guid.Empty and sets both out
        /// parameters to null.
        /// </summary>
        protected override Guid PrepareVmForAttach(DateTime version, string vmFolder, string defaultGuid, out Tuple<string, string, string>[] configPaths, out SortedList<string, string> substitutions)
        {
            substitutions = null;
            configPaths = null;

            //copy version folder
            string source = Paths.ConfigFolder(Vm, version);
            // Config files are copied only in Attach mode. The differencing disks are created in
            // every mode.
            if (mode == ReplicationOpenMode.Attach)
                CopyDirectory(source, vmFolder);
          
            //extract files and make sure they're chains of length 1
            ReplicationFile[] files = this.Files(version);
            var cfgPaths = Paths.ConfigPathMappings(
                Vm,
                version,
                files,
                hyperVRestoreOperations,
                true
            ).Where(
                x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Item3)
            );
            foreach (Tuple<string, string, string, string> file in cfgPaths)
            {
                // The path relative to the version's config folder is kept. The extra character
                // skipped after the source length is the separator that follows it.
                string targetFile = Path.Combine(vmFolder, file.Item2.Substring(source.Length + 1));
                string folder = Lannoto.Base.IO.Paths.GetDirectoryName(targetFile.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
                if (!FolderOp.Exists(folder))
                    FolderOp.Create(folder);
                bool vhdx = !SourceFileTypes.IsHyperVLegacyVHD(file.Item3);
                using (VhdStream vs = VhdStream.CreateDisk(targetFile, file.Item1, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing, VhdStream.DiskSubType.Differencing))
                {
                    // A new disk would otherwise get a new identity. Reusing the source's
                    // identifier keeps the guest seeing the same disk, and VHDX and legacy VHD
                    // store that identifier in different fields.
                    Guid guidSource = files.First(x => string.Equals(file.Item3, x.Identifier, StringComparison.OrdinalIgnoreCase)).VhdGuidIdentifier;

                    //if source guid was set, use it for target as well
                    //this will cause issues if multiple machines are attached with the same base data
                    //drive
                    if (guidSource != default(Guid))
                    {
                        if(vhdx)
                            vs.VirtualDiskId = guidSource;
                        else
                            vs.Identifier = guidSource;
                    }
                        
                }
            }

            //return guid
            return Guid.Empty;
        }
        /// <summary>
        /// Ends an attach in one of two ways: delete discards the VM's changes, and makeLive folds
        /// the repository chain into the VM's disks and empties the repository. Exactly one of the
        /// two must be true. The whole method runs under dbPath instead of one transaction and is
        /// built to be rerun after a failure.
        /// </summary>
        public override void DetachVersion(bool delete, bool makeLive, bool force, CancellationToken token)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();
            if (mode != ReplicationOpenMode.Attach)
                throw new Exception("repository must be opened in Attach mode");
            // Requiring the two flags to differ rules out both "both" and "neither".
            if (makeLive == delete)
                throw new Exception("must either make live or delete");

            //cannot perform this long operation within a transaction. instead, we'll
            //manage within, and repeat if something happens
            //we might end up doing some of this twice, but it's harmless
            //(exceptions when attempting to deleting things only if exists, etc)
            lock (dbPath)
            {
                if (!IsVmAttached)
                    throw new Exception("a vm is not attached");

                //check detach type, and consolidate lock
                string detachType = db.DetachType;
                // The first call persists the detach type. Retries must use the same type so that
                // a half-done makelive is never finished as a delete, or the other way round.
                if (detachType != null)
                {
                    if ((detachType == "delete" && makeLive) || (detachType == "makelive" && delete))
                        throw new Exception("Detach type must be: " + detachType);
                }
                else
                    db.DetachType = delete ? "delete" : "makelive";
                if (makeLive)
                    db.AcquireConsolidateLock(mode);

                //save versions
                ReplicationVersion[] v = Versions;
                ReplicationVersion attachedVersion = default(ReplicationVersion);
                ReplicationExtraDetails extraDetails = null;
                if (v.Length > 0)
                {
                    // The newest locked version is the one that was attached. Last throws if no
                    // version is locked.
                    attachedVersion = v.Last(x => x.Locked);

                    //attempt to switch off vm
                    Guid attachGuid = AttachGuid;
                    extraDetails = AttachExtraDetails;
                    if (attachGuid != Guid.Empty)
                    {
                        // Errors while stopping or removing the VM are logged and not rethrown, so
                        // the repository can still be restored when the VM is already gone.
                        try
                        {
                            attachProvider.SwitchOffVm(attachGuid, extraDetails, force);

                            //delete vm
                            if (!makeLive)
                                attachProvider.DetachVm(attachGuid, extraDetails);
                        }
                        catch (Exception ex)
                        {
                            logger.Trace(this, methodInfo, "An error occurred while switching off and/or deleting VM. Attempting to restore repository anyway", ex);
                        }
                    }

                    //extract filepath and merge delta files within a transaction to update database properly
                    //check makelive flag
                    if (makeLive)
                    {
                        string attachFolder = AttachFolder;
                        // An empty AttachFolder means this branch already finished on an earlier
                        // run, and only the remaining state is cleared below.
                        if (attachFolder != string.Empty)
                        {
                            string restoreFolder = Path.Combine(Paths.UserDataPath, attachFolder);

                            ReplicationFile[] files = Files(attachedVersion);
                            string commonRoot = Paths.ConfigFolder(Vm, attachedVersion.Version);

                            //take mapping
                            SortedList<string, string> mapping = new SortedList<string, string>();
                            // Maps each file identifier to where its disk lives in the restore
                            // folder.
                            foreach (Tuple<string, string, string, string> file in Paths.ConfigPathMappings(Vm, attachedVersion.Version, files, hyperVRestoreOperations, true))
                                mapping.Add(file.Item3, Path.Combine(restoreFolder, file.Item2.Substring(commonRoot.Length + 1)));

                            //switch off chain writer, merge files
                            //this process was actually derived from the detach process when not making live
                            //it merges the last version file with the base line, from oldest to newest
                            //this causes the base line to hold the file intact
                            foreach (ReplicationFile file in files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)))
                            {
                                bool vhdx = !SourceFileTypes.IsHyperVLegacyVHD(file.Identifier);
                                // The merge range is limited by the file's own lifespan. Example:
                                // with locked versions up to V5 and a file ending at V3 that
                                // started at V1, chains holds V1, V2, V3.
                                DateTime lastLocked = v.Last(x => x.Locked).Version;
                                if (file.EndVersion < lastLocked)
                                    lastLocked = file.EndVersion;
                                string[] chains = v.SkipWhile(x => x.Version < file.StartVersion).TakeWhile(x => x.Version <= lastLocked).Select(x => Paths.FileChainVersionPath(Vm, file.FileId, x.Version, Path.GetFileName(file.Identifier))).ToArray();

                                //perform merge - in case of versions 2008 and 2012 we need to check target guid
                                //and update only if necessary
                                try
                                {
                                    // The merge depth is the chain plus the VM's own differencing
                                    // disk. Example: three chain files give a merge depth of 4. If
                                    // any chain file is missing, this file was already merged on
                                    // an earlier run and the merge is skipped.
                                    if (chains.All(filePath => FileOp.Exists(filePath)))
                                    {
                                        foreach (string repoFile in chains)
                                            NativeMethods.ClearReadonlyFileAttribute(repoFile);
                                        using (VhdStream vs = new VhdStream(false, mapping[file.Identifier], true, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing))
                                            vs.Merge(chains.Length + 1, token);
                                    }
                                    else
                                    {
                                        //reset readonly bit if the file exists. exception may be thrown earlier,
                                        //so we must make sure all read-only bits are set correctly
                                        foreach (string filePath in chains)
                                        {
                                            if (FileOp.Exists(filePath))
                                                NativeMethods.SetReadonlyFileAttribute(filePath);
                                        }
                                    }
                                }
                                catch
                                {
                                    //rollback file integrity
                                    foreach (string filePath in chains)
                                    {
                                        try
                                        {
                                            if (FileOp.Exists(filePath))
                                                NativeMethods.SetReadonlyFileAttribute(filePath);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    throw;
                                }
                            }

                            //move differencing files into restore folder
                            foreach (ReplicationFile file in files.Where(x => ReplicationRepositoryPathProvider.IsChainAllowedForFile(x.Identifier)))
                            {
                                // After the merge the base file at StartVersion holds the full
                                // disk and is moved over the VM's disk path. A missing base means
                                // it was moved on an earlier run.
                                string chain = Paths.FileChainVersionPath(Vm, file.FileId, file.StartVersion, Path.GetFileName(file.Identifier));
                                if (FileOp.Exists(chain))
                                    FileOp.SafeMove(chain, mapping[file.Identifier], true, false);
                            }

                            //assume ownership of attach folder under quota
                            SetMakeLiveFolderFilePermissions(restoreFolder, attachGuid);

                            // Versions are removed newest first, so no remaining version refers to
                            // one that was already gone.
                            PerformTransaction(() =>
                            {
                                //clear database of versions
                                foreach (var version in Enumerable.Reverse(Versions))
                                    db.DeleteVersion(version.Version);
                            });

                            //release consolidate lock
                            db.ReleaseConsolidateLock(mode, true);

                            //cleanup moved portions of the repository
                            CleanupFolder(Paths.ConfigRootFolder(Vm));
                            CleanupFolder(Paths.ChainRootFolder(Vm));
                            CleanupVolatileFolder(extraDetails);

                            //these folders were not automatically deleted because they're within the backup
                            //folder, which we're using for restore (and thus it exists), yet we're not copying
                            //files from it (so we need to force cleanup)
                            CleanupFolder(Paths.MappingRootFolder(Vm));

                            //clear values
                            PerformTransaction(() =>
                            {
                                // AttachFolder is cleared last, inside this transaction. A rerun
                                // after a crash earlier in the method still sees it set and
                                // repeats the cleanup.
                                db.ClearMappingDatabases();
                                AttachExtraDetails = new ReplicationExtraDetails();
                                AttachFolder = "";
                                AttachName = "";
                                AttachGuid = Guid.Empty;
                                VolatileLiveFolder = "";
                                VolatileLiveFolderCustomerName = "";
                                VolatileLiveFolderVmName = "";

                                //reset flags
                                db.DetachType = null;
                            });
                            return;
                        }

                        //release consolidate lock
                        db.ReleaseConsolidateLock(mode, false);

                        //clear values
                        PerformTransaction(() =>
                        {
                            //unlock version - always safe, as if this operation failed, only a part of the versions has been
                            //properly unlocked, but they'll all be deleted anyway in the next delete operation
                            db.UnlockVersionsRange(db.Files(attachedVersion.Version).Min(x => x.StartVersion), attachedVersion.Version);
                            AttachExtraDetails = new ReplicationExtraDetails();
                            AttachFolder = "";
                            AttachName = "";
                            AttachGuid = Guid.Empty;

                            //reset flags
                            db.DetachType = null;
                        });
                        return;
                    }

                    //if we're deleting, delete restore folder
                    if (delete)
                    {
                        string attachFolder = AttachFolder;
                        if (attachFolder != string.Empty)
                        {
                            string restoreFolder = Path.Combine(Paths.UserDataPath, attachFolder);
                            if (FolderOp.Exists(restoreFolder))
                            {
                                // The VM's working copy is removed with the bounded wait before
                                // the versions are unlocked. A failure therefore leaves them
                                // locked and the detach can be retried.
                                FolderOp.Delete(restoreFolder);
                                DateTime start = DateTime.UtcNow;
                                while (DateTime.UtcNow - start < deleteWait && FolderOp.Exists(restoreFolder))
                                    System.Threading.Thread.Sleep(100);
                                if (FolderOp.Exists(restoreFolder))
                                    throw new Exception("could not delete chain folder");
                            }
                        }

                        PerformTransaction(() =>
                        {
                            //unlock version - safe for same reason as previous try
                            db.UnlockVersionsRange(db.Files(attachedVersion.Version).Min(x => x.StartVersion), attachedVersion.Version);
                            AttachExtraDetails = new ReplicationExtraDetails();
                            AttachFolder = "";
                            AttachName = "";
                            AttachGuid = Guid.Empty;

                            //reset flags
                            db.DetachType = null;
                        });
                        return;
                    }
                }
                else
                {
                    //if a vm was not even attached yet, we just need to remove the temp folders and chain data
                    if (makeLive)
                        db.ReleaseConsolidateLock(mode, true);

                    //cleanup moved portions of the repository
                    CleanupFolder(Paths.ConfigRootFolder(Vm));
                    CleanupFolder(Paths.ChainRootFolder(Vm));
                    CleanupVolatileFolder(extraDetails);

                    //these folders were not automatically deleted because they're within the backup
                    //folder, which we're using for restore (and thus it exists), yet we're not copying
                    //files from it (so we need to force cleanup)
                    CleanupFolder(Paths.MappingRootFolder(Vm));

                    //clear values
                    PerformTransaction(() =>
                    {
                        db.ClearMappingDatabases();
                        AttachExtraDetails = new ReplicationExtraDetails();
                        AttachFolder = "";
                        AttachName = "";
                        AttachGuid = Guid.Empty;
                        VolatileLiveFolder = "";
                        VolatileLiveFolderCustomerName = "";
                        VolatileLiveFolderVmName = "";

                        //reset flags
                        db.DetachType = null;
                    });
                }
            }
        }
        /// <summary>
        /// Locks the versions that make up the chosen version's chain, builds a working folder on
        /// top of them, registers a VM and tries to start it. The version must be a non-default UTC
        /// time, the mode must be Attach, and only one attach per session is allowed.
        /// </summary>
        public override Guid AttachVersion(DateTime version, string attachVmName, CancellationToken token)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();
            if (mode != ReplicationOpenMode.Attach)
                throw new Exception("repository must be opened in Attach mode");
            if (version == default(DateTime))
                throw new ArgumentNullException("version");
            if (version.Kind != DateTimeKind.Utc)
                throw new ArgumentException("version");

            //clear method-level variables which need to be enscoped and cleansed
            ReplicationFile[] files = null;
            ReplicationExtraDetails details = null;

            //mark specified version as attached, obtain its file
            ReplicationVersion attachReplicationVersion = default(ReplicationVersion);
            token.ThrowIfCancellationRequested();
            PerformTransaction(() =>
            {
                ReplicationVersion[] versions = db.Versions.ToArray();
                // Any locked version or a stored AttachGuid means an attach is already active.
                if (AttachGuid != Guid.Empty || versions.Any(x => x.Locked))
                    throw new Exception("A VM has already been attached in this session");
                attachReplicationVersion = Array.Find(versions, x => x.Version == version);
                if (attachReplicationVersion == default(ReplicationVersion))
                    throw new Exception("could not find version in database");

                //prepare restore of desired version - check and lock all versions between the desired version and the first version in its set
                DateTime minimumVersion = db.Files(version).Min(x => x.StartVersion);
                foreach (var ver in versions.SkipWhile(x => x.Version < minimumVersion).TakeWhile(x => x.Version <= version))
                {
                    if (ver.Locked)
                        throw new Exception(string.Format("version is locked: {0}", ver.Version));
                    if (!ver.FullyCommitted)
                        throw new Exception(string.Format("version is not fully committed: {0}", ver.Version));

                    //NOTE: we're not checking whether there were missing files, since
                    //      backups of different types and subtypes have different numbers
                    //      of governing file (HV backup has config with various governing files,
                    //      and seed backups contain a single governing file. it's impossible to check
                    //      all versions for missing files, since seed versions don't contain it
                    //      (independent disks), and HV backups have version with different governing files)
                }

                //lock
                db.LockVersionsRange(minimumVersion, version);

                //save in transaction
                files = db.Files(version).ToArray();
                details = db.ExtraDetails;

            });
            token.ThrowIfCancellationRequested();

            //bool to indicate whether a successful attach operation was completed
            bool attachSuccessful = false;

            //bool to indicate whether the vm was turned on during an attach - in case turning
            //it on produces some sort of an error, we'll detach and give a good cause to the user
            bool vmAttachedAndTurnedOn = false;

            //attached details
            ReplicationAttachedVmDetails attachDetails = null;

            //create full directory
            try
            {
                //check snapshot version
                AllowedOperationsProvider.PerformAttachConfigurationVersionChecks(
                    attachReplicationVersion.ConfigurationVersion,
                    BackupControllerOptions.MaxSupportedVmConfigVersion,
                    logger
                );

                //prepare
                string config = Paths.ConfigFolder(Vm, version);
                string tmpFolder = CreateAttachFolder(details.CustomerDisplayName, attachVmName);
                Tuple<string, string, string>[] configPaths;
                SortedList<string, string> substitutions;
                PrepareVmForAttach(version, tmpFolder, string.Empty, out configPaths, out substitutions);

                //craete file paths collection
                token.ThrowIfCancellationRequested();
                SortedList<string, string> filePaths = new SortedList<string, string>();
                var cfgPathMappings = Paths.ConfigPathMappings(
                    Vm,
                    version,
                    files, 
                    hyperVRestoreOperations,
                    true
                );
                foreach (Tuple<string, string, string, string> configPath in cfgPathMappings)
                    filePaths.Add(configPath.Item4, Path.Combine(tmpFolder, configPath.Item2.Substring(config.Length + 1)));

                //target virtual machine will be updated by this method, therefore we must turn off, update and
                //restore power state
                attachDetails = attachProvider.AttachVm2016(
                    filePaths,
                    tmpFolder,
                    details,
                    attachVmName
                );
                // From here on the VM exists. Any later failure must not unlock the versions,
                // because the VM still depends on them.
                attachSuccessful = true;

                //save target vm guid into attach guid, so that it could be detached on restart
                var guid = attachDetails.NewAttachedVmGuid;
                {
                    // The GUID is persisted so that a restart can still find and detach the VM.
                    PerformTransaction(() =>
                    {
                        AttachGuid = guid;
                        AttachName = attachDetails.NewAttachedVmName;
                        AttachExtraDetails = details;
                    });
                }

                //attempt to power on vm to verify overall operation certainty
                vmAttachedAndTurnedOn = true;
                try
                {
                    attachProvider.TurnOnVm(attachDetails, details);
                }
                catch (Exception e)
                {
                    logger.TraceWarning(this, methodInfo, "An error occurred while turning on vm", e);
                }
                return guid;
            }
            catch (OperationCanceledException e)
            {
                logger.Trace(this, methodInfo, "operation was canceled", e);

                throw;
            }
            finally
            {
                //if operation was unsuccessful, unlock
                if (!attachSuccessful)
                {
                    // This also runs on cancellation and on every other exception, and it unlocks
                    // exactly the range that was locked.
                    lock (dbPath)
                        db.UnlockVersionsRange(db.Files(version).Min(x => x.StartVersion), version);
                }
                else if (!vmAttachedAndTurnedOn)
                {
                    //if vm was attached, but failed to start, detach gracefully to allow the
                    //operator to start it and make the most of a failed operation
                    try
                    {
                        DetachIfAttached(false, true, attachDetails.NewAttachedVmGuid);
                    }
                    catch (Exception e)
                    {
                        logger.TraceWarning(this, methodInfo, "An error occurred while detaching vm", e);
                    }
                }
            }
        }
        /// <summary>
        /// This store keeps per-version disk files instead of hardlinks, so there is nothing to
        /// finalize.
        /// </summary>
        protected override void FinalizeFiles(DateTime version, CancellationToken token)
        {
            //this override is unnecessary for the chain version, since no files
            //are hardlinked from governing backup set
        }
        /// <summary>
        /// Deletes the uncommitted version of an interrupted add. In the Clean state there is none,
        /// and the call returns without doing anything.
        /// </summary>
        protected override void PerformAbort(CancellationToken token)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();
            token.ThrowIfCancellationRequested();

            //check if anything even needs to be aborted
            if (State == VmFolderState.Clean)
            {
                logger.Trace(this, methodInfo, "state is CLEAN. nothing to abort");
                return;
            }
            token.ThrowIfCancellationRequested();
            bool milestone;
            logger.Trace(this, methodInfo, "retrieving uncommitted version");
            DateTime version;
            lock (dbPath)
                db.UncommittedVersion(out version, out milestone);
            logger.Trace(this, methodInfo, "version retrieved: " + ReplicationRepositoryPathProvider.FormatDateTime(version) + (milestone ? " - milestone" : ""));

            token.ThrowIfCancellationRequested();

            //delete version - assume pending operations are to be aborted so no need to flush database
            logger.Trace(this, methodInfo, "deleting version");
            DeleteVersion(version, token);
            logger.Trace(this, methodInfo, "version deleted");
        }
        /// <summary>
        /// Only Add mode sessions can be aborted. Queued writes are flushed before the delete, so
        /// no write can land in files that are being removed.
        /// </summary>
        internal override void AbortVersion(Action<ReplicationSessionStatus> stateChange, CancellationToken token, Action flushQueue)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();

            if (mode == ReplicationOpenMode.Add)
            {
                //flush pending queued writes
                logger.Trace(this, methodInfo, "setting session state to WaitingForRollback");
                stateChange(ReplicationSessionStatus.WaitingForRollback);

                token.ThrowIfCancellationRequested();

                //check whether it's necessary to abort
                if (State == VmFolderState.Clean)
                {
                    logger.Trace(this, methodInfo, "state is clean, nothing to abort");
                    stateChange(ReplicationSessionStatus.Aborted);
                    logger.Trace(this, methodInfo, "session state set to Aborted");
                    return;
                }

                //flush queue
                logger.Trace(this, methodInfo, "flushing queue");
                flushQueue();
                logger.Trace(this, methodInfo, "queue flushed");

                token.ThrowIfCancellationRequested();

                //perform same process as partially failed add - without rolling back
                //the reason behind this is to guarantee that the version will be deleted fully
                //before users ever see its state
                logger.Trace(this, methodInfo, "aborting");
                PerformAbort(token);
                logger.Trace(this, methodInfo, "aborted");

                token.ThrowIfCancellationRequested();
            }
            else
                throw new NotSupportedException(string.Format("invalid enum state: {0}", mode));

            stateChange(ReplicationSessionStatus.Aborted);
            logger.Trace(this, methodInfo, "session state set to Aborted");
        }
        /// <summary>
        /// Stops and removes the VM, then unlocks everything from the first to the last locked
        /// version. With forceRelease, a failure to remove the VM is logged and the unlock still
        /// runs. First and Last throw if no version is locked.
        /// </summary>
        protected override void DetachIfAttached(bool forceRelease, bool forceShutdown, Guid attachGuid)
        {
            MethodBase methodInfo = MethodInfo.GetCurrentMethod();
            if (attachGuid != Guid.Empty)
            {
                try
                {
                    ReplicationExtraDetails extraDetails = AttachExtraDetails;
                    attachProvider.SwitchOffVm(attachGuid, extraDetails, forceShutdown);
                    attachProvider.DetachVm(attachGuid, extraDetails);
                }
                catch (Exception e)
                {
                    if (forceRelease)
                    {
                        logger.Trace(this, methodInfo, "An error occurred while detaching vm. Ignoring due to forceRelease", e);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            
            PerformTransaction(() =>
            {
                //before progressing, we must make sure pending transactions are
                //committed to the server, so future sessions would be able to know
                //the current state
                    
                //unlock version
                var versions = db.Versions.ToArray();
                db.UnlockVersionsRange(versions.First(x => x.Locked).Version, versions.Last(x => x.Locked).Version);
                AttachGuid = Guid.Empty;
                AttachName = "";
                AttachExtraDetails = new ReplicationExtraDetails();
                AttachFolder = "";
            });
        }

        protected override void CreateFullDisk(bool vhdx, string newFilePath, long size, int blockSize, Guid newGuid, int sectorSize)
        {
            // A new full disk is created as a dynamic disk with no parent and the given identity
            // and geometry.
            using (VhdStream vs = VhdStream.CreateDisk(newFilePath, null, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing, VhdStream.DiskSubType.DynamicSize, newGuid, size, blockSize, sectorSize)) { }
        }
        protected override void CreateDifferencingDisk(bool vhdx, string newFilePath, string previousVersionFilePath, long size)
        {
            // A VHDX child records the virtual size. A legacy VHD child gets 0 and takes its size
            // from the parent.
            using (VhdStream vs = VhdStream.CreateDisk(newFilePath, previousVersionFilePath, vhdx ? VhdStream.DiskType.Diff : VhdStream.DiskType.Differencing, VhdStream.DiskSubType.Differencing, Guid.Empty, vhdx ? size : 0, 0, 0)) { }
        }
    }
}
