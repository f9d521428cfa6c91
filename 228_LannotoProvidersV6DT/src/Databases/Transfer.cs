/*
 * Moves database files between a working copy and a backup copy, either on a file path or on a
 * remote backup server reached over WAN. Each transfer goes through an intermediate file named
 * workingDb plus a new Guid and runs ExpressTransferProvider.Copy with TreatmentType.CompFull:
 * true on the way into the working DB, false on the way out. Hashes are checked either through a
 * Verification object opened in a temporary folder, or against hashes the server returns.
 * Intermediate files are deleted in finally blocks. PutDatabase also renames the existing backup
 * to a ".altlck" file while it writes and moves it back if the write fails.
 */
using System;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.DataTransfer;
using static Lannoto.Contracts.Data.DataTransfer.DataTransferProperties;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.V6DT.Providers.RemoteDataTransfer.RemoteFileTransfer;

namespace Lannoto.Providers.V6DT.Databases
{
    /// <summary>
    /// Holds no state; each method takes its paths, logger and descriptor as arguments, so calls
    /// share only the files on disk.
    /// </summary>
    internal static class Transfer
    {
        #region GetDatabase

        /// <summary>
        /// Copies backupDb into a temporary file and turns it into workingDb. When verifying, it
        /// checks the temporary copy, removes any existing workingDb, decompresses, then checks the
        /// decompressed result.
        /// </summary>
        public static void GetDatabase(string backupDb, string workingDb, string verificationDbPath, string temporaryFolder, bool skipVerification = false, ILogProvider logger = null)
        {
            // A null logger is replaced with BlankLogProvider, so the Trace calls below need no
            // null checks; every public method here does the same.
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            // The label is the fixed namespace text plus the current method name, and is the first
            // argument of every Trace call in this method.
            string label = logger.GetTypeMethodLabel("Lannoto.Providers.DataTransfer.Databases", MethodBase.GetCurrentMethod().Name);
            logger.Trace(label, "Entered GetDatabase");

            //Steps
            //Copy to working DB intermediate endpoint
            string temporaryDb = workingDb + Guid.NewGuid();
            // The Guid suffix keeps two calls for the same workingDb from sharing an intermediate
            // file; the finally deletes it whether or not the steps succeed.
            try
            {
            logger.Trace(label, "Copying: " + backupDb + " to " + temporaryDb);
            // All later steps, including decompression, read this copy rather than backupDb.
            FileOp.SafeCopy(backupDb, temporaryDb, true, true); logger.Trace(label, "Done.");

            // This branch makes neither VerifyDb call and decompresses the temporary copy straight
            // into workingDb.
            if (skipVerification)
            {
                logger.Trace(label, "Skipping verification...");
                var processor = new ExpressTransferProvider();
                //TREAT20! Back to Standard..
                processor.Copy(temporaryDb, workingDb, true, treatment: TreatmentType.CompFull, "", null);
                logger.Trace(label, "Decompressed to: " + workingDb);
            }
            else
            {
                //Verify target vs source on enterprise memory - retain data on disk because local data is less important than remote
                logger.Trace(label, "Verifying...");
                // Open must run before VerifyDb. The first VerifyDb passes true for the treated
                // temporary copy and the second passes false for the decompressed workingDb,
                // matching the flags UpdateDb gets in PutDatabase.
                using (var processorHash = new Verification(verificationDbPath, logger))
                {
                    processorHash.Open(temporaryFolder);
                    processorHash.VerifyDb(backupDb, temporaryDb, true);
                    //Decompress the intermediate db                    
                    var processor = new ExpressTransferProvider();
                    // Any earlier workingDb is removed before decompression writes the new one.
                    if (FileOp.Exists(workingDb))
                    {
                        logger.Trace(label, "File already exists... deleting: " + workingDb);
                        FileOp.SafeDelete(workingDb);
                    }
                    //TREAT20! Back to Standard..
                    processor.Copy(temporaryDb, workingDb, true, treatment: TreatmentType.CompFull, "", null);
                    logger.Trace(label, "Decompressed to: " + workingDb);
                    //Verify the decompress step
                    processorHash.VerifyDb(backupDb, workingDb, false);
                }
            }
            }
            finally
            {
                // The Exists check is needed because SafeCopy may have thrown before the temporary
                // file was created.
                if (FileOp.Exists(temporaryDb))
                {
                    FileOp.SafeDelete(temporaryDb);
                }
            }
            // Reached only on success; when an exception escapes, no exit trace is written.
            logger.Trace(label, "Exiting GetDatabase");
        }

