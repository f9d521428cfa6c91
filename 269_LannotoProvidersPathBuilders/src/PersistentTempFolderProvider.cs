/*
 * Creates a uniquely named temporary folder that, unlike the disposable variant, stays on disk
 * until Delete is called. The base folder is chosen the same way: profile TempFolder, or
 * ProfileFolderParent plus a prefix, with a non-empty TempFolderOverride replacing either.
 * Creation has no retry, so any failure propagates from the constructor.
 */
using System;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.PathBuilders
{
    public class PersistentTempFolderProvider : IPersistentTemporaryFolderProvider
    {
        private readonly ILogProvider logProvider;

        public string FolderPath { get; private set; }

        public PersistentTempFolderProvider(IProfileFolderProvider profileFolder, ILogProvider logProvider = null, string prefix = "", string overrideGuid = "")
        {
            // A caller-given name replaces the GUID; it must not already exist under the base
            // path.
            var guid = string.IsNullOrEmpty(overrideGuid)
                            ? Guid.NewGuid().ToString() :
                            overrideGuid;

            if (logProvider == null)
                this.logProvider = new BlankLogProvider();
            else
                this.logProvider = logProvider;

            this.logProvider.Trace(GetType().Name, "Initialising persistent temporary folder provider");

            var basePath = string.IsNullOrEmpty(prefix) ? profileFolder.TempFolder : Paths.Combine(profileFolder.ProfileFolderParent, prefix);

            //Override takes precedence
            var tempFolderOverride = profileFolder.TempFolderOverride;
            if (!string.IsNullOrEmpty(tempFolderOverride))
            {
                // With an override, no prefix gives override plus the standard temp folder name,
                // and a prefix gives override\prefix.
                basePath = string.IsNullOrEmpty(prefix) ? Paths.Combine(tempFolderOverride, Lannoto.Resources.Strings.FileAndFolderNames.LannotoTempFolder) : Paths.Combine(tempFolderOverride, prefix);
            }

            FolderPath = Paths.Combine(basePath, guid);

            this.logProvider.Trace(GetType().Name, "Creating persistent temporary folder: " + FolderPath);

            // An existing folder makes the constructor throw before anything is created.
            if (FolderOp.Exists(FolderPath))
                throw new Exception("ALTERR_TEMPFOLDER_001");

            FolderOp.Create(FolderPath);

            this.logProvider.Trace(GetType().Name, "Folder created");
        }

        /// <summary>
        /// Virtual so subclasses can change cleanup; every call tries the delete again, and
        /// failures are logged, not thrown.
        /// </summary>
        public virtual void Delete()
        {
            logProvider.Trace(GetType().Name, "Deleting persistent temporary folder: " + FolderPath);
            try
            {
                FolderOp.Delete(FolderPath); //delete all including files and folders without logging orphans
            }
            catch (Exception exception)
            {
                logProvider.Trace(GetType().Name, "Cannot delete temporary folder: " + FolderPath, exception);
            }
        }
    }
}
