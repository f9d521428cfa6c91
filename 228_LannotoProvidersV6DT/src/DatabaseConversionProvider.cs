/*
 * Builds either a restore database or a signature database, never both with one instance. A caller
 * opens one kind with OpenRestoreDb or OpenSignatureDb, then writes rows with the matching Insert
 * methods, calls the matching Complete method, and finally disposes. The openedRestore and
 * openedSignature flags act as a mode lock: any second open throws, and insert calls for the other
 * kind throw. dbController holds the opened controller for index work and disposal, while the
 * typed fields reach kind-specific methods.
 */
using System;
using Lannoto.Contracts.Interfaces.DataTransfer;
using AltDt = Lannoto.Providers.V6DT.Databases;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.V6DT
{
    public class DatabaseConversionProvider : IDatabaseConversionProvider, IDisposable
    {
        /// <summary>
        /// Refers to the same object as whichever typed controller field was set by the open call,
        /// so disposing it releases that controller.
        /// </summary>
        private AltDt.BaseController dbController;
        private AltDt.Signature signatureController;
        private AltDt.Restore restoreController;
        private bool disposed; //in order to avoid unstable behaviours and expensive calls
        private bool openedRestore; //if they opened the restore, then we won't allow the signature operations
        private bool openedSignature; //if they opened the signature, then we won't allow the restore operations
        private readonly IPathTimestampProvider pathTimestampProvider;

        public DatabaseConversionProvider(IPathTimestampProvider pathTimestampProvider)
        {
            this.pathTimestampProvider = pathTimestampProvider;
        }

        public void DropIndexes()
        {
            // The type test picks which typed field to use; before any open, both checks fail and
            // the call does nothing.
            if (dbController != null && dbController is AltDt.Restore)
            {
                restoreController.DropIndexes();
            }

            if (dbController != null && dbController is AltDt.Signature)
            {
                signatureController.DropIndexes();
            }
        }

        public void CreateIndexes()
        {
            if (dbController != null && dbController is AltDt.Restore)
            {
                restoreController.CreateIndexes();
            }

            if (dbController != null && dbController is AltDt.Signature)
            {
                signatureController.CreateIndexes();
            }
        }


        /// <summary>
        /// Only timestamp is written with the sizes; previousTimeStamp is used only when deltaReset
        /// is false.
        /// </summary>
        public void InsertRestoreFileSizesEntry(string timestamp, string previousTimeStamp, string sizeFullPlain, string sizeFullTreated, string sizeChangesPlain, string sizeChangesTreated, string sizeDeltaFilePlain, string sizeDeltaFileTreated, string sizeActiveAreas, string treatmentType, bool deltaReset)
        {
            if (openedSignature || !openedRestore)
            {
                throw new Exception("ALTERR_DBCONTROLLER_333");
            }

            restoreController.WriteFileSizes(timestamp, sizeFullPlain, sizeFullTreated, sizeChangesPlain, sizeChangesTreated,
                                                   sizeDeltaFilePlain, sizeDeltaFileTreated, sizeActiveAreas, treatmentType, deltaReset, false);
            // Without a delta reset, the previous timestamp's full file is marked unavailable
            // through UpdateFullFileAvailable with false.
            if (!deltaReset)
            {
                restoreController.UpdateFullFileAvailable(previousTimeStamp, false);
            }
        }

        /// <summary>
        /// Throws unless the instance was opened in restore mode.
        /// </summary>
        public void InsertRestoreDeltaEntry(long origOffset, long treatedOffset, int origLength, int treatedLength, string timestamp, string plainHash, string treatedHash)
        {
            if (openedSignature || !openedRestore)
            {
                throw new Exception("ALTERR_DBCONTROLLER_334");
            }

            restoreController.ConversionWriteDeltaEntry(origOffset, treatedOffset, origLength, treatedLength, timestamp, plainHash, treatedHash);
        }

        public void InsertRestoreDeltaEntryComplete()
        {
            if (openedSignature || !openedRestore)
            {
                throw new Exception("ALTERR_DBCONTROLLER_334");
            }

            restoreController.ConversionCompleted();
        }

        /// <summary>
        /// Throws unless the instance was opened in signature mode.
        /// </summary>
        public void InsertSignatureEntry(string plainHash, string treatedHash, long offset, int length)
        {
            if (openedRestore || !openedSignature)
            {
                throw new Exception("ALTERR_DBCONTROLLER_335");
            }

            signatureController.ConversionWriteSignatureEntry(plainHash, treatedHash, offset, length);
        }

        public void InsertSignatureEntryComplete()
        {
            if (openedRestore || !openedSignature)
            {
                throw new Exception("ALTERR_DBCONTROLLER_335");
            }

            signatureController.ConversionCompleted();
        }

        public void OpenRestoreDb(string path)
        {
            if (openedRestore || openedSignature)
            {
                throw new Exception("ALTERR_DBCONTROLLER_336");
            }

            // The flag is set before the controller is built, so if construction or Open throws,
            // the instance still counts as opened and any later open throws.
            openedRestore = true;
            this.dbController = new AltDt.Restore(path, this.pathTimestampProvider, null);
            restoreController = dbController as AltDt.Restore;
            // Open receives false here, which matches the argument used for writable databases
            // elsewhere in this provider.
            restoreController.Open(false);
        }

        public void OpenSignatureDb(string path)
        {
            if (openedRestore || openedSignature)
            {
                throw new Exception("ALTERR_DBCONTROLLER_337");
            }

            openedSignature = true;
            this.dbController = new AltDt.Signature(path, null);
            signatureController = dbController as AltDt.Signature;
            signatureController.Open(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DatabaseConversionProvider()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The finalizer path passes false and
        /// skips disposing dbController, leaving only the flag update.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing && dbController != null)
            {
                dbController.Dispose();
            }

            disposed = true;
        }
    }
}
