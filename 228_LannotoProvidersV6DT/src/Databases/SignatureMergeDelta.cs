using System;
using static Lannoto.Providers.V6DT.Databases.Descriptors.DataBase;
using static Lannoto.Providers.V6DT.Databases.Descriptors.Table;

namespace Lannoto.Providers.V6DT.Databases
{
    /// <summary>
    /// Class used for signature / delta db merge operation.
    /// </summary>
    internal class SignatureMergeDelta : IDisposable
    {
        private readonly Signature signatureNew;
        private readonly Signature signatureVerification;
        private readonly Signature signatureSeed;
        private readonly Delta deltaDbPlain;
        /// <summary>
        /// Sizes in bytes of the new source and of the previous seed. Delta offsets at or past
        /// originalSeedSize are appended to the seed. Smaller offsets must already exist there,
        /// because UpdateEntry throws unless exactly one row matches.
        /// </summary>
        private readonly long originalSourceSize;
        private readonly long originalSeedSize;
        private bool disposed;


        /// <summary>
        /// Constructor. Opens all necessary db connections to inputs.
        /// </summary>
        /// <param name="signatureNewFileName">Path to new signature DB.</param>
        /// <param name="signatureVerificationFileName">Path to verification signature DB.</param>
        /// <param name="signatureSeedFileName">Path to seed signature DB.</param>
        /// <param name="deltaDbPlainFileName">Path to delta DB.</param>
        /// <param name="originalSourceSize">Original size of source data.</param>
        /// <param name="originalSeedSize">Original size of seed data.</param>
        public SignatureMergeDelta(string signatureNewFileName, string signatureVerificationFileName, string signatureSeedFileName, string deltaDbPlainFileName,
            long originalSourceSize, long originalSeedSize)
        {
            signatureNew = new Signature(signatureNewFileName);
            signatureVerification = new Signature(signatureVerificationFileName);
            signatureSeed = new Signature(signatureSeedFileName);
            deltaDbPlain = new Delta(deltaDbPlainFileName);

            this.originalSourceSize = originalSourceSize;
            this.originalSeedSize = originalSeedSize;
        } //end of public signatureMergeDelta()


        /// <summary>
        /// Open delta and signature databases.
        /// </summary>
        public void Open()
        {
            signatureNew.Open(true);
            signatureVerification.Open(true);
            signatureSeed.Open(true);
            deltaDbPlain.Open(true);
        } // public void Open()



        /// <summary>
        /// Merge the delta data to the workdir signature, using the inputs from the delta and signature databases.
        /// </summary>
        /// <param name="cbt">set to true for cbt-based plain hash retrieval.</param>
        public void MergeData(bool cbt = false)
        {

            // The verification signature is read sequentially, one row per delta row, so its rows
            // must follow the delta order. With cbt, the new signature is read the same way;
            // otherwise each row is looked up by offset.
            try
            {
                // The loop stops at the first offset at or past originalSourceSize. Delta rows
                // must therefore come in ascending offset order, or later in-range rows are
                // skipped.
                foreach (DeltaEntry deltaEntry in deltaDbPlain.LoopDelta())
                {
                    //break condition when sourcefile and deltafile sizes mismatch.
                    //First signature entry with offset exceeding original source file size terminates the loop
                    if (deltaEntry.OrigOffset >= originalSourceSize)
                        break;

                    //getNextHash returns an empty hash entry once all data has been read.
                    var newEntry = cbt ? signatureNew.GetNextHash() : signatureNew.GetHashForOffSet(deltaEntry.OrigOffset);

                    //Create newHashEntryStructure to replace the seed entry being used
                    var replaceEntry = new Descriptors.Table.HashEntryMd51
                    {
                        PlainHash = newEntry.PlainHash,
                        TreatedHash = signatureVerification.GetNextHash().TreatedHash,
                        Length = newEntry.Length,
                        Offset = deltaEntry.OrigOffset
                    };

                    //update or write in the seed file for the delta job
                    if (deltaEntry.OrigOffset >= originalSeedSize)
                        signatureSeed.Write(replaceEntry);
                    else
                        signatureSeed.UpdateEntry(replaceEntry);
                }
                // When the source shrank, seed rows at or past its new size are removed. Example:
                // a seed of 1048576 bytes and a source of 786432 bytes drop the blocks at 786432
                // and 917504.
                if (originalSourceSize < originalSeedSize)
                    signatureSeed.DeleteFromOffset(originalSourceSize);
            } // end of try section
            catch (Exception e)
            {
                // The cause stays in InnerException.
                throw new Exception("ALTERR_DBCONT_133", e);
            } // end of catch section
        } // public void mergeData()


        //******************************************************
        // d i s p o s a l    s t u f f ..........
        //******************************************************
        //dispose, exception safe
        /// <summary>
        /// Dispose of signatureDB and deltaDB instance objects. Implements the 'IDisposable' interface.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }



        /// <summary>
        /// Destructor, deletes dynamically allocated objects.
        /// </summary>
        ~SignatureMergeDelta()
        {
            //Dispose method with disposing set to false ==> destructor code omitted
            Dispose(false);
        } //end of ~signatureMergeDelta()



        /// <summary>
        /// Dispose function - Code which handles memory de-allocation.
        /// </summary>
        /// <param name="disposing">Flag indicator whether the class is disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            //do nothing if object disposed!
            if (disposed)
                return;

            //if not disposed, dispose manual STUFF!
            if (signatureNew != null) signatureNew.Dispose();
            if (signatureVerification != null) signatureVerification.Dispose();
            if (signatureSeed != null) signatureSeed.Dispose();
            if (deltaDbPlain != null) deltaDbPlain.Dispose();

            //finalize disposing
            disposed = true;
        } //protected virtual void Dispose(bool disposing)
    }
}
