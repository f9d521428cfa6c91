using System;

namespace Lannoto.Contracts.Interfaces.DataTransfer
{
    // This extension specific provider is meant to transfer the data from the old sqlite3 restore database to the restore database now known as sparserestore
    // It is a single purpose interface to perform import, with certain optimizations that are sql attach/inserts that directly address Lannoto.Common.dll.
    public interface IDatabaseConversionProvider : IDisposable
    {
        // Insert a row into the restore_filesizes table
        void InsertRestoreFileSizesEntry(string timestamp, string previousTimeStamp, string sizeFullPlain,
            string sizeFullTreated, string sizeChangesPlain, string sizeChangesTreated, string sizeDeltaFilePlain,
            string sizeDeltaFileTreated, string sizeActiveAreas, string treatmentType, bool deltaReset);

        // Insert a row into the restore_cdp_delta table
        void InsertRestoreDeltaEntry(long origOffset, long treatedOffset, int origLength, int treatedLength,
            string timestamp, string plainHash, string treatedHash);

        /// <summary>
        /// Ends the delta insert batch; call it after the last InsertRestoreDeltaEntry.
        /// </summary>
        void InsertRestoreDeltaEntryComplete();

        // Insert a row into the signature_database table
        void InsertSignatureEntry(string plainHash, string treatedHash, long offset, int length);

        /// <summary>
        /// Ends the signature insert batch; call it after the last InsertSignatureEntry.
        /// </summary>
        void InsertSignatureEntryComplete();

        // Open and prepare the Restore Db and Signature Db for import
        void OpenRestoreDb(string path);

        /// <summary>
        /// Opens the signature database the same way as the restore database.
        /// </summary>
        void OpenSignatureDb(string path);

        // Specific optimizations to perform our import quickly
        void DropIndexes();

        /// <summary>
        /// Rebuilds the indexes dropped before the import; call it once all inserts are done.
        /// </summary>
        void CreateIndexes();
    }
}
