/*
 * Creates a uniquely named temporary folder when constructed and deletes it with its contents when
 * disposed. The parameterless constructor places it under the system temp path with a fresh GUID
 * and a blank logger; the other resolves a base from the profile folder, an optional prefix and an
 * optional override, then appends a GUID or the given name. Deletion happens only through Dispose;
 * the finalizer just marks the object disposed.
 */
using System;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.PathBuilders
{
    public class DisposableTempFolderProvider : IDisposableTemporaryFolderProvider, IDisposable
    {
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Once true, later Dispose calls skip deletion, although they still write the trace.
        /// </summary>
        private bool disposed = false;
        public string FolderPath { get; private set; }

        // This constructor exists for compability with managed code
        public DisposableTempFolderProvider()
        {
            // This path has no existence check and no retry; creation failures propagate.
            logProvider = new BlankLogProvider();

            var tempFolderPath = Paths.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
            FolderPath = tempFolderPath;
            FolderOp.Create(tempFolderPath);
        }

        public DisposableTempFolderProvider(IProfileFolderProvider profileFolder, ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            // A fixed overrideGuid lets callers choose the folder name; reusing it while that
            // folder still exists makes the constructor throw.
            var guid = string.IsNullOrEmpty(overrideGuid)
                        ? Guid.NewGuid().ToString() :
                        overrideGuid;

            if (logProvider == null)
                this.logProvider = new BlankLogProvider();
            else
                this.logProvider = logProvider;

            this.logProvider.Trace(GetType().Name, "Initialising disposable temporary folder provider");

            // No prefix uses the profile's TempFolder; a prefix uses ProfileFolderParent\prefix
            // instead.
            var basePath = string.IsNullOrEmpty(prefix) ? profileFolder.TempFolder : Paths.Combine(profileFolder.ProfileFolderParent, prefix);

            //Override takes precedence
            var tempFolderOverride = profileFolder.TempFolderOverride;
            if (!string.IsNullOrEmpty(tempFolderOverride))
            {
                basePath = string.IsNullOrEmpty(prefix) ? Paths.Combine(tempFolderOverride, FileAndFolderNames.LannotoTempFolder) : Paths.Combine(tempFolderOverride, prefix);
            }

            this.FolderPath = Paths.Combine(basePath, guid);

            this.logProvider.Trace(GetType().Name, "Creating disposable temporary folder: " + this.FolderPath);

            // Refusing an existing folder keeps two providers from owning, and later deleting, the
            // same folder.
            if (FolderOp.Exists(this.FolderPath))
                throw new Exception("ALTERR_TEMPFOLDER_001");
            try
            {
                // Creation is retried once only when the wrapped error matches both message
                // prefixes checked below; any other error, or a failing retry, propagates.
                FolderOp.Create(this.FolderPath);
            }
            //Try again to make it robust when temp folder is kept occasionally by windows
            catch (Exception exception) when (exception.Message.StartsWith("ALTERR_BASE_FOLDEROP_001") && exception.InnerException != null && exception.InnerException.Message.StartsWith("[" + CommonStrings.WindowsError + " 183]"))
            {
                this.logProvider.Trace(GetType().Name, "Retrying to create temp folder: " + FolderPath);

                FolderOp.Create(FolderPath);
            }

            this.logProvider.Trace(GetType().Name, "Folder created");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DisposableTempFolderProvider()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The trace runs before the disposed check, so every call is logged.
            logProvider.Trace(GetType().Name, "Deleting disposable temporary folder: " + this.FolderPath + " - disposing = " + disposing.ToString());

            if (this.disposed) return;

            // The finalizer passes false, so a provider that is never disposed leaves its folder
            // on disk.
            if (disposing)
            {
                try
                {
                    // Failures are logged and swallowed so Dispose never throws from deletion.
                    FolderOp.Delete(this.FolderPath); //delete all including files and folders without logging orphans
                }
                catch (Exception exception)
                {
                    logProvider.Trace(GetType().Name, "Cannot delete disposable temporary folder: " + this.FolderPath, exception);
                }
            }

            this.disposed = true;
        }
    }
}