        #endregion

        #region ArchiveEntry

        /// <summary>
        /// Hands the archive step to Verification.ArchiveEntry.
        /// </summary>
        public static void ArchiveEntry(string existingDb, string archivedDb, string verificationDbPath, string temporaryFolder, ILogProvider logger = null)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            string label = logger.GetTypeMethodLabel("Lannoto.Providers.DataTransfer.Databases", MethodBase.GetCurrentMethod().Name);
            using (var processorHash = new Verification(verificationDbPath, logger))
            {
                processorHash.Open(temporaryFolder);
                processorHash.ArchiveEntry(existingDb, archivedDb);
                // This line is reached only if ArchiveEntry returned normally, so a throwing
                // archive leaves SuccessfulUpdate unset when the Verification is disposed.
                processorHash.SuccessfulUpdate = true;
            }
            logger.Trace(label, "Archived: " + existingDb + " to " + archivedDb);
        }

        #endregion

        /// <summary>
        /// Validates workingDb as SQLite, records its hash, compresses it to tempDb, swaps the
        /// result in for backupDb under a ".altlck" rename, records the treated hash, then deletes
        /// the lock file.
        /// </summary>
        public static void PutDatabase(string workingDb, string backupDb, string verificationDbPath, string temporaryFolder, ILogProvider logger = null, bool debug = false)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            string label = logger.GetTypeMethodLabel("Lannoto.Providers.DataTransfer.Databases", MethodBase.GetCurrentMethod().Name);
            logger.Trace(label, "Entered PutDatabase");

