using WelleRix.Sdk.Contracts.Interfaces.Delta;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using System;
using System.IO;
using System.Reflection;

namespace WelleRix.Sdk.Provider.Data
{
    /// <summary>
    ///     Class for the DeltaProvider
    /// </summary>
    public class DeltaProvider<T> : IDeltaProvider<T>
    {
        /// <summary>
        ///     Reference to logger
        /// </summary>
        protected readonly ILogProvider logProvider;

        /// <summary>
        ///     Reference to the folders manager provider
        /// </summary>
        protected readonly IFileFolderManagerProvider fileFolderManagerProvider;

        /// <summary>
        ///     Reference to the security provider (for encryption)
        /// </summary>
        protected readonly ISecurityProvider securityProvider;

        /// <summary>
        ///     Store the previous infrastructure in memory for fast comparison
        /// </summary>
        protected T previousInfrastructure;

        /// <summary>
        ///     True if we have loaded the previous information from file, and false if not
        /// </summary>
        private bool previousInfrastructureLoaded = false;

        /// <summary>
        ///     Lock object for previous infrastructure
        /// </summary>
        protected static object deltaSyncRoot = new object();

        /// <summary>
        ///     Constructor, takes in dependencies
        /// </summary>
        /// <param name="logProvider"></param>
        /// <param name="fileFolderManagerProvider"></param>
        /// <param name="securityProvider"></param>
        public DeltaProvider(ILogProvider logProvider, IFileFolderManagerProvider fileFolderManagerProvider, ISecurityProvider securityProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.fileFolderManagerProvider = fileFolderManagerProvider ?? throw new ArgumentNullException(nameof(fileFolderManagerProvider));
            this.securityProvider = securityProvider ?? throw new ArgumentNullException(nameof(securityProvider));
        }

        /// <summary>
        ///     Loads and returns previous infrastructure from disk (cached it in memory for fast retrieval)
        /// </summary>
        /// <returns>Previous infrastructure (if possible)</returns>
        public T GetPreviousInfrastructure()
        {
            // The lock is static, so all instances of the same closed generic type share it, while
            // each instance still keeps its own loaded snapshot.
            lock (deltaSyncRoot)
            {
                try
                {
                    // The loaded flag is checked first so the file is decrypted at most once;
                    // later calls return the copy in memory.
                    if (!previousInfrastructureLoaded && File.Exists(fileFolderManagerProvider.PreviousInfrastructure))
                    {
                        logProvider.Info("Loading previous infrastructure from disk", nameof(GetPreviousInfrastructure));

                        previousInfrastructure = securityProvider.UnprotectAndDeserialize<T>(fileFolderManagerProvider.PreviousInfrastructure);
                        // The flag is set only after a successful read, so a failed decrypt
                        // retries on the next call.
                        previousInfrastructureLoaded = true;
                        return previousInfrastructure;
                    }
                    else if (previousInfrastructureLoaded)
                    {
                        logProvider.Info("Previous infrastructure already loading, returning from cache", nameof(GetPreviousInfrastructure));
                        return previousInfrastructure;
                    }
                    else
                    {
                        // With no file and nothing loaded, callers get default(T) and should treat
                        // everything as new.
                        logProvider.Info("Previous infrastructure not found, returning default", nameof(GetPreviousInfrastructure));
                        return default;
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }

                return default;
            }
        }

        /// <summary>
        ///     Saves the passed infrastructure to disk, and also into the in-memory store
        /// </summary>
        /// <param name="data">Infrastructure to save to disk and in-memory</param>
        public void SaveNewInfrastructure(T data)
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    logProvider.Info("Saving new infrastructure", nameof(SaveNewInfrastructure));

                    // Memory is updated only if the encrypted write succeeds, so the in-memory
                    // snapshot never gets ahead of the disk copy.
                    securityProvider.SerializeAndProtect(data, fileFolderManagerProvider.PreviousInfrastructure);

                    // The flag is not set here, so a later Get with an existing file still reloads
                    // from disk and replaces this value.
                    previousInfrastructure = data;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }
            }
        }

        /// <summary>
        ///     Deletes previous infrastructure from disk
        /// </summary>
        public void DeletePreviousInfrastructure()
        {
            lock (deltaSyncRoot)
            {
                try
                {
                    if (File.Exists(fileFolderManagerProvider.PreviousInfrastructure))
                    {
                        File.Delete(fileFolderManagerProvider.PreviousInfrastructure);
                    }

                }
                catch (Exception ex)
                {
                    logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                }

                // The in-memory copy is cleared even if the delete fails, but the loaded flag
                // stays true, so Get keeps returning default until a new save.
                previousInfrastructure = default;
            }
        }
    }
}
