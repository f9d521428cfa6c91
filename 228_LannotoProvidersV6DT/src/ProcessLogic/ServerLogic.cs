/*
 * Server-side run logic for the V6DT provider's backup and restore processes, with one nested
 * BaseProcessLogic subclass per process type, each overriding RunProcess. Every RunProcess polls
 * every 100 ms until another party sets the client data transfer descriptor, throwing
 * OperationCanceledException if the abort flag is raised first. It then merges descriptors and
 * updates ProgressObject.Phase, and drives the transfer through the runPipe delegate with a stage
 * index. The rd variants also get, put, copy and move helper databases and main files around the
 * pipe runs and record file sizes in the restore database. The incremental backup exchanges
 * descriptors twice and runs pipe stages 0, 1 and 2, with file renames between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using Lannoto.Base;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.V6DT.Databases;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using System.ServiceModel.Channels;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.DebugTesting;
using static Lannoto.Base.Utilities.DebugTesting.RollbackTest;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.V6DT.ProcessLogic
{
	/// <summary>
	/// Holds only a public parameterless constructor; the work is done by the nested process
	/// classes, each built from the same three constructor arguments that are passed straight to
	/// BaseProcessLogic.
	/// </summary>
	class ServerLogic
	{
		public ServerLogic()
            : base()
        { }

		/// <summary>
		/// Plain backup on the server: waits for the client descriptor, merges it, sets the
		/// progress maximum, then runs pipe stage 0 once; no helper databases are touched and Phase
		/// is left at ExecutingOnsiteDataTransfer rather than set to Complete.
		/// </summary>
		public class ServerSimpleBackup : BaseProcessLogic
        {
            public ServerSimpleBackup(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            { }

            /// <summary>
            /// Executes the process.
            /// </summary>
            public override void RunProcess()
            {
                String methodName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(methodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Setup;

                // The descriptor is filled in from outside this method, so this loop has no
                // timeout: it spins until the descriptor is non-null or Control.Abort becomes
                // true, so it can take up to about 100 ms to notice an abort.
                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                MergeDescriptorsServerSide();

                // Can't do this in the expected "OnInitialise" for server because the update size are only retrieved in following call:
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);

                // Phase is set before RunPipe so progress observers see the transfer phase while
                // the pipe is running.
                ProgressObject.Phase = DataTransferPhase.ExecutingOnsiteDataTransfer;

                // Execute the data transfer
                ProcessTrace(methodName, "Starting pipe...");
                // RunPipe is the delegate given to the constructor; the integer selects the pipe
                // stage, and this process only uses stage 0.
                RunPipe(0);

                ProcessTrace(methodName, "Run process complete");

            }
        }

		/// <summary>
		/// Full rd backup: after the shared wait and merge, it may archive a paging file, runs pipe
		/// stage 0, then promotes the dump file, puts the paging DB, and adds a full-backup record
		/// to the restore DB before putting it back and archiving the signature DB.
		/// </summary>
		public class ServerRdBackupFull : BaseProcessLogic
        {
            public ServerRdBackupFull(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            { }

            /// <summary>
            /// Executes the process.
            /// </summary>
            public override void RunProcess()
            {
                String methodName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(methodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Setup;

                // Same abort-aware wait as in the other processes; MergeDescriptorsServerSide
                // below relies on the descriptor being non-null.
                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                MergeDescriptorsServerSide();

                // Can't do this in the expected "OnInitialise" for server because the update size are only retrieved in following call:
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);

                // The existence check runs before the pipe, so ArchivePagingFile sees any paging
                // DB left by an earlier run before this backup produces its own.
                if (FileOp.Exists(ProcessDescriptor.FileNames.Offsite.Helper.PagingDb))
                {
                    // If a paging DB exists, then the backup is running after a data move.
                    // The paging DB has already be replaced with the original paging DB.
                    ArchivePagingFile();
                }

                // From now on we are running in an offsite backup.
                ProgressObject.Phase = DataTransferPhase.ExecutingOffsiteDataTransfer;

                // Execute the data transfer
                ProcessTrace(methodName, "Starting pipe...");
                RunPipe(0);

                // Complete is set as soon as the pipe returns, so progress reports Complete while
                // the file moves and database updates below are still running.
                ProgressObject.Phase = DataTransferPhase.Complete;

                // New file to be the offsite file.
				ProcessTrace(methodName, "Renaming .data_new to .data");
                // The dump file written by the pipe becomes the offsite timestamped file; this
                // move must precede PutPagingDb and the restore record so they describe the new
                // offsite file.
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Main.DumpFile, 
					ProcessDescriptor.FileNames.Offsite.Main.OffsiteTs, false);

                // Now put the paging db
				ProcessTrace(methodName, "Putting paging DB");
                PutPagingDb(true);

                ProcessTrace(methodName, "Getting size");
                // A missing restore DB is allowed only on the first backup; otherwise the error
                // code and the missing path are thrown joined by the "|^|" separator, and nothing
                // after this point runs.
                if (FileOp.Exists(ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb))
                {
					ProcessTrace(methodName, "Getting restore DB");
                    GetRestoreDb(true);
                }
                else
                {
                    if (!ProcessDescriptor.Options.FirstBackup)
                    {
                        throw new Exception("ALTERR_PROCESSLOGIC_246|^|" + ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb);
                    }
                }

                // Prepare a restore record of the full backup in the restore database
				ProcessTrace(methodName, "Inserting restore file sizes");
                // Only the restore DB path is given, with empty strings for the other two paths,
                // because a full backup has no delta or signature seed to inject; the using block
                // disposes the injector before PutRestoreDb sends the file.
                using (RestoreInject restoreInject = new RestoreInject("", ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb, "", ProcessDescriptor.TimestampProvider))
                {
                    restoreInject.Open();
                    // Without a version timestamp no record is inserted, yet the restore DB is
                    // still put below unchanged.
                    if (ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        // Substring(1) removes the first character of the date-time extension, so
                        // the stored key is the extension without its leading character; the
                        // previous timestamp is empty because a full backup has no predecessor,
                        // and the final argument is true here but false in the incremental insert.
                        restoreInject.InsertFileSizes(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1),
                                                        "",
                                                        ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext,
                                                        ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated,
                                                        ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext,
                                                        ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated,
                                                        ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext,
                                                        ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated,
                                                        0,
                                                        ProcessDescriptor.Treatments.OffsiteTreatment,
                                                        true);
                    }
                }
                

                // Now for the rd backup put the restore database
				ProcessTrace(methodName, "Putting restore DB");
                // Runs after the using block has closed the injector, so the file is no longer
                // open when it is put.
                PutRestoreDb(true);

                // Finally move signature backup to long term archive folder
                if (FileOp.Exists(ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb))
                {
					ProcessTrace(methodName, "Archiving signature DB to rollback folder");
                    // The fourth argument true lets the move replace a signature DB already in the
                    // rollback folder; if no signature DB exists, the step is skipped.
                    FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb, 
						ProcessDescriptor.FileNames.Offsite.RollbackFolder.SignatureDb, false, true); // overwrite it
                }

                // test for rollback branch
                RollbackTest.TestRollback(RollbackStage.FileDumped);

				ProcessTrace(methodName, "Run process completed");
            }
        }

        /// <summary>
        /// Incremental rd backup: two descriptor exchanges with the client, then three pipe stages
        /// (0 computes deltas, 1 runs while delta results are prepared, 2 absorbs changes), with
        /// the main offsite file renamed in steps between them and the restore DB updated last.
        /// </summary>
        public class ServerRdBackupIncremental : BaseProcessLogic
        {
            public ServerRdBackupIncremental(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            { }

            /// <summary>
            /// Executes the process.
            /// </summary>
            public override void RunProcess()
            {
                String methodName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(methodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Setup;

                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                ProcessTrace(methodName, "Merging descriptors server side");
                // First merge of the client descriptor; the later second merge takes in the one
                // the client sends after this handshake.
                MergeDescriptorsServerSide();
                // Clearing the descriptor is what makes the second wait loop below block until a
                // new descriptor arrives; without it the loop would exit at once on the old one.
                ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor = null;

                // PipeRunning is raised and then cleared only once ExchangeDescriptorsLock can be
                // taken, so if another thread holds the lock this thread blocks here with the flag
                // true until that thread releases it.
                ProcessDescriptor.Control.PipeRunning = true;
                ProcessTrace(methodName, "Set pipe running = true");
                lock (ProcessDescriptor.Control.ExchangeDescriptorsLock)
                {
                    ProcessTrace(methodName, "Set pipe running = false");
                    ProcessDescriptor.Control.PipeRunning = false;
                }

                // Second abort-aware wait, this time for the descriptor that replaces the one
                // cleared above.
                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                ProcessTrace(methodName, "Merging descriptors server side");
                MergeDescriptorsServerSide();

                // The progress maximum is set only after the second merge, so it uses the sizes
                // from the latest descriptor.
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);

                // From now on we are running in an offsite backup.
                // First store the signature db, that corresponds to the current restore database.
                ProcessTrace(methodName, "Getting signature DB");
                // The signature DB is fetched and moved into the rollback folder before the pipe
                // runs, keeping a copy that matches the restore DB as it was before this backup;
                // the move overwrites any earlier copy.
                GetSignatureDb(true, false);

                ProcessTrace(methodName, "Moving signature DB to rollback folder");
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Helper.SignatureDb,
                                ProcessDescriptor.FileNames.Offsite.RollbackFolder.SignatureDb,
                                false, true); // overwrite it

                ProgressObject.Phase = DataTransferPhase.ExecutingDeltaCalculation;


                // Execute the data transfer
                ProcessTrace(methodName, "Starting pipe...");
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.CreatingActiveAreasDb;
                ProcessTrace(methodName, "Copying delta DB plain to backup folder");
                // DeltaDbPlain is copied twice: the S8 copy is kept untouched for the second merge
                // after pipe stage 1, while the combined copy below is merged straight away.
                FileOp.SafeCopy(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlain, 
                                ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlainS8, false, true);

                // copy it
                ProcessTrace(methodName, "Copying delta DB plain");
                FileOp.SafeCopy(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlain, 
                                ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombined, false, true);

                // merge calls into it
                ProcessTrace(methodName, "Merging delta databases");
                // DeltaMerge opens the combined file and merges data from the treated delta DB
                // into it; the using block disposes it before the file rename that follows.
                using (DeltaMerge deltaMerge = new DeltaMerge(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombined, 
                                                                ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreated))
                {
                    deltaMerge.Open();
                    deltaMerge.MergeData();
                }

                // 9. Give the results to the client.
                //    We will reference the X files in later steps, so these should not be deleted yet.
                //    Start the pipe activity immediately.
                ProcessTrace(methodName, "Renaming .data to .data_inter");
                // The delta file is moved to the intermediate name before pipe stage 1 so that
                // stage works while the main file is in its intermediate state; the trace text
                // names the renamed files.
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Main.DeltaFile, 
                                ProcessDescriptor.FileNames.Offsite.Main.OffsiteInter, false);

                ProcessTrace(methodName, "Getting paging DB"); // Get it, but do nothing with it yet
                // Fetched here with arguments (false, true) and left unused until PutPagingDb near
                // the end of the process.
                GetPagingDb(false, true);
                ProgressObject.Phase = DataTransferPhase.CreatingActiveAreasDbPhaseInform;

                // While we are checking the results, see if we can start preparing the Delta File
                ProcessTrace(methodName, "Starting delta phase pipe");
                // Stage 1 of the pipe, run after the delta results are in place.
                RunPipe(1);

                ProcessTrace(methodName, "Copying delta DB S8 file");
                // Stage 1 has run, so the plain S8 copy made before the first merge is now
                // combined with the S8 treated delta DB, giving a merged result separate from the
                // first one.
                FileOp.SafeCopy(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbPlainS8,
                                ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombinedS8, false, true);

                // merge calls into it
                ProcessTrace(methodName, "Merging delta databases again (S8)");
                using (DeltaMerge deltaMerge = new DeltaMerge(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombinedS8, 
                                                                ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbTreatedS8))
                {
                    deltaMerge.Open();
                    deltaMerge.MergeData();
                }

                ProcessTrace(methodName, "Archiving delta DB to rollback folder");
                // The merged S8 delta DB is archived to the rollback folder with overwrite and is
                // also the delta source used by RestoreInject below.
                FileOp.SafeCopy(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombinedS8,
                                ProcessDescriptor.FileNames.Offsite.RollbackFolder.DeltaDbCombined,
                                false, true); // overwrite it
                
                ProcessTrace(methodName, "Renaming .data_inter to .data_updating");
                // The intermediate file moves to the updating name only after both merges and the
                // archive copy, so a failure before here leaves it under the intermediate name.
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Main.OffsiteInter,
                                ProcessDescriptor.FileNames.Offsite.Main.OffsiteUpdating, false);

                RollbackTest.TestRollback(RollbackStage.FileDelta);

                // now wait for the client to get the results
                ProgressObject.Phase = DataTransferPhase.ExecutingDeltaMerge;
                ProcessTrace(methodName, "Getting signature DB");
                // Called with (true, true) here, unlike the (true, false) call before stage 0, and
                // before the absorb stage starts.
                GetSignatureDb(true, true);

                // 14. Now start the pipe activity to absorb all the changes.
                ProcessTrace(methodName, "Starting absorb pipe phase...");
                // Stage 2 of the pipe absorbs the changes; the renames below depend on it having
                // finished.
                RunPipe(2);

                ProgressObject.Phase = DataTransferPhase.Complete;
                // 15. Finally rename the X files before the client checks these files.
                ProcessTrace(methodName, "Renaming .data_updating to .data");
                // Promotes the updating file to the offsite timestamped file with the overwrite
                // flag set, then restores the previous delta file to the delta name and deletes
                // the dump file.
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Main.OffsiteUpdating, 
                                ProcessDescriptor.FileNames.Offsite.Main.OffsiteTs, false, true);

                ProcessTrace(methodName, "Renaming .data_prev to .data");
                FileOp.SafeMove(ProcessDescriptor.FileNames.Offsite.Main.DeltaPrevFile, 
                                ProcessDescriptor.FileNames.Offsite.Main.DeltaFile, false, true);

                ProcessTrace(methodName, "Deleting dump file");
                FileOp.SafeDelete(ProcessDescriptor.FileNames.Offsite.Main.DumpFile, true);

                // finally put the paging database
                ProcessTrace(methodName, "Putting paging DB");
                // The paging DB fetched before stage 1 is put back only now, after all main file
                // renames are done.
                PutPagingDb(true);

                // Now update the restore database (after the backup has been completed)
                ProcessTrace(methodName, "Getting restore DB");
                // Unlike the full backup this fetch is unconditional, since an incremental backup
                // needs an existing restore DB to add to.
                GetRestoreDb(true);

                // Prepare a restore record of the delta backup in the restore database
                ProcessTrace(methodName, "Updating restore DB");

                int shrinkCounter = 0;
                List<RestoreFile> deletedRestoreFiles = new List<RestoreFile>();

                // The injector gets the merged S8 delta DB, the restore DB and the signature seed,
                // so the delta record can be built from all three.
                using (RestoreInject restoreInject = new RestoreInject(ProcessDescriptor.FileNames.Offsite.TempFolder.DeltaDbCombinedS8,
                                                                        ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb, 
                                                                        ProcessDescriptor.FileNames.Offsite.TempFolder.SignatureDbSeedForRestoreDb, 
                                                                        ProcessDescriptor.TimestampProvider))
                {
                    restoreInject.Open();

                    // A record is written only when both the version timestamp and the previous
                    // offsite timestamp are set; the file sizes are keyed by the version extension
                    // and linked to the previous one, and delta data is then added under the
                    // previous extension with its existing plaintext size.
                    if (ProcessDescriptor.Timestamps.VersionTimestamp != null)
                    {
                        if (ProcessDescriptor.Timestamps.PreviousTimestampFileOffsite != null)
                        {
                            restoreInject.InsertFileSizes(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1), 
                                                            ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.PreviousTimestampFileOffsite.Value).Substring(1),
                                                            ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext,
                                                            ProcessDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated,
                                                            ProcessDescriptor.FileSizes.Offsite.DumpChangesPlaintext,
                                                            ProcessDescriptor.FileSizes.Offsite.DumpChangesTreated,
                                                            ProcessDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext,
                                                            ProcessDescriptor.FileSizes.Offsite.DeltaFileSizeTreated,
                                                            0,
                                                            ProcessDescriptor.Treatments.OffsiteTreatment,
                                                            false);

                            restoreInject.InsertDeltaData(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.PreviousTimestampFileOffsite.Value).Substring(1),
                                                            ProcessDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext);
                        }
                    }

                    // A retention timestamp that is set and not DateTime.MinValue only produces a
                    // trace; no retention work is done here.
                    if (ProcessDescriptor.Timestamps.RetentionTimestampDtRestore != null)
                    {
                        if (ProcessDescriptor.Timestamps.RetentionTimestampDtRestore != DateTime.MinValue)
                        {
                            ProcessTrace(methodName, "Skipping DtRestore Retention");
                        }
                    }
                }

				// Log restore file deletions when doing rd to data plan cleanup
			    if (deletedRestoreFiles.Count > 0)
			    {
					// Entries are appended to a text log kept next to the helper restore DB.
					ProcessTrace(methodName, "Logging info about " + deletedRestoreFiles.Count + " deleted restore file entries");
					try
					{
						// The log path is the restore DB path with ".log" appended; existing text
						// is read first so new entries are added to the end instead of replacing
						// it.
						string restoreDbLogPath = ProcessDescriptor.FileNames.Offsite.Helper.RestoreDb + ".log";
						string restoreDbLogText = "";
						if (FileOp.Exists(restoreDbLogPath))
							restoreDbLogText = TextWriter.ReadAllText(restoreDbLogPath);

						foreach (var restoreFile in deletedRestoreFiles)
						{
							// Each entry becomes one CRLF-terminated line of eleven pipe-separated
							// fields, starting with the timestamp and ending with the delta reset
							// flag.
							restoreDbLogText += restoreFile.TimeStamp + "|" + restoreFile.SizeFullPlain + "|" +
												restoreFile.SizeFullTreated + "|" + restoreFile.SizeChangesPlain + "|" +
												restoreFile.SizeChangesTreated + "|" + restoreFile.SizeDeltaFilePlain + "|" +
												restoreFile.SizeDeltaFileTreated + "|" + restoreFile.SizeActiveAreas + "|" +
												restoreFile.TreatmentType + "|" + restoreFile.FullFileAvailable + "|" +
												restoreFile.DeltaReset + "\r\n";
						}

						TextWriter.WriteAllText(restoreDbLogPath, restoreDbLogText);
					}
					catch (Exception ex)
					{
						// A logging failure is traced and swallowed, so it never stops the backup.
						ProcessTrace(methodName, "Could not log restore file deleted entries", ex);
					}
			    }

                // Shrinking happens only when the counter is above 5.
                if (shrinkCounter > 5)
                {
                    ProcessTrace(methodName, "SHRINKING DATABASE: " + ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb);
                    // The shrunken copy goes to a sibling "_shrinking" file, is given a one-second
                    // pause, then is copied over the original restore DB with overwrite before the
                    // put below.
                    string targetFilename = ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb + "_shrinking";
                    ProcessTrace(methodName, "Using temp file: " + targetFilename);
                    RestoreInject.ShrinkDatabase(ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb,
                        targetFilename, ProcessDescriptor.TimestampProvider, ProcessDescriptor.LogProvider);

                    ProcessTrace(methodName, "Shrink operation complete");
                    System.Threading.Thread.Sleep(1000);

                    ProcessTrace(methodName, "Copying file");
                    FileOp.SafeCopy(targetFilename, ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb, true, true);

                    ProcessTrace(methodName, "File Copied");
                }

                // Now for the incremental rd backup put the restore database.
                ProcessTrace(methodName, "Putting restore DB");
                // Put after the using block and any shrink, so the uploaded file is closed and
                // holds the new record.
                PutRestoreDb(true);

                // Rollback test hook for the stage before absorption, run after the restore DB has
                // been put.
                RollbackTest.TestRollback(RollbackStage.ArchiveBeforeAbsorb);

                ProcessTrace(methodName, "Run process completed");
            }
        }

        /// <summary>
        /// Plain restore on the server: wait, merge, run pipe stage 0 under the
        /// active-data-transfer phase, then mark Complete; unlike the simple backup it does not
        /// update the progress maximum.
        /// </summary>
        public class ServerSimpleRestore : BaseProcessLogic
        {
            public ServerSimpleRestore(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            { }

            /// <summary>
            /// Executes the process.
            /// </summary>
            public override void RunProcess()
            {
                String methodName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(methodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Setup;

                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                ProcessTrace(methodName, "Merging descriptors server side");
                MergeDescriptorsServerSide();

                ProgressObject.Phase = DataTransferPhase.ExecutingOnActiveDataTransfer;

                // Execute the data transfer
                ProcessTrace(methodName, "Starting pipe...");
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.Complete;

                ProcessTrace(methodName, "Run process completed");

            }
        }

        /// <summary>
        /// Rd restore: after the shared wait and merge it gathers the helper databases the restore
        /// pipe needs (signature when sandbox verification is on, restore or express DB, extents if
        /// one exists, paging), reads the chosen version's sizes from the restore DB, then runs
        /// pipe stage 0.
        /// </summary>
        public class ServerRdRestore : BaseProcessLogic
        {
            public ServerRdRestore(ProcessDescriptor processDescriptor, DataTransferProgress progressObject, Action<int> runPipe)
                : base(processDescriptor, progressObject, runPipe)
            { }

            /// <summary>
            /// Executes the process.
            /// </summary>
            public override void RunProcess()
            {
                String methodName = MethodBase.GetCurrentMethod().Name;

                ProcessTrace(methodName, "Running process");

                ProgressObject.Phase = DataTransferPhase.Setup;

                while (ProcessDescriptor.ProcessLogic.ClientDataTransferDescriptor == null)
                {
                    if (ProcessDescriptor.Control.Abort)
                    {
                        throw new OperationCanceledException("ABORTED");
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }

                // From the client, we should now have received the treatment to use.
                // Retrieve that from the file client data transfer descriptor.
                ProcessTrace(methodName, "Merging descriptors server side");
                MergeDescriptorsServerSide();

                if (ProcessDescriptor.Options.SandboxVerification)
                {
                    ProcessTrace(methodName, "Getting signature DB");
                    GetSignatureDb(true, false);
                }

                ProcessTrace(methodName, "Getting restore DB");
                // GetValueOrDefault gives default(DateTime) when no version timestamp is set, so
                // an extension is always built here; Substring(1) drops its first character as
                // elsewhere.
                GetRestoreOrExpressDb(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.GetValueOrDefault()).Substring(1),
                                        true);

	            // The extents DB is optional, but once a previous one exists, failing to get it
	            // stops the restore with an error code.
	            if (FileOp.Exists(ProcessDescriptor.FileNames.Offsite.Helper.ExtentsDb))
	            {
					ProcessTrace(methodName, "Previous extents file exists...");
					if (!GetExtentsDb(true))
					{
						ProcessTrace(methodName, "Didn't manage to get extents Db");
						throw new Exception("ALTERR_PROCESSLOGIC_661");
					}
	            }
	            else
	            {
					ProcessTrace(methodName, "Previous extents file does not exist.");
	            }

				ProcessTrace(methodName, "Updating sizes etc...");
                // The restore DB just fetched into the temp folder is opened with a null third
                // argument; the using block closes it before the progress update and paging fetch.
                using (Restore restore = new Restore(ProcessDescriptor.FileNames.Offsite.TempFolder.RestoreDb, ProcessDescriptor.TimestampProvider, null))
                {
                    restore.Open(true);

                    if (ProcessDescriptor.Timestamps.VersionTimestamp.HasValue)
                    {
                        // Set up these dates, so we can correctly track recover point if the backup is stopped.
                        ProcessDescriptor.InternalTimestamps.RestoreLatestTimestamp =
                            restore.GetClosestLatestTimeStamp(ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1));

                        string selection = ProcessDescriptor.TimestampProvider.GetDateTimeExtension(ProcessDescriptor.Timestamps.VersionTimestamp.Value).Substring(1);

                        // The restore file is looked up by the same extension key, and its full
                        // plaintext size becomes the restore version size.
                        RestoreFile restoreFile = restore.GetRestoreFile(selection);
                        ProcessDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText = restoreFile.SizeFullPlain;
                    }
                }

                // Important to do this now, to update the progress object with file sizes from offsite, if not yet available from DB restore
                ProcessDescriptorBuilder.UpdateProgressMaxFromProcessLogic(ProcessDescriptor);
                ProcessTrace(methodName, "Getting paging DB"); // Get it, but do nothing with it yet
                // Fetched with (true, true), unlike the (false, true) call in the incremental
                // backup; the paging DB is not put back in this process.
                GetPagingDb(true, true);

                ProgressObject.Phase = DataTransferPhase.ExecutingOnActiveDataTransfer;

                // Execute the data transfer
                ProcessTrace(methodName, "Starting restore pipe...");
                // The single restore pipe stage runs only after every helper database above is in
                // place.
                RunPipe(0);

                ProgressObject.Phase = DataTransferPhase.Complete;

                ProcessTrace(methodName, "Run process completed");

            }
        }
    }
}
