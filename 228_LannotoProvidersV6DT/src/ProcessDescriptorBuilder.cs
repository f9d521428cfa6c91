/*
 * Turns a ProcessDescriptor's option flags into a runnable plan. BuildProcessDescriptor first
 * picks a process type, then creates the matching process-logic object and the pipe list, and
 * fills each pipe's filter chain. Next it derives every working path from the backup file names
 * and timestamps, reads the starting sizes from disk or stream, and sets each pipe's progress
 * counters, files to open and stream flags. Every step changes the same descriptor, and later
 * steps read what earlier ones wrote, so their order matters. UpdateProgressMaxFromProcessLogic
 * recomputes progress maxima from size fields that the build itself resets to zero.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Providers.V6DT.Filters;
using static Lannoto.Providers.V6DT.Filters.LocalChecksumCalculators;
using static Lannoto.Providers.V6DT.Filters.LocalRdReaders;
using static Lannoto.Providers.V6DT.Filters.LocalRdWriters;
using static Lannoto.Providers.V6DT.Filters.LocalSimpleReaders;
using static Lannoto.Providers.V6DT.Filters.LocalSimpleWriters;
using static Lannoto.Providers.V6DT.Filters.Treatment;
using static Lannoto.Providers.V6DT.Filters.WcfReceivers;
using static Lannoto.Providers.V6DT.Filters.WcfSenders;
using Lannoto.Providers.V6DT.Paging;
using static Lannoto.Providers.V6DT.ProcessLogic.ClientLogic;
using static Lannoto.Providers.V6DT.ProcessLogic.LocalLogic;
using static Lannoto.Providers.V6DT.ProcessLogic.ServerLogic;
using Lannoto.Resources.Strings;
using System;
using Lannoto.Providers.V6DT.Pipes;


namespace Lannoto.Providers.V6DT
{
    /// <summary>
    /// Holds no state of its own. Every method reads and writes the ProcessDescriptor passed in,
    /// and the private Set methods only give consistent results when run in the order
    /// BuildProcessDescriptor uses.
    /// </summary>
    internal static class ProcessDescriptorBuilder
    {
        /// <summary>
        /// Appends the Splitter type and then the Aggregator type to a pipe's list when the
        /// treatment that governs the current operation is not plaintext, and adds nothing
        /// otherwise. Callers make the call between a pipe's reader and its later filters, so the
        /// pair lands in the middle of the chain. The collection is changed in place and nothing is
        /// returned.
        /// </summary>
        private static void AddTreatment(ProcessDescriptor processDescriptor, System.Collections.Generic.ICollection<Type> filterTypes)
        {
            // On the server side the method adds nothing, whatever the treatment values are. A
            // server descriptor's filter count, and with it any ProgressFilter of Count - 1,
            // therefore never depends on treatment settings.
            if (processDescriptor.WcfOptions.ServerSide)
                return;

            // Restore, verification and file-level restore are judged by RestoreTreatment. Any
            // other local operation uses PrimaryTreatment, and an offsite client operation uses
            // OffsiteTreatment. The three branches differ only in which treatment they test, and
            // each adds the same two types in the same order.
            if (processDescriptor.Options.Restore || processDescriptor.Options.Verification || processDescriptor.Options.Flr)
            {
                if (!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment))
                {
                    filterTypes.Add(typeof(Splitter));
                    filterTypes.Add(typeof(Aggregator));
                }
            }
            else if (!processDescriptor.Options.Offsite)
            {
                if (!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.PrimaryTreatment))
                {
                    filterTypes.Add(typeof(Splitter));
                    filterTypes.Add(typeof(Aggregator));
                }
            }
            else
            {
                if (!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.OffsiteTreatment))
                {
                    filterTypes.Add(typeof(Splitter));
                    filterTypes.Add(typeof(Aggregator));
                }
            }
        }

        /// <summary>
        /// Returns the size of the file at filePath, or 0 when the path is null, empty or names no
        /// existing file, so a missing source gives a zero size instead of an exception. With vss
        /// false it calls FileOp.GetFileSize with true as its second argument; with vss true it
        /// calls FileOp.GetFileSizeVss instead.
        /// </summary>
        private static long UpdateSize(string filePath, bool vss = false)
        {
            if (!string.IsNullOrEmpty(filePath) && FileOp.Exists(filePath))
                return vss == false ? FileOp.GetFileSize(filePath, true) : FileOp.GetFileSizeVss(filePath);

            return 0;
        }

        /// <summary>
        /// Sets four per-pipe stream flags from the pipe type, the OS version, the source details
        /// and two override marker files. It reads PipeType and FileNames.Primary.Main.PrimaryNoTs,
        /// so it must run after SetPipeList and SetFileNames. It is the last step of
        /// BuildProcessDescriptor.
        /// </summary>
        private static void SetPipeOptions(ProcessDescriptor processDescriptor)
        {
            // Each override is on only when a file with its fixed override name exists under
            // ProfileFolderProvider.OverrideFolderParent; with no provider both stay false. The
            // files are checked once, before the loop, so every pipe in one build sees the same
            // answer.
            var overrideWriteRetries = false;
            if (processDescriptor.ProfileFolderProvider != null)
            {
                overrideWriteRetries = FileOp.Exists(Paths.Combine(processDescriptor.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideWriteRetries));
            }

            var overrideWriteThrough = false;
            if (processDescriptor.ProfileFolderProvider != null)
            {
                overrideWriteThrough = FileOp.Exists(Paths.Combine(processDescriptor.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideWriteThrough));
            }

            foreach (var pipeDescriptor in processDescriptor.PipeDescriptors)
            {
                // ReadReset is set only when the OS version is at least 6.2, the source is flagged
                // SourceIsCsv, and the pipe reads the source file or shadow directly. Stream-fed
                // pipes never get it.
                pipeDescriptor.StreamOptions.ReadReset =
                    Environment.OSVersion.Version >= new Version(6, 2) &&
                    processDescriptor.Details.SourceIsCsv && (pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupFullFromShadow ||
                    pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalScanFile ||
                    pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile ||
                    pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile);

                // Only the three full-backup pipe types get periodic flushing. Every incremental,
                // restore, verification and client pipe has the flag set to false here, replacing
                // any earlier value.
                pipeDescriptor.StreamOptions.PeriodicalFlushOnNewFile =
                    pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupFullFromShadow ||
                    pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupFullFromStream ||
                    pipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupFull;

                // Because this test reuses PeriodicalFlushOnNewFile, network write retries can
                // only be on for the same three full-backup pipe types. They also need the retries
                // override file, and the primary no-timestamp path must be a network location.
                // Example: a LocalRdBackupFullFromStream pipe writing to a network share with the
                // override file present gets true; the same pipe without the file gets false.
                pipeDescriptor.StreamOptions.NetworkWriteRetries = overrideWriteRetries && pipeDescriptor.StreamOptions.PeriodicalFlushOnNewFile && 
                    Paths.BasicPathOps.IsNetworkLocation(processDescriptor.FileNames.Primary.Main.PrimaryNoTs);

                // Write-through is limited to the five absorb pipe types, local and server, and
                // needs the write-through override file. With no ProfileFolderProvider it is false
                // for every pipe.
                pipeDescriptor.StreamOptions.WriteThrough = overrideWriteThrough &&
                    (pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile ||
                     pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream ||
                     pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile ||
                     pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream ||
                     pipeDescriptor.PipeType == PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb);
            }
        }

        /// <summary>
        /// Fills each pipe's FilesToOpen.Source and Destination from the paths SetFileNames
        /// produced, so it must run after SetFileNames. In the reverse-delta backup branch those
        /// paths share one timestamped base name: the full-backup pipes write PrimaryNew, the delta
        /// pipe reads PrimaryInter, and the absorb pipes write PrimaryUpdating.
        /// </summary>
        private static void SetPipeFilesToOpen(ProcessDescriptor processDescriptor)
        {
            foreach (var pipeDescriptor in processDescriptor.PipeDescriptors)
            {
                switch (pipeDescriptor.PipeType)
                {
                    case PipeProperties.PipeType.LocalSimpleBackup:
                        // The simple local backup copies from the shadow path straight to the
                        // timestamped primary file. The reverse-delta full backup below writes to
                        // PrimaryNew instead.
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Source.Main.VssFilePath;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupFullFromShadow:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Source.Main.VssFilePath;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryNew;
                        break;

                    case PipeProperties.PipeType.LocalSimpleRestore:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Source.RestoreLocation.RestorePath;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupFullFromStream:
                        // The stream-fed full and scan pipes get the literal marker DtStream as
                        // their source instead of a path. The two stream-fed absorb pipes further
                        // down get an empty source. Only the file-fed variants point at
                        // VssFilePath.
                        pipeDescriptor.FilesToOpen.Source = "DtStream";
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryNew;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanFile:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Source.Main.VssFilePath;
                        // Scan pipes have no output file, so Destination is set to an empty
                        // string. The stream restore, verification, sandbox and file-level restore
                        // pipes are handled the same way.
                        pipeDescriptor.FilesToOpen.Destination = "";
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanStream:
                        pipeDescriptor.FilesToOpen.Source = "DtStream";
                        pipeDescriptor.FilesToOpen.Destination = "";
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalDelta:
                        // The delta pipe reads the intermediate primary file and writes DeltaFile,
                        // the name SetFileNames built from the previous primary timestamp.
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryInter;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.DeltaFile;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Source.Main.VssFilePath;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryUpdating;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream:
                        pipeDescriptor.FilesToOpen.Source = "";
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryUpdating;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Source.Main.VssFilePath;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryUpdating;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream:
                        pipeDescriptor.FilesToOpen.Source = "";
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Primary.Main.PrimaryUpdating;
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreDisk:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Source.RestoreLocation.RestorePath;
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreStream:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        pipeDescriptor.FilesToOpen.Destination = "";
                        break;

                    // Both harness verification pipes and the read-only sandbox read the
                    // timestamped primary file and have no destination file.
                    case PipeProperties.PipeType.LocalRdHarnessVerificationFull:
                    case PipeProperties.PipeType.LocalRdHarnessVerificationVersion:
                    case PipeProperties.PipeType.LocalRdReadOnlySandbox:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        pipeDescriptor.FilesToOpen.Destination = "";
                        break;

                    // Client pipes set only the side that is a local file. The other side keeps
                    // whatever value the pipe descriptor already holds, because SetFilterList
                    // gives these pipes a send or receive filter at that end instead of a file
                    // reader or writer.
                    case PipeProperties.PipeType.ClientSimpleBackup:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        break;

                    case PipeProperties.PipeType.ClientSimpleRestore:
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Source.RestoreLocation.RestorePath;
                        break;

                    case PipeProperties.PipeType.ClientRdBackupFull:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        break;

                    case PipeProperties.PipeType.ClientRdBackupIncrementalDump:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        break;

                    case PipeProperties.PipeType.ClientRdRestoreDisk:
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Source.RestoreLocation.RestorePath;
                        break;

                    case PipeProperties.PipeType.ClientRdRestoreStream:
                        // no files
                        break;

                    // Server pipes use only offsite names. ServerRdBackupFull and
                    // ServerRdBackupIncrementalDump both write to DumpFile, which SetFileNames
                    // names from the current offsite timestamp.
                    case PipeProperties.PipeType.ServerSimpleBackup:
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Offsite.Main.OffsiteTs;
                        break;

                    case PipeProperties.PipeType.ServerSimpleRestore:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Offsite.Main.OffsiteTs;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupFull:
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Offsite.Main.DumpFile;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDump:
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Offsite.Main.DumpFile;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDelta:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Offsite.Main.OffsiteInter;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Offsite.Main.DeltaPrevFile;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb:
                        // The server absorb pipe reads back the DumpFile written by the dump pipe
                        // and writes OffsiteUpdating. SetPipeList places the dump pipe before the
                        // absorb pipe in the list.
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Offsite.Main.DumpFile;
                        pipeDescriptor.FilesToOpen.Destination = processDescriptor.FileNames.Offsite.Main.OffsiteUpdating;
                        break;

                    case PipeProperties.PipeType.ServerRdRestore:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Offsite.Main.OffsiteTs;
                        break;

                    case PipeProperties.PipeType.LocalRdFileLevelRestore:
                        pipeDescriptor.FilesToOpen.Source = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                        pipeDescriptor.FilesToOpen.Destination = "";
                        break;

                    default:
                        // Any pipe type without a case here makes the whole build fail with
                        // ArgumentOutOfRangeException. A new pipe type therefore needs a case
                        // here, in SetFilterList and in SetPipeProgressFilterAndMax.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Recomputes ProgressMax, and for the absorb pipes PreviousProgress, from the current
        /// FileSizes values. SetFileSizes resets the change counts and restore-version sizes to
        /// zero during the build, so the results depend on what those fields hold when this is
        /// called. Pipe types without a case keep their existing ProgressMax, because the switch
        /// has no default.
        /// </summary>
        public static void UpdateProgressMaxFromProcessLogic(ProcessDescriptor processDescriptor)
        {
            foreach (var pipeDescriptor in processDescriptor.PipeDescriptors)
            {
                switch (pipeDescriptor.PipeType)
                {
                    // The five local incremental pipes share one formula. Here latestSizeExisting
                    // is the source file size, and latestSizeUpdated is the plaintext size of the
                    // existing primary file.
                    case PipeProperties.PipeType.LocalRdBackupIncrementalDelta:
                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile:
                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream:
                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile:
                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream:
                        {
                            var latestSizeExisting = processDescriptor.FileSizes.Source.CommonSourceFileSize;
                            var latestSizeUpdated = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;

                            // Both arms of the conditional come to changes + latestSizeUpdated -
                            // latestSizeExisting. Example with changes 30: source 100 and primary
                            // 80 gives shrunk true and 30 - 20 = 10. Source 80 and primary 100
                            // gives 100 - 80 + 30 = 50.
                            var shrunk = latestSizeExisting > latestSizeUpdated;

                            pipeDescriptor.ProgressMax = shrunk
                                ? processDescriptor.FileSizes.Source.ScanCbtChangesPlaintext - (latestSizeExisting - latestSizeUpdated)
                                : latestSizeUpdated - latestSizeExisting + processDescriptor.FileSizes.Source.ScanCbtChangesPlaintext;

                            // Only the absorb pipes store this intermediate value as
                            // PreviousProgress. The delta pipe keeps the PreviousProgress it
                            // already had, which SetPipeProgressFilterAndMax sets to 0. In the
                            // first example above an absorb pipe gets PreviousProgress 10.
                            if (pipeDescriptor.PipeType != PipeProperties.PipeType.LocalRdBackupIncrementalDelta)
                                pipeDescriptor.PreviousProgress = pipeDescriptor.ProgressMax;

                            // The change count is then added a second time, so the final maximum
                            // is twice the changes plus the size difference: 10 + 30 = 40 in the
                            // first example and 50 + 30 = 80 in the second.
                            pipeDescriptor.ProgressMax += processDescriptor.FileSizes.Source.ScanCbtChangesPlaintext;
                        }
                        break;

                    case PipeProperties.PipeType.LocalRdHarnessVerificationFull:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.RestoreVersionSizePlainText;
                        break;

                    case PipeProperties.PipeType.LocalRdHarnessVerificationVersion:
                        // This case asks the file system on every call instead of reading
                        // FileSizes, so the maximum is the on-disk size of PrimaryTs at that
                        // moment.
                        pipeDescriptor.ProgressMax = FileOp.GetFileSize(processDescriptor.FileNames.Primary.Main.PrimaryTs, true);
                        break;

                    case PipeProperties.PipeType.LocalRdReadOnlySandbox:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.RestoreVersionSizePlainText;
                        break;

                    // Dump pipes on both the client and the server count only the dumped change
                    // bytes. Their maximum is DumpChangesPlaintext alone, with no size adjustment.
                    case PipeProperties.PipeType.ClientRdBackupIncrementalDump:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.DumpChangesPlaintext;
                        break;

                    case PipeProperties.PipeType.ServerSimpleBackup:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupFull:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDump:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.DumpChangesPlaintext;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDelta:
                    case PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb:
                        {
                            // The server delta and absorb pipes repeat the local formula. The
                            // primary plaintext size plays latestSizeExisting, the offsite
                            // plaintext size plays latestSizeUpdated, and DumpChangesPlaintext is
                            // the change count. Example: primary 100, offsite 100 and dump changes
                            // 40 give 40, then PreviousProgress 40 for the absorb pipe, then a
                            // final maximum of 80.
                            var latestSizeExisting = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                            var latestSizeUpdated = processDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext;

                            var shrunk = latestSizeExisting > latestSizeUpdated;

                            pipeDescriptor.ProgressMax = shrunk
                                ? processDescriptor.FileSizes.Offsite.DumpChangesPlaintext - (latestSizeExisting - latestSizeUpdated)
                                : latestSizeUpdated - latestSizeExisting + processDescriptor.FileSizes.Offsite.DumpChangesPlaintext;

                            if (pipeDescriptor.PipeType != PipeProperties.PipeType.ServerRdBackupIncrementalDelta)
                                pipeDescriptor.PreviousProgress = pipeDescriptor.ProgressMax;

                            pipeDescriptor.ProgressMax += processDescriptor.FileSizes.Offsite.DumpChangesPlaintext;
                        }
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreDisk:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.RestoreVersionSizePlainText;
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreStream:
                        // A nonzero RestoreVersionSizeActive replaces the primary restore-version
                        // plaintext size as the stream restore maximum; zero selects the plaintext
                        // size. The client stream restore case below does the same with the
                        // offsite size.
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.RestoreVersionSizeActive == 0
                            ? processDescriptor.FileSizes.Primary.RestoreVersionSizePlainText
                            : processDescriptor.FileSizes.Source.RestoreVersionSizeActive;
                        break;

                    // Client simple and disk restores take their maximum from the offsite
                    // restore-version size. ServerRdRestore and ServerSimpleRestore below do the
                    // same.
                    case PipeProperties.PipeType.ClientSimpleRestore:
                    case PipeProperties.PipeType.ClientRdRestoreDisk:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText;
                        break;

                    case PipeProperties.PipeType.ClientRdRestoreStream:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.RestoreVersionSizeActive == 0
                            ? processDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText
                            : processDescriptor.FileSizes.Source.RestoreVersionSizeActive;
                        break;

                    case PipeProperties.PipeType.ServerRdRestore:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText;
                        break;

                    case PipeProperties.PipeType.ServerSimpleRestore:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText;
                        break;
                }
            }
        }

        /// <summary>
        /// For every pipe, sets which filter's byte count drives progress (ProgressFilter, an index
        /// into FilterTypes), whether progress counts theoretical bytes, and a starting ProgressMax
        /// where a size is already known. It reads FilterTypes.Count and FileSizes, so it must run
        /// after SetFilterList and SetFileSizes. Each pipe type that gets no ProgressMax here has a
        /// case in UpdateProgressMaxFromProcessLogic.
        /// </summary>
        private static void SetPipeProgressFilterAndMax(ProcessDescriptor processDescriptor)
        {
            foreach (var pipeDescriptor in processDescriptor.PipeDescriptors)
            {
                // Every pipe starts with ProgressTheoreticalBytes false and PreviousProgress 0.
                // Only the cases below that assign true change the first, and nothing in this
                // method changes the second.
                pipeDescriptor.ProgressTheoreticalBytes = false;
                pipeDescriptor.PreviousProgress = 0;

                switch (pipeDescriptor.PipeType)
                {
                    case PipeProperties.PipeType.LocalSimpleBackup:
                        // A ProgressFilter of 0 measures at the first filter, the reader. A simple
                        // local backup takes its maximum from the VSS file size recorded by
                        // SetFileSizes.
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.VssFileSize;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    case PipeProperties.PipeType.LocalSimpleRestore:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        // Count - 1 points at the last filter, the restore writer, so progress
                        // follows the bytes written out. With a non-plaintext restore treatment
                        // AddTreatment makes this list four entries long, giving index 3;
                        // otherwise it has two entries and the index is 1.
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupFullFromShadow:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.CommonSourceFileSize;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupFullFromStream:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.CommonSourceFileSize;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanFile:
                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanStream:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Source.CommonSourceFileSize;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    // The delta and absorb pipes measure at the reader and count theoretical
                    // bytes. Their ProgressMax is left to UpdateProgressMaxFromProcessLogic, which
                    // computes it from the change counts.
                    case PipeProperties.PipeType.LocalRdBackupIncrementalDelta:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreDisk:
                        // The index must be taken after SetFilterList has built the list, because
                        // the list's length depends on sandbox verification and treatment. For
                        // example, a sandbox restore with a non-plaintext restore treatment has
                        // six filters, so the writer is at index 5.
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    case PipeProperties.PipeType.LocalRdRestoreStream:
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    case PipeProperties.PipeType.LocalRdHarnessVerificationFull:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdHarnessVerificationVersion:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.LocalRdReadOnlySandbox:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    // ClientSimpleBackup starts from the existing primary plaintext size that
                    // SetFileSizes read from PrimaryTs, the same file SetPipeFilesToOpen gives
                    // this pipe as its source.
                    case PipeProperties.PipeType.ClientSimpleBackup:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    case PipeProperties.PipeType.ClientSimpleRestore:
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    // ClientRdBackupFull gets a maximum here but has no case in
                    // UpdateProgressMaxFromProcessLogic, so this starting value is the only one
                    // this class gives it.
                    case PipeProperties.PipeType.ClientRdBackupFull:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext;
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ClientRdBackupIncrementalDump:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ClientRdRestoreDisk:
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    case PipeProperties.PipeType.ClientRdRestoreStream:
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        break;

                    case PipeProperties.PipeType.ServerSimpleBackup:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    // ServerSimpleRestore starts from the offsite plaintext size.
                    // UpdateProgressMaxFromProcessLogic, when called, replaces that with the
                    // offsite restore-version size.
                    case PipeProperties.PipeType.ServerSimpleRestore:
                        pipeDescriptor.ProgressMax = processDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext;
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupFull:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDump:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDelta:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb:
                        pipeDescriptor.ProgressFilter = 0;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    case PipeProperties.PipeType.ServerRdRestore:
                        pipeDescriptor.ProgressFilter = pipeDescriptor.FilterTypes.Count - 1;
                        pipeDescriptor.ProgressTheoreticalBytes = true;
                        break;

                    // File-level restore has a fixed maximum of 0. It measures at
                    // OnePassFilterFlr, which is its only filter unless the treatment pair follows
                    // it.
                    case PipeProperties.PipeType.LocalRdFileLevelRestore:
                        pipeDescriptor.ProgressMax = 0;
                        pipeDescriptor.ProgressFilter = 0;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Fills the starting sizes of the source, primary and offsite files, then zeroes the
        /// change-count, delta, updated and restore-version fields. Which file it inspects depends
        /// on the operation flags and on which side of the connection the descriptor is. It reads
        /// paths made by SetFileNames, so it must run after that step. A file that does not exist
        /// leaves its sizes untouched instead of failing.
        /// </summary>
        private static void SetFileSizes(ProcessDescriptor processDescriptor)
        {
            // Source sizes are read only for a local backup, that is, when none of the offsite,
            // restore, file-level restore and verification flags is set.
            if (!processDescriptor.Options.Offsite && !processDescriptor.Options.Restore && !processDescriptor.Options.Flr && !processDescriptor.Options.Verification)
            {
                // source file
                if (processDescriptor.Files.SourceStream != null)
                {
                    // With a source stream, both fields take the stream's length.
                    processDescriptor.FileSizes.Source.StreamFileSize = processDescriptor.Files.SourceStream.Length;
                    processDescriptor.FileSizes.Source.OriginalVmFileSize = processDescriptor.Files.SourceStream.Length;
                    // VSS size will be 0, we take DT stream size instead
                }
                else
                {
                    // Without a stream, both sizes come from disk through UpdateSize, which gives
                    // 0 for a missing path. The VSS-aware size call is used unless Options.Express
                    // is set.
                    processDescriptor.FileSizes.Source.OriginalVmFileSize = UpdateSize(processDescriptor.FileNames.Source.Main.OriginalVmFilePath);
                    processDescriptor.FileSizes.Source.VssFileSize = UpdateSize(processDescriptor.FileNames.Source.Main.VssFilePath, !processDescriptor.Options.Express);
                }
            }

            // On the server side the offsite file is inspected; every other descriptor inspects a
            // primary file instead.
            if (processDescriptor.WcfOptions.ServerSide)
            {
                // offsite file
                var offsiteFile = "";

                // A restore uses OffsiteTs, and any backup other than a reverse-delta full backup
                // uses DeltaFile. A reverse-delta full backup leaves offsiteFile as the initial
                // empty string.
                if (processDescriptor.Options.Restore)
                    offsiteFile = processDescriptor.FileNames.Offsite.Main.OffsiteTs;
                else if (!processDescriptor.Options.ReverseDelta || !processDescriptor.Options.FullBackup)
                    offsiteFile = processDescriptor.FileNames.Offsite.Main.DeltaFile;
                
                if (FileOp.Exists(offsiteFile))
                {
                    // For reverse delta the plaintext length comes from the data file through
                    // PagingStream, and a reverse-delta restore records nothing here. The treated
                    // size is recorded only in the non-reverse-delta branch.
                    if (processDescriptor.Options.ReverseDelta)
                    {
                        if (!processDescriptor.Options.Restore)
                        {
                            processDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext = PagingStream.GetOriginalFileLengthFromDataFile(offsiteFile);
                        }
                        
                    }
                    else
                    {
                        // Outside reverse delta, the file's first eight bytes hold the plaintext
                        // length as a 64-bit integer, decoded by BitConverter in the machine's
                        // byte order, and the size on disk is the treated size. Example: a
                        // 1,048,600-byte file whose header encodes 1,048,576 gives treated
                        // 1,048,600 and plaintext 1,048,576.
                        processDescriptor.FileSizes.Offsite.LatestSizeExistingTreated = FileOp.GetFileSize(offsiteFile, true);

                        var bytes = new byte[8];

                        using (var fs = new AltFileStream(offsiteFile, AltFileStream.OpenMode.Open))
                        {

                            // A read that returns fewer than eight bytes throws an exception
                            // carrying an error code instead of leaving the plaintext size unset.
                            if (fs.Read(bytes, 0, 8) == 8)
                                processDescriptor.FileSizes.Offsite.LatestSizeExistingPlaintext = BitConverter.ToInt64(bytes, 0);
                            else
                                throw new Exception("ALTERR_PROCESS_001");
                        }

                    }
                }
            }
            else
            {
                // primary file
                var primaryFile = "";

                // Verification and file-level restore inspect no primary file. A restore inspects
                // PrimaryTs only when it is neither reverse delta nor offsite, and an offsite
                // client backup inspects PrimaryTs. Any other backup that is not a full backup
                // inspects DeltaFile, and a local full backup inspects none.
                if (processDescriptor.Options.Verification || processDescriptor.Options.Flr)
                {
                    // nothing
                }
                else if (processDescriptor.Options.Restore)
                {
                    if (!processDescriptor.Options.ReverseDelta && !processDescriptor.Options.Offsite)
                        primaryFile = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                }
                else if (processDescriptor.Options.Offsite)
                        primaryFile = processDescriptor.FileNames.Primary.Main.PrimaryTs;
                else if (!processDescriptor.Options.FullBackup)
                    primaryFile = processDescriptor.FileNames.Primary.Main.DeltaFile;

                if (FileOp.Exists(primaryFile))
                {
                    // The plaintext test uses RestoreTreatment for restore, file-level restore and
                    // verification, and PrimaryTreatment otherwise. The offsite flag is not part
                    // of this test, so an offsite client backup also judges the primary file by
                    // PrimaryTreatment.
                    if ((processDescriptor.Options.Restore || processDescriptor.Options.Flr || processDescriptor.Options.Verification) ? Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) : Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.PrimaryTreatment))
                    {
                        // A plaintext file is not read for a header, so its treated and plaintext
                        // sizes are both the size on disk.
                        processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext = processDescriptor.FileSizes.Primary.LatestSizeExistingTreated = FileOp.GetFileSize(primaryFile, true);
                    }
                    else
                    {
                        processDescriptor.FileSizes.Primary.LatestSizeExistingTreated = FileOp.GetFileSize(primaryFile, true);

                        if (processDescriptor.Options.ReverseDelta)
                        {
                            // Reverse-delta data files are sized through PagingStream. Other
                            // treated files have their plaintext length read from the first eight
                            // bytes, the same way as on the server side.
                            processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext = PagingStream.GetOriginalFileLengthFromDataFile(primaryFile);
                        }
                        else
                        {
                            var bytes = new byte[8];

                            using (var fs = new AltFileStream(primaryFile, AltFileStream.OpenMode.Open))
                            {

                                if (fs.Read(bytes, 0, 8) == 8)
                                    processDescriptor.FileSizes.Primary.LatestSizeExistingPlaintext = BitConverter.ToInt64(bytes, 0);
                                else
                                    throw new Exception("ALTERR_PROCESS_002");
                            }
                        }
                    }
                }
            }

            // These fields are zeroed on every build, whichever branch ran above, so
            // UpdateProgressMaxFromProcessLogic sees zero for them until something assigns them
            // again. The existing-size fields set above are left as they are.
            processDescriptor.FileSizes.Source.ScanCbtChangesPlaintext = 0;
            processDescriptor.FileSizes.Source.ScanCbtChangesTreated = 0;
            processDescriptor.FileSizes.Primary.DeltaFileSizePlaintext = 0;
            processDescriptor.FileSizes.Primary.DeltaFileSizeTreated = 0;
            processDescriptor.FileSizes.Primary.LatestSizeUpdatedPlaintext = 0;
            processDescriptor.FileSizes.Primary.LatestSizeUpdatedTreated = 0;
            processDescriptor.FileSizes.Offsite.DumpChangesPlaintext = 0;
            processDescriptor.FileSizes.Offsite.DumpChangesTreated = 0;
            processDescriptor.FileSizes.Offsite.DeltaFileSizePlaintext = 0;
            processDescriptor.FileSizes.Offsite.DeltaFileSizeTreated = 0;
            processDescriptor.FileSizes.Offsite.LatestSizeUpdatedPlaintext = 0;
            processDescriptor.FileSizes.Offsite.LatestSizeUpdatedTreated = 0;
            processDescriptor.FileSizes.Primary.RestoreVersionSizePlainText = 0;
            processDescriptor.FileSizes.Offsite.RestoreVersionSizePlainText = 0;
        }

        /// <summary>
        /// Derives every working path from Files, Options and Timestamps and stores it in
        /// FileNames. Client and local descriptors fill the Source and Primary names, and server
        /// descriptors fill the Offsite names. Each branch builds a timestamped name from the
        /// backup path plus TimestampProvider.GetDateTimeExtension of the version timestamp.
        /// BackupFileTypes helpers then turn that name into the data, new, intermediate, updating
        /// and rolled-back variants. Any name that a branch does not assign keeps its previous
        /// value.
        /// </summary>
        private static void SetFileNames(ProcessDescriptor processDescriptor)
        {
            var sourceFileNames = processDescriptor.FileNames.Source;
            var primaryFileNames = processDescriptor.FileNames.Primary;
            var offsiteFileNames = processDescriptor.FileNames.Offsite;
            var tempFolder = processDescriptor.TemporaryFolder;

            if (!processDescriptor.WcfOptions.ServerSide)
            {
                if (!processDescriptor.Options.Offsite)
                {
                    // Verification temp files are named from the primary backup's file name alone,
                    // combined with TemporaryFolder. Helper files are derived from the backup's
                    // full path, so they sit next to the backup.
                    if (processDescriptor.Options.Verification)
                    {
                        var primaryBackupFileName = Paths.GetFileName(processDescriptor.Files.PrimaryBackupFile);

                        sourceFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(primaryBackupFileName));
                        sourceFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(primaryBackupFileName));
                        sourceFileNames.TempFolder.SignatureDbNew = Paths.Combine(tempFolder, BackupFileTypes.Signature_File(primaryBackupFileName));
                        sourceFileNames.TempFolder.SignatureDbSeed = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOld(primaryBackupFileName));
                        sourceFileNames.TempFolder.SignatureDbVerification = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileVerif(primaryBackupFileName));
                        sourceFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName));

                        primaryFileNames.Main.PrimaryNoTs = processDescriptor.Files.PrimaryBackupFile;

                        // With no timestamps, or with UseTimestamps but no version timestamp,
                        // PrimaryTs falls back to the untimestamped backup path. Reverse-delta
                        // backups wrap the timestamped name with Delta_DataFile, and all others
                        // use StandardExtension.
                        if (processDescriptor.Timestamps.UseTimestamps)
                        {
                            if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                            {
                                var primaryTimestampFileName = processDescriptor.Files.PrimaryBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                                processDescriptor.FileNames.Primary.Main.PrimaryTs = processDescriptor.Options.ReverseDelta
                                    ? BackupFileTypes.Delta_DataFile(primaryTimestampFileName)
                                    : BackupFileTypes.StandardExtension(primaryTimestampFileName);
                            }
                            else
                                primaryFileNames.Main.PrimaryTs = primaryFileNames.Main.PrimaryNoTs;
                        }
                        else
                            primaryFileNames.Main.PrimaryTs = primaryFileNames.Main.PrimaryNoTs;

                        primaryFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.PrimaryBackupFile);
                        primaryFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile);
                        primaryFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.PrimaryBackupFile);
                        // This DtRestoreExpress goes in the CachedDtRestoreFolder subfolder of the
                        // backup's directory, separate from the temp-folder copy named above.
                        primaryFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName) });
                    }
                    else if (processDescriptor.Options.Flr)
                    {
                        // File-level restore has no restore target path, so RestorePath is set to
                        // empty. Its temp names follow verification's paging, restore and express
                        // files.
                        var primaryBackupFileName = Paths.GetFileName(processDescriptor.Files.PrimaryBackupFile);

                        sourceFileNames.RestoreLocation.RestorePath = "";
                        sourceFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(primaryBackupFileName));
                        sourceFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(primaryBackupFileName));
                        sourceFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName));

                        primaryFileNames.Main.PrimaryNoTs = processDescriptor.Files.PrimaryBackupFile;

                        // Unlike verification, file-level restore cannot fall back to the
                        // untimestamped name. A missing UseTimestamps flag or a missing version
                        // timestamp throws an exception carrying an error code.
                        if (processDescriptor.Timestamps.UseTimestamps)
                        {
                            if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                            {
                                var primaryTimestampFileName = processDescriptor.Files.PrimaryBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                                processDescriptor.FileNames.Primary.Main.PrimaryTs = processDescriptor.Options.ReverseDelta
                                    ? BackupFileTypes.Delta_DataFile(primaryTimestampFileName)
                                    : BackupFileTypes.StandardExtension(primaryTimestampFileName);
                            }
                            else
                                throw new Exception("ALTERR_DT_444");
                        }
                        else
                        {
                            throw new Exception("ALTERR_DT_444");
                        }

                        // Helper names are derived only for reverse delta; otherwise they keep
                        // whatever values the descriptor already had.
                        if (processDescriptor.Options.ReverseDelta)
                        {
                            primaryFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.PrimaryBackupFile);
                            primaryFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile);
                            primaryFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.PrimaryBackupFile);
                            primaryFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName) });
                        }
                    }
                    else
                    {
                        if (processDescriptor.Options.Restore)
                        {
                            var primaryBackupFileName = Paths.GetFileName(processDescriptor.Files.PrimaryBackupFile);

                            // A restore to a stream has an empty RestorePath, and only a file
                            // restore names its target. SetPipeFilesToOpen copies this path into
                            // the Destination of the disk restore pipe.
                            sourceFileNames.RestoreLocation.RestorePath = processDescriptor.Files.RestoreStream == null ? processDescriptor.Files.RestoreFile : "";

                            if (processDescriptor.Options.ReverseDelta)
                            {
                                sourceFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(primaryBackupFileName));
                                sourceFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(primaryBackupFileName));
                                sourceFileNames.TempFolder.ExtentsDb = Paths.Combine(tempFolder, BackupFileTypes.Extents_DBFile(primaryBackupFileName));
                                sourceFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName));

                                // The seed signature file is named only when sandbox verification
                                // runs on a reverse-delta restore.
                                if (processDescriptor.Options.SandboxVerification)
                                {
                                    sourceFileNames.TempFolder.SignatureDbSeed = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOld(primaryBackupFileName));
                                }
                            }

                            primaryFileNames.Main.PrimaryNoTs = processDescriptor.Files.PrimaryBackupFile;

                            if (processDescriptor.Timestamps.UseTimestamps)
                            {
                                if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                                {
                                    var primaryTimestampFileName = processDescriptor.Files.PrimaryBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                                    processDescriptor.FileNames.Primary.Main.PrimaryTs = processDescriptor.Options.ReverseDelta
                                        ? BackupFileTypes.Delta_DataFile(primaryTimestampFileName)
                                        : BackupFileTypes.StandardExtension(primaryTimestampFileName);
                                }
                                else
                                    primaryFileNames.Main.PrimaryTs = primaryFileNames.Main.PrimaryNoTs;
                            }
                            else
                                primaryFileNames.Main.PrimaryTs = primaryFileNames.Main.PrimaryNoTs;

                            if (processDescriptor.Options.ReverseDelta)
                            {
                                primaryFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.PrimaryBackupFile);
                                primaryFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile);
                                primaryFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.PrimaryBackupFile);

                                // The per-version extents file needs a version timestamp. Without
                                // one, ExtentsDb and DtRestoreExpress keep their previous values.
                                if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                                {
                                    // ExtentsDb is built in three steps. First comes ExtentsFolder
                                    // under the backup's directory, then the backup file name
                                    // inside it. Last, the extents suffix of the timestamp
                                    // extension is appended by string concatenation, not as a path
                                    // segment, which gives one extents file per version.
                                    primaryFileNames.Helper.ExtentsDb = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.ExtentsFolder);
                                    primaryFileNames.Helper.ExtentsDb = Paths.Combine(primaryFileNames.Helper.ExtentsDb, primaryBackupFileName);
                                    primaryFileNames.Helper.ExtentsDb = primaryFileNames.Helper.ExtentsDb + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value));
                                    primaryFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(primaryBackupFileName) });
                                }
                            }
                        }
                        else
                        {
                            // A backup names its temp files after the source file's name, not the
                            // backup's. It also records the shadow path in VssFilePath and the
                            // original path in OriginalVmFilePath, which SetFileSizes and
                            // SetPipeFilesToOpen read.
                            var sourceFileName = Paths.GetFileName(processDescriptor.Files.SourceFile);

                            sourceFileNames.Main.OriginalVmFilePath = processDescriptor.Files.OriginalSourceFile;
                            sourceFileNames.Main.VssFilePath = processDescriptor.Files.SourceFile;

                            if (processDescriptor.Options.ReverseDelta)
                            {
                                sourceFileNames.TempFolder.SignatureDbNew = Paths.Combine(tempFolder, BackupFileTypes.Signature_File(sourceFileName));
                                sourceFileNames.TempFolder.SignatureDbSeed = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOld(sourceFileName));
                                sourceFileNames.TempFolder.SignatureDbVerification = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileVerif(sourceFileName));
                                sourceFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(sourceFileName));
                                sourceFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(sourceFileName));
                                sourceFileNames.TempFolder.DeltaDbPlain = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Plain(sourceFileName));
                                sourceFileNames.TempFolder.DeltaDbTreated = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Treated(sourceFileName));
                                sourceFileNames.TempFolder.DeltaDbCombined = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile(sourceFileName));
                                sourceFileNames.TempFolder.ExtentsDb = Paths.Combine(tempFolder, BackupFileTypes.Extents_DBFile(sourceFileName));
                                // ExtentsDbPrevious reuses the ExtentsDb name with a _prev suffix,
                                // so both files can sit in the same temp folder.
                                sourceFileNames.TempFolder.ExtentsDbPrevious = Paths.Combine(tempFolder, BackupFileTypes.Extents_DBFile(sourceFileName)) + "_prev";
                                sourceFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(sourceFileName));
                            }

                            primaryFileNames.Main.PrimaryNoTs = processDescriptor.Files.PrimaryBackupFile;

                            if (processDescriptor.Timestamps.UseTimestamps)
                            {
                                // A timestamped backup cannot proceed without a version timestamp;
                                // it throws ArgumentNullException naming the descriptor. The
                                // restore branches fall back to the untimestamped name instead.
                                if (!processDescriptor.Timestamps.VersionTimestamp.HasValue)
                                    throw new ArgumentNullException(nameof(processDescriptor));

                                var primaryTimestampFileName = processDescriptor.Files.PrimaryBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                                // All five primary data names share the timestamped base.
                                // SetPipeFilesToOpen uses PrimaryNew as the full-backup
                                // destination, PrimaryInter as the delta source and
                                // PrimaryUpdating as the absorb destination.
                                if (processDescriptor.Options.ReverseDelta)
                                {
                                    primaryFileNames.Main.PrimaryNew = BackupFileTypes.Delta_DataFile_New(primaryTimestampFileName);
                                    primaryFileNames.Main.PrimaryTs = BackupFileTypes.Delta_DataFile(primaryTimestampFileName);
                                    primaryFileNames.Main.PrimaryInter = BackupFileTypes.Delta_DataFile_Inter(primaryTimestampFileName);
                                    primaryFileNames.Main.PrimaryUpdating = BackupFileTypes.Delta_DataFile_Updating(primaryTimestampFileName);
                                    primaryFileNames.Main.PrimaryRolledBack = BackupFileTypes.Delta_DataFile_RolledBack(primaryTimestampFileName);

                                    // DeltaFile is built from the previous primary timestamp, not
                                    // the current one, and keeps its previous value when there is
                                    // none. SetFileSizes reads it as the existing primary file for
                                    // backups that are not full.
                                    if (processDescriptor.Timestamps.PreviousTimestampFilePrimary.HasValue)
                                        primaryFileNames.Main.DeltaFile = processDescriptor.Files.PrimaryBackupFile + BackupFileTypes.Delta_DataFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.PreviousTimestampFilePrimary.Value));

                                    primaryFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.PrimaryBackupFile);
                                    primaryFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile);
                                    primaryFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.PrimaryBackupFile);

                                    // PagingDbPrevious appends the previous timestamp, wrapped by
                                    // StandardExtension, to the paging file name, so each earlier
                                    // paging file keeps a distinct name.
                                    if (processDescriptor.Timestamps.PreviousTimestampFilePrimary.HasValue)
                                        primaryFileNames.Helper.PagingDbPrevious = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile) + BackupFileTypes.StandardExtension(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.PreviousTimestampFilePrimary.Value));

                                    // The version extents file is named after the source file and
                                    // the current timestamp. ExtentsDbPrevious below follows the
                                    // same three-step pattern with the previous timestamp.
                                    primaryFileNames.Helper.ExtentsDb = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.ExtentsFolder);
                                    primaryFileNames.Helper.ExtentsDb = Paths.Combine(primaryFileNames.Helper.ExtentsDb, sourceFileName);
                                    primaryFileNames.Helper.ExtentsDb = primaryFileNames.Helper.ExtentsDb + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value));

                                    if (processDescriptor.Timestamps.PreviousTimestampFilePrimary.HasValue)
                                    {
                                        primaryFileNames.Helper.ExtentsDbPrevious = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.ExtentsFolder);
                                        primaryFileNames.Helper.ExtentsDbPrevious = Paths.Combine(primaryFileNames.Helper.ExtentsDbPrevious, sourceFileName);
                                        primaryFileNames.Helper.ExtentsDbPrevious = primaryFileNames.Helper.ExtentsDbPrevious + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.PreviousTimestampFilePrimary.Value));
                                    }

                                    primaryFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(sourceFileName) });

                                    // Rollback copies of the combined delta database and of the
                                    // signature file go in RollbackFolder beside the backup, named
                                    // after the source file.
                                    var rollbackFolder = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.RollbackFolder);

                                    primaryFileNames.RollbackFolder.DeltaDbCombined = Paths.Combine(rollbackFolder, BackupFileTypes.Delta_DBFile(sourceFileName));
                                    primaryFileNames.RollbackFolder.SignatureDb = Paths.Combine(rollbackFolder, BackupFileTypes.Signature_File(sourceFileName));
                                }
                                else
                                    primaryFileNames.Main.PrimaryTs = BackupFileTypes.StandardExtension(primaryTimestampFileName);
                            }
                            else
                                primaryFileNames.Main.PrimaryTs = processDescriptor.Files.PrimaryBackupFile;
                        }
                    }
                }
                else
                {
                    // Offsite client descriptors still fill only Source and Primary names; the
                    // offsite names are built by the server-side branch.
                    if (processDescriptor.Options.Restore)
                    {
                        sourceFileNames.RestoreLocation.RestorePath = processDescriptor.Files.RestoreStream == null ? processDescriptor.Files.RestoreFile : "";

                        if (processDescriptor.Options.ReverseDelta)
                        {
                            // The temp extents file name carries a fresh GUID, so every offsite
                            // reverse-delta restore gets a new name.
                            sourceFileNames.TempFolder.ExtentsDb = Paths.Combine(tempFolder, "extents_" + Guid.NewGuid().ToString());
                        }
                    }
                    else
                    {
                        // The offsite client backup follows the local backup branch but adds
                        // SignatureDbSeedOffsiteCopy. It derives no DeltaFile, no previous paging
                        // name and no previous extents name.
                        var sourceFileName = Paths.GetFileName(processDescriptor.Files.SourceFile);

                        sourceFileNames.Main.OriginalVmFilePath = processDescriptor.Files.OriginalSourceFile;
                        sourceFileNames.Main.VssFilePath = processDescriptor.Files.SourceFile;

                        if (processDescriptor.Options.ReverseDelta)
                        {
                            sourceFileNames.TempFolder.SignatureDbNew = Paths.Combine(tempFolder, BackupFileTypes.Signature_File(sourceFileName));
                            sourceFileNames.TempFolder.SignatureDbSeed = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOld(sourceFileName));
                            sourceFileNames.TempFolder.SignatureDbVerification = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileVerif(sourceFileName));
                            sourceFileNames.TempFolder.SignatureDbSeedOffsiteCopy = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOffsiteCopy(sourceFileName));
                            sourceFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(sourceFileName));
                            sourceFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(sourceFileName));
                            sourceFileNames.TempFolder.DeltaDbPlain = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Plain(sourceFileName));
                            sourceFileNames.TempFolder.DeltaDbTreated = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Treated(sourceFileName));
                            sourceFileNames.TempFolder.DeltaDbCombined = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile(sourceFileName));
                            sourceFileNames.TempFolder.ExtentsDb = Paths.Combine(tempFolder, BackupFileTypes.Extents_DBFile(sourceFileName));
                            sourceFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(sourceFileName));
                        }

                        primaryFileNames.Main.PrimaryNoTs = processDescriptor.Files.PrimaryBackupFile;

                        if (processDescriptor.Timestamps.UseTimestamps)
                        {
                            if (!processDescriptor.Timestamps.VersionTimestamp.HasValue)
                                throw new ArgumentNullException(nameof(processDescriptor));

                            var primaryTimestampFileName = processDescriptor.Files.PrimaryBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                            if (processDescriptor.Options.ReverseDelta)
                            {
                                primaryFileNames.Main.PrimaryNew = BackupFileTypes.Delta_DataFile_New(primaryTimestampFileName);
                                primaryFileNames.Main.PrimaryTs = BackupFileTypes.Delta_DataFile(primaryTimestampFileName);
                                primaryFileNames.Main.PrimaryInter = BackupFileTypes.Delta_DataFile_Inter(primaryTimestampFileName);
                                primaryFileNames.Main.PrimaryUpdating = BackupFileTypes.Delta_DataFile_Updating(primaryTimestampFileName);
                                primaryFileNames.Main.PrimaryRolledBack = BackupFileTypes.Delta_DataFile_RolledBack(primaryTimestampFileName);

                                primaryFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.PrimaryBackupFile);
                                primaryFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.PrimaryBackupFile);
                                primaryFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.PrimaryBackupFile);

                                var rollbackFolder = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.RollbackFolder);

                                primaryFileNames.RollbackFolder.DeltaDbCombined = Paths.Combine(rollbackFolder, BackupFileTypes.Delta_DBFile(sourceFileName));
                                primaryFileNames.RollbackFolder.SignatureDb = Paths.Combine(rollbackFolder, BackupFileTypes.Signature_File(sourceFileName));

                                primaryFileNames.Helper.ExtentsDb = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.ExtentsFolder);
                                primaryFileNames.Helper.ExtentsDb = Paths.Combine(primaryFileNames.Helper.ExtentsDb, sourceFileName);
                                primaryFileNames.Helper.ExtentsDb = primaryFileNames.Helper.ExtentsDb + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value));

                                primaryFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.PrimaryBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(sourceFileName) });
                            }
                            else
                                primaryFileNames.Main.PrimaryTs = BackupFileTypes.StandardExtension(primaryTimestampFileName);
                        }
                        else
                            primaryFileNames.Main.PrimaryTs = processDescriptor.Files.PrimaryBackupFile;
                    }
                }
            }
            else
            {
                // server
                if (processDescriptor.Options.Restore)
                {
                    // Server restores name their temp files after the offsite backup's file name,
                    // combined with TemporaryFolder.
                    var offsiteBackupFileName = Paths.GetFileName(processDescriptor.Files.OffsiteBackupFile);

                    if (processDescriptor.Options.ReverseDelta)
                    {
                        offsiteFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(offsiteBackupFileName));
                        offsiteFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(offsiteBackupFileName));
                        offsiteFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(offsiteBackupFileName));

                        // Sandbox verification on the server also names the helper signature file
                        // and a seed copy in the temp folder. The reverse-delta block below
                        // assigns the same SignatureDb value again.
                        if (processDescriptor.Options.SandboxVerification)
                        {
                            offsiteFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.OffsiteBackupFile);
                            offsiteFileNames.TempFolder.SignatureDbSeedForRestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOldRestoreDb(offsiteBackupFileName));
                        }
                    }

                    offsiteFileNames.Main.OffsiteNoTs = processDescriptor.Files.OffsiteBackupFile;

                    // As on the client side, a restore with no version timestamp falls back to the
                    // untimestamped offsite path.
                    if (processDescriptor.Timestamps.UseTimestamps)
                    {
                        if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                        {
                            var offsiteTimestampFileName = processDescriptor.Files.OffsiteBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                            processDescriptor.FileNames.Offsite.Main.OffsiteTs = processDescriptor.Options.ReverseDelta
                                ? BackupFileTypes.Delta_DataFile(offsiteTimestampFileName)
                                : BackupFileTypes.StandardExtension(offsiteTimestampFileName);
                        }
                        else
                            offsiteFileNames.Main.OffsiteTs = offsiteFileNames.Main.OffsiteNoTs;
                    }
                    else
                        offsiteFileNames.Main.OffsiteTs = offsiteFileNames.Main.OffsiteNoTs;

                    if (processDescriptor.Options.ReverseDelta)
                    {
                        offsiteFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.OffsiteBackupFile);
                        offsiteFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.OffsiteBackupFile);
                        offsiteFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.OffsiteBackupFile);

                        if (processDescriptor.Timestamps.VersionTimestamp.HasValue)
                        {
                            offsiteFileNames.TempFolder.ExtentsDb = Paths.Combine(tempFolder, BackupFileTypes.Extents_DBFile(offsiteBackupFileName));
                            offsiteFileNames.Helper.ExtentsDb = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.OffsiteBackupFile), FileAndFolderNames.ExtentsFolder);
                            offsiteFileNames.Helper.ExtentsDb = Paths.Combine(offsiteFileNames.Helper.ExtentsDb, offsiteBackupFileName);
                            offsiteFileNames.Helper.ExtentsDb = offsiteFileNames.Helper.ExtentsDb + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value));

                            // An extents file that does not exist is recorded as an empty name, so
                            // from here on Helper.ExtentsDb is either an existing file or empty.
                            // The temp-folder ExtentsDb above is assigned either way.
                            if (!FileOp.Exists(offsiteFileNames.Helper.ExtentsDb))
                                offsiteFileNames.Helper.ExtentsDb = "";

                            offsiteFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.OffsiteBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(offsiteBackupFileName) });
                        }
                    }
                }
                else
                {
                    // A server backup needs a version timestamp when timestamps are used, like the
                    // client backup. Without timestamps it uses the offsite backup path itself as
                    // OffsiteTs.
                    var offsiteBackupFileName = Paths.GetFileName(processDescriptor.Files.OffsiteBackupFile);

                    offsiteFileNames.Main.OffsiteNoTs = processDescriptor.Files.OffsiteBackupFile;

                    if (processDescriptor.Timestamps.UseTimestamps)
                    {
                        if (!processDescriptor.Timestamps.VersionTimestamp.HasValue)
                            throw new ArgumentNullException(nameof(processDescriptor));

                        var offsiteTimestampFileName = processDescriptor.Files.OffsiteBackupFile + processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value);

                        if (processDescriptor.Options.ReverseDelta)
                        {
                            // DumpFile takes the Delta_DataFile_New name of the current timestamp.
                            // SetPipeFilesToOpen makes it the output of the full and dump pipes
                            // and the input of the absorb pipe.
                            processDescriptor.FileNames.Offsite.Main.DumpFile = BackupFileTypes.Delta_DataFile_New(offsiteTimestampFileName);
                            processDescriptor.FileNames.Offsite.Main.OffsiteTs = BackupFileTypes.Delta_DataFile(offsiteTimestampFileName);
                            processDescriptor.FileNames.Offsite.Main.OffsiteInter = BackupFileTypes.Delta_DataFile_Inter(offsiteTimestampFileName);
                            processDescriptor.FileNames.Offsite.Main.OffsiteUpdating = BackupFileTypes.Delta_DataFile_Updating(offsiteTimestampFileName);
                            processDescriptor.FileNames.Offsite.Main.OffsiteRolledBack = BackupFileTypes.Delta_DataFile_RolledBack(offsiteTimestampFileName);

                            // DeltaFile and DeltaPrevFile are both named from the previous offsite
                            // timestamp, the second with the Delta_DataFile_Previous suffix. The
                            // server delta pipe writes DeltaPrevFile, and SetFileSizes reads
                            // DeltaFile.
                            if (processDescriptor.Timestamps.PreviousTimestampFileOffsite.HasValue)
                            {
                                processDescriptor.FileNames.Offsite.Main.DeltaFile = processDescriptor.Files.OffsiteBackupFile + BackupFileTypes.Delta_DataFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.PreviousTimestampFileOffsite.Value));
                                processDescriptor.FileNames.Offsite.Main.DeltaPrevFile = processDescriptor.Files.OffsiteBackupFile + BackupFileTypes.Delta_DataFile_Previous(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.PreviousTimestampFileOffsite.Value));
                            }

                            offsiteFileNames.Helper.SignatureDb = BackupFileTypes.Signature_File(processDescriptor.Files.OffsiteBackupFile);
                            offsiteFileNames.Helper.PagingDb = BackupFileTypes.PagingFile(processDescriptor.Files.OffsiteBackupFile);
                            offsiteFileNames.Helper.RestoreDb = BackupFileTypes.Delta_RestoreDB(processDescriptor.Files.OffsiteBackupFile);

                            offsiteFileNames.Helper.ExtentsDb = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.OffsiteBackupFile), FileAndFolderNames.ExtentsFolder);
                            offsiteFileNames.Helper.ExtentsDb = Paths.Combine(offsiteFileNames.Helper.ExtentsDb, offsiteBackupFileName);
                            offsiteFileNames.Helper.ExtentsDb = offsiteFileNames.Helper.ExtentsDb + BackupFileTypes.Extents_DBFile(processDescriptor.TimestampProvider.GetDateTimeExtension(processDescriptor.Timestamps.VersionTimestamp.Value));

                            offsiteFileNames.Helper.DtRestoreExpress = Paths.CombineMultiple(new[] { Paths.GetDirectoryName(processDescriptor.Files.OffsiteBackupFile), FileAndFolderNames.CachedDtRestoreFolder, BackupFileTypes.Delta_RestoreDBExpress(offsiteBackupFileName) });

                            // Two seed signature copies are named here, one for the restore
                            // database and one for dump verification.
                            offsiteFileNames.TempFolder.SignatureDbSeedForRestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileOldRestoreDb(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.SignatureDbSeedForDumpVerification = Paths.Combine(tempFolder, BackupFileTypes.Signature_FileForDumpVerification(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.PagingDb = Paths.Combine(tempFolder, BackupFileTypes.PagingFile(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.RestoreDb = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDB(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.DeltaDbPlain = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Plain(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.DeltaDbTreated = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Treated(offsiteBackupFileName));
                            offsiteFileNames.TempFolder.DeltaDbCombined = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile(offsiteBackupFileName));
                            // The _pipeS8 suffix gives a second set of plain, treated and combined
                            // delta database names next to the unsuffixed ones in the same temp
                            // folder.
                            offsiteFileNames.TempFolder.DeltaDbPlainS8 = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Plain(offsiteBackupFileName)) + "_pipeS8";
                            offsiteFileNames.TempFolder.DeltaDbTreatedS8 = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile_Treated(offsiteBackupFileName)) + "_pipeS8";
                            offsiteFileNames.TempFolder.DeltaDbCombinedS8 = Paths.Combine(tempFolder, BackupFileTypes.Delta_DBFile(offsiteBackupFileName)) + "_pipeS8";
                            offsiteFileNames.TempFolder.DtRestoreExpress = Paths.Combine(tempFolder, BackupFileTypes.Delta_RestoreDBExpress(offsiteBackupFileName));

                            var rollbackFolder = Paths.Combine(Paths.GetDirectoryName(processDescriptor.Files.OffsiteBackupFile), FileAndFolderNames.RollbackFolder);

                            offsiteFileNames.RollbackFolder.DeltaDbCombined = Paths.Combine(rollbackFolder, BackupFileTypes.Delta_DBFile(offsiteBackupFileName));
                            offsiteFileNames.RollbackFolder.SignatureDb = Paths.Combine(rollbackFolder, BackupFileTypes.Signature_File(offsiteBackupFileName));
                        }
                        else
                            processDescriptor.FileNames.Offsite.Main.OffsiteTs = BackupFileTypes.StandardExtension(offsiteTimestampFileName);
                    }
                    else
                        offsiteFileNames.Main.OffsiteTs = processDescriptor.Files.OffsiteBackupFile;
                }
            }
        }

        /// <summary>
        /// Builds each pipe's FilterTypes list in processing order: the first entry reads, and each
        /// later entry handles the data in turn. The order matters outside this method too, because
        /// SetPipeProgressFilterAndMax refers to filters by index, 0 for the first or Count - 1 for
        /// the last. Types are only appended, so the list must be empty when this runs.
        /// </summary>
        private static void SetFilterList(ProcessDescriptor processDescriptor)
        {
            foreach (var pipeDescriptor in processDescriptor.PipeDescriptors)
            {
                switch (pipeDescriptor.PipeType)
                {
                    // The simple local backup always uses the plain reader; any treatment pair
                    // goes between it and the writer.
                    case PipeProperties.PipeType.LocalSimpleBackup:

                        pipeDescriptor.FilterTypes.Add(typeof(LocalSimpleReadPlain));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        // The writer choice compares against None directly, not through
                        // IsPlaintext as other pipes do.
                        pipeDescriptor.FilterTypes.Add(processDescriptor.Treatments.PrimaryTreatment == Lannoto.Contracts.Data.DataTransfer.Treatment.TreatmentType.None ? typeof(LocalSimpleWritePlain) : typeof(LocalSimpleWriteTreated));
                        break;

                    case PipeProperties.PipeType.LocalSimpleRestore:

                        // The simple restore reader is chosen by comparing PrimaryTreatment with
                        // None, while AddTreatment picks the middle pair by RestoreTreatment.
                        pipeDescriptor.FilterTypes.Add(processDescriptor.Treatments.PrimaryTreatment == Lannoto.Contracts.Data.DataTransfer.Treatment.TreatmentType.None ? typeof(LocalSimpleReadPlain) : typeof(LocalSimpleReadTreated));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalSimpleRestore));
                        break;

                    // Example: with a non-plaintext primary treatment this list is
                    // LocalRdFullReadShadowOrSeed, LocalRdFullChecksums, Splitter, Aggregator,
                    // LocalRdFullWriteSeed; with plaintext it has three entries. The checksum
                    // filter comes before the treatment pair.
                    case PipeProperties.PipeType.LocalRdBackupFullFromShadow:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullReadShadowOrSeed));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullChecksums));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullWriteSeed));
                        break;

                    case PipeProperties.PipeType.LocalRdBackupFullFromStream:
                        // QcdaSupported chooses between two stream readers; the stream scan pipe
                        // below makes the same choice.
                        pipeDescriptor.FilterTypes.Add(processDescriptor.Options.QcdaSupported ? typeof(LocalRdFullReadStreamQcda) : typeof(LocalRdFullReadStreamAll));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullChecksums));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullWriteSeed));
                        break;

                    // Scan pipes end with a checksum filter and have no writer, which matches
                    // their empty Destination in SetPipeFilesToOpen. They never get treatment
                    // filters.
                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanFile:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullReadShadowOrSeed));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncScanChecksums));
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalScanStream:
                        pipeDescriptor.FilterTypes.Add(processDescriptor.Options.QcdaSupported ? typeof(LocalRdFullReadStreamQcda) : typeof(LocalRdFullReadStreamAll));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncScanChecksums));
                        break;

                    // The delta pipe has exactly two filters and no treatment pair.
                    case PipeProperties.PipeType.LocalRdBackupIncrementalDelta:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncDeltaReadSeed));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncDeltaWriteVersion));
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbReadShadowOrSeed));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbWriteSeed));
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbReadStream));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbWriteSeed));
                        break;

                    // The CBT absorb pipes add a checksum filter before the treatment pair, which
                    // the absorb pipes above do not have.
                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbReadShadowOrSeed));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbChecksums));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbWriteSeed));
                        break;

                    case PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbReadStream));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbChecksums));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbWriteSeed));
                        break;

                    // Disk and stream restores share one chain and differ only in the final
                    // writer. Example: with sandbox verification and a non-plaintext restore
                    // treatment the list is OnePassFilterSandbox, LocalRdSandboxTreatedChecksums,
                    // Splitter, Aggregator, LocalRdSandboxPlainChecksums, LocalRdRestoreWriteDisk,
                    // six entries in all.
                    case PipeProperties.PipeType.LocalRdRestoreDisk:
                    case PipeProperties.PipeType.LocalRdRestoreStream:

                        if (processDescriptor.Options.SandboxVerification)
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(OnePassFilterSandbox));
                            pipeDescriptor.FilterTypes.Add(!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) ? typeof(LocalRdSandboxTreatedChecksums) : typeof(LocalRdSandboxPlainChecksums));
                        }
                        else
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(OnePassFilter));
                        }
                        
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);

                        // The plaintext checksum is added after the treatment pair only for
                        // treated data. For plaintext data the checksum filter at index 1 is
                        // already the plaintext one, so it does not appear twice.
                        if (processDescriptor.Options.SandboxVerification && !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment))
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdSandboxPlainChecksums));
                        }

                        pipeDescriptor.FilterTypes.Add(pipeDescriptor.PipeType == PipeProperties.PipeType.LocalRdRestoreDisk ? typeof(LocalRdRestoreWriteDisk) : typeof(LocalRdRestoreWriteStream));
                        break;

                    // Harness verification always checks treated checksums. The treatment pair and
                    // a plaintext checksum filter follow only when the restore treatment is not
                    // plaintext and DebugVerification is set.
                    case PipeProperties.PipeType.LocalRdHarnessVerificationFull:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessVerificationReadFull));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessFullTreatedChecksums));

                        if (!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) && processDescriptor.Details.DebugVerification)
                        {
                            AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessFullPlaintextChecksums));
                        }
                        break;

                    case PipeProperties.PipeType.LocalRdHarnessVerificationVersion:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessVerificationReadVersion));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessVersionTreatedChecksums));

                        if (!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) && processDescriptor.Details.DebugVerification)
                        {
                            AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdHarnessVersionPlaintextChecksums));
                        }
                        break;

                    // The read-only sandbox has no writer. After the sandbox reader and checksum
                    // filter come the treatment pair, if any, and a plaintext checksum only under
                    // DebugVerification with treated data.
                    case PipeProperties.PipeType.LocalRdReadOnlySandbox:
                        pipeDescriptor.FilterTypes.Add(typeof(OnePassFilterSandbox));
                        pipeDescriptor.FilterTypes.Add(!Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment) ? typeof(LocalRdSandboxTreatedChecksums) : typeof(LocalRdSandboxPlainChecksums));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);

                        if (processDescriptor.Details.DebugVerification && !Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.RestoreTreatment))
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdSandboxPlainChecksums));
                        }
                        break;

                    // ClientSimpleBackup picks its reader through IsPlaintext, not by comparing
                    // with None as LocalSimpleRestore does, and ends with ClientSimpleSend.
                    case PipeProperties.PipeType.ClientSimpleBackup:
                        pipeDescriptor.FilterTypes.Add(Lannoto.Contracts.Data.DataTransfer.Treatment.IsPlaintext(processDescriptor.Treatments.PrimaryTreatment) ? typeof(LocalSimpleReadPlain) : typeof(LocalSimpleReadTreated));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(ClientSimpleSend));
                        break;

                    case PipeProperties.PipeType.ClientSimpleRestore:
                        pipeDescriptor.FilterTypes.Add(typeof(ClientSimpleReceive));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(LocalSimpleRestore));
                        break;

                    case PipeProperties.PipeType.ClientRdBackupFull:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullReadShadowOrSeed));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(ClientRdFullSend));
                        break;

                    case PipeProperties.PipeType.ClientRdBackupIncrementalDump:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbReadShadowOrSeed));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        pipeDescriptor.FilterTypes.Add(typeof(ClientRdIncTransferSendDump));
                        break;

                    // Under sandbox verification, client restores add both sandbox checksum
                    // filters whatever the treatment, one before the treatment pair and one after
                    // it.
                    case PipeProperties.PipeType.ClientRdRestoreDisk:
                    case PipeProperties.PipeType.ClientRdRestoreStream:
                        pipeDescriptor.FilterTypes.Add(typeof(ClientRdRestoreReceive));

                        if (processDescriptor.Options.SandboxVerification)
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdSandboxTreatedChecksums));
                        }

                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);

                        if (processDescriptor.Options.SandboxVerification)
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(LocalRdSandboxPlainChecksums));
                        }

                        pipeDescriptor.FilterTypes.Add(pipeDescriptor.PipeType == PipeProperties.PipeType.ClientRdRestoreDisk ? typeof(LocalRdRestoreWriteDisk) : typeof(LocalRdRestoreWriteStream));
                        break;

                    // Server pipes never call AddTreatment, so each has a fixed chain of two or
                    // three filters.
                    case PipeProperties.PipeType.ServerSimpleBackup:
                        pipeDescriptor.FilterTypes.Add(typeof(ServerSimpleReceive));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalSimpleWriteTreated));
                        break;

                    case PipeProperties.PipeType.ServerSimpleRestore:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalSimpleReadTreated));
                        pipeDescriptor.FilterTypes.Add(typeof(ServerSimpleSend));
                        break;

                    case PipeProperties.PipeType.ServerRdBackupFull:
                        pipeDescriptor.FilterTypes.Add(typeof(ServerRdFullReceive));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdFullWriteSeed));
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDump:
                        pipeDescriptor.FilterTypes.Add(typeof(ServerRdIncTransferReceiveDump));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalIncTranserWriteDump));
                        break;

                    case PipeProperties.PipeType.ServerRdBackupIncrementalDelta:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncDeltaReadSeed));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncDeltaWriteVersion));
                        break;

                    // The server absorb pipe puts a dump verification checksum filter between
                    // reading the dump and writing the updated seed.
                    case PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb:
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncTransferReadDump));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdDumpVerificationChecksums));
                        pipeDescriptor.FilterTypes.Add(typeof(LocalRdIncAbsorbWriteSeed));
                        break;

                    // The server restore reads with the sandbox or the normal one-pass filter and
                    // then sends. With two filters, its ProgressFilter of Count - 1 is 1, the
                    // sender.
                    case PipeProperties.PipeType.ServerRdRestore:
                        if (processDescriptor.Options.SandboxVerification)
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(OnePassFilterSandbox));
                        }
                        else
                        {
                            pipeDescriptor.FilterTypes.Add(typeof(OnePassFilter));
                        }

                        pipeDescriptor.FilterTypes.Add(typeof(ServerRdRestoreSend));
                        break;

                    // File-level restore has no writer here. Its list is OnePassFilterFlr alone,
                    // or that filter followed by the treatment pair.
                    case PipeProperties.PipeType.LocalRdFileLevelRestore:
                        pipeDescriptor.FilterTypes.Add(typeof(OnePassFilterFlr));
                        AddTreatment(processDescriptor, pipeDescriptor.FilterTypes);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Adds the pipe descriptors for the selected process type, in list order. The stream
        /// variant is chosen whenever Files.SourceStream or Files.RestoreStream is non-null, and
        /// the file variant otherwise. Pipes are only appended, so a second call would list every
        /// pipe twice.
        /// </summary>
        private static void SetPipeList(ProcessDescriptor processDescriptor)
        {
            switch (processDescriptor.ProcessType)
            {
                case ProcessProperties.ProcessType.LocalSimpleBackup:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalSimpleBackup));
                    break;

                case ProcessProperties.ProcessType.LocalSimpleRestore:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalSimpleRestore));
                    break;

                case ProcessProperties.ProcessType.LocalRdBackupFull:
                    // A full local backup reads from the stream when one is supplied, and from the
                    // shadow file otherwise.
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.SourceStream != null ? new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupFullFromStream) :
                                                                                                          new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupFullFromShadow));
                    break;

                // A non-CBT local incremental adds three pipes: scan, delta, absorb. The stream
                // test is made for both scan and absorb, so both use the same variant.
                case ProcessProperties.ProcessType.LocalRdBackupIncremental:
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.SourceStream != null ? new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalScanStream) :
                                                                                                          new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalScanFile));
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalDelta));
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.SourceStream != null ? new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbStream) :
                                                                                                          new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbFile));
                    break;

                // The CBT incremental has no scan pipe and starts with the delta pipe.
                case ProcessProperties.ProcessType.LocalRdBackupIncrementalCbt:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalDelta));
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.SourceStream != null ? new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtStream) :
                                                                                                         new PipeDescriptor(PipeProperties.PipeType.LocalRdBackupIncrementalAbsorbCbtFile));
                    break;

                case ProcessProperties.ProcessType.LocalRdRestore:
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.RestoreStream != null ? new PipeDescriptor(PipeProperties.PipeType.LocalRdRestoreStream) :
                                                                                                          new PipeDescriptor(PipeProperties.PipeType.LocalRdRestoreDisk));
                    break;

                case ProcessProperties.ProcessType.LocalRdReadOnlySandbox:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdReadOnlySandbox));
                    break;

                case ProcessProperties.ProcessType.LocalRdHarnessVerification:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdHarnessVerificationFull));
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdHarnessVerificationVersion));
                    break;

                case ProcessProperties.ProcessType.ClientSimpleBackup:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ClientSimpleBackup));
                    break;

                case ProcessProperties.ProcessType.ClientSimpleRestore:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ClientSimpleRestore));
                    break;

                case ProcessProperties.ProcessType.ClientRdBackupFull:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ClientRdBackupFull));
                    break;

                case ProcessProperties.ProcessType.ClientRdBackupIncremental:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ClientRdBackupIncrementalDump));
                    break;

                case ProcessProperties.ProcessType.ClientRdRestore:
                    processDescriptor.PipeDescriptors.Add(processDescriptor.Files.RestoreStream != null ? new PipeDescriptor(PipeProperties.PipeType.ClientRdRestoreStream) :
                                                                                                          new PipeDescriptor(PipeProperties.PipeType.ClientRdRestoreDisk));
                    break;

                // ClientGetSpaceRequired adds no pipes, so every later per-pipe loop in
                // BuildProcessDescriptor does nothing for it.
                case ProcessProperties.ProcessType.ClientGetSpaceRequired:
                    break;

                case ProcessProperties.ProcessType.ServerSimpleBackup:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerSimpleBackup));
                    break;

                case ProcessProperties.ProcessType.ServerSimpleRestore:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerSimpleRestore));
                    break;

                case ProcessProperties.ProcessType.ServerRdBackupFull:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerRdBackupFull));
                    break;

                case ProcessProperties.ProcessType.ServerRdBackupIncremental:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerRdBackupIncrementalDump));
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerRdBackupIncrementalDelta));
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerRdBackupIncrementalAbsorb));
                    break;

                case ProcessProperties.ProcessType.ServerRdRestore:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.ServerRdRestore));
                    break;

                case ProcessProperties.ProcessType.LocalRdFileLevelRestore:
                    processDescriptor.PipeDescriptors.Add(new PipeDescriptor(PipeProperties.PipeType.LocalRdFileLevelRestore));
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Creates the process-logic object for the process type and passes the descriptor, the
        /// progress object and runPipeMethod unchanged to its constructor. Only the two simple
        /// local types get a null ProcessLogic.
        /// </summary>
        private static void SetProcessLogic(ProcessDescriptor processDescriptor, Contracts.Data.DataTransfer.DataTransferProgress progressObject, Action<int> runPipeMethod)
        {
            switch (processDescriptor.ProcessType)
            {
                case ProcessProperties.ProcessType.LocalSimpleBackup:
                    processDescriptor.ProcessLogic = null;
                    break;

                case ProcessProperties.ProcessType.LocalSimpleRestore:
                    processDescriptor.ProcessLogic = null;
                    break;

                case ProcessProperties.ProcessType.LocalRdBackupFull:
                    processDescriptor.ProcessLogic = new LocalRdBackupFull(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdBackupIncremental:
                    processDescriptor.ProcessLogic = new LocalRdBackupIncremental(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdBackupIncrementalCbt:
                    processDescriptor.ProcessLogic = new LocalRdBackupIncrementalCbt(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdRestore:
                    // The restore logic uses the same RestoreStream test as SetPipeList, so a
                    // stream restore pairs LocalRdRestoreStream logic with the
                    // LocalRdRestoreStream pipe.
                    processDescriptor.ProcessLogic = processDescriptor.Files.RestoreStream == null ? new LocalRdRestoreDisk(processDescriptor, progressObject, runPipeMethod) :
                                                                                                     new LocalRdRestoreStream(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdHarnessVerification:
                    processDescriptor.ProcessLogic = new LocalRdHarnessVerification(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdReadOnlySandbox:
                    processDescriptor.ProcessLogic = new LocalRdReadOnlySandbox(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientSimpleBackup:
                    processDescriptor.ProcessLogic = new ClientSimpleBackup(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientSimpleRestore:
                    processDescriptor.ProcessLogic = new ClientSimpleRestore(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientRdBackupFull:
                    processDescriptor.ProcessLogic = new ClientRdBackupFull(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientRdBackupIncremental:
                    processDescriptor.ProcessLogic = new ClientRdBackupIncremental(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientRdRestore:
                    processDescriptor.ProcessLogic = new ClientRdRestore(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ClientGetSpaceRequired:
                    processDescriptor.ProcessLogic = new ClientGetSpaceRequired(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ServerSimpleBackup:
                    processDescriptor.ProcessLogic = new ServerSimpleBackup(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ServerSimpleRestore:
                    processDescriptor.ProcessLogic = new ServerSimpleRestore(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ServerRdBackupFull:
                    processDescriptor.ProcessLogic = new ServerRdBackupFull(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ServerRdBackupIncremental:
                    processDescriptor.ProcessLogic = new ServerRdBackupIncremental(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.ServerRdRestore:
                    processDescriptor.ProcessLogic = new ServerRdRestore(processDescriptor, progressObject, runPipeMethod);
                    break;

                case ProcessProperties.ProcessType.LocalRdFileLevelRestore:
                    processDescriptor.ProcessLogic = new LocalRdFileLevelRestore(processDescriptor, progressObject, runPipeMethod);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Maps the option flags to exactly one process type. The checks run in a fixed precedence,
        /// and a flag checked later is ignored once an earlier one has matched.
        /// </summary>
        private static void SetProcessType(ProcessDescriptor processDescriptor)
        {
            if (!processDescriptor.Options.Offsite)
            {
                // For local work the order is file-level restore, then restore, then verification,
                // then backup. If Flr and Restore are both set, the result is
                // LocalRdFileLevelRestore.
                if (processDescriptor.Options.Flr)
                {
                    processDescriptor.ProcessType = ProcessProperties.ProcessType.LocalRdFileLevelRestore;
                }
                else if (processDescriptor.Options.Restore)
                {
                    processDescriptor.ProcessType = processDescriptor.Options.ReverseDelta ? ProcessProperties.ProcessType.LocalRdRestore :
                                                                                             ProcessProperties.ProcessType.LocalSimpleRestore;
                }
                else if (processDescriptor.Options.Verification)
                {
                    processDescriptor.ProcessType = processDescriptor.Options.SandboxVerification ? ProcessProperties.ProcessType.LocalRdReadOnlySandbox :
                                                                                                    ProcessProperties.ProcessType.LocalRdHarnessVerification;
                }
                else
                {
                    if (processDescriptor.Options.ReverseDelta)
                    {
                        // A reverse-delta local backup is full when FirstBackup or FullBackup is
                        // set; otherwise IncrementalCbt chooses the CBT incremental over the
                        // scan-based one.
                        if (processDescriptor.Options.FirstBackup || processDescriptor.Options.FullBackup)
                            processDescriptor.ProcessType = ProcessProperties.ProcessType.LocalRdBackupFull;
                        else
                            processDescriptor.ProcessType = processDescriptor.Options.IncrementalCbt ? ProcessProperties.ProcessType.LocalRdBackupIncrementalCbt : ProcessProperties.ProcessType.LocalRdBackupIncremental;
                    }
                    else
                    {
                        processDescriptor.ProcessType = ProcessProperties.ProcessType.LocalSimpleBackup;
                    }
                }
            }
            else
            {
                // The offsite branch never looks at Flr or Verification. The server side decides
                // from Restore, ReverseDelta and FullBackup only, without the FirstBackup test
                // used locally.
                if (processDescriptor.WcfOptions.ServerSide)
                {
                    if (processDescriptor.Options.Restore)
                    {
                        processDescriptor.ProcessType = processDescriptor.Options.ReverseDelta ? ProcessProperties.ProcessType.ServerRdRestore :
                                                                                                 ProcessProperties.ProcessType.ServerSimpleRestore;
                    }
                    else
                    {
                        if (processDescriptor.Options.ReverseDelta)
                        {
                            processDescriptor.ProcessType = processDescriptor.Options.FullBackup ? ProcessProperties.ProcessType.ServerRdBackupFull :
                                                                                                   ProcessProperties.ProcessType.ServerRdBackupIncremental;
                        }
                        else
                        {
                            processDescriptor.ProcessType = ProcessProperties.ProcessType.ServerSimpleBackup;
                        }
                    }
                }
                else
                {
                    if (processDescriptor.Options.Restore)
                    {
                        processDescriptor.ProcessType = processDescriptor.Options.ReverseDelta ? ProcessProperties.ProcessType.ClientRdRestore :
                                                                                                 ProcessProperties.ProcessType.ClientSimpleRestore;
                    }
                    else
                    {
                        if (processDescriptor.Options.ReverseDelta)
                        {
                            // SizeCheckOnly is tested only for reverse-delta client backups, and
                            // when set it takes the place of the full or incremental choice.
                            if (processDescriptor.WcfOptions.SizeCheckOnly)
                            {
                                processDescriptor.ProcessType = ProcessProperties.ProcessType.ClientGetSpaceRequired;
                            }
                            else
                            {
                                processDescriptor.ProcessType = processDescriptor.Options.FullBackup ? ProcessProperties.ProcessType.ClientRdBackupFull :
                                                                                                       ProcessProperties.ProcessType.ClientRdBackupIncremental;
                            }
                            
                        }
                        else
                        {
                            processDescriptor.ProcessType = ProcessProperties.ProcessType.ClientSimpleBackup;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the build steps so that each reads what earlier steps wrote. The type comes before
        /// the logic and pipes, the pipes before the filters, the file names before the sizes, and
        /// the filters and sizes before the progress settings. For example,
        /// SetPipeProgressFilterAndMax reads FilterTypes.Count, so running it before SetFilterList
        /// would give -1 for restore pipes. Any exception from a step passes straight out and
        /// leaves the descriptor partly built.
        /// </summary>
        public static void BuildProcessDescriptor(ProcessDescriptor processDescriptor, Contracts.Data.DataTransfer.DataTransferProgress progressObject, Action<int> runPipeMethod)
        {
            SetProcessType(processDescriptor);
            SetProcessLogic(processDescriptor, progressObject, runPipeMethod);
            SetPipeList(processDescriptor);
            SetFilterList(processDescriptor);
            SetFileNames(processDescriptor);
            SetFileSizes(processDescriptor);
            SetPipeProgressFilterAndMax(processDescriptor);
            SetPipeFilesToOpen(processDescriptor);
            SetPipeOptions(processDescriptor);
        }
    }
}
