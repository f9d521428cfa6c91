/*
 * Chooses the base folder that holds kill list database files, creates it once, and derives
 * per-realm folder and file paths beneath it. The constructor checks its arguments, stores the
 * logger and picks the base path. That path is a dedup temp override when one is set, otherwise
 * the profile's kill list folder. It then creates the folder, tolerating one specific creation
 * failure. After construction, the path methods only combine strings with the stored base path and
 * do not touch the disk.
 */
using System;
using System.IO;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.PathBuilders
{
    public class KillListPathProvider : IKillListPathProvider
    {
        /// <summary>
        /// Fixed at construction; every realm folder and kill list file path is built beneath it.
        /// </summary>
        public readonly string basePath;
        private readonly ILogProvider logger;

        public KillListPathProvider(IProfileFolderProvider profileFolder, ILogProvider logger)
        {
            if (logger== null)
            {
                throw new ArgumentNullException("logger");
            }

            if (profileFolder == null)
            {
                throw new ArgumentNullException("profileFolder");
            }

            // Assigned before GetBasePath runs, because that method traces through this field.
            this.logger = logger;
            this.logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Initialising working folder base path provider");

            this.basePath = GetBasePath(profileFolder);

            lock (this)
            {
                // Only a FolderOp failure whose message starts with ALTERR_BASE_FOLDEROP_001 and
                // whose inner message starts with Windows error 183 is swallowed; any other
                // exception escapes the constructor.
                try
                {
                    FolderOp.Create(this.basePath);
                }
                catch (Exception ex) when (
                    ex.Message.StartsWith("ALTERR_BASE_FOLDEROP_001") &&
                    ex.InnerException != null &&
                    ex.InnerException.Message.StartsWith(
                        $"[{CommonStrings.WindowsError} 183]")
                )
                {
                    // Catch error that can appear on Windows 10 where Windows thinks (can't explain why) that
                    // the folder exists as a sub-directory with "dir" listings, yet a FolderOp.Create into that path
                    // generates alterr 001/Ext 183 and we can't proceed

                    // Ignore error and continue...
                    this.logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(),
                        $"Ignoring error while creating maintenance folder: {ex}");
                }
            }

            this.logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Initialise working folder base path complete");
        }

        private string GetBasePath(IProfileFolderProvider profileFolderProvider)
        {
            string path;

            // An empty override counts as unset and falls through to the profile's own kill list
            // folder.
            if (!string.IsNullOrEmpty(profileFolderProvider.DedupServiceTempFolderOverride))
            {
                path =
                    Paths.Combine(
                        profileFolderProvider.DedupServiceTempFolderOverride,
                        FileAndFolderNames.ProfileFolderDedupFolderDedupServiceKillListFolder
                    );

                logger.Trace(
                    this,
                    System.Reflection.MethodBase.GetCurrentMethod(),
                    "Override kill list base path set to " + path);
            }
            else
            {
                path =
                    profileFolderProvider.DedupServiceKillListFolder;

                logger.Trace(
                    this,
                    System.Reflection.MethodBase.GetCurrentMethod(),
                    "Kill list base path set to " + path);
            }

            return path;
        }

        /// <summary>
        /// The realm ID becomes a single folder name directly under the base path.
        /// </summary>
        public string GetRealmKillListFolderPath(string realmId)
        {
            return Paths.Combine(this.basePath, realmId);
        }

        public string GetRealmKillListPath(string realmId)
        {
            // The realm-wide kill list has a fixed file name, distinct from the numbered per-rdf
            // files.
            return Paths.Combine(
                GetRealmKillListFolderPath(realmId),
                "KL.altdb");
        }

        /// <summary>
        /// The number is zero-padded to at least three digits, so 7 gives KL007.altdb and 1234
        /// gives KL1234.altdb.
        /// </summary>
        public string GetRealmRdfKillListPath(string realmId, int rdfNo)
        {
            return Paths.Combine(
                GetRealmKillListFolderPath(realmId),
                $"KL{rdfNo:D3}.altdb");
        }
    }
}
