namespace Lannoto.Providers.V6DT.ProcessLogic
{
    #region Usings

    using System;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using Lannoto.Base.Errors;
    using Lannoto.Base.IO;
    using Lannoto.Contracts.BackupServer.Data.Protocol;
    using Lannoto.Contracts.Data.Common;
    using Lannoto.Contracts.Data.DataTransfer;
    using static Lannoto.Contracts.Data.DataTransfer.DataTransferProperties;
    using Lannoto.Contracts.Data.Licensing;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.V6DT.Databases;
    using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
    using FileNames = Lannoto.Contracts.Data.DataTransfer.DataTransferProperties.FileNames;
    using FileSizes = Lannoto.Contracts.Data.DataTransfer.DataTransferProperties.FileSizes;

    #endregion

    /// <summary>
    /// Abstract base whose derived classes implement RunProcess and call the protected helpers
    /// below in whatever order their process needs. Apart from the two transfer descriptors the
    /// helpers keep no state of their own, so each call reads the current contents of
    /// ProcessDescriptor. ServerDataTransferDescriptor is written by ExchangeDescriptors through an
    /// out argument. ClientDataTransferDescriptor is set from outside through its public property
    /// and must be set before MergeDescriptorsServerSide runs.
    /// </summary>
    internal abstract class BaseProcessLogic
    {
        #region Fields

        /// <summary>
        ///     Create reference to descriptor
        /// </summary>
        protected readonly ProcessDescriptor ProcessDescriptor;

        /// <summary>
        ///     The progress object.
        /// </summary>
        protected DataTransferProgress ProgressObject;

        /// <summary>
        ///     The run pipe.
        /// </summary>
        protected readonly Action<int> RunPipe;

        /// <summary>
        ///     The server data transfer descriptor.
        /// </summary>
        protected ServerDataTransferDescriptor ServerDataTransferDescriptor;

