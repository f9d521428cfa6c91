#region ========================= ~DOCUMENTATION ~ ==============================

// Contains methods to abstract the database functionality away from their native implementations

#endregion

using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.V6DT.Databases;
using System;
using System.Globalization;
using System.Reflection;

namespace Lannoto.Providers.V6DT
{
    /// <summary>
    /// Wraps restore-database operations for seeding. Each method copies a database to a temporary
    /// path through Transfer, works on that copy with Restore, and copies it back when it has
    /// changed it.
    /// </summary>
    public class SeedingDataTransferProvider : ISeedingDataTransferProvider
    {
        private readonly ILogProvider logProvider;

        public SeedingDataTransferProvider(ILogProvider logProvider)
        {
            this.logProvider = logProvider;
        }
        /// <summary>
        /// Copies the database at pathToDb to tempPath, looks up the restore file and treatment
        /// type for the given timestamp, and copies their fields into a new entry.
        /// </summary>
        public RestoreDatabaseEntry GetRestoreDatabaseFileSizes(
            string pathToDb,  
            string tempPath,
            string temporaryFolder,
            string seedVerificationDatabase,
            DateTime timestamp,
            IPathTimestampProvider timestampProvider)
        {
            Transfer.GetDatabase(pathToDb, tempPath, seedVerificationDatabase, temporaryFolder);

            // The first character of the extension is dropped before it is used as the lookup key,
            // so the extension must be non-empty or Substring(1) throws.
            string timestampString = timestampProvider.GetDateTimeExtension(timestamp).Substring(1);

            using (Restore restore = new Restore(tempPath, timestampProvider))
            {
                restore.Open(true);
                var restoreFile = restore.GetRestoreFile(timestampString);
                var treatmentType = restore.GetTreatmentType(timestampString);
                return new RestoreDatabaseEntry
                {
                    TimeStamp = restoreFile.TimeStamp,
                    SizeFullPlain = restoreFile.SizeFullPlain,
                    SizeFullTreated = restoreFile.SizeFullTreated,
                    SizeChangesPlain = restoreFile.SizeChangesPlain,
                    SizeChangesTreated = restoreFile.SizeChangesTreated,
                    SizeDeltaFilePlain = restoreFile.SizeDeltaFilePlain,
                    SizeDeltaFileTreated = restoreFile.SizeDeltaFileTreated,
                    SizeActiveAreas = restoreFile.SizeActiveAreas,
                    TreatmentType = treatmentType,
                    FullFileAvailable = restoreFile.FullFileAvailable,
                    DeltaReset = restoreFile.DeltaReset
                };
            }
        }

        /// <summary>
        /// Adds the entry's file sizes to the restore database at pathToDb, refusing a timestamp
        /// that is already present, and then writes the database back.
        /// </summary>
        public void AppendRestoreDatabaseEntry( 
            string pathToDb, 
            string tempPath, 
            string backupVerificationDb,
            string temporaryFolder,
            RestoreDatabaseEntry entry,
            IPathTimestampProvider timestampProvider)
        {
            // transfer only if file exists
            if (Base.IO.FileOp.Exists(pathToDb))
            {
                // When pathToDb does not exist nothing is fetched, and Restore opens whatever is
                // at tempPath.
                Transfer.GetDatabase(pathToDb, tempPath, backupVerificationDb, temporaryFolder);
            }

            using (Restore restore = new Restore(tempPath, timestampProvider))
            {
                restore.Open(true);

                // Is the timestamp unique?
                string debug_message = $"Restore File with Timestamp: {entry.TimeStamp} ";
                
                // A found entry throws the tagged duplicate error, which the filter lets pass on
                // to the caller. Any other exception from the lookup is logged and treated as the
                // timestamp being absent.
                try
                {
                    var restoreFile = restore.GetRestoreFile(entry.TimeStamp);

                    if (restoreFile != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, debug_message + "already exist in DT Restore. Aborting");
                        throw new Exception("ALTERR_SEEDINGDATATRANSFERPROVIDER_001|^|" + entry.TimeStamp);
                    }
                }
                catch (Exception ex) when (!ex.Message.StartsWith("ALTERR_SEEDINGDATATRANSFERPROVIDER_001|^|", StringComparison.Ordinal))
                {
                    Log(MethodBase.GetCurrentMethod().Name, debug_message + "does not exist in DT Restore. We can safely proceed to add this entry.", ex);
                }

                // Sizes are formatted with the invariant culture so the stored text does not
                // depend on the machine's locale. A nonzero DeltaReset is stored as true.
                restore.WriteFileSizes(entry.TimeStamp,
                                        entry.SizeFullPlain.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeFullTreated.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeChangesPlain.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeChangesTreated.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeDeltaFilePlain.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeDeltaFileTreated.ToString(CultureInfo.InvariantCulture),
                                        entry.SizeActiveAreas.ToString(CultureInfo.InvariantCulture),
                                        entry.TreatmentType.ToString(),
                                        entry.DeltaReset != 0,
                                        false);               
            }
            // move anyway, because if we don't already include the file in the destination will not copy it for us.
            Transfer.PutDatabase(tempPath, pathToDb, backupVerificationDb, temporaryFolder);
        }

        /// <summary>
        /// Renames currentDb to its own name plus the standard extension built from
        /// previousDatetime, then records that rename through Transfer.ArchiveEntry.
        /// </summary>
        public void ArchivePagingFile(string currentDb, DateTime previousDatetime, string verificationDatabase, string temporaryFolder, IPathTimestampProvider timestampProvider)
        {
            var newArchivedName = currentDb +
                    BackupFileTypes.StandardExtension(timestampProvider.GetDateTimeExtension(previousDatetime));
            Base.IO.FileOp.SafeMove(currentDb, newArchivedName, false);
            Transfer.ArchiveEntry(currentDb, newArchivedName, verificationDatabase, temporaryFolder);
        }

        /// <summary>
        /// Copies a database from the seed to the backup by way of tempFilePath, checking each leg
        /// against its own verification database.
        /// </summary>
        public void CopyDatabaseFile(string pathOnSeed, string pathOnBackup, string tempFilePath, string temporaryFolder, string seedVerificationDatabase, string backupVerificationDatabase)
        {
            Transfer.GetDatabase(pathOnSeed, tempFilePath, seedVerificationDatabase, temporaryFolder);
            Transfer.PutDatabase(tempFilePath, pathOnBackup, backupVerificationDatabase, temporaryFolder);
        }

        /// <summary>
        /// Fetches a copy of the restore database and returns the latest timestamp it holds.
        /// </summary>
        public DateTime GetLatestTimestamp(string pathToDb, string tempFilePath, string temporaryFolder, string backupVerificationDatabase, IPathTimestampProvider timestampProvider)
        {
            Transfer.GetDatabase(pathToDb, tempFilePath, backupVerificationDatabase, temporaryFolder);
            using (var restore = new Restore(tempFilePath, timestampProvider))
            {
                restore.Open(true);
                return restore.GetLatestTimestamp();
            }
        }

        /// <summary>
        /// Does nothing when no log provider was given. Otherwise it traces the message and also
        /// echoes it to the console when running interactively.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider != null)
            {
                if (ex == null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text);
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), type), text, ex);
                }

                if (Environment.UserInteractive)
                {
                    Console.WriteLine(text);
                }
            }

        }

    }
}
