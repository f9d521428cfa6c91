/*
 * Computes and creates the base working folder for a named root folder, taking the profile's temp
 * folder override into account. The profile folder provider is fixed at construction. The log
 * provider is supplied on each call and is used only to trace progress through the private Log
 * helper. Each call re-reads the override and rebuilds the path, so nothing is cached between
 * calls.
 */
using System;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.PathBuilders
{
    public class WorkingFolderBasePathProvider : IWorkingFolderBasePathProvider
    {
        private readonly IProfileFolderProvider profileFolder;
        private readonly string typeName;

        public WorkingFolderBasePathProvider(IProfileFolderProvider profileFolder)
        {
            if (profileFolder == null)
            {
                throw new ArgumentNullException("profileFolder");
            }

            this.profileFolder = profileFolder;
            this.typeName = GetType().ToString();
        }

        // Note that we don't strictly need logProvider here, but at the moment the place where
        // we create the WorkingFolderPathProvider does not have a logProvider we can use. This
        // function is required to log only and may become a true singleton (still fairly expensive 
        // operation)
        public string GetBaseWorkingFolderPath(ILogProvider logProvider, string rootFolderName)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            // An empty root folder name is rejected as well as a null one, both with
            // ArgumentNullException.
            if (string.IsNullOrEmpty(rootFolderName))
            {
                throw new ArgumentNullException("rootFolderName");
            }

            MethodBase methodBase = MethodBase.GetCurrentMethod();
            Log(logProvider, methodBase, "Initialiszing working folder base path provider");

            string val = this.profileFolder.TempFolderOverride;
            // With an override of D:\Temp, the path becomes D:\Temp, then the working folder name,
            // then rootFolderName; with no override it is the profile's WorkingFolder plus
            // rootFolderName.
            string path = Paths.Combine(string.IsNullOrEmpty(val) ? this.profileFolder.WorkingFolder : Paths.Combine(val, FileAndFolderNames.ProfileFolderWorkingFolder), rootFolderName);
             
            Log(logProvider, methodBase, $"Calculated working folder path: {path}");

            lock (this)
            {
                // The folder is created on every call, not only the first, since the path is
                // recomputed each time.
                FolderOp.Create(path);
            }

            Log(logProvider, methodBase, "Initialise working folder base path complete");

            return path;
        }

        /// <summary>
        /// The exception is passed to Trace only when one is given; otherwise the three-argument
        /// overload is used.
        /// </summary>
        private void Log(ILogProvider logger, MethodBase methodBase, string message, Exception ex = null)
        {
            if (ex != null)
            {
                logger.Trace(this, methodBase, message, ex);
            }
            else
            {
                logger.Trace(this, methodBase, message);
            }
        }
    }
}