        /// <summary>
        ///     The client data transfer descriptor.
        /// </summary>
        private ClientDataTransferDescriptor clientDataTransferDescriptor;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     The initializes a new instance of the <see cref="BaseProcessLogic" /> class.
        /// </summary>
        /// <param name="processDescriptor">
        ///     The process descriptor.
        /// </param>
        /// <param name="progressObject">
        ///     The progress object.
        /// </param>
        /// <param name="runPipe">
        ///     The run pipe.
        /// </param>
        protected BaseProcessLogic(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
        {
            // The constructor checks none of its arguments. The helpers dereference
            // ProcessDescriptor and its sections without checks, so a usable descriptor is a
            // precondition for every method except ProcessTrace's null LogProvider case.
            // ProcessDescriptor and RunPipe are readonly and fixed here, while ProgressObject is
            // not readonly and may be replaced later by a derived class.
            this.ProcessDescriptor = processDescriptor;
            this.ProgressObject = progressObject;
            this.RunPipe = runPipe;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the client data transfer descriptor.
        /// </summary>
        public ClientDataTransferDescriptor ClientDataTransferDescriptor { get { return this.clientDataTransferDescriptor; } set { this.clientDataTransferDescriptor = value; } }

        #endregion

        /// <summary>
        /// The Run process method.
        /// </summary>
        public abstract void RunProcess();

        #region Methods

        /// <summary>
        /// The process trace.
        /// </summary>
        /// <param name="methodName">
        /// The method name.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        protected void ProcessTrace(string methodName, string message, Exception e = null)
        {
            // Tracing is optional: with no LogProvider every call does nothing, so callers can
            // trace freely without checking first. The label comes from GetTypeMethodLabel and
            // combines the runtime type name from GetType(), which names the derived class rather
            // than BaseProcessLogic, with the method name the caller supplies.
            if (this.ProcessDescriptor.LogProvider != null)
            {
                var methodTypeName = this.ProcessDescriptor.LogProvider.GetTypeMethodLabel(this.GetType().ToString(), methodName);
                // Picks the Trace overload with or without an exception, so a null e is never
                // passed to the three-argument form.
                if (e == null)
                {
                    this.ProcessDescriptor.LogProvider.Trace(methodTypeName, message);
                }
                else
                {
                    this.ProcessDescriptor.LogProvider.Trace(methodTypeName, message, e);
                }
            }
        }

        /// <summary>
        ///     The check free space primary.
        /// </summary>
        protected void CheckFreeSpacePrimary()
        {
            // The start is traced before any early return, so the log records that the check was
            // reached even when it is then skipped by one of the conditions below.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            ProcessTrace(currentMethod, "Checking free space on primary");
            // Without a BackupProvider there is nothing to call CheckFreeSpace on, so the method
            // ends quietly; an OverrideFreeSpace setting in Details ends it the same way.
            if (this.ProcessDescriptor.BackupProvider == null)
            {
                return;
            }

            if (this.ProcessDescriptor.Details.OverrideFreeSpace)
            {
                return;
            }

            long freeSpaceNeeded = 0;

            // Restore, Verification and Flr runs return before any size is estimated. Only runs
            // that pass all of these returns reach the estimate and the call to CheckFreeSpace at
            // the end.
            if (this.ProcessDescriptor.Options.Restore || this.ProcessDescriptor.Options.Verification || this.ProcessDescriptor.Options.Flr)
            {
                return;
            }

            // Offsite runs on the client side return here. Offsite runs on the server side
            // continue, skip the client-only estimate below and so are checked against the fixed
            // buffer alone.
            if (this.ProcessDescriptor.Options.Offsite && !this.ProcessDescriptor.WcfOptions.ServerSide)
            {
                return;
            }

            // Only the client side estimates how much data will be written; when ServerSide is set
            // the estimate stays at zero and only the fixed buffer is required. A null WcfOptions
            // counts as client side in this test.
            if (this.ProcessDescriptor.WcfOptions == null || !this.ProcessDescriptor.WcfOptions.ServerSide)
            {
                // Full backups estimate either from the whole source or, when QcdaSupported is
                // set, from the areas recorded in the CBT database; non-full runs take the size of
                // the scanned CBT changes instead.
                if (this.ProcessDescriptor.Options.FullBackup)
                {
                    if (!this.ProcessDescriptor.Options.QcdaSupported)
                    {
                        // Without Qcda support the whole common source file size is taken as the
                        // amount that will be written.
                        ProcessTrace(currentMethod, "Calculating space required based on source size");
                        freeSpaceNeeded += this.ProcessDescriptor.FileSizes.Source.CommonSourceFileSize;
                    }
                    else if (FileOp.Exists(this.ProcessDescriptor.CbtDatabase))
                    {
                        ProcessTrace(currentMethod, "Calculating space required based on CBT active areas");
                        // The total is the sum of OrigLength over every entry LoopDelta yields;
                        // entries of 4,194,304 and 6,291,456 bytes give 10,485,760. The using
                        // block disposes the Delta object before the total is traced and added.
                        long queryResult = 0;
                        using (var delta = new Delta(this.ProcessDescriptor.CbtDatabase, this.ProcessDescriptor.LogProvider))
                        {
                            delta.Open(true);
                            foreach (DeltaEntry entry in delta.LoopDelta())
                            {
                                queryResult += entry.OrigLength;
                            }
                        }

                        ProcessTrace(currentMethod, "Adding size: " + queryResult);
                        freeSpaceNeeded += queryResult;
                    }
                    else
                    {
                        // When QcdaSupported is set but the CBT database file is absent, nothing
                        // is added for the full backup and only the buffer below is checked.
                        ProcessTrace(currentMethod, "Cannot calculate space required");
                    }
                }
                else
                {
                    // Non-full runs add ScanCbtChangesPlaintext from the source sizes, which is
                    // the plaintext figure even when the primary treatment is not plaintext; the
                    // halving below then applies to it.
                    freeSpaceNeeded += this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext;
                }

                // The halving uses integer division and runs after both branches above, so it
                // applies to the source-size, CBT-area and change-size estimates alike but never
                // to the fixed buffer added afterwards.
                if (!Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment))
                {
                    // if compressing then divide by 2 for buffer
                    freeSpaceNeeded /= 2;
                }
            }

            // Add 1 GB buffer
            freeSpaceNeeded += 1024 * 1024 * 1024;
            // Worked example for a client-side full backup without Qcda support and a
            // non-plaintext primary treatment: a 10,000,000,000-byte source halves to
            // 5,000,000,000, and the 1,073,741,824-byte buffer raises the requirement to
            // 6,073,741,824 bytes. A server-side run needs just 1,073,741,824.
            ProcessTrace(currentMethod, "Space required = " + freeSpaceNeeded);
            // The comparison against available space, and any failure, are left to the backup
            // provider; this method returns nothing, so a shortfall can only surface through
            // CheckFreeSpace itself.
            this.ProcessDescriptor.BackupProvider.CheckFreeSpace(freeSpaceNeeded, null);
        }

        /// <summary>
        ///     The archive paging file.
        /// </summary>
        protected void ArchivePagingFile()
        {
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            ProcessTrace(currentMethod, "Archiving paging file");

            string pagingDbFile;
            string pagingDbPreviousFile;
            string destinationBackupFilePrefix;

            // Server-side runs archive the offsite helper paging database under the offsite main
            // prefix without timestamp; otherwise the primary helper paging database and the
            // primary prefix are used. A null WcfOptions counts as client side.
            if (this.ProcessDescriptor.WcfOptions != null && this.ProcessDescriptor.WcfOptions.ServerSide)
            {
                pagingDbFile = this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDb;
                pagingDbPreviousFile = this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDbPrevious;
                destinationBackupFilePrefix = this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteNoTs;
            }
            else
            {
                pagingDbFile = this.ProcessDescriptor.FileNames.Primary.Helper.PagingDb;
                pagingDbPreviousFile = this.ProcessDescriptor.FileNames.Primary.Helper.PagingDbPrevious;
                destinationBackupFilePrefix = this.ProcessDescriptor.FileNames.Primary.Main.PrimaryNoTs;
            }

            // Move existing paging file to backup folder
            // Determine name for existing paging file
            if (string.IsNullOrEmpty(pagingDbPreviousFile))
            {
                // With no explicit previous name, one is derived from the newest delta data file
                // under the destination prefix: the paging-file form of the prefix plus the
                // standard extension for that file's timestamp, so the archived paging file
                // carries the same timestamp as the latest delta.
                DateTime latestTimestampDateTime;
                string latestTimestampString;
                this.ProcessDescriptor.TimestampProvider.GetLatestTimestamp(destinationBackupFilePrefix, BackupFileTypes.Delta_DataFile(string.Empty), out latestTimestampDateTime, out latestTimestampString);
                ProcessTrace(currentMethod, "Latest time stamp = " + latestTimestampDateTime);
                // MinValue means the timestamp provider found no delta data file under that
                // prefix. The method then returns without moving or archiving anything, leaving
                // the current paging database where it is.
                if (latestTimestampDateTime == DateTime.MinValue)
                {
                    return;
                }
                pagingDbPreviousFile = BackupFileTypes.PagingFile(destinationBackupFilePrefix) + BackupFileTypes.StandardExtension(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(latestTimestampDateTime));
                ProcessTrace(currentMethod, "Previous paging file = " + pagingDbPreviousFile);
            }

            // The live paging database is moved to the previous name first, and only after the
            // move does Transfer.ArchiveEntry receive both paths together with the verification
            // database and temporary folder.
            FileOp.SafeMove(pagingDbFile, pagingDbPreviousFile, false, true);
            ProcessTrace(currentMethod, "File moved.");

            Lannoto.Providers.V6DT.Databases.Transfer.ArchiveEntry(
                pagingDbFile,
                pagingDbPreviousFile,
                this.ProcessDescriptor.VerificationDatabase,
                this.ProcessDescriptor.TemporaryFolder,
                this.ProcessDescriptor.LogProvider);
        }

        /// <summary>
        ///     Put signature database back to the staging folder and onto the primary path
        /// </summary>
        protected void PutSignatureDbPrimary(bool updatedSeedCopy = false)
        {
            // updatedSeedCopy chooses which local copy is published to the primary helper
            // SignatureDb path: the seed copy that GetSignatureDb fills when true, otherwise
            // SignatureDbNew. DebugVerification from Details is passed through to PutDatabase.
            Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                updatedSeedCopy ? this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed : this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew,
                this.ProcessDescriptor.FileNames.Primary.Helper.SignatureDb,
                this.ProcessDescriptor.VerificationDatabase,
                this.ProcessDescriptor.TemporaryFolder,
                this.ProcessDescriptor.LogProvider,
                this.ProcessDescriptor.Details.DebugVerification);
        }

