/*
 * Merges two signature stores that are opened together: after checking that both hold the same
 * number of rows, each hash read from the verification store is written into the plain store as
 * its treated hash. The constructor only creates both Signature objects. Open must run before
 * MergeData, and Dispose releases both stores.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;

namespace Lannoto.Providers.V6DT.Databases
{
    internal class SignatureMergeFull : IDisposable
    {
        #region Properties

        private readonly Signature signaturePlain;
        private readonly Signature signatureVerification;
        #endregion
        #region Constructors

        public SignatureMergeFull(string signaturePlainFileName, string signatureVerificationFileName)
        {
            signaturePlain = new Signature(signaturePlainFileName);
            signatureVerification = new Signature(signatureVerificationFileName);
        }

        #endregion
        #region Open / Close

        public void Open()
        {
            signatureVerification.Open(true);
            signaturePlain.Open(true);
        }

        #endregion
        #region Operations

        public void MergeData(ILogProvider logProvider = null)
        {
            // Any failure inside this block, including the row-count mismatch thrown below,
            // reaches the caller as the inner exception of ALTERR_DBCONT_103.
            try
            {
                //Check the data
                long plainCount = signaturePlain.GetLastEntry().Rowid;
                // The row id of each store's last entry is taken as its row count. For example,
                // 120 and 118 fail the check below before any hash is copied.
                long verifCount = signatureVerification.GetLastEntry().Rowid;
                if (logProvider != null)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Plaintext rows = " + plainCount);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Verification rows = " + verifCount);
                }
                if (plainCount != verifCount)
                {
                    throw new Exception("ALTERR_DBCONT_044");
                }

                // Each verification hash is passed to the plain store in the order LoopAllHashes
                // yields it.
                foreach (var verifSig in signatureVerification.LoopAllHashes())
                {
                    signaturePlain.UpdateTreatedHash(verifSig);
                }
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_DBCONT_103", e);
            }
        }

        #endregion

        #region Dispose

        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SignatureMergeFull()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here without disposing the stores again.
            if (disposed)
            {
                return;
            }
            if (signaturePlain != null)
            {
                signaturePlain.Dispose();
            }
            if (signatureVerification != null)
            {
                signatureVerification.Dispose();
            }
            disposed = true;
        }
        #endregion
    }
}