            // lock_flag turns true once backupDb has been renamed. lock_removed turns true only
            // after the whole using block finishes. The finally restores the renamed file when the
            // first is true and the second false.
            bool lock_flag = false;
            bool lock_removed = false;
            // tempDb stays null until a name is made, so the finally can skip cleanup when no
            // temporary file was ever named.
            string tempDb = null;
            try
            {
                #region Verify sqlite DB
                // Runs before anything is written. Any failure is rethrown as
                // ALTERR_VERIFICATION_007 with the original exception as inner exception.
                try
                {
                    var sqliteCheck = new IntegrityChecker(workingDb, logger);
                    sqliteCheck.SqliteVerification();
                }
                catch (Exception x)
                {
                    throw new Exception("ALTERR_VERIFICATION_007", x);
                }
                #endregion

                using (var processorHash = new Verification(verificationDbPath, logger))
                {
                    //Open the normal verification first so that we can check for file corruption
                    logger.Trace(label, "Verifying...");
                    processorHash.Open(temporaryFolder);
                    // The false flag marks the plain working file; the later UpdateDb call passes
                    // true for the treated tempDb.
                    processorHash.UpdateDb(backupDb, workingDb, false);

                    //Compress the working DB to a temporary fast DB
                    tempDb = workingDb + Guid.NewGuid();
                    var processor = new ExpressTransferProvider();
                    logger.Trace(label, "Copying: " + workingDb + " to " + tempDb);
                    //TREAT20! Back to Standard..
                    processor.Copy(workingDb, tempDb, false, treatment: TreatmentType.CompFull, "", null);
                    logger.Trace(label, "Done");
                    // Decompresses tempDb into a second Guid-named file and verifies it against
                    // backupDb's entry, so the compressed output is checked before it replaces the
                    // backup.
                    if (debug)
                    {
                        //TREAT20! This is a BIG hack to verify that decompress during this transfer is working
                        //But we're dealing with encrypted data, I can't give users direct access to the SQLite database,
                        //because they'll be able to decrypt the body of the sets and see some data
                        //So, create a spare DB, decompres our temp DB into it and then verify it
                        logger.Trace(label, "Debug decompress and verification...");
                        string tempDb2 = workingDb + Guid.NewGuid();
                        var processor2 = new ExpressTransferProvider();
                        //TREAT20! Back to Standard..
                        processor2.Copy(tempDb, tempDb2, true, treatment: TreatmentType.CompFull, "", null);
                        processorHash.VerifyDb(backupDb, tempDb2, false);
                    }

                    // The rename happens only when a backup already exists, so lock_flag stays
                    // false on a first put.
                    if (FileOp.Exists(backupDb))
                    {
                        logger.Trace(label, "DIRECT PIPE INTERNAL - Locking file: " + backupDb);
                        //Check the db file does not exist before we do this, it's possible to recover it at this stage!
                        FileOp.SafeMove(backupDb, backupDb + ".altlck", true, true);

                        logger.Trace(label, "DIRECT PIPE INTERNAL - File Locked");
                        lock_flag = true;
                    }

                    logger.Trace(label, "Copying file: " + tempDb + " to " + backupDb);
                    //For FIFO this will remove the lock that we just created and replace the actual file with our updated one
                    FileOp.SafeCopy(tempDb, backupDb, true, true);
                    logger.Trace(label, "Copy complete");

                    logger.Trace(label, "Updating treated checksum");
                    // The treated hash is recorded only after the copy has completed.
                    processorHash.UpdateDb(backupDb, tempDb, true);

                    logger.Trace(label, "Deleting db lock file");
                    // The first failed delete sleeps 5 s, the second 10 s, and so on up to 55 s
                    // after the eleventh. The twelfth failure finds delayUnlock at 11, which is
                    // above 10, and rethrows. That gives twelve attempts and 330 s of waiting.
                    var delayUnlock = 0;
                    while (true)
                    {
                        try
                        {
                            FileOp.SafeDelete(backupDb + ".altlck", true);
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Trace(label, "Cannot delete locked file, waiting...", e);
                            if (delayUnlock++ > 10)
                            {
                                // Rethrowing leaves lock_removed false, so the finally moves the
                                // ".altlck" file back over backupDb, replacing the copy just
                                // written.
                                throw;
                            }
                            Thread.Sleep(5000 * delayUnlock);
                        }
                    }
                    logger.Trace(label, "Deleted");

                    // Set only after the lock file is gone, so an unlock failure disposes the
                    // Verification with SuccessfulUpdate unset.
                    processorHash.SuccessfulUpdate = true;
                }

                // This sits outside the using block, so it is set only after the Verification has
                // also been disposed without throwing.
                lock_removed = true;
            }
            finally
            {
                if (lock_flag && !lock_removed)
                {
                    logger.Trace(label, "DIRECT PIPE INTERNAL - Unlocking file after failure");
                    // Errors while restoring are only traced, so the exception that started the
                    // unwind is the one the caller sees.
                    try
                    {
                        FileOp.SafeMove(backupDb + ".altlck", backupDb, true, true);
                    }
                    catch (Exception moveIssue)
                    {
                        logger.Trace(label, "Additional exception when moving " + backupDb, moveIssue);
                    }
                }
                // Temporary-file cleanup swallows its own errors for the same reason.
                try
                {
                    if (tempDb != null && FileOp.Exists(tempDb))
                    {
                        FileOp.SafeDelete(tempDb);
                    }
                }
                catch (Exception deleteIssue)
                {
                    logger.Trace(label, "Additional exception when deleting " + tempDb, deleteIssue);
                }
                // Written in the finally, so unlike GetDatabase the exit trace appears on failure
                // too.
                logger.Trace(label, "Exiting PutDatabase");
            }
        }

        #region GetOffsiteDatabase / PutOffsiteDatabase

        /// <summary>
        /// Asks the server for the database file, which returns two hashes and a transfer token. It
        /// then downloads the file to an intermediate path, checks it, decompresses it into
        /// workingDb and checks workingDb.
        /// </summary>
        public static void GetOffsiteDatabase(ILogProvider logger, string remotePath, string workingDb, ProcessDescriptor processDescriptor, bool skipVerification = false, string dbPathToCheck = "", bool restoreMode = false)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            string label = logger.GetTypeMethodLabel("Lannoto.Providers.DataTransfer.Databases", MethodBase.GetCurrentMethod().Name);
            logger.Trace(label, "Entered GetOffsiteDatabase");


            WcfOptions options = processDescriptor.WcfOptions;

            // An empty dbPathToCheck falls back to remotePath, so the trace below is skipped only
            // when both are empty.
            if (string.IsNullOrEmpty(dbPathToCheck))
            {
                dbPathToCheck = remotePath;
            }

            logger.Trace(label, "Remote path = " + remotePath);
            if (!string.IsNullOrEmpty(dbPathToCheck))
            {
                logger.Trace(label, "DB path to check = " + dbPathToCheck);
            }

            string hashPlaintext, hashTreated;
            string token;
            // The token from this call is passed to DownloadFile. hashTreated and hashPlaintext
            // are used only if verification is on.
            var response = processDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.GetDatabaseFile(options.WanConnectionDetails, options.SessionId, options.VmId, options.FileId, dbPathToCheck, restoreMode, out hashTreated, out hashPlaintext, out token);
            logger.Trace(label, "Wan backup op proxy - got database file");

            if (response.ReturnResult != RemoteReturnResult.Success)
            {
                // The result and the return code follow the error code, separated by "|^|".
                throw new Exception("ALTERR_DATATRANSFER_011|^|" + response.ReturnResult + "|^|" + response.ReturnCode);
            }

            // 3. Transfer the file from the server to a temp folder
            string intermediateLocalLocation = workingDb + Guid.NewGuid();
            try
            {
            logger.Trace(label, "Downloading to: " + intermediateLocalLocation);
            // Download progress is logged through processDescriptor.LogProvider, not through
            // logger.
            RemoteFileTransferClient.DownloadFile(options.WanConnectionDetails.ServerAddress, options.ServerBackupLocation.FileTransferControlPort, "WanFileTransferControlV5",
                options.ServerBackupLocation.FileTransferDataPort, "WanFileTransferDataV5",
                remotePath, intermediateLocalLocation, token, processDescriptor.LogProvider);

            #region Verification
            if (!skipVerification)
            {
                logger.Trace(label, "Verifying...");
                // The downloaded, still compressed file is compared with the value returned in
                // hashPlaintext. If that value is "RESET", the check is skipped.
                if (Verification.GetHashForFile(intermediateLocalLocation) != hashPlaintext && hashPlaintext != "RESET")
                {
                    // LogProvider is checked for null here because only logger got a
                    // BlankLogProvider fallback.
                    if (processDescriptor.LogProvider != null)
                    {
                        processDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, "HASH MISMATCH on " + dbPathToCheck + " (" + intermediateLocalLocation + ") : Current file hash = " + Verification.GetHashForFile(intermediateLocalLocation) + ", hash from DB = " + hashPlaintext);
                    }
                    throw new Exception("ALTERR_VERIFICATION_005|^|" + remotePath);
                }
            }
            #endregion

            logger.Trace(label, "Decompressing to " + workingDb);
            var processor = new ExpressTransferProvider();
            //TREAT20! Back to Standard..
            processor.Copy(intermediateLocalLocation, workingDb, true, treatment: TreatmentType.CompFull, "", null);
            logger.Trace(label, "Done.");

            #region Verification
            if (!skipVerification)
            {
                logger.Trace(label, "Verifying...");
                // The decompressed workingDb is compared with the value returned in hashTreated,
                // and "RESET" again disables the check.
                if (Verification.GetHashForFile(workingDb) != hashTreated && hashTreated != "RESET")
                {
                    if (processDescriptor.LogProvider != null)
                    {
                        processDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, "HASH MISMATCH on " + dbPathToCheck + " (" + workingDb + ") : Current file hash = " + Verification.GetHashForFile(workingDb) + ", hash from DB = " + hashTreated);
                    }
                    throw new Exception("ALTERR_VERIFICATION_006|^|" + remotePath);
                }
            }
            #endregion

            }
            finally
            {
                // Deletes the downloaded file whether or not decompression or either hash check
                // failed.
                if (FileOp.Exists(intermediateLocalLocation))
                {
                    FileOp.SafeDelete(intermediateLocalLocation);
                }
            }

            logger.Trace(label, "Exiting GetOffsiteDatabase");
        }

        /// <summary>
        /// Hashes workingDb, compresses it to a temporary file when compress is true, and opens a
        /// send with the server to get a token. It then uploads the file and reports both hashes
        /// through SendDatabaseFileCompleted.
        /// </summary>
        public static void PutOffsiteDatabase(ILogProvider logger, string remotePath, string workingDb, bool skipVerification, bool compress, ProcessDescriptor processDescriptor)
        {
            if (logger == null)
            {
                logger = new BlankLogProvider();
            }

            string label = logger.GetTypeMethodLabel("Lannoto.Providers.DataTransfer.Databases", MethodBase.GetCurrentMethod().Name);
            logger.Trace(label, "Entered PutOffsiteDatabase");

            // tempDb starts as an empty string rather than null, which is why the finally tests
            // IsNullOrEmpty.
            string tempDb = "";
            string token;
            string hashTreated = "";

            WcfOptions options = processDescriptor.WcfOptions;
            // With skipVerification both hashes are sent as empty strings; without compress,
            // hashTreated also stays empty.
            string hashPlaintext = skipVerification ? "" : Verification.GetHashForFile(workingDb);
            logger.Trace(label, "Calculated plaintext hash for: " + remotePath + " (" + workingDb + ") as " + hashPlaintext);

            try
            {
            if (compress)
            {
                tempDb = workingDb + Guid.NewGuid();
                logger.Trace(label, "Compressing to: " + tempDb);
                var processor = new ExpressTransferProvider();
                //TREAT20! Hah! A real use of Compress
                processor.Copy(workingDb, tempDb, false, treatment: TreatmentType.CompFull, "", null);
                logger.Trace(label, "Done.");
                hashTreated = skipVerification ? "" : Verification.GetHashForFile(tempDb);
                logger.Trace(label, "Calculated treated hash for: " + remotePath + " (" + tempDb + ") as " + hashTreated);
            }

            // The send is opened only after compression succeeds, so a failing Copy never starts a
            // server-side transfer.
            var response = processDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.SendDatabaseFile(options.WanConnectionDetails, options.SessionId, options.VmId, options.FileId, remotePath, out token);
            if (response.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_DATATRANSFER_012|^|" + response.ReturnResult + "|^|" + response.ReturnCode);
            }

            logger.Trace(label, "Transferring file to remote path " + remotePath);
            // Uploads the compressed file when compress is true, otherwise workingDb itself.
            RemoteFileTransferClient.TransferFile(options.WanConnectionDetails.ServerAddress, options.ServerBackupLocation.FileTransferControlPort, "WanFileTransferControlV5",
                options.ServerBackupLocation.FileTransferDataPort, "WanFileTransferDataV5",
                compress ? tempDb : workingDb, remotePath, token, processDescriptor.LogProvider);

            logger.Trace(label, "Done. sending Db File completed...");
            // The hashes are sent only after the upload has finished, and a non-success reply
            // becomes ALTERR_DATATRANSFER_013.
            response = processDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.SendDatabaseFileCompleted(options.WanConnectionDetails, options.SessionId, options.VmId, options.FileId, remotePath, hashPlaintext, hashTreated);
            if (response.ReturnResult != RemoteReturnResult.Success)
            {
                throw new Exception("ALTERR_DATATRANSFER_013|^|" + response.ReturnResult + "|^|" + response.ReturnCode);
            }

            }
            finally
            {
                // Runs whether the upload succeeded or not, and removes the compressed temporary
                // file if one was made.
                if (!string.IsNullOrEmpty(tempDb) && FileOp.Exists(tempDb))
                {
                    FileOp.SafeDelete(tempDb);
                }
            }

            logger.Trace(label, "Exiting PutOffsiteDatabase");
        }
        #endregion
    }
}