        /// <summary>
        ///     Get signature database from primary location
        /// </summary>
        /// <param name="serverSide">
        ///     The is server.
        /// </param>
        /// <param name="dumpVerification">
        ///     The dump Verification.
        /// </param>
        protected void GetSignatureDb(bool serverSide = false, bool dumpVerification = false)
        {
            // Server side, the offsite helper signature database is copied into the
            // dump-verification seed file or the restore-db seed file depending on
            // dumpVerification. Client side, it is copied from the primary helper path into the
            // source temporary folder's SignatureDbSeed, the file PutSignatureDbPrimary(true)
            // later publishes.
            if (serverSide)
            {
                if (dumpVerification)
                {
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForDumpVerification,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
                else
                {
                    // Restore db is treated the same as a signature db
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
            }
            else
            {
                // dumpVerification has no effect on the client side; only the serverSide branch
                // looks at it.
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                    this.ProcessDescriptor.FileNames.Primary.Helper.SignatureDb,
                    this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    false,
                    this.ProcessDescriptor.LogProvider);
            }
        }

        /// <summary>
        ///     Put paging database back to the staging folder and onto the primary path
        /// </summary>
        protected void PutPagingDb(bool serverSide = false)
        {
            // Each branch writes back from the same temporary PagingDb that the matching
            // GetPagingDb branch filled, always to the helper path, even when GetPagingDb had
            // fetched an archived copy instead of the helper one.
            if (serverSide)
            {
                Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb,
                    this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.Details.DebugVerification);
            }
            else
            {
                Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                    this.ProcessDescriptor.FileNames.Source.TempFolder.PagingDb,
                    this.ProcessDescriptor.FileNames.Primary.Helper.PagingDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.Details.DebugVerification);
            }
        }

        /// <summary>
        /// Get paging database depending on parameters
        /// </summary>
        /// <param name="attemptArchivedDbFirst">
        /// The attempt archived db first.
        /// </param>
        /// <param name="serverSide">
        /// The server side.
        /// </param>
        protected void GetPagingDb(bool attemptArchivedDbFirst = false, bool serverSide = false)
        {
            string archivedFile;
            if (serverSide)
            {
                // The archived candidate is named the way ArchivePagingFile names an archived
                // paging file: the paging-file form of the backup file plus the standard extension
                // for RestoreLatestTimestamp. Without that timestamp the candidate stays empty and
                // the helper paging database is used.
                archivedFile = string.Empty;
                if (this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.HasValue)
                {
                    archivedFile = BackupFileTypes.PagingFile(this.ProcessDescriptor.Files.OffsiteBackupFile)
                                              + BackupFileTypes.StandardExtension(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.Value));
                }

                // For dump verification, the paging DB is older than the restore time so must use the one with the correct time stamp
                if (attemptArchivedDbFirst && !string.IsNullOrEmpty(archivedFile) && FileOp.Exists(archivedFile))
                {
                    // The archived copy is used only when the caller asked for it, a timestamp
                    // produced a name and that file exists; if any of the three fails, the current
                    // helper paging database is fetched instead. The temporary destination is the
                    // same either way.
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        archivedFile,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
                else
                {
                    // This fallback also covers a missing archived file, so asking for the
                    // archived copy never fails just because the timestamped file is absent.
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDb,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
            }
            else
            {
                // The client side repeats the server logic with the primary backup file as the
                // name base, the primary helper paging database as the fallback and the source
                // temporary folder as the destination.
                archivedFile = string.Empty;
                if (this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.HasValue)
                {
                    archivedFile = BackupFileTypes.PagingFile(this.ProcessDescriptor.Files.PrimaryBackupFile) 
                                       + BackupFileTypes.StandardExtension(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp.Value));
                }

                // For dump verification, the paging DB is older than the restore time so must use the one with the correct time stamp
                if (attemptArchivedDbFirst && !string.IsNullOrEmpty(archivedFile) && FileOp.Exists(archivedFile))
                {
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        archivedFile,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.PagingDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
                else
                {
                    Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Primary.Helper.PagingDb,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.PagingDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
                }
            }
        }

        /// <summary>
        /// Get the restore or express DB
        /// </summary>
        protected void GetRestoreOrExpressDb(string versionTime, bool serverSide = false)
        {
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            ProcessTrace(currentMethod, "Getting Restore Db");
            // Offsite paths are used when serverSide is set and primary/source paths otherwise.
            // destFile is the same temporary RestoreDb path that GetRestoreDb fills, so callers
            // find the result in one place whichever database ends up being fetched.
            var expressFile = serverSide ? this.ProcessDescriptor.FileNames.Offsite.Helper.DtRestoreExpress : this.ProcessDescriptor.FileNames.Primary.Helper.DtRestoreExpress;
            var destFile    = serverSide ? this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb : this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;

            ProcessTrace(currentMethod, "Express File = " + expressFile);
            ProcessTrace(currentMethod, "Destination File = " + destFile);

            // If the express DB does not hold the requested timestamp, fall back to the full restore db
            if (FileOp.Exists(expressFile))
            {
                ProcessTrace(currentMethod, "Express file exists!");
                // The express copy is fetched to destFile and then tested: GetRestoreFile for
                // versionTime either succeeds, and the method returns with the express copy as the
                // working restore database, or throws, which is traced and leads to the full
                // database.
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        expressFile,
                        destFile,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);

                // The using block disposes the Restore object both on the early return and after
                // the caught exception, so destFile is closed before the fallback below deletes
                // it.
                using (var restore = new Restore(destFile, this.ProcessDescriptor.TimestampProvider, this.ProcessDescriptor.LogProvider))
                {
                    restore.Open(true);
                    try
                    {
                        restore.GetRestoreFile(versionTime);
                        return;
                    }
                    catch (Exception e)
                    {
                        ProcessTrace(currentMethod, "Cannot find timestamp in express restore file... falling back to full DtRrestore file.", e);
                    }
                }
            }

            ProcessTrace(currentMethod, "Getting full file (server side = " + serverSide + ")");
            // Any file at destFile, including an express copy that lacked the timestamp, is
            // removed before the full database is fetched to the same path. When no express file
            // exists the method comes straight here.
            FileOp.SafeDelete(destFile, true);

            if (serverSide)
            {
                // The full restore database is fetched from the helper path of the chosen side,
                // exactly as GetRestoreDb does.
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
            }
            else
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
            }

