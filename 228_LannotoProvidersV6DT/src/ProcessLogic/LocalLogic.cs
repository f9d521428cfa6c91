/*
 * Runs the local backup, restore and verification jobs. Each nested class subclasses
 * BaseProcessLogic and overrides RunProcess, except LocalRdRestoreDisk, which inherits its
 * RunProcess from LocalRdRestoreStream. Each RunProcess checks how many pipe descriptors there
 * are, moves the shared ProcessDescriptor's helper databases (signature, paging, restore, extents)
 * between the primary and the temp folder, sets ProgressObject.Phase and calls the RunPipe
 * callback with pipe indexes in a fixed order. The two incremental backups rename the primary file
 * in steps (DeltaFile to PrimaryInter to PrimaryUpdating), run their pipes between the renames,
 * and then hand over to the shared FinalizeIncrementalBackup, which renames PrimaryUpdating to
 * PrimaryTs. State passes between steps only through ProcessDescriptor fields and the files it
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.DebugTesting;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.ProcessLogic
{
    /// <summary>
    /// Has no state of its own. Its empty constructor does nothing, and all the work is in the
    /// nested process classes below.
    /// </summary>
    internal class LocalLogic
    {
        public LocalLogic()
        {
        }

        /// <summary>
        /// Full backup built from a single pipe. It checks space, archives any old paging file,
        /// writes the whole primary through pipe 0, promotes the new file and then publishes fresh
        /// signature, paging, restore and extents databases.
        /// </summary>
        public class LocalRdBackupFull : BaseProcessLogic
        {
            public LocalRdBackupFull(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                // The method name is taken once by reflection and passed to every ProcessTrace
                // call, so trace lines carry the method they came from.
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                // The phase is set before the pipe check, so progress shows Preparation even when
                // the check below throws.
                ProgressObject.Phase = DataTransferPhase.Preparation;

                // Only pipe 0 is run in this flow, so one descriptor is the minimum. An empty list
                // fails with the coded error before any file is moved.
                if (ProcessDescriptor.PipeDescriptors.Count < 1)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_235");
                }
                // The progress maximum is worked out only after the pipe list is known to be valid
                // and before any transfer starts.
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                ProcessTrace(strMethodName, "Checking free space on primary");
                // Free space on the primary is checked before pipe 0 writes the new full file, so
                // a shortage stops the job before any data moves.
                this.CheckFreeSpacePrimary();

                // A missing paging file is not an error here. The archive step runs only when the
                // helper paging DB already exists.
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.PagingDb))
                {
                    this.ArchivePagingFile();
                }

                ProgressObject.Phase = DataTransferPhase.Delta;

                ProcessTrace(strMethodName, "Starting full delta phase...");
                // The move below expects PrimaryNew to exist once pipe 0 returns, so this call
                // must finish before the file is promoted.
                RunPipe(0);

                ProcessTrace(strMethodName, "Finalising");                
                ProgressObject.Phase = DataTransferPhase.CompletionTransfer;

                ProcessTrace(strMethodName, "Renaming .new to primary");
                // Promotes the freshly written file to the timestamped primary name. The helper
                // databases published below are put only after this rename.
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryNew, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, throwNonImpExceptions: true);

                // Only non-plaintext primary treatments merge the new signatures with the
                // verification signatures. Plaintext primaries skip the merge and go straight to
                // the signature move.
                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Merging signatures");
                    // The using block disposes the merger once MergeData returns, also when the
                    // merge throws.
                    using (SignatureMergeFull signaturesMergeFull = new SignatureMergeFull(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew, this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbVerification))
                    {
                        signaturesMergeFull.Open();
                        signaturesMergeFull.MergeData(this.ProcessDescriptor.LogProvider);
                    }
                }

                // Any earlier signature DB is moved to the rollback folder first, so the put below
                // does not overwrite the only copy of the previous signatures.
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.SignatureDb))
                {
                    ProcessTrace(strMethodName, "Moving signature to rollback folder");
                    FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Helper.SignatureDb, this.ProcessDescriptor.FileNames.Primary.RollbackFolder.SignatureDb, throwNonImpExceptions: true);
                }

                // The false flag is passed here whatever the treatment. FinalizeIncrementalBackup
                // instead passes true for treated primaries and false for plaintext ones.
                PutSignatureDbPrimary(false);

                ProcessTrace(strMethodName, "Putting paging DB");
                // The trace above is written every time, but the paging DB is put only for
                // non-plaintext treatments.
                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    PutPagingDb(false);
                }

                ProcessTrace(strMethodName, "Getting restore DB");
                // When the primary already has a restore DB it is fetched into the temp folder, so
                // the new size row is added to the existing history.
                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb))
                {
                    this.GetRestoreDb(false);
                }
                else
                {
                    // A missing restore DB is accepted only when Options.FirstBackup is set.
                    // Otherwise the error carries the missing path after the "|^|" separator.
                    if (this.ProcessDescriptor.Options.FirstBackup == false)
                    {
                        throw new Exception("ALTERR_PROCESSLOGIC_236|^|" + this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb);
                    }
                }

                ProcessTrace(strMethodName, "Inserting file sizes");
                // The delta and signature paths are empty strings because only InsertFileSizes is
                // called on this injector. The restore DB path points at the temp-folder copy.
                using (RestoreInject restoreInject = new RestoreInject("", this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, "", this.ProcessDescriptor.TimestampProvider))
                {
                    restoreInject.Open();
                    // Without a VersionTimestamp no size row is written, but the restore DB is
                    // still put back below.
                    if (this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        // Substring(1) drops the first character of the extension string. The
                        // previous-timestamp argument is empty and the last flag is true here. The
                        // incremental finalizer passes a real previous timestamp and false.
                        restoreInject.InsertFileSizes(
                            this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1),
                            "",
                            this.ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext,
                            this.ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated,
                            this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext,
                            this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesTreated,
                            this.ProcessDescriptor.FileSizes.Primary.DeltaFileSizePlaintext,
                            this.ProcessDescriptor.FileSizes.Primary.DeltaFileSizeTreated,
                            this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive,
                            this.ProcessDescriptor.Treatments.PrimaryTreatment,
                            true);
                    }
                }

                ProcessTrace(strMethodName, "Putting restore DB");
                // The restore DB is put after the injection, so the primary gets the copy that
                // holds the new size row.
                this.PutRestoreDb(false);

                //it is safe to assume that if the source was a "QCDA supported" disk, so that there was an extents file with this backup, then the destination will be able to create COWD disks - so we just copy this extents file.
                if (this.ProcessDescriptor.Options.QcdaSupported)
                {
                    ProcessTrace(strMethodName, "QCDA supported, copying extents database");
                    // A QCDA-supported job with no extents file in the temp folder is only traced,
                    // not treated as an error.
                    if (FileOp.Exists(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                    {
                        ProcessTrace(strMethodName, "Extents file exists...");
                        this.PutExtentsDb();
                    }
                    else
                    {
                        ProcessTrace(strMethodName, "Extents file does not exist.");
                    }
                }

                // The InitialSeed rollback-test stage is marked only after every database has been
                // put.
                RollbackTest.TestRollback(RollbackTest.RollbackStage.InitialSeed);
                ProcessTrace(strMethodName, "Run process completed");
            }
        }

        /// <summary>
        /// Shared base for the two incremental backups. Each subclass runs its pipes, leaves the
        /// rebuilt file as PrimaryUpdating and then calls FinalizeIncrementalBackup as its last
        /// step.
        /// </summary>
        abstract internal class LocalIncrementalBackupProcess : BaseProcessLogic
        {
            protected LocalIncrementalBackupProcess(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            /// <summary>
            /// Expects PrimaryUpdating, the helper signature DB on the primary and the temp-folder
            /// delta DBs to exist. It promotes the file, archives and rebuilds signatures, then
            /// fetches, updates, optionally shrinks and puts back the restore DB, and finally
            /// copies any extents DB.
            /// </summary>
            protected void FinalizeIncrementalBackup()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Finalising incremental backup...");

                // The phase switches to CompletionTransfer before the first rename, so progress
                // shows completion for the whole finalisation.
                ProgressObject.Phase = DataTransferPhase.CompletionTransfer;

                ProcessTrace(strMethodName, "Renaming primary.updating to primary");
                // Last step of the rename chain that the subclasses start (DeltaFile, then
                // PrimaryInter, then PrimaryUpdating, then PrimaryTs).
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryUpdating, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, throwNonImpExceptions: true);

                ProcessTrace(strMethodName, "Archiving signature DB to rollback folder");
                // Unlike the full backup there is no Exists check, so this path expects the helper
                // signature DB to be present on the primary.
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Helper.SignatureDb, this.ProcessDescriptor.FileNames.Primary.RollbackFolder.SignatureDb, throwNonImpExceptions: true);

                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    // patched seed file (with new blocks from sandbox) -> copy to primary
                    ProcessTrace(strMethodName, "Merging signatures");
                    // Keeps a copy of the patched seed signature before the merge and put. The
                    // copy is restored afterwards, and RestoreInject below then reads
                    // SignatureDbSeed.
                    FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed + "_copy_for_restore_db", true, throwNonImpExceptions: true);
                    // Passes the merger the new, verification and seed signature DBs and the plain
                    // delta DB, plus the current source size and the existing primary plaintext
                    // size.
                    using (SignatureMergeDelta signatureMergeDelta = new SignatureMergeDelta(
                        this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbNew,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbVerification,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed,
                        this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain,
                        this.ProcessDescriptor.FileSizes.Source.CommonSourceFileSize,
                        this.ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext))
                    {
                        signatureMergeDelta.Open();
                        // The IncrementalCbt option is the only argument to MergeData, so both
                        // subclasses reach the same merge code and differ only through this flag.
                        signatureMergeDelta.MergeData(this.ProcessDescriptor.Options.IncrementalCbt);
                    }

                    // Inside this branch the treatment is known to be non-plaintext, so the
                    // expression passed here always evaluates to true.
                    this.PutSignatureDbPrimary(Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false);
                    //It's an unfortunate confusion of naming that the "SignatureDbSeed" file we are talking about here is now the **patched** seed file
                    //  whereas the the backup process, when we say "PutSignatureDbPrimary" send the unpatched seed file.
                    //Because we need to use the patched seed file again without the unnecessary replacement of some unnecessary blocks, we restore the original patched seed file for ongoing usage.
                    FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed + "_copy_for_restore_db", this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, true, throwNonImpExceptions: true);

                }
                else
                {
                    ProcessTrace(strMethodName, "Transfer new seed signature");

                    // In the plaintext branch the same expression always evaluates to false, so
                    // the put receives the opposite flag to the treated branch.
                    this.PutSignatureDbPrimary(Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false);
                }

                // The paging DB is put only after the signature DB and only for treated primaries,
                // matching the full backup.
                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Put paging DB");
                    this.PutPagingDb(false);
                }

                ProcessTrace(strMethodName, "Get restore DB");
                // The restore DB is fetched with no existence check, unlike the full backup, so an
                // incremental run expects it on the primary.
                this.GetRestoreDb(false);

                ProcessTrace(strMethodName, "Update restore DB");

                int deleteCount = 0;
                List<RestoreFile> deletedList = new List<RestoreFile>();

                // Unlike the full backup, the injector gets the combined delta DB and the seed
                // signature DB as well as the restore DB, because delta data is inserted too.
                using (RestoreInject restoreInject = new RestoreInject(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, this.ProcessDescriptor.TimestampProvider))
                {
                    restoreInject.Open();
                    // Both the version and previous timestamps are needed. If either is missing,
                    // no size row or delta data is written and the restore DB is put back as
                    // fetched.
                    if (this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue && this.ProcessDescriptor.Timestamps.PreviousTimestampFilePrimary.HasValue)
                    {
                        // The second argument is the previous primary timestamp with its first
                        // character dropped. The final false is the incremental counterpart of the
                        // full backup's true.
                        restoreInject.InsertFileSizes(
                            this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1),
                            this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.PreviousTimestampFilePrimary.Value).Substring(1),
                            this.ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext,
                            this.ProcessDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated,
                            this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext,
                            this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesTreated,
                            this.ProcessDescriptor.FileSizes.Primary.DeltaFileSizePlaintext,
                            this.ProcessDescriptor.FileSizes.Primary.DeltaFileSizeTreated,
                            this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive,
                            this.ProcessDescriptor.Treatments.PrimaryTreatment,
                            false
                        );
                        // Delta data is keyed by the previous primary timestamp and is given the
                        // existing plaintext size of the primary before this backup.
                        restoreInject.InsertDeltaData(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.PreviousTimestampFilePrimary.Value).Substring(1), this.ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext);
                        // A retention timestamp other than DateTime.MinValue only leads to a trace
                        // here. No entries are removed in this block.
                        if (
                            this.ProcessDescriptor.Timestamps.RetentionTimestampDtRestore.HasValue &&
                            (this.ProcessDescriptor.Timestamps.RetentionTimestampDtRestore.HasValue &&
                             this.ProcessDescriptor.Timestamps.RetentionTimestampDtRestore != DateTime.MinValue))
                        {
                            ProcessTrace(strMethodName, "Skipping DtRestore Retention");
                        }
                    }
                }

                // The log is appended by reading the whole existing text, adding one line per
                // entry and writing everything back.
                if (deletedList.Count > 0)
                {
                    ProcessTrace(strMethodName, "Logging info about " + deletedList.Count.ToString() + " deleted restore file entries");
                    try
                    {
                        // The log sits next to the primary restore DB, with ".log" added to its
                        // path.
                        string logFile = this.ProcessDescriptor.FileNames.Primary.Helper.RestoreDb + ".log";
                        string original = "";

                        if (FileOp.Exists(logFile))
                        {
                            original = TextWriter.ReadAllText(logFile);
                        }

                        foreach (RestoreFile deletedItem in deletedList)
                        {
                            // Each line holds eleven "|"-separated fields ending in CRLF:
                            // timestamp, the seven size fields, treatment type, full-file flag and
                            // delta-reset flag.
                            original += deletedItem.TimeStamp + "|" + deletedItem.SizeFullPlain.ToString() + "|" + deletedItem.SizeFullTreated.ToString() + "|" + deletedItem.SizeChangesPlain.ToString() + "|" + deletedItem.SizeChangesTreated.ToString() + "|" + deletedItem.SizeDeltaFilePlain.ToString() + "|" + deletedItem.SizeDeltaFileTreated.ToString() + "|" + deletedItem.SizeActiveAreas.ToString() + "|" + deletedItem.TreatmentType + "|" + deletedItem.FullFileAvailable.ToString() + "|" + deletedItem.DeltaReset.ToString() + "\r\n";
                        }
                        TextWriter.WriteAllText(logFile, original);
                    }
                    catch (Exception exFileSizes)
                    {
                        // Failures while logging are traced and swallowed, so they never stop the
                        // finalisation.
                        ProcessTrace(strMethodName, "Could not log restore file deleted entries", exFileSizes);
                    }
                }

                // More than five deletions triggers a shrink. The shrunk database is written to a
                // "_shrinking" file next to the temp restore DB and then copied back over it.
                if (deleteCount > 5)
                {
                    ProcessTrace(strMethodName, "SHRINKING DATABASE: " + this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb);
                    string oldRestoreDb = this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb + "_shrinking";
                    ProcessTrace(strMethodName, "Using temp file: " + oldRestoreDb);
                    RestoreInject.ShrinkDatabase(this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, oldRestoreDb, this.ProcessDescriptor.TimestampProvider, this.ProcessDescriptor.LogProvider);
                    ProcessTrace(strMethodName, "Shrink operation complete");

                    Thread.Sleep(1000);
                    ProcessTrace(strMethodName, "Copying file");
                    // Copies the shrunk file back over the temp restore DB, with the overwrite
                    // flag set, so the put below sends the shrunk version.
                    FileOp.SafeCopy(oldRestoreDb, this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, true, throwNonImpExceptions: true);
                    ProcessTrace(strMethodName, "File Copied");
                }

                ProcessTrace(strMethodName, "Put restore DB");
                // The put comes after the optional shrink, so the primary always gets the final
                // state of the temp restore DB.
                this.PutRestoreDb(false);

                //it is safe to assume that if the source was a "QCDA supported" disk, so that there was an extents file with this backup, then the destination will be able to create COWD disks - so we just copy this extents file to the destination.
                if (this.ProcessDescriptor.Options.QcdaSupported)
                {
                    ProcessTrace(strMethodName, "QCDA supported, copying extents database");
                    // As in the full backup, a missing extents file is traced and skipped.
                    if (FileOp.Exists(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb))
                    {
                        ProcessTrace(strMethodName, "Extents file exists...");
                        this.PutExtentsDb();
                    }
                    else
                    {
                        ProcessTrace(strMethodName, "Extents file does not exist.");
                    }
                }
                // Unlike the full backup's InitialSeed stage, the NotUsed stage is passed here.
                RollbackTest.TestRollback(RollbackTest.RollbackStage.NotUsed);
                ProcessTrace(strMethodName, "Finalise incremental backup complete");
            }
        }

        /// <summary>
        /// Incremental backup with three pipes: pipe 0 scans, pipe 1 builds the delta and pipe 2
        /// rebuilds the primary. The primary is renamed between pipes before
        /// FinalizeIncrementalBackup finishes the job.
        /// </summary>
        public class LocalRdBackupIncremental : LocalIncrementalBackupProcess
        {
            public LocalRdBackupIncremental(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Preparation;

                // Pipes 0, 1 and 2 are all run, so at least three descriptors are needed.
                if (ProcessDescriptor.PipeDescriptors.Count < 3)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_237");
                }

                ProcessTrace(strMethodName, "Get signature DB");
                // The signature DB is fetched before the scanning pipe starts.
                GetSignatureDb(false, false);

                ProgressObject.Phase = DataTransferPhase.Scanning;

                ProcessTrace(strMethodName, "Starting scanning phase...");
                RunPipe(0);
                RollbackTest.TestRollback(RollbackTest.RollbackStage.AfterReadingChanges);

                // Current is reset to 0 and the maximum recomputed only after the scan, so
                // BlockAnalysis progress starts from zero against a limit built from the
                // descriptor as it stands after pipe 0.
                ProgressObject.Phase = DataTransferPhase.BlockAnalysis;
                ProgressObject.Current = 0;
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                ProcessTrace(strMethodName, "Checking free space on primary");
                // The free-space check comes after the scan, unlike the full backup, where it runs
                // before any pipe.
                CheckFreeSpacePrimary();

                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Get paging db");
                    GetPagingDb(false);
                }

                ProcessTrace(strMethodName, "Renaming existing primary to primary.inter");
                // Starts the rename chain. The current primary DeltaFile becomes PrimaryInter
                // before the delta pipe runs.
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.DeltaFile, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryInter, throwNonImpExceptions: true);

                ProgressObject.Phase = DataTransferPhase.IncrementalDelta;

                ProcessTrace(strMethodName, "Starting delta phase...");
                // Pipe 1 runs while the primary is named PrimaryInter. It is renamed to
                // PrimaryUpdating only after the delta databases are merged.
                RunPipe(1);
                RollbackTest.TestRollback(RollbackTest.RollbackStage.AfterFirstDelta);

                ProcessTrace(strMethodName, "Merge delta databases");

                // Copies the plain delta DB to the combined name first, so the merge below adds
                // the treated delta into the copy and leaves DeltaDbPlain untouched.
                FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain, this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, throwNonImpExceptions: true);

                using (DeltaMerge deltaMerge = new DeltaMerge(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbTreated))
                {
                    deltaMerge.Open();
                    deltaMerge.MergeData();
                }

                ProcessTrace(strMethodName, "Save delta DB for rollback");
                // The combined delta is saved to the rollback folder before the rebuild pipe
                // changes the primary.
                FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, this.ProcessDescriptor.FileNames.Primary.RollbackFolder.DeltaDbCombined, throwNonImpExceptions: true);

                ProcessTrace(strMethodName, "Renaming primary.inter to primary.updating");
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryInter, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryUpdating, throwNonImpExceptions: true);

                ProgressObject.Phase = DataTransferPhase.Rebuilding;

                ProcessTrace(strMethodName, "Starting rebuild...");
                // Pipe 2 rebuilds the file now named PrimaryUpdating. FinalizeIncrementalBackup
                // then promotes it to PrimaryTs.
                RunPipe(2);

                this.FinalizeIncrementalBackup();

                ProcessTrace(strMethodName, "Run process completed");
            }
        }

        /// <summary>
        /// Incremental backup that uses a CBT database as its delta instead of a scan pipe. It
        /// adjusts that delta for tail blocks and for source growth or shrink, then runs a baseline
        /// pipe and a rebuild pipe before the shared finalisation.
        /// </summary>
        public class LocalRdBackupIncrementalCbt : LocalIncrementalBackupProcess
        {
            public LocalRdBackupIncrementalCbt(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                // Pipe index counter. The post-increment on the baseline run makes the rebuild run
                // use index 1.
                int pipePosition = 0;

                this.ProgressObject.Phase = DataTransferPhase.Preparation;
                // Pipes 0 and 1 are run, so at least two descriptors are needed.
                if (ProcessDescriptor.PipeDescriptors.Count < 2)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_238");
                }

                ProcessTrace(strMethodName, "Getting signature DB");
                this.GetSignatureDb(false, false);

                //For an incremental backup we require an extents database from the original transfer - 
                //NOTE: these databases are not removed from the destination - they must remain - we unconditionally replace each time though
                if (this.ProcessDescriptor.Options.QcdaSupported)
                {
                    ProcessTrace(strMethodName, "QCDA supported, copying extents database");
                    // The previous extents DB is fetched only when it exists on the primary. If it
                    // is missing, this is only traced.
                    if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDbPrevious))
                    {
                        ProcessTrace(strMethodName, "Previous extents file exists...");
                        this.GetExtentsDbPrevious();
                    }
                    else
                    {
                        ProcessTrace(strMethodName, "Previous extents file does not exist.");
                    }
                }

                //CBT Database should be here now
                ProcessTrace(strMethodName, "Moving CBT database file");
                // The CBT database takes the place of the plain delta DB, so every later step
                // reads the CBT changes as DeltaDbPlain.
                FileOp.SafeMove(ProcessDescriptor.CbtDatabase, ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain, true, throwNonImpExceptions: true);

                ProcessTrace(strMethodName, "Checking for file size increase etc...");
                // Both databases are opened with Open(true) and closed by nested using blocks once
                // the delta adjustments below are done.
                using (Signature signature = new Signature(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, null))
                {
                    using (Delta deltaDb = new Delta(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain, null))
                    {
                        bool tailWritten = false;

                        deltaDb.Open(true);
                        signature.Open(true);

                        ProcessTrace(strMethodName, "Opened databases");
                        // If there is a tail in the signature DB (last 128k didn't fit into 128k clusters but were 128k aligned), then we need to include that too.
                        HashEntryMd51 tailEntry = signature.GetLastEntry();
                        // tailEntry is the last signature entry. Its offset is where the tail
                        // lookup and any growth rows begin.
                        ProcessTrace(strMethodName, "Got last entry at offset: " + tailEntry.Offset.ToString());

                        // A Rowid above zero means the CBT delta already has a row at the tail
                        // offset. Zero means no row there.
                        DeltaEntry foundDelta = deltaDb.GetEntryForOffset(tailEntry.Offset);
                        ProcessTrace(strMethodName, "Row ID for this offset in delta DB = " + foundDelta.Rowid.ToString());

                        if (foundDelta.Rowid > 0)   // if offset is in database already just add to it but don't change rowid (might trigger a size reset)
                        {
                            ProcessTrace(strMethodName, "We have a tail entry (length = " + tailEntry.Length.ToString() + ")");
                            // Other fields are written as 0 and only the offset and length come
                            // from the signature. For example, a tail at 262144 of length 37856
                            // rewrites that row's length.
                            deltaDb.WriteTail(tailEntry.Offset, 0, tailEntry.Length, 0);
                            tailWritten = true;
                        }

                        // if no rows were changed we still need to check for a size change
                        // we also need to check if the size of the file has decreased (traffic from sandbox to primary) and add an extra entry just after the end of the source file to trigger an adjustment in the signature Db to preserve it's size
                        long sourceFileSize = this.ProcessDescriptor.FileSizes.Source.CommonSourceFileSize;
                        // Primary plaintext size before this backup. It is compared with the
                        // current source size to pick the shrink or growth case below.
                        long destFileSize = this.ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;

                        ProcessTrace(
                            strMethodName,
                            "Source size = " + sourceFileSize.ToString() + ", Dest size = " + destFileSize.ToString());

                        // If the source file size is smaller than the destination file size, then there is a headering read (downStreamOperations intended to shrink the primary)
                        // so in that case we need to write a "tail" changedList to the DeltaDB - we ensure this with the .WriteTail function, which will cause the signatureDB size
                        // to shrink on the next backup, and also to remove the unnecessary data on the PWD.
                        if (destFileSize > sourceFileSize)
                        {
                            ProcessTrace(strMethodName, "DEST SIZE GREATER THAN SOURCE SIZE (VHD SHRINK)");
                            if (tailWritten == false)
                            {
                                ProcessTrace(strMethodName, "Writing tail...");
                                // Rounds the source size down to a 131072-byte boundary. For
                                // example, a source of 300000 bytes gives 300000 - 37856 = 262144.
                                long offsetTail = sourceFileSize - (sourceFileSize % 131072L);
                                // Capped at one block. With dest 400000 and offset 262144 the
                                // difference is 137856, so the length is 131072. With dest 270000
                                // it is 7856.
                                long lengthTail = Math.Min(131072L, destFileSize - offsetTail);
                                ProcessTrace(strMethodName, "Calculated tail offset at: " + offsetTail.ToString());
                                ProcessTrace(strMethodName, "Calculated tail length at: " + lengthTail.ToString());
                                // The cast to int holds because the length is capped at 131072 on
                                // the line above.
                                deltaDb.WriteTail(offsetTail, 0, (int)lengthTail, 0);
                                tailWritten = true;
                                ProcessTrace(strMethodName, "Wrote tail");
                            }
                        }

                        // Growth case. Every block from the old tail to the new end of the source
                        // is marked as changed so the rebuild covers the added bytes.
                        if (sourceFileSize > destFileSize) // Increase in file size
                        {
                            int rowCount = 0;
                            ProcessTrace(strMethodName, "Size of file increased, adding increase to Delta DB");

                            // The tail row is written here only when neither the lookup nor the
                            // shrink case already wrote it. The shrink case cannot have run, since
                            // the sizes are opposite.
                            if (tailWritten == false)
                            {
                                ProcessTrace(strMethodName, "We have a tail entry (length = " + tailEntry.Length.ToString() + ")");
                                deltaDb.WriteTail(tailEntry.Offset, 0, tailEntry.Length, 0);
                            }

                            long currentOffset = tailEntry.Offset;
                            // Rows from the tail offset onwards are deleted so the loop below can
                            // rewrite them without duplicate offsets.
                            int deleteCount = deltaDb.DeleteFromOffset(currentOffset);
                            ProcessTrace(strMethodName, "Deleted " + deleteCount.ToString() + " rows from position " + currentOffset.ToString());
                            // Simulate the addition of 0s to the DeltaDB

                            for (; currentOffset < sourceFileSize; currentOffset += 131072L)
                            {
                                rowCount++;
                                deltaDb.Write(
                                    currentOffset,
                                    0,
                                    (int)Math.Min(131072L, sourceFileSize - currentOffset),
                                    0);
                            }

                            ProcessTrace(strMethodName, "Done. Added " + rowCount.ToString() + " blocks");
                        }

                        // The last row id times 131072 becomes the plaintext change size. For
                        // example, Rowid 5 gives 655360. An empty delta (Rowid 0) leaves the value
                        // unchanged.
                        var lastEntry = deltaDb.GetLastRowEntry();
                        if (lastEntry.Rowid > 0)
                        {
                            this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext = lastEntry.Rowid * 131072L;
                            ProcessTrace(strMethodName, "Set ScanCbtChangesPlaintext at " + this.ProcessDescriptor.FileSizes.Source.ScanCbtChangesPlaintext.ToString());
                        }
                    }
                }

                // The progress maximum is recomputed only after ScanCbtChangesPlaintext may have
                // been updated above.
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                this.ProcessTrace(strMethodName, "Checking free space on primary");
                this.CheckFreeSpacePrimary();

                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    this.ProcessTrace(strMethodName, "Getting paging DB");
                    this.GetPagingDb(false);
                }

                // Rename .primary to primary.inter
                ProcessTrace(strMethodName, "Moving existing primary to primary.inter");
                // Same first rename as the scan-based incremental. The primary becomes
                // PrimaryInter before the baseline pipe.
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.DeltaFile, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryInter, throwNonImpExceptions: true);

                this.ProgressObject.Phase = DataTransferPhase.BaselineTransfer;

                // Runs pipe 0, after which pipePosition is 1.
                RunPipe(pipePosition++); // Baseline

                RollbackTest.TestRollback(RollbackTest.RollbackStage.AfterFirstDelta);

                this.ProcessTrace(strMethodName, "Merging delta databases");

                // Same merge as the scan-based incremental: the plain delta is copied to the
                // combined name and the treated delta is merged into that copy.
                FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbPlain, this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, throwNonImpExceptions: true);

                using (DeltaMerge deltaMerge = new DeltaMerge(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbTreated))
                {
                    deltaMerge.Open();
                    deltaMerge.MergeData();
                }

                // Now we have our delta.individualDeltaDbName file which is our combined delta of the Restore Databases, Changes Deltafile and CBT Deltafile information merged.
                this.ProcessTrace(strMethodName, "Saving delta DB for rollback");
                FileOp.SafeCopy(this.ProcessDescriptor.FileNames.Source.TempFolder.DeltaDbCombined, this.ProcessDescriptor.FileNames.Primary.RollbackFolder.DeltaDbCombined, throwNonImpExceptions: true);

                this.ProcessTrace(strMethodName, "Renaming primary.inter to primary.updating");
                // The file is renamed to PrimaryUpdating only after the combined delta is safely
                // in the rollback folder.
                FileOp.SafeMove(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryInter, this.ProcessDescriptor.FileNames.Primary.Main.PrimaryUpdating, throwNonImpExceptions: true);

                // Delta file created
                this.ProcessTrace(strMethodName, "Done");

                this.ProgressObject.Phase = DataTransferPhase.RebuildingCbt;

                // pipePosition is 1 here, so this runs the second descriptor, the rebuild pipe.
                RunPipe(pipePosition);   // Rebuild

                this.FinalizeIncrementalBackup();

                ProcessTrace(strMethodName, "Run process completed");
            }
        }

        /// <summary>
        /// Disk restore with no override. It runs LocalRdRestoreStream.RunProcess unchanged.
        /// </summary>
        public class LocalRdRestoreDisk : LocalRdRestoreStream
        {
            public LocalRdRestoreDisk(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }
        }

        /// <summary>
        /// Restore flow with one pipe. It fetches the restore (or express) DB for the version,
        /// sizes the active extents and checks them against free space, reads the version's plain
        /// size, fetches the paging DB for treated primaries and runs pipe 0.
        /// </summary>
        public class LocalRdRestoreStream : BaseProcessLogic
        {
            public LocalRdRestoreStream(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Preparation;

                // Only pipe 0 is run, so one descriptor is the minimum.
                if (ProcessDescriptor.PipeDescriptors.Count < 1)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_239");
                }

                // If doing a sandbox verification, we need the signature database
                if (this.ProcessDescriptor.Options.SandboxVerification)
                {
                    ProcessTrace(strMethodName, "Getting signature DB");
                    this.GetSignatureDb(false, false);
                }

                ProcessTrace(strMethodName, "Getting restore DB");
                // A missing VersionTimestamp falls back to DateTime.MinValue for the extension.
                // The same first-character trim as elsewhere picks which restore DB to fetch.
                this.GetRestoreOrExpressDb(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp ?? DateTime.MinValue).Substring(1));

                if (FileOp.Exists(this.ProcessDescriptor.FileNames.Primary.Helper.ExtentsDb))
                {
                    ProcessTrace(strMethodName, "Extents file exists for timestamp to restore...");
                    // GetExtentsDb reports failure by returning false. That case is only traced
                    // and leaves RestoreVersionSizeActive untouched.
                    if (this.GetExtentsDb(false))
                    {
                        using (ActiveExtents activeExtents = new ActiveExtents(this.ProcessDescriptor.FileNames.Source.TempFolder.ExtentsDb, this.ProcessDescriptor.LogProvider))
                        {
                            ProcessTrace(strMethodName, "Setting extent of active areas for progress purposes...");
                            activeExtents.Open(true);
                            // The total length of active extents becomes the active restore size,
                            // which is used for progress and for the free-space check below.
                            this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive = activeExtents.GetTotalExtentLength();
                            ProcessTrace(strMethodName, "Set at: " + this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive);

                            // A free-space value of 0 or less turns the check off. For example, 50
                            // GB active against 40 GB free throws, and against 0 free nothing
                            // happens.
                            if (this.ProcessDescriptor.Details.DatastoreFreeSpace > 0 &&
                                this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive >
                                this.ProcessDescriptor.Details.DatastoreFreeSpace)
                            {
                                // The two sizes are put into the error string, each after a "|^|"
                                // separator, as human-readable text.
                                throw new Exception("ALTERR_PROCESSLOGIC_533|^|" + StringUtilities.FormatBytesAsHumanReadable(this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive) + "|^|" + StringUtilities.FormatBytesAsHumanReadable(this.ProcessDescriptor.Details.DatastoreFreeSpace));
                            }
                        }
                    }
                    else
                    {
                        ProcessTrace(strMethodName, "Could not get existing extents file!");
                    }
                }
                else
                {
                    ProcessTrace(strMethodName, "Previous extents file does not exist.");
                    // With no extents DB the active size is reset to 0, so a value left from
                    // earlier steps is not used.
                    this.ProcessDescriptor.FileSizes.Source.RestoreVersionSizeActive = 0;
                }

                ProcessTrace(strMethodName, "Updating sizes...");
                using (Restore restoreDb = new Restore(this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, this.ProcessDescriptor.TimestampProvider))
                {
                    restoreDb.Open(true);
                    if (this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        // The restore latest timestamp is the closest entry that
                        // GetClosestLatestTimeStamp finds for the version extension, not the
                        // version timestamp itself.
                        this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp = restoreDb.GetClosestLatestTimeStamp(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));
                        string versionSource = this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
                        var restoreFile = restoreDb.GetRestoreFile(versionSource);
                        // The plain full size of the matching restore row becomes the restore size
                        // used when the progress maximum is worked out next.
                        this.ProcessDescriptor.FileSizes.Primary.RestoreVersionSizePlainText = restoreFile.SizeFullPlain;
                    }
                }

                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                // This flow checks PrimaryTreatment for the paging DB, whereas the sandbox and
                // file-level restores check RestoreTreatment. The restore flows pass true to
                // GetPagingDb, while the backup flows pass false.
                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.PrimaryTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Getting paging DB");
                    this.GetPagingDb(true);
                }

                ProgressObject.Phase = DataTransferPhase.SandboxActions;

                ProcessTrace(strMethodName, "Starting restore");
                // Pipe 0 does the restore under the SandboxActions phase. Completion is set only
                // after it returns.
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.CompletionTransfer;
            }
        }

        /// <summary>
        /// Verification with two pipes. It runs pipe 0 when the restore row has a full file
        /// available, after checking that the signature DB's end matches the recorded plain size.
        /// Otherwise it runs pipe 1 without fetching signature or paging data.
        /// </summary>
        public class LocalRdHarnessVerification : BaseProcessLogic
        {
            public LocalRdHarnessVerification(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Preparation;

                // Either pipe 0 or pipe 1 may run, so both descriptors must exist.
                if (ProcessDescriptor.PipeDescriptors.Count < 2)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_240");
                }

                ProcessTrace(strMethodName, "Getting restore DB");
                this.GetRestoreOrExpressDb(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp ?? DateTime.MinValue).Substring(1));
                
                ProcessTrace(strMethodName, "Updating sizes etc...");
                using (Restore restoreDb = new Restore(this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, this.ProcessDescriptor.TimestampProvider))
                {
                    restoreDb.Open(true);

                    // Unlike the other restore flows, a missing VersionTimestamp throws here. This
                    // happens after the restore DB has already been fetched with the MinValue
                    // fallback.
                    if(!this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        throw new Exception("ALTERR_PROCESSLOGIC_241");
                    }

                    var restoreFile = restoreDb.GetRestoreFile(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));

                    // Any non-zero FullFileAvailable value picks the full-file path.
                    if (restoreFile.FullFileAvailable != 0)
                    {
                        ProcessTrace(strMethodName, "Getting signature DB");
                        this.GetSignatureDb(false, false);

                        using (var signature = new Signature(this.ProcessDescriptor.FileNames.Source.TempFolder.SignatureDbSeed, null))
                        {
                            signature.Open(true);

                            var lastEntry = signature.GetLastEntry();
                            // The last signature entry must end exactly at the recorded plain
                            // size. For example, offset 262144 plus length 37856 must equal
                            // 300000, or the job throws.
                            if (lastEntry.Offset + lastEntry.Length != restoreFile.SizeFullPlain)
                            {
                                this.ProcessTrace(strMethodName, "Last entry in database and size of full plain file don't match: Full plain size = " + restoreFile.SizeFullPlain.ToString() + ", DB size = " + (lastEntry.Offset + lastEntry.Length).ToString(CultureInfo.InvariantCulture));
                                throw new Exception("ALTERR_PROCESSLOGIC_242");
                            }
                        }

                        // A treated-size mismatch is only traced, unlike the plain-size mismatch
                        // above. GetFileSize is called a second time only to build the trace text.
                        if (FileOp.GetFileSize(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, throwExceptions: true) != restoreFile.SizeFullTreated)
                        {
                            this.ProcessTrace(strMethodName, "Treated size in restore database and size of treated file don't match: Full plain size = " + FileOp.GetFileSize(this.ProcessDescriptor.FileNames.Primary.Main.PrimaryTs, throwExceptions: true).ToString() + ", DB size = " + restoreFile.SizeFullTreated.ToString());
                        }

                        if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.RestoreTreatment) == false)
                        {
                            // Here the version timestamp is used directly as the restore latest
                            // timestamp, with no closest-timestamp lookup.
                            this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp = this.ProcessDescriptor.Timestamps.VersionTimestamp;

                            ProcessTrace(strMethodName, "Getting paging DB");
                            this.GetPagingDb(true);
                        }

                        this.ProcessDescriptor.FileSizes.Primary.RestoreVersionSizePlainText = restoreFile.SizeFullPlain;
                        // The existing plaintext size is also set to the full plain size, so the
                        // progress maximum below uses this version's length.
                        this.ProcessDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext = restoreFile.SizeFullPlain;

                        ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                        this.ProcessTrace(strMethodName, "Verifying pipe position 0");
                        this.ProgressObject.Phase = DataTransferPhase.PostProcessor;
                        this.RunPipe(0);
                    }
                    else
                    {
                        // The fallback path works out progress without the size fields that the
                        // full-file path sets.
                        ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                        this.ProcessTrace(strMethodName, "Verifying pipe position 1");
                        this.ProgressObject.Phase = DataTransferPhase.PostProcessor;
                        this.RunPipe(1);
                    }

                    ProgressObject.Phase = DataTransferPhase.CompletionTransfer;
                    ProcessTrace(strMethodName, "Run process completed");
                }
            }
        }

        /// <summary>
        /// Read-only sandbox check. It fetches the restore (or express) and signature DBs, sets the
        /// version sizes, fetches the paging DB for treated restores and runs pipe 0 under the
        /// PostProcessor phase.
        /// </summary>
        public class LocalRdReadOnlySandbox : BaseProcessLogic
        {
            public LocalRdReadOnlySandbox(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                // This flow starts in BlockAnalysis rather than Preparation, and sets it before
                // the pipe check.
                ProgressObject.Phase = DataTransferPhase.BlockAnalysis;

                if (ProcessDescriptor.PipeDescriptors.Count < 1)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_244");
                }

                ProcessTrace(strMethodName, "Getting restore DB");

                this.GetRestoreOrExpressDb(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp ?? DateTime.MinValue).Substring(1));

                ProcessTrace(strMethodName, "Getting signature DB");                
                // The signature DB is fetched every time here, while the stream restore fetches it
                // only for sandbox verification.
                this.GetSignatureDb(false, false);
                
                ProcessTrace(strMethodName, "Updating sizes etc...");
                using (Restore restoreDb = new Restore(this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, this.ProcessDescriptor.TimestampProvider))
                {
                    restoreDb.Open(true);
                    // Without a VersionTimestamp the restore timestamp and plain size keep
                    // whatever values they had before this step.
                    if (this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp = restoreDb.GetClosestLatestTimeStamp(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));
                        string versionSource = this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
                        var restoreFile = restoreDb.GetRestoreFile(versionSource);
                        this.ProcessDescriptor.FileSizes.Primary.RestoreVersionSizePlainText = restoreFile.SizeFullPlain;
                    }
                }

                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(this.ProcessDescriptor);

                // Uses RestoreTreatment, not PrimaryTreatment, to decide on the paging DB.
                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.RestoreTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Getting paging DB");
                    this.GetPagingDb(true);
                }

                ProgressObject.Phase = DataTransferPhase.PostProcessor;

                ProcessTrace(strMethodName, "Starting verification...");
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.CompletionTransfer;
            }
        }

        /// <summary>
        /// File-level restore. No restore DB fetch comes before it, so it opens the temp-folder
        /// restore DB as already present, sets the version sizes, fetches the paging DB for treated
        /// restores and runs pipe 0.
        /// </summary>
        public class LocalRdFileLevelRestore : BaseProcessLogic
        {
            public LocalRdFileLevelRestore(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            {
            }

            public override void RunProcess()
            {
                string strMethodName = MethodBase.GetCurrentMethod().Name;
                ProcessTrace(strMethodName, "Running process");

                // This flow sets no Preparation phase, so progress keeps its earlier phase until
                // SandboxActions is set below.
                if (ProcessDescriptor.PipeDescriptors.Count < 1)
                {
                    throw new Exception("ALTERR_PROCESSLOGIC_245");
                }

                ProcessTrace(strMethodName, "Updating sizes etc...");
                using (Restore restoreDb = new Restore(this.ProcessDescriptor.FileNames.Source.TempFolder.RestoreDb, this.ProcessDescriptor.TimestampProvider))
                {
                    restoreDb.Open(true);
                    if (this.ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        this.ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp = restoreDb.GetClosestLatestTimeStamp(this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));
                        string versionSource = this.ProcessDescriptor.TimestampProvider.GetDateTimeExtension(this.ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);
                        // The plain size comes from GetOriginalFileSize rather than from the
                        // restore row's SizeFullPlain, which the other restore flows use.
                        this.ProcessDescriptor.FileSizes.Primary.RestoreVersionSizePlainText = restoreDb.GetOriginalFileSize(versionSource);
                    }
                }

                if (Treatment.IsPlaintext(this.ProcessDescriptor.Treatments.RestoreTreatment) == false)
                {
                    ProcessTrace(strMethodName, "Getting paging DB");
                    this.GetPagingDb(true);
                }

                ProgressObject.Phase = DataTransferPhase.SandboxActions;

                ProcessTrace(strMethodName, "Starting restore...");
                // Pipe 0 performs the file-level restore. Completion is marked only after it
                // returns.
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.CompletionTransfer;
            }
        }
    }
}
