/*
 * Wraps a working folder that exists from construction on. Clear empties it by deleting and
 * recreating it, and Dispose removes it.
 */
using Lannoto.Base.IO;
using System;
using System.Threading;

namespace DiskExtractorTool
{
    class TempFolder : IDisposable
    {
        bool disposed;



        public string Path { get; private set; }



        public TempFolder(string path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));

            if (!FolderOp.Exists(Path))
                FolderOp.Create(Path);
        }



        public TempFolder Clear()
        {
            FolderOp.Delete(Path);

            // Polls every 100 ms until the folder is gone before recreating it, with no time
            // limit.
            while (FolderOp.Exists(Path))
                Thread.Sleep(100);

            FolderOp.Create(Path);

            return this;
        }



        #region IDisposable Support



        public void Dispose()
        {
            // Only the first call deletes, and delete failures are ignored.
            if (disposed)
                return;

            disposed = true;

            try
            {
                FolderOp.Delete(Path);
            }
            catch
            {
                // ignore
            }
        }



        #endregion IDisposable Support
    }
}
