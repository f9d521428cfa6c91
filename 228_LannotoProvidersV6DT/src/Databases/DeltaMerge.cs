/*
 * Copies treated offsets and lengths from one delta database into another, pairing rows by rowid.
 * Open must be called before MergeData, which streams every row of the treated database and
 * applies each through Update(DeltaEntry) on the plain one. Any failure, including a rowid with no
 * matching row, is rethrown as ALTERR_DBCONT_003 with the original as inner exception.
 */
using System;

namespace Lannoto.Providers.V6DT.Databases
{
    internal class DeltaMerge
        : IDisposable
    {
        readonly Delta deltaDatabasePlain;
        readonly Delta deltaDatabaseTreated;
        bool disposed = false;

        public DeltaMerge(
            string deltaDatabaseOriginalFileName,
            string deltaDatabaseTreatedFileName)
        {
            deltaDatabasePlain = new Delta(deltaDatabaseOriginalFileName);
            deltaDatabaseTreated = new Delta(deltaDatabaseTreatedFileName);
        }

        public void Open()
        {
            deltaDatabasePlain.Open(append: true);
            deltaDatabaseTreated.Open(append: true);
        }

        public void MergeData()
        {
            try
            {
                foreach (Descriptors.Table.DeltaEntry r in deltaDatabaseTreated.LoopDelta())
                    deltaDatabasePlain.Update(r);
            }
            catch (Exception ex)
            {
                throw new Exception("ALTERR_DBCONT_003", ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DeltaMerge()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes both databases once; the finalizer also reaches this with disposing false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            
            if (deltaDatabasePlain != null)
                deltaDatabasePlain.Dispose();
            if (deltaDatabaseTreated != null)
                deltaDatabaseTreated.Dispose();
            disposed = true;
        }
    }
}
