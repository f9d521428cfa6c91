using System;
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Logging;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.Databases
{
    /// <summary>
    /// Class providing the methods to write data into the restoreDB, and combine data 
    /// from deltaDB.
    /// </summary>
    internal class RestoreInject : IDisposable
    {
        //data providers
        private readonly Delta deltaDatabase;
        private readonly Restore restoreDatabase;
        private readonly Signature seedSignatureDatabase;
        private bool disposed;


        /// <summary>
        /// Constructor for the RestoreInject class. Opens connections to the respective databases.
        /// (Either deltaDB or timestampDB, which will finally be called restoreDB)
        /// </summary>
        /// <param name="deltaDatabaseFile">Filename / path for DeltaDB</param>
        /// <param name="restoreDatabaseFile">Filename / path for restoreDB</param>
        public RestoreInject(string deltaDatabaseFile, string restoreDatabaseFile, string seedSignatureDatabaseFile, IPathTimestampProvider timestampProvider)
        {
            // An empty path leaves the delta database null, so Open and Dispose skip it.
            // InsertDeltaData calls both the delta and the seed signature database without null
            // checks, so it needs both paths to be non-empty.
            if (deltaDatabaseFile != "")
	            deltaDatabase = new Delta(deltaDatabaseFile);
            restoreDatabase = new Restore(restoreDatabaseFile, timestampProvider);
            if (seedSignatureDatabaseFile != "")
	            seedSignatureDatabase = new Signature(seedSignatureDatabaseFile);
        } //end of public RestoreInject(...)


        //###################################################
        /// <summary>
        /// Open connections to the delta and backup DB's.
        /// </summary>
        public void Open()
        {
            //open connection to delta DB - Deltafile can be empty to skip delta merging for self-containing or treated backups
            if (deltaDatabase != null)
                deltaDatabase.Open(true);
            restoreDatabase.Open(true);
            if (seedSignatureDatabase != null)
                seedSignatureDatabase.Open(true);
        } //public void open()



        //##############################################
        /// <summary>
        /// Read all the data from the deltaDB, and write it to the timestampDB but adding
        /// the current timestamp.
        /// </summary>
        /// <param name="timestamp"></param>
        public void InsertDeltaData(string timestamp, long originalSeedSize)
        {
	        try
	        {
                // The tail entry is read once, before looping. The delta row at the same original
                // offset is written with the tail's OrigLength instead of its own.
                DeltaEntry lastDeltaEntry = deltaDatabase.GetTailEntry();
		        foreach (DeltaEntry deltaData in deltaDatabase.LoopDelta())
		        {
			        // Only offsets inside the original seed are written here. Delta rows at or
			        // past originalSeedSize are skipped.
			        if (deltaData.OrigOffset < originalSeedSize)
			        {
                        // If the seed holds no row at this offset, GetHashForOffSet returns empty
                        // hashes, and those empty hashes are stored with the delta row.
                        HashEntryMd51 seedHashEntry = seedSignatureDatabase.GetHashForOffSet(deltaData.OrigOffset);

                        // At the tail's offset this row keeps its own offsets and treated length,
                        // but takes OrigLength from the tail entry.
                        if (deltaData.OrigOffset == lastDeltaEntry.OrigOffset)
                            restoreDatabase.WriteDeltaEntry(new DeltaEntry(deltaData.OrigOffset, deltaData.TreatedOffset,
                                lastDeltaEntry.OrigLength, deltaData.TreatedLength), timestamp, seedHashEntry.PlainHash,
                                seedHashEntry.TreatedHash);
                        else
                        {
                            var deltaEntry = deltaData;
                            restoreDatabase.WriteDeltaEntry(deltaEntry, timestamp, seedHashEntry.PlainHash,
                                seedHashEntry.TreatedHash);
                        }
			        }
		        } //foreach (DeltaEntry deltaData in deltaDatabase.LoopDelta())
	        }
	        catch (Exception e)
	        {
		        // Any failure is wrapped under this code, including one from a database left null
		        // by an empty path. The cause stays in InnerException.
		        throw new Exception("ALTERR_DBCONT_001", e);
	        }
        } //end of public void InsertDeltaData(string timestamp)

        /// <summary>
        /// Sizes are formatted with the invariant culture, so the stored text does not depend on
        /// the current thread culture.
        /// </summary>
        public void InsertFileSizes(string timestamp, string previousTimeStamp, long sizeFullPlain, long sizeFullTreated,
            long sizeChangesPlain, long sizeChangesTreated, long sizeDeltaFilePlain, long sizeDeltaFileTreated, long sizeActiveAreas, TreatmentType treatment, bool deltaReset)
        {
            restoreDatabase.WriteFileSizes(timestamp, sizeFullPlain.ToString(CultureInfo.InvariantCulture),
                sizeFullTreated.ToString(CultureInfo.InvariantCulture),
                sizeChangesPlain.ToString(CultureInfo.InvariantCulture),
                sizeChangesTreated.ToString(CultureInfo.InvariantCulture),
                sizeDeltaFilePlain.ToString(CultureInfo.InvariantCulture),
                sizeDeltaFileTreated.ToString(CultureInfo.InvariantCulture), sizeActiveAreas.ToString(CultureInfo.InvariantCulture), treatment.ToString(), deltaReset, false);

            // Unless this point starts a new chain (deltaReset), the previous point is marked as
            // no longer having a full file available.
            if (!deltaReset)
                restoreDatabase.UpdateFullFileAvailable(previousTimeStamp, false);
        }

        /// <summary>
        /// Perform delta retention. All entries prior to, but excluding the timestampToDelete are removed from the database.
        /// </summary>
        /// <param name="timestampToDelete">timestamp to be kept, all data of entries older than this timestamp will be removed.</param>
        /// <param name="deletedEntries">List of entries that are about to be deleted.</param>
        /// <returns>Variable indicating a full file is available for a delta chain accross the deletion operation.</returns>
        public int PerformRetention(DateTime timestampToDelete, out List<RestoreFile> deletedEntries)
        {
            return restoreDatabase.PerformRetention(timestampToDelete, out deletedEntries);
        }

        /// <summary>
        /// Dispose all initialized database classes used in this RestoreInject class instance.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Destructor. Called when class instance gets destroyed.
        /// Dispose method accounts for exception safety (avoids destructor problems)
        /// </summary>
        ~RestoreInject()
        {
            //Dispose method with disposing set to false ==> destructor code omitted
            Dispose(false);
        } //end ~RestoreInject()


        /// <summary>
        /// Dispose method that prevents destructor weirdness. Exception safe for dispose calls.
        /// </summary>
        /// <param name="disposing">Indicator whether the object is disposed or not.</param>
        protected virtual void Dispose(bool disposing)
        {
            //do nothing if object disposed!
            if (disposed)
                return;

            //if not disposed, dispose manual STUFF!
            if (deltaDatabase != null) deltaDatabase.Dispose();
            if (restoreDatabase != null) restoreDatabase.Dispose();
            if (seedSignatureDatabase != null) seedSignatureDatabase.Dispose();

            //finalize disposing
            disposed = true;
        } //protected virtual void Dispose(bool disposing)


        /// <summary>
        /// Open the database file specified by the 'source' parameter, copying all restore lookup entries to the destination db.
        /// This process compresses the amount of space previously allocated for storage in the database.
        /// </summary>
        /// <param name="source">Path to source database</param>
        /// <param name="destination">Path to destination database</param>
        /// <param name="logProvider">Logger</param>
        public static void ShrinkDatabase(string source, string destination, IPathTimestampProvider timestampProvider, ILogProvider logProvider)
        {
            string methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            logProvider.Trace(methodName, "Entered shrink database operation for "+source);

            // Rows are copied into a second database rather than deleted in place. The destination
            // then holds only the live rows.
            using (Restore src = new Restore(source, timestampProvider, logProvider), dest = new Restore(destination, timestampProvider, logProvider))
            {
                src.Open(true);
                dest.Open(false);
                // Indexes are dropped before the bulk copy and rebuilt after it, so the inserts do
                // not maintain an index row by row.
                dest.DropIndexes();
                logProvider.Trace(methodName, "Getting all lookup rows...");
                // The row count only feeds the trace message.
                int rows = 0;
                foreach (RestoreLookup restoreLookup in src.GetAllRestoreLookupRowsForShrink())
                {
                    dest.ConversionWriteDeltaEntry(restoreLookup.OrigOffset, restoreLookup.TreatedOffset,
                        restoreLookup.OrigLength, restoreLookup.TreatedLength, restoreLookup.TimeStamp, restoreLookup.PlainHash,
                        restoreLookup.TreatedHash);
                    ++rows;
                }
                logProvider.Trace(methodName, "Completed writing "+rows+" rows");
                // Ends the conversion writes. It must come after the last
                // ConversionWriteDeltaEntry and before CreateIndexes.
                dest.ConversionCompleted();
                logProvider.Trace(methodName, "Creating indexes");
                dest.CreateIndexes();

                logProvider.Trace(methodName, "Getting all restore file rows");
                foreach (RestoreFile restoreFile in src.GetAllRestoreFileRowsForShrink())
                {
                    // DeltaReset and FullFileAvailable are stored as integers. Only 1 maps to
                    // true; any other value becomes false.
                    dest.WriteFileSizes(restoreFile.TimeStamp, restoreFile.SizeFullPlain.ToString(),
                        restoreFile.SizeFullTreated.ToString(),
                        restoreFile.SizeChangesPlain.ToString(),
                        restoreFile.SizeChangesTreated.ToString(),
                        restoreFile.SizeDeltaFilePlain.ToString(),
                        restoreFile.SizeDeltaFileTreated.ToString(), restoreFile.SizeActiveAreas.ToString(), restoreFile.TreatmentType, restoreFile.DeltaReset == 1, true);
                    // WriteFileSizes takes no full-file flag, so the source value is copied with a
                    // separate update.
                    dest.UpdateFullFileAvailable(restoreFile.TimeStamp, restoreFile.FullFileAvailable == 1);
                }
                // Records the compaction as an operation entry in the new database.
                dest.AddDescription(GeneralDescriptionEntry.Operation, "Vacuum", timestampProvider.GetDateTimeExtension(DateTime.Now).Substring(1)); // Remove prefix with '_'
                logProvider.Trace(methodName, "Exiting method");
            }
        }
    }
}