            ProcessTrace(currentMethod, "Done");
        }

        /// <summary>
        /// Get restore database depending on parameters
        /// </summary>
        /// <param name="serverSide">
        /// The server side.
        /// </param>
        protected void GetRestoreDb(bool serverSide = false)
        {
            // Fetches the full restore database without trying the express subset, into the same
            // temporary path that GetRestoreOrExpressDb uses.
            if (serverSide)
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb,
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
            }
            else
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                        this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        false,
                        this.ProcessDescriptor.LogProvider);
            }
        }

        /// <summary>
        /// Put restore db back to the staging folder and onto the primary path
        /// </summary>
        protected void PutRestoreDb(bool serverSide = false)
        {
            // The published express database is removed before anything else, so the helper folder
            // never keeps an express subset older than the restore database written below;
            // GetRestoreOrExpressDb reads an express file first whenever one exists.
            DeleteDtRestoreExpress(serverSide);

            // The subset is built from the temporary restore database before it is written back. A
            // false result, from no timestamps or from an exception, means no express file is
            // published, and the next GetRestoreOrExpressDb goes straight to the full database.
            var success = DtRestoreExpressGenerate(serverSide);

            if (serverSide)
            {
                Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb,
                    this.ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.Details.DebugVerification);

                // The express file was deleted at the start, so finding it here means it is still
                // or again present; the method throws an exception carrying an error code and does
                // not publish the new subset over it.
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Offsite.Helper.DtRestoreExpress))
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_675");
                }

                // The express subset is published only after the full restore database has been
                // written, so an express file does not reach the helper path before the full
                // database it was built from.
                if (success)
                {
                    Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                        this.ProcessDescriptor.FileNames.Offsite.TempFolder.DtRestoreExpress,
                        this.ProcessDescriptor.FileNames.Offsite.Helper.DtRestoreExpress,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        this.ProcessDescriptor.LogProvider,
                        this.ProcessDescriptor.Details.DebugVerification);
                }
            }
            else
            {
                // The client side follows the same order with the source temporary folder and the
                // primary helper paths, and uses its own error code.
                Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                    this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb,
                    this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.Details.DebugVerification);

                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.DtRestoreExpress))
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_676");
                }

                if (success)
                {
                    Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                        this.ProcessDescriptor.FileNames.Source.TempFolder.DtRestoreExpress,
                        this.ProcessDescriptor.FileNames.Primary.Helper.DtRestoreExpress,
                        this.ProcessDescriptor.VerificationDatabase,
                        this.ProcessDescriptor.TemporaryFolder,
                        this.ProcessDescriptor.LogProvider,
                        this.ProcessDescriptor.Details.DebugVerification);
                }
            }
        }

        /// <summary>
        /// Put signature database back to offsite location
        /// </summary>
        protected void PutSignatureDbOffsite(bool updatedOffsiteCopy = false)
        {
            // updatedOffsiteCopy chooses SignatureDbSeedOffsiteCopy, the file
            // GetSignatureDbOffsite fills, instead of the primary seed copy SignatureDbSeed. The
            // destination is always the offsite helper SignatureDb, with the offsite path passed
            // before the local one.
            Lannoto.Providers.V6DT.Databases.Transfer.PutOffsiteDatabase(
                this.ProcessDescriptor.LogProvider,
                this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                updatedOffsiteCopy ? this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy : this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                false,
                true,
                this.ProcessDescriptor);
        }

        /// <summary>
        /// Get signature Db - optionally from rolled back folder and optionally skip verification
        /// </summary>
        protected void GetSignatureDbOffsite(bool fromRollbackFolder = false, bool skipVerification = false)
        {
            // With fromRollbackFolder the source is the rollback folder's signature database and
            // the helper path is passed as an extra argument; otherwise the helper path is the
            // source and the extra argument is empty. The copy always lands in
            // SignatureDbSeedOffsiteCopy, and skipVerification is passed through.
            Lannoto.Providers.V6DT.Databases.Transfer.GetOffsiteDatabase(
                this.ProcessDescriptor.LogProvider,
                fromRollbackFolder ? this.ProcessDescriptor.FileNames.Offsite.RollbackFolder.SignatureDb : this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeedOffsiteCopy,
                this.ProcessDescriptor,
                skipVerification,
                fromRollbackFolder ? this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb : string.Empty,
                false);
        }

        /// <summary>
        /// Put delta db back to offsite location
        /// </summary>
        protected void PutDeltaDbOffsite()
        {
            // Publishes the plaintext delta database from the source temporary folder to the
            // offsite temporary folder. The two boolean flags are the reverse of those used for
            // the signature and extents puts.
            Lannoto.Providers.V6DT.Databases.Transfer.PutOffsiteDatabase(
                this.ProcessDescriptor.LogProvider,
                this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlain,
                this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain,
                true,
                false,
                this.ProcessDescriptor);
        }

        /// <summary>
        /// Build Client side descriptor object
        /// </summary>
        /// <returns>
        /// The built descriptor.
        /// </returns>
        public ClientDataTransferDescriptor BuildClientDescriptorObject()
        {
            // Copies everything the server needs from this process into new objects, member by
            // member: details, options, primary file names and sizes, source file names and sizes,
            // timestamps and treatments. Of the offsite sizes only DumpChangesPlaintext is sent,
            // the one value MergeDescriptorsServerSide takes from that section. Members not
            // assigned here keep their type's defaults in the descriptor ExchangeDescriptors
            // sends, and later changes to ProcessDescriptor are not reflected in it.
            return
                new ClientDataTransferDescriptor
                    {
                        Details =
                            new Details
                                {
                                    Throttle = this.ProcessDescriptor.Details.Throttle,
                                    Splitcount = this.ProcessDescriptor.Details.Splitcount,
                                    OverrideFreeSpace = this.ProcessDescriptor.Details.OverrideFreeSpace,
                                    ProgressDebugLogging = this.ProcessDescriptor.Details.ProgressDebugLogging,
                                    TransferDebugLogging = this.ProcessDescriptor.Details.TransferDebugLogging,
                                    DebugVerification = this.ProcessDescriptor.Details.DebugVerification,
                                    SourceIsCsv = this.ProcessDescriptor.Details.SourceIsCsv,
                                    DatastoreFreeSpace = this.ProcessDescriptor.Details.DatastoreFreeSpace
                                },
                        Options =
                            new Options
                                {
                                    Restore = this.ProcessDescriptor.Options.Restore,
                                    Verification = this.ProcessDescriptor.Options.Verification,
                                    Offsite = this.ProcessDescriptor.Options.Offsite,
                                    ReverseDelta = this.ProcessDescriptor.Options.ReverseDelta,
                                    FullBackup = this.ProcessDescriptor.Options.FullBackup,
                                    FirstBackup = this.ProcessDescriptor.Options.FirstBackup,
                                    IncrementalCbt = this.ProcessDescriptor.Options.IncrementalCbt,
                                    QcdaSupported = this.ProcessDescriptor.Options.QcdaSupported,
                                    Flr = this.ProcessDescriptor.Options.Flr,
                                    SandboxVerification = this.ProcessDescriptor.Options.SandboxVerification
                                },
                        PrimaryFiles =
                            new FileNames.PrimaryFiles
                                {
                                    Main =
                                        new FileNames.PrimaryFiles.MainFiles
                                            {
                                                PrimaryNew =
                                                    this.ProcessDescriptor.FileNames.Primary.Main.PrimaryNew,
                                                PrimaryNoTs =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        PrimaryNoTs,
                                                PrimaryTs =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        PrimaryTs,
                                                PrimaryInter =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        PrimaryInter,
                                                PrimaryUpdating =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        PrimaryUpdating,
                                                PrimaryRolledBack =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        PrimaryRolledBack,
                                                DeltaFile =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Main.
                                                        DeltaFile
                                            },
                                    Helper =
                                        new FileNames.PrimaryFiles.HelperFiles
                                            {
                                                SignatureDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        SignatureDb,
                                                PagingDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        PagingDb,
                                                PagingDbPrevious =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        PagingDbPrevious,
                                                RestoreDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        RestoreDb,
                                                ExtentsDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        ExtentsDb,
                                                ExtentsDbPrevious =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        ExtentsDbPrevious,
                                                DtRestoreExpress =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        Helper.
                                                        DtRestoreExpress
                                            },
                                    RollbackFolder =
                                        new FileNames.PrimaryFiles.RollbackFolderFiles
                                            {
                                                DeltaDbCombined =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        RollbackFolder.
                                                        DeltaDbCombined,
                                                SignatureDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Primary.
                                                        RollbackFolder.
                                                        SignatureDb
                                            }
                                },
                        PrimarySizes =
                            new FileSizes.PrimaryFiles
                                {
                                    LatestSizeExistingPlaintext =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        LatestSizeExistingPlaintext,
                                    LatestSizeExistingTreated =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        LatestSizeExistingTreated,
                                    DeltaFileSizePlaintext =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        DeltaFileSizePlaintext,
                                    DeltaFileSizeTreated =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        DeltaFileSizeTreated,
                                    LatestSizeUpdatedPlaintext =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        LatestSizeUpdatedPlaintext,
                                    LatestSizeUpdatedTreated =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        LatestSizeUpdatedTreated,
                                    RestoreVersionSizePlainText =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Primary.
                                        RestoreVersionSizePlainText
                                },
                        OffsiteSizes =
                            new FileSizes.OffsiteFiles
                                {
                                    DumpChangesPlaintext =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Offsite.
                                        DumpChangesPlaintext
                                },
                        SourceFiles =
                            new FileNames.SourceFiles
                                {
                                    Main =
                                        new FileNames.SourceFiles.MainFiles
                                            {
                                                OriginalVmFilePath =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        Main.
                                                        OriginalVmFilePath,
                                                VssFilePath =
                                                    this.ProcessDescriptor.FileNames.
                                                    Source.
                                                    Main.
                                                    VssFilePath
                                            },
                                    TempFolder =
                                        new FileNames.SourceFiles.TempFolderFiles
                                            {
                                                SignatureDbNew =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        SignatureDbNew,
                                                SignatureDbSeed =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        SignatureDbSeed,
                                                SignatureDbVerification =
                                                    this.ProcessDescriptor.FileNames.
                                                    Source.
                                                    TempFolder.
                                                    SignatureDbVerification,
                                                SignatureDbSeedOffsiteCopy =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        SignatureDbSeedOffsiteCopy,
                                                PagingDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        PagingDb,
                                                RestoreDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        RestoreDb,
                                                DeltaDbPlain =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        DeltaDbPlain,
                                                DeltaDbTreated =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        DeltaDbTreated,
                                                DeltaDbCombined =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        DeltaDbCombined,
                                                ExtentsDb =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        ExtentsDb,
                                                ExtentsDbPrevious =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        ExtentsDbPrevious,
                                                DtRestoreExpress =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        TempFolder.
                                                        DtRestoreExpress
                                            },
                                    RestoreLocation =
                                        new FileNames.SourceFiles.RestoreLocationFiles
                                            {
                                                RestorePath =
                                                    this.
                                                        ProcessDescriptor.
                                                        FileNames.
                                                        Source.
                                                        RestoreLocation.
                                                        RestorePath
                                            }
                                },
                        SourceSizes =
                            new FileSizes.SourceFiles
                                {
                                    OriginalVmFileSize =
                                        this.ProcessDescriptor.FileSizes.
                                        Source.
                                        OriginalVmFileSize,
                                    VssFileSize =
                                        this.
                                        ProcessDescriptor.
                                        FileSizes.
                                        Source.
                                        VssFileSize,
                                    StreamFileSize =
                                        this.ProcessDescriptor.FileSizes.
                                        Source.
                                        StreamFileSize,
                                    ScanCbtChangesPlaintext =
                                        this.ProcessDescriptor.FileSizes.
                                        Source.
                                        ScanCbtChangesPlaintext,
                                    ScanCbtChangesTreated =
                                        this.ProcessDescriptor.FileSizes.
                                        Source.
                                        ScanCbtChangesTreated
                                },
                        Timestamps =
                            new Timestamps
                                {
                                    UseTimestamps =
                                        this.ProcessDescriptor.Timestamps.
                                        UseTimestamps,
                                    OperationTimestamp =
                                        this.ProcessDescriptor.Timestamps.
                                        OperationTimestamp,
                                    VersionTimestamp =
                                        this.ProcessDescriptor.Timestamps.
                                        VersionTimestamp,
                                    PreviousTimestampBackupPrimary =
                                        this.ProcessDescriptor.Timestamps.
                                        PreviousTimestampBackupPrimary,
                                    PreviousTimestampFilePrimary =
                                        this.ProcessDescriptor.Timestamps.
                                        PreviousTimestampFilePrimary,
                                    PreviousTimestampBackupOffsite =
                                        this.ProcessDescriptor.Timestamps.
                                        PreviousTimestampBackupOffsite,
                                    PreviousTimestampFileOffsite =
                                        this.ProcessDescriptor.Timestamps.
                                        PreviousTimestampFileOffsite
                                },
                        Treatments =
                            new Treatments
                                {
                                    PrimaryTreatment =
                                        this.ProcessDescriptor.Treatments.
                                        PrimaryTreatment,
                                    OffsiteTreatment =
                                        this.ProcessDescriptor.Treatments.
                                        OffsiteTreatment,
                                    RestoreTreatment =
                                        this.ProcessDescriptor.Treatments.
                                        RestoreTreatment
                                }
                    };
        }

        /// <summary>
        /// Build Server side descriptor object
        /// </summary>
        /// <returns>
        /// The built descriptor.
        /// </returns>
        public ServerDataTransferDescriptor BuildServerDescriptorObject()
        {
            // Server counterpart of BuildClientDescriptorObject: the same details, options,
            // timestamps and treatments, plus the offsite file names and the full set of offsite
            // sizes that MergeDescriptorsClientSide adopts on the client. Primary and source names
            // and sizes are left out because MergeDescriptorsServerSide takes those from the
            // client. Members not assigned here keep their defaults.
            return
                new ServerDataTransferDescriptor
                    {
                        Details =
                            new Details
                                {
                                    Throttle = this.ProcessDescriptor.Details.Throttle,
                                    Splitcount = this.ProcessDescriptor.Details.Splitcount,
                                    OverrideFreeSpace = this.ProcessDescriptor.Details.OverrideFreeSpace,
                                    ProgressDebugLogging = this.ProcessDescriptor.Details.ProgressDebugLogging,
                                    TransferDebugLogging = this.ProcessDescriptor.Details.TransferDebugLogging,
                                    DebugVerification = this.ProcessDescriptor.Details.DebugVerification,
                                    SourceIsCsv = this.ProcessDescriptor.Details.SourceIsCsv,
                                    DatastoreFreeSpace = this.ProcessDescriptor.Details.DatastoreFreeSpace
                                },
                        Options =
                            new Options
                                {
                                    Restore = this.ProcessDescriptor.Options.Restore,
                                    Verification = this.ProcessDescriptor.Options.Verification,
                                    Offsite = this.ProcessDescriptor.Options.Offsite,
                                    ReverseDelta = this.ProcessDescriptor.Options.ReverseDelta,
                                    FullBackup = this.ProcessDescriptor.Options.FullBackup,
                                    FirstBackup = this.ProcessDescriptor.Options.FirstBackup,
                                    IncrementalCbt = this.ProcessDescriptor.Options.IncrementalCbt,
                                    QcdaSupported = this.ProcessDescriptor.Options.QcdaSupported,
                                    Flr = this.ProcessDescriptor.Options.Flr,
                                    SandboxVerification = this.ProcessDescriptor.Options.SandboxVerification
                                },
                        OffsiteFiles =
                            new FileNames.OffsiteFiles
                                {
                                    Main =
                                        new FileNames.OffsiteFiles.MainFiles
                                            {
                                                DumpFile =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.DumpFile,
                                                OffsiteNoTs =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteNoTs,
                                                OffsiteTs =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteTs,
                                                OffsiteInter =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteInter,
                                                OffsiteUpdating =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteUpdating,
                                                OffsiteRolledBack =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.OffsiteRolledBack,
                                                DeltaFile =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.DeltaFile,
                                                DeltaPrevFile =
                                                    this.ProcessDescriptor.FileNames.Offsite.Main.DeltaPrevFile
                                            },
                                    Helper =
                                        new FileNames.OffsiteFiles.HelperFiles
                                            {
                                                SignatureDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                                                PagingDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDb,
                                                PagingDbPrevious =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.PagingDbPrevious,
                                                RestoreDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb,
                                                ExtentsDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb,
                                                DtRestoreExpress =
                                                    this.ProcessDescriptor.FileNames.Offsite.Helper.DtRestoreExpress
                                            },
                                    RollbackFolder =
                                        new FileNames.OffsiteFiles.RollbackFolderFiles
                                            {
                                                DeltaDbCombined =
                                                    this.ProcessDescriptor.FileNames.Offsite.RollbackFolder.DeltaDbCombined,
                                                SignatureDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.RollbackFolder.SignatureDb
                                            },
                                    TempFolder =
                                        new FileNames.OffsiteFiles.TempFolderFiles
                                            {
                                                SignatureDbSeedForRestoreDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb,
                                                PagingDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.PagingDb,
                                                RestoreDb =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb,
                                                DeltaDbPlain =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlain,
                                                DeltaDbTreated =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreated,
                                                DeltaDbCombined =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombined,
                                                DeltaDbPlainS8 =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlainS8,
                                                DeltaDbTreatedS8 =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreatedS8,
                                                DeltaDbCombinedS8 =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombinedS8,
                                                DtRestoreExpress =
                                                    this.ProcessDescriptor.FileNames.Offsite.TempFolder.DtRestoreExpress
                                            }
                                },
                        OffsiteSizes =
                            new FileSizes.OffsiteFiles
                                {
                                    DumpChangesPlaintext =
                                        this.ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext,
                                    DumpChangesTreated = this.ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated,
                                    LatestSizeExistingPlaintext =
                                        this.ProcessDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext,
                                    LatestSizeExistingTreated =
                                        this.ProcessDescriptor.FileSizes.Offsite.LatestSizeExistingTreated,
                                    DeltaFileSizePlaintext =
                                        this.ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext,
                                    DeltaFileSizeTreated = this.ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated,
                                    LatestSizeUpdatedPlaintext =
                                        this.ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext,
                                    LatestSizeUpdatedTreated =
                                        this.ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated,
                                    RestoreVersionSizePlainText = this.ProcessDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText
                                },
                        Timestamps =
                            new Timestamps
                                {
                                    UseTimestamps = this.ProcessDescriptor.Timestamps.UseTimestamps,
                                    OperationTimestamp = this.ProcessDescriptor.Timestamps.OperationTimestamp,
                                    VersionTimestamp = this.ProcessDescriptor.Timestamps.VersionTimestamp,
                                    PreviousTimestampBackupPrimary =
                                        this.ProcessDescriptor.Timestamps.PreviousTimestampBackupPrimary,
                                    PreviousTimestampFilePrimary =
                                        this.ProcessDescriptor.Timestamps.PreviousTimestampFilePrimary,
                                    PreviousTimestampBackupOffsite =
                                        this.ProcessDescriptor.Timestamps.PreviousTimestampBackupOffsite,
                                    PreviousTimestampFileOffsite =
                                        this.ProcessDescriptor.Timestamps.PreviousTimestampFileOffsite
                                },
                        Treatments =
                            new Treatments
                                {
                                    PrimaryTreatment = this.ProcessDescriptor.Treatments.PrimaryTreatment,
                                    OffsiteTreatment = this.ProcessDescriptor.Treatments.OffsiteTreatment,
                                    RestoreTreatment = this.ProcessDescriptor.Treatments.RestoreTreatment
                                }
                    };
        }

        /// <summary>
        /// Exchange descriptors from each other
        /// </summary>
        public void ExchangeDescriptors()
        {
            // Runs on the client and needs WcfOptions and BackupServerProviderFactory to be set.
            // The connection details, session, VmId and FileId values from WcfOptions are passed
            // to the proxy as they stand.
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            // Setup source descriptors in main object
            var serverName                   = this.ProcessDescriptor.WcfOptions.WanConnectionDetails;
            var sessionId                    = this.ProcessDescriptor.WcfOptions.SessionId;
            var vmId                         = this.ProcessDescriptor.WcfOptions.VmId;
            var fileId                       = this.ProcessDescriptor.WcfOptions.FileId;

            // The client descriptor is built at this moment, so names and sizes must be final
            // before the exchange; changes made to ProcessDescriptor afterwards are not sent.
            var clientDescriptor = this.BuildClientDescriptorObject();

            // Set up source descriptor
            var ret = this.ProcessDescriptor.BackupServerProviderFactory.WanBackupOperationsProxy.ExchangeDataTransferDescriptors(
                serverName,
                sessionId,
                vmId,
                fileId,
                clientDescriptor,
                out this.ServerDataTransferDescriptor);

            // The server's descriptor arrives through the out argument straight in the
            // ServerDataTransferDescriptor field. Any result other than Success is traced and
            // turned into an exception whose message joins an error code, the result and the
            // return code with |^| separators, and nothing is merged in that case.
            if (ret.ReturnResult != RemoteReturnResult.Success)
            {
                ProcessTrace(currentMethod, $"ExchangeDataTransferDescriptors call failed with return code: {ret.ReturnCode} and return result: {ret.ReturnResult}");
                throw new Exception(
                    $"ALTERR_PROCESSLOGIC_221|^|{ret.ReturnResult}|^|{ret.ReturnCode}");
            }

            // Merge descriptor
            this.MergeDescriptorsClientSide();
        }

        /// <summary>
        /// Merge data from client side descriptor into server's process descriptor
        /// </summary>
        public void MergeDescriptorsServerSide()
        {
            // The server side must have received ClientDataTransferDescriptor through the public
            // property first; without it an exception carrying an error code is thrown before
            // anything is changed.
            if (this.ClientDataTransferDescriptor == null)
            {
                throw new Exception("ALTERR_PROCESSLOGIC_222");
            }

            // The client's source and primary file names and sizes replace the server's own
            // sections outright, while the server keeps its offsite sections.
            this.ProcessDescriptor.FileNames.Source = this.ClientDataTransferDescriptor.SourceFiles;
            this.ProcessDescriptor.FileNames.Primary = this.ClientDataTransferDescriptor.PrimaryFiles;

            this.ProcessDescriptor.FileSizes.Source = this.ClientDataTransferDescriptor.SourceSizes;
            this.ProcessDescriptor.FileSizes.Primary = this.ClientDataTransferDescriptor.PrimarySizes;

            // Transfer the offsite dump changes size as transfer calc can have issues whilst backup is running
            this.ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext =
                this.ClientDataTransferDescriptor.OffsiteSizes.DumpChangesPlaintext;
        }

        /// <summary>
        /// Merge data from server side descriptor into client's process descriptor
        /// </summary>
        public void MergeDescriptorsClientSide()
        {
            // Normally reached from ExchangeDescriptors once the out argument is filled; a null
            // descriptor throws an exception carrying an error code before the local offsite
            // sections are touched.
            if (this.ServerDataTransferDescriptor == null)
            {
                throw new Exception("ALTERR_PROCESSLOGIC_223");
            }
            this.ProcessDescriptor.FileNames.Offsite = this.ServerDataTransferDescriptor.OffsiteFiles;
            // Before the server's offsite sizes are adopted, the client's own DumpChangesPlaintext
            // is written into them, so it survives the swap: with 500 locally and 0 from the
            // server, the client ends up with 500 and every other offsite size from the server.
            this.ServerDataTransferDescriptor.OffsiteSizes.DumpChangesPlaintext = this.ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext;
            this.ProcessDescriptor.FileSizes.Offsite = this.ServerDataTransferDescriptor.OffsiteSizes;
        }

        /// <summary>
        /// Get extents database from primary store
        /// </summary>
        /// <param name="serverSide">
        /// The is Server.
        /// </param>
        /// <returns>
        /// true if succeeded
        /// </returns>
        protected bool GetExtentsDb(bool serverSide = false)
        {
            // Failures propagate on the server side; on the client side they are logged and
            // reported as false, so a client can carry on without an extents database.
            try
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                    serverSide ? this.ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb : this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb,
                    serverSide ? this.ProcessDescriptor.FileNames.Offsite.TempFolder.ExtentsDb : this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    false,
                    this.ProcessDescriptor.LogProvider);

                return true;
            }
            catch (Exception ex)
            {
                // Any file at the source temporary ExtentsDb path is removed before deciding
                // whether to rethrow.
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                {
                    FileOp.SafeDelete(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, true);
                }

                if (serverSide)
                {
                    // A bare throw rethrows the original exception unchanged.
                    throw;
                }
                else
                {
                    this.ProcessDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot perform transfer of extents Db", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Get extents database from primary store
        /// </summary>
        /// <returns>
        /// True if successful
        /// </returns>
        protected bool GetExtentsDbPrevious()
        {
            // There is no server-side variant: the previous extents database is always read from
            // the primary helper path. Every failure is logged, any file at the temporary path
            // removed, and false returned.
            try
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetDatabase(
                    this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDbPrevious,
                    this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    false,
                    this.ProcessDescriptor.LogProvider);

                return true;
            }
            catch (Exception ex)
            {
                this.ProcessDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot perform transfer of extents Db", ex);
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious))
                {
                    FileOp.SafeDelete(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDbPrevious, true);
                }
            }

            return false;
        }

        /// <summary>
        /// Put extents database back on primary store
        /// </summary>
        protected void PutExtentsDb()
        {
            // A failed put is logged and not rethrown, and any extents database at the primary
            // helper path is deleted, so the primary store is left with no file there rather than
            // the one the failed transfer targeted. Callers see no error.
            try
            {
                Lannoto.Providers.V6DT.Databases.Transfer.PutDatabase(
                    this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                    this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb,
                    this.ProcessDescriptor.VerificationDatabase,
                    this.ProcessDescriptor.TemporaryFolder,
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.Details.DebugVerification);
            }
            catch (Exception ex)
            {
                this.ProcessDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot perform transfer of extents Db", ex);
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb))
                {
                    FileOp.SafeDelete(this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb, true);
                }
            }
        }

        /// <summary>
        /// Get extents database from offsite location. If the database does not exist we throw the file not found exception. Caller determines what to do in this circumstance e.g. re-create DB etc.
        /// </summary>
        protected void GetExtentsDbOffsite()
        {
            // Any file at the temporary ExtentsDb path is removed before the exception is rethrown
            // unchanged, so a caller that handles the failure starts without a leftover copy. The
            // final true argument differs from the false that GetSignatureDbOffsite passes.
            try
            {
                Lannoto.Providers.V6DT.Databases.Transfer.GetOffsiteDatabase(
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb,
                    this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                    this.ProcessDescriptor,
                    false,
                    string.Empty,
                    true);
            }
            catch
            {
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                {
                    FileOp.SafeDelete(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Put extents database back to offsite location
        /// </summary>
        protected void PutExtentsDbOffsite(bool updatedOffsiteCopy = false)
        {
            try
            {
                // Publishes the temporary extents database to the offsite helper path with the
                // same flags as PutSignatureDbOffsite. A failure is only logged, and unlike
                // PutExtentsDb nothing is deleted afterwards.
                Lannoto.Providers.V6DT.Databases.Transfer.PutOffsiteDatabase(
                    this.ProcessDescriptor.LogProvider,
                    this.ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb,
                    this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb,
                    false,
                    true,
                    this.ProcessDescriptor);
            }
            catch (Exception ex)
            {
                this.ProcessDescriptor.LogProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Cannot perform transfer of extents Db", ex);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Generate the express DT restore database from an existing one
        /// </summary>
        /// <param name="serverSide">
        /// The server side.
        /// </param>
        /// <returns>
        /// True if successful
        /// </returns>
        private bool DtRestoreExpressGenerate(bool serverSide = false)
        {
            var currentMethod = MethodBase.GetCurrentMethod().Name;
            // Any exception while building the subset is traced and turned into false, so
            // PutRestoreDb still publishes the full restore database and skips only the express
            // file.
            try
            {
                ProcessTrace(currentMethod, "Generating express subset");
                // Reads the temporary restore database that PutRestoreDb is about to publish and
                // writes the express subset beside it in the same temporary area of the chosen
                // side.
                var restoreDb     = serverSide ? this.ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb : this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb;
                var expressDbFile = serverSide ? this.ProcessDescriptor.FileNames.Offsite.TempFolder.DtRestoreExpress : this.ProcessDescriptor.FileNames.Source.TempFolder.DtRestoreExpress;

                ProcessTrace(currentMethod, "Source DB = " + restoreDb);
                ProcessTrace(currentMethod, "Dest DB = " + expressDbFile);

                using (var sourceDb = new Restore(restoreDb, this.ProcessDescriptor.TimestampProvider, this.ProcessDescriptor.LogProvider))
                using (var destDb   = new Restore(expressDbFile, this.ProcessDescriptor.TimestampProvider, this.ProcessDescriptor.LogProvider))
                {
                    ProcessTrace(currentMethod, "Opening databasess");
                    // Source and destination are opened with different flags. The nested using
                    // blocks dispose both on every exit, including the early false return and any
                    // exception.
                    sourceDb.Open(true);
                    destDb.Open(false);
                    ProcessTrace(currentMethod, "Databases opened");

                    // Drop the indexes to ensure insert happens as quickly as possible, restore indexes after insert
                    destDb.DropIndexes();

                    ProcessTrace(currentMethod, "Dropped indexes, getting timestamps...");
                    
                    // The timestamps returned here define the subset. For each one the sizes,
                    // treatment type and two flags are copied, and a stored 1 in DeltaReset or
                    // FullFileAvailable becomes true while any other value becomes false.
                    var timeStamps = sourceDb.GetExpressTimestamps(10);
                    if (timeStamps != null && timeStamps.Count > 0)
                    {
                        ProcessTrace(currentMethod, "Got: " + timeStamps.Count + " timestamps");
                        foreach (var timestampInfo in timeStamps)
                        {
                            destDb.WriteFileSizes(
                                timestampInfo.TimeStamp,
                                timestampInfo.SizeFullPlain.ToString(),
                                timestampInfo.SizeFullTreated.ToString(),
                                timestampInfo.SizeChangesPlain.ToString(),
                                timestampInfo.SizeChangesTreated.ToString(),
                                timestampInfo.SizeDeltaFilePlain.ToString(),
                                timestampInfo.SizeDeltaFileTreated.ToString(),
                                timestampInfo.SizeActiveAreas.ToString(),
                                timestampInfo.TreatmentType,
                                timestampInfo.DeltaReset == 1,
                                false);
                            destDb.UpdateFullFileAvailable(timestampInfo.TimeStamp, timestampInfo.FullFileAvailable == 1);
                        }

                        ProcessTrace(currentMethod, "Updated, inserting lookup rows");
                        // Lookup rows are fetched for the first returned timestamp only, so the
                        // subset holds the size records of every returned timestamp but the lookup
                        // entries of timeStamps[0] alone. Rows that are not RestoreLookup are
                        // skipped.
                        var rows = sourceDb.GetExpressRows(timeStamps[0].TimeStamp);
                        foreach (var dsRow in rows)
                        {
                            var destinationRow = dsRow as RestoreLookup;
                            if (destinationRow != null)
                            {
                                destDb.WriteExpressEntry(
                                    destinationRow.OrigOffset,
                                    destinationRow.TreatedOffset,
                                    destinationRow.OrigLength,
                                    destinationRow.TreatedLength,
                                    destinationRow.TimeStamp,
                                    destinationRow.PlainHash,
                                    destinationRow.TreatedHash);
                            }
                        }
                        ProcessTrace(currentMethod, "Lookup rows inserted");
                    }
                    else
                    {
                        // With no timestamps the method returns false from inside the using
                        // blocks, before CreateIndexes runs; PutRestoreDb then does not publish
                        // the express file.
                        return false;
                    }

                    // Indexes are rebuilt only after all size records and lookup rows are written,
                    // pairing with the DropIndexes call before the inserts.
                    ProcessTrace(currentMethod, "Creating indexes");

                    // Recreate indexes after insert
                    destDb.CreateIndexes();
                }

                ProcessTrace(currentMethod, "Done, exiting...");
                return true;
            }
            catch (Exception ex)
            {
                this.ProcessTrace(currentMethod, "Cannot generate DT restore express database", ex);
                return false;
            }
        }

        /// <summary>
        /// Delete the express restore file (if any) found in the primary or offsite folder
        /// </summary>
        /// <param name="serverSide">Delete on offsite/server-side</param>
        private void DeleteDtRestoreExpress(bool serverSide = false)
        {
            // Chooses the published helper express path of the offsite or primary side, not the
            // temporary copy, so this removes the subset that GetRestoreOrExpressDb would read.
            var expressDbPath = serverSide
                ? this.ProcessDescriptor.FileNames.Offsite.Helper.DtRestoreExpress
                : this.ProcessDescriptor.FileNames.Primary.Helper.DtRestoreExpress;

            this.ProcessTrace(MethodBase.GetCurrentMethod().Name, $"Deleting DT restore express file: {expressDbPath}");

            // A missing file is not an error: the method traces and returns, which lets
            // PutRestoreDb call it on every run whether or not an express subset was ever
            // published.
            if (!FileOp.Exists(expressDbPath))
            {
                this.ProcessTrace(MethodBase.GetCurrentMethod().Name, "File does not exist");
                return;
            }

            // Delete the express db
            FileOp.SafeDelete(expressDbPath, true);

            this.ProcessTrace(MethodBase.GetCurrentMethod().Name, "Done");
        }

        #endregion
    }
}
