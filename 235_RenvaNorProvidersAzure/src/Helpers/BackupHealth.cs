using System;
using System.Collections.Generic;
using System.Linq;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Errors;
using RenvaNor.Providers.Azure.Data;
using Microsoft.Azure.Storage.Blob;
using RenvaNor.Providers.Azure.Resources;
using Lannoto.Contracts.Interfaces.Logging;

namespace RenvaNor.Providers.Azure.Helpers
{
    /// <summary>
    /// Static helpers that inspect or wipe a machine's stored files. Files are matched by their
    /// recorded filename against blob names in the session's info container.
    /// </summary>
    public static class BackupHealth
    {
        /// <summary>
        /// Clears the machine's rows from the files table before it deletes the blobs. The table
        /// rows are keyed by the same "container name|machine identifier" string that
        /// PerformHealthCheck reads.
        /// </summary>
        public static void ResetVirtualMachine(this SessionInfo sessionInfo, ILogProvider logProvider)
        {
            logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), "Deleting files from azure table for this info container");

            // The identifier is the info container name, a pipe, then the machine identifier, for
            // example "info01|vm-42". It must match the key format used when the rows were
            // written, or nothing is deleted.
            FilesTable.DeleteByIdentifier(
                sessionInfo.FilesTable,
                sessionInfo.Info.Name + "|" + $"{sessionInfo.VirtualMachineIdentifier}",
                logProvider);

            logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), "Files deleted from azure table");

            // deletes all blobs in an info container
            sessionInfo.Info.DeleteAllBlobs();

            logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), "Info container blobs deleted");
        }

        /// <summary>
        /// This method checks to see whether the VM is healthy for backup.
        /// </summary>
        /// <param name="sessionInfo">The Session whose container needs to be checked for health.</param>
        /// <param name="logProvider">The log provider used for diagnostics.</param>
        public static void PerformHealthCheck(this SessionInfo sessionInfo, ILogProvider logProvider)
        {
            // This must be built exactly like the key in ResetVirtualMachine. Otherwise the lookup
            // returns no rows, and the check passes without checking anything.
            string identifier = sessionInfo.Info.Name + "|" + $"{sessionInfo.VirtualMachineIdentifier}";
            // Read all the files mentioned in files table and get the respective checksums for each file
            List<FileDetails> filesAndChecksums = FilesTable.GetFileChecksums(sessionInfo.FilesTable, identifier, logProvider);

            logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), $"{filesAndChecksums.Count} files found in files table for identifier: {identifier}");

            // Get all the block blob references which are available in the info container
            List<CloudBlockBlob> backupDataBlocks = sessionInfo.Info.ListBlobs()
                .Where(x => x is CloudBlockBlob)
                .Cast<CloudBlockBlob>().ToList();

            logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), $"{backupDataBlocks.Count} block blobs found in info container");

            // Only logs each blob name. A blob with a null name is logged as an empty line.
            foreach (var temp in backupDataBlocks)
            {
                logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(), $"{temp.Name ?? ""}");
            }

            #region code that deals with backupdata file

            // Now check if backupData can be restored from its old copy

            var backupDatabaseFile = filesAndChecksums.FirstOrDefault(x => x.Filename == "BackupData.dat");

            // A missing table row for BackupData.dat skips this whole block. Only a recorded file
            // is required to exist and to match.
            if (backupDatabaseFile != null)
            {
                var blockCorrespondingToBackupDataFile
                    = backupDataBlocks.FirstOrDefault(x => x.Name == backupDatabaseFile.Filename);

                if (blockCorrespondingToBackupDataFile == null)
                {
                    // The reset exception carries a reason, so callers can tell a missing data
                    // file from a corrupted one.
                    throw new CloudResetException(Exceptions.BackupDataCouldNotBeFound, CloudEnums.ResetReason.BackupDataDbNotFound);
                }

                // Compares the checksum recorded in the table with the MD5 the service holds for
                // the blob. If the blob has no stored MD5, its value will not equal a recorded
                // checksum.
                if ( backupDatabaseFile.Checksum != blockCorrespondingToBackupDataFile.Properties.ContentMD5 )
                {
                    CloudBlockBlob backDataCopyBlob = sessionInfo.Info.GetBlockBlobReference("BackupData.dat.old");

                    // The saved copy is used only if it exists and its MD5 equals the recorded
                    // checksum. Otherwise copying it would replace one bad file with another.
                    if (!backDataCopyBlob.Exists() || backDataCopyBlob.Properties.ContentMD5 != backupDatabaseFile.Checksum)
                    {
                        throw new CloudResetException(Exceptions.BackupDataCorrupted, CloudEnums.ResetReason.BackupDataDbCorrupted);
                    }

                    // restore the backup data file with its old copy since it has same checksum as that in files table.
                    blockCorrespondingToBackupDataFile.StartCopyAsync(backDataCopyBlob).Wait();
                }
            }

            #endregion

            // BackupData.dat is also visited in this loop. If it was restored above, the stale
            // ContentMD5 in backupDataBlocks still differs, but no branch below throws for that
            // name.
            foreach (FileDetails fileChecksum in filesAndChecksums)
            {
                logProvider.Log(System.Reflection.MethodBase.GetCurrentMethod(),
                    "Processing file " + fileChecksum.Filename + " which has checksum " + fileChecksum.Checksum);

                // find the block blob corresponding to the file in the info container
                CloudBlockBlob temp = backupDataBlocks.FirstOrDefault(x => x.Name == fileChecksum.Filename);

                // A file with no blob is fatal only for the lifetime, mapping and configuration
                // databases. Any other missing file is logged and skipped.
                if (temp == null)
                {
                    logProvider.Log(
                        System.Reflection.MethodBase.GetCurrentMethod(),
                        "File " + fileChecksum.Filename + " not found in info container");

                    // for lifetime database
                    if (fileChecksum.Filename == "Lifetime.altdb.altc")
                    {
                        throw new CloudException(Exceptions.LifetimeDatabaseCouldNotBeFound);
                    }

                    // for mapping database
                    if (fileChecksum.Filename.StartsWith("Map") && fileChecksum.Filename.EndsWith("altdb.altc"))
                    {
                        throw new CloudException(Exceptions.MappingDatabaseCouldNotBeFound);
                    }

                    // for configuration
                    if (fileChecksum.Filename.StartsWith("Cfg") && fileChecksum.Filename.EndsWith("bin.altc"))
                    {
                        throw new CloudException(Exceptions.ConfigurationFileCouldNotBeFound);
                    }

                    continue;
                }

                logProvider.Log(
                    System.Reflection.MethodBase.GetCurrentMethod(),
                    "Block blob for file " + fileChecksum.Filename + " found in info container - Checking checksum");

                // On a mismatch, only the lifetime database has a recovery path. Mapping and
                // configuration files fail at once, and other files are only logged.
                if (fileChecksum.Checksum != temp.Properties.ContentMD5)
                {
                    logProvider.Log(
                        System.Reflection.MethodBase.GetCurrentMethod(),
                        "Checksum mismatch for file " + fileChecksum.Filename + " is " + fileChecksum.Checksum +
                        " which does not match the block blob checksum " + temp.Properties.ContentMD5);

                    // for lifetime database
                    if (fileChecksum.Filename == "Lifetime.altdb.altc")
                    {
                        // restore the lifetime database with its old copy since it has same checksum as that in files table.
                        CloudBlockBlob lifetimeCopyBlob = sessionInfo.Info.GetBlockBlobReference("Lifetime.altdb.altc.old");
                        // Same rule as for BackupData.dat: the .old copy must exist and match the
                        // recorded checksum before it is copied over.
                        if (!lifetimeCopyBlob.Exists() || lifetimeCopyBlob.Properties.ContentMD5 != fileChecksum.Checksum)
                        {
                            throw new CloudException(Exceptions.LifetimeDatabaseCorrupted);
                        }
                        // Waits for the copy request to be accepted before moving on to the next
                        // file.
                        temp.StartCopyAsync(lifetimeCopyBlob).Wait();
                    }

                    // for mapping databases
                    if (fileChecksum.Filename.StartsWith("Map") && fileChecksum.Filename.EndsWith("altdb.altc"))
                    {
                        throw new CloudException(Exceptions.MappingDatabaseCorrupted);
                    }

                    // for configuration
                    if (fileChecksum.Filename.StartsWith("Cfg") && fileChecksum.Filename.EndsWith("bin.altc"))
                    {
                        throw new CloudException(Exceptions.ConfigurationFileCorrupted);
                    }
                }
            }
        }
    }
}
