using System;
using System.Collections.Generic;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Interfaces.Logging;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.Databases
{
    //*******************************************************************
    // class to   t r a n s f e r   signature entries into the signatureDB
    //*******************************************************************

    /// <summary>
    /// Class used by subclasses to create signature and delta entries.
    /// </summary>
    internal class SignatureCompare : IDisposable
    {
        //all the data fed from all input files through processBlock(), and added to their own database
        private readonly Signature sourceSignature;

        //all data from the corresponding restore file (seed or verification)
        private readonly Signature seedSignature;

        //indicate whether the source signature file exists
        private readonly bool sourceExists;

        //md5 hasher object, reused for speed
        private readonly System.Security.Cryptography.MD5 md5Hasher;

        //DB filled by class
        private readonly Delta deltaDatabase;


        //start offset for every call of processBlock
        private long offset;

        //contains changed data played, as size is determined via signature entry lengths
        private long changedData;
        private bool disposed;
        private readonly ILogProvider Logger;

        /// <summary>
        /// Constructor. Initializes the databases at hand, opens connections.
        /// </summary>
        /// <param name="sourceSignatureFileName">Path to source signature database.</param>
        /// <param name="seedSignatureFileName">Path to seed signature database.</param>
        /// <param name="deltaDatabaseFileName">Path to delta database.</param>
        /// <param name="logProvider">Optional log provider for debugging purposes.</param>
        public SignatureCompare(string sourceSignatureFileName, string seedSignatureFileName, string deltaDatabaseFileName, ILogProvider logProvider = null)
        {
            // Existence is checked before any database object is built for this path. Open then
            // passes it as the append flag: an existing source signature keeps its rows, a new one
            // starts empty.
            sourceExists = FileOp.Exists(sourceSignatureFileName);
            sourceSignature = new Signature(sourceSignatureFileName);
            seedSignature = new Signature(seedSignatureFileName);
            deltaDatabase = new Delta(deltaDatabaseFileName);
            Logger = logProvider ?? new BlankLogProvider();
            md5Hasher = System.Security.Cryptography.MD5.Create();

            //set variables for read/write ops
            offset = 0L;
            changedData = 0L;
        } //end of public signatureCompare()


        /// <summary>
        /// Log call
        /// </summary>
        /// <param name="methodName"></param>
        /// <param name="message"></param>
        /// <param name="e"></param>
        private void DbLog(string methodName, string message, Exception e = null)
        {
            if (Logger != null)
            {
                string logIdentifier = Logger.GetTypeMethodLabel(GetType().ToString(), methodName);
                if (e == null)
                    Logger.Trace(logIdentifier, message);
                else
                    Logger.Trace(logIdentifier, message, e);
            }
        }


        /// <summary>
        /// Open all necessary database connections.
        /// </summary>
        public void Open()
        {
            sourceSignature.Open(sourceExists);
            seedSignature.Open(true);
            deltaDatabase.Open(false);
        }


        /// <summary>
        /// Get number of block data detected as changed up until this point.
        /// </summary>
        /// <returns></returns>
        public long GetChangedData()
        {
            // Sum of the source block lengths recorded as changed, in bytes. For example, two
            // changed full blocks plus one changed 37856-byte block give 300000.
            return changedData;
        }



        /// <summary>
        /// Wrapper for MD5 hashing. Receives a byte buffer (with size presumably equal to the buffer in the
        /// original binary file at the time of treatment). Loops through the buffer in blocks of 128kB, calculates
        /// md5 hash for each, and invokes the write() method on the respective class instance to store it in the
        /// database.
        /// </summary>
        /// <param name="buffer">Content buffer specifying the entire contents of a source partition or delta file, respectively.</param>
        /// <param name="plainText">States whether the checksum is to be written to the plain text row of the restore file database (null if verification)</param>
        private System.Collections.IEnumerable InternalProcessBlock(byte[] buffer, bool plainText)
        {
            //calculate md5 hash for the buffer passed, in blocks of 128kB
            int internalOffset = 0;
            //make sure buffer doesn't overrun (typically, not in every case) ...
            while (internalOffset < buffer.Length)
            {
                //Max.Value.. for not overflowing off the buffer length
                var length = Math.Min(buffer.Length - internalOffset, 0x20000);

                // Splits blocks exactly as Signature.ProcessBlock does, and each entry is written
                // to the source signature as it is enumerated. offset advances only after all
                // blocks have been enumerated.
                var localHash = Checksums.HexStr(md5Hasher.ComputeHash(buffer, internalOffset, length));
                // The treated hash stays empty unless the data is plain.
                var hashEntry = new HashEntryMd51(localHash, plainText ? localHash : "", offset + internalOffset, (int)length);

                //write hashEntry object to signature.db
                sourceSignature.Write(hashEntry);

                //move logical pointer inside the buffer
                internalOffset += length;

                //loop control
                yield return hashEntry;
            } //while (internalOffset < buffer.Length)

            //move logical pointer inside the file (offset = entire byte position INSIDE the file - 128kB segment offsets have been used up to here)
            offset += buffer.Length;

        } //public void InternalProcessBlock(byte[] buffer)


        /// <summary>
        /// Wrapper to process blocks of data for whole active file comparison.
        /// </summary>
        /// <param name="buffer">Buffer to process hashes for, using the MD5 algorithm</param>
        /// <param name="plainText">whether the write process is defined as persisting plaintext of verification data</param>
        public void ProcessBlock(byte[] buffer, bool plainText)
        {
            // seedExhausted is local, so each call starts it at false again. Once the seed reader
            // has ended, GetNextHash keeps returning the empty entry, which sets it again.
            bool seedExhausted = false;

            foreach (HashEntryMd51 sourceHashEntry in InternalProcessBlock(buffer, plainText))
            {
                // This is the default once the seed is exhausted. Blocks past the seed's end are
                // compared against an empty hash, so they are recorded as changed.
                HashEntryMd51 seedHashEntry = new HashEntryMd51("", "", -1L, -1);
                if (!seedExhausted)                 // can't retrieve next seed hash entry when seed is already exhausted
                {
                    seedHashEntry = seedSignature.GetNextHash();
                    if (seedHashEntry.PlainHash == "") // seed has reached its end and doesn't provide hash entries anymore.
                        seedExhausted = true;
                    // Source and seed blocks are paired by read order. A different offset means
                    // the two streams no longer line up, so the run stops instead of recording
                    // wrong deltas.
                    if (sourceHashEntry.Offset != seedHashEntry.Offset && !seedExhausted) //check for proper alignment of signature entries
                        throw new Exception("ALTERR_DBCONT_013");
                }
                //write delta entry if mismatch
                if (sourceHashEntry.PlainHash != seedHashEntry.PlainHash)
                {
                    // The delta row stores the source offset and length; the treated offset and
                    // treated length are written as zero.
                    deltaDatabase.Write(sourceHashEntry.Offset, 0L, sourceHashEntry.Length, 0);
                    // When the lengths differ, WriteTail also keeps the seed's length for this
                    // offset.
                    if (sourceHashEntry.Length != seedHashEntry.Length && !seedExhausted)
                        deltaDatabase.WriteTail(sourceHashEntry.Offset, 0L, seedHashEntry.Length, 0);
                    //increment changed data size
                    changedData += sourceHashEntry.Length;
                }
            }
        } //end of public void processBlock(byte[] buffer, bool plainText)


        /// <summary>
        /// Compare two files (file being any source of binary data), created as signature files through
        /// processing the binary (treated) data via processBlock at the time it gets written to disk (or torrented).
        //   Both files are sequentially fully scanned by calling getNextHash(Offset).
        /// </summary>
        public void CompareExistingFiles()
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            try
            {
                DbLog(methodName, "Comparing existing files.");
                // Rows are paired purely by read order; offsets are not compared here, unlike in
                // ProcessBlock.
                bool seedExhausted = false;

                // After the seed ends, seedEntry keeps the empty entry, so every remaining source
                // row counts as changed.
                HashEntryMd51 seedEntry = new HashEntryMd51();
                while (true)
                {
                    //loop the source file first, reading only. (Loop keeps going till the source file was exhausted)
                    HashEntryMd51 sourceEntry = sourceSignature.GetNextHash();

                    //loop the seed only until it gets exhausted, and still keep looping the source till its end
                    if (!seedExhausted)
                        seedEntry = seedSignature.GetNextHash();

                    //stop once the source has reached its end
                    if (sourceEntry.PlainHash == "")
                    {
                        DbLog(methodName, "Breaking loop because source entry plain hash is empty");
                        break;
                    }

                    // seed has reached its end and doesn't provide hash entries anymore.
                    if (seedEntry.PlainHash == "")
                    {
                        DbLog(methodName, "Exhausted seed at source entry: " + sourceEntry.Offset);
                        seedExhausted = true;
                    }
                    //compare hashEntry objects based on instance variables
                    if (sourceEntry.PlainHash != seedEntry.PlainHash)
                    {
                        //present mismatch - dust rising along the source...
                        deltaDatabase.Write(sourceEntry.Offset, 0L, sourceEntry.Length, 0);
                        // A tail row keeps the seed's block length for this offset when it differs
                        // from the source's.
                        if (!seedExhausted && (sourceEntry.Length != seedEntry.Length))
                            deltaDatabase.WriteTail(sourceEntry.Offset, 0L, seedEntry.Length, 0);
                        //increment changed data size
                        changedData += sourceEntry.Length;
                    }

                } //infinite loop

                DbLog(methodName, "Exiting loop with changed data = " + changedData);
            } //try
            catch (Exception e)
            {
                // The cause stays in InnerException.
                throw new Exception("ALTERR_SQLITE_007", e);
            } //end of catch

        } //public void compareExistingFiles()



        //***********************************************
        // d i s p o s a l   s t u f f .......
        //***********************************************

        /// <summary>
        /// Dispose this class.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose with disposing bool flag.
        /// </summary>
        ~SignatureCompare()
        {
            //Dispose method with disposing set to false ==> destructor code omitted
            Dispose(false);
        } //protected override ~signatureCompare() {...}

        /// <summary>
        /// The Dispose method that actually frees memory and unmanaged resources.
        /// </summary>
        /// <param name="disposing">Object disposed flag, exception-safe implementation for destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            //do nothing if object disposed!
            if (disposed)
                return;

            //if not disposed, dispose manual STUFF!
            if (sourceSignature != null) sourceSignature.Dispose();
            if (seedSignature != null) seedSignature.Dispose();
            if (deltaDatabase != null) deltaDatabase.Dispose();

            //finalize disposing
            disposed = true;
        } //protected virtual void Dispose(bool disposing)

    }
}
