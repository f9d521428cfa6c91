/*
 * Prepares VDDK for a given major and minor version. Initialise finds the version's library folder
 * next to this assembly, loads the native library from it, chooses or writes a configuration file,
 * and then runs VddkManaged.Initialize. Failures do not reach the caller as exceptions: they are
 * logged and turned into a false return, with VDDK's text for the error code when one is
 * available. Disposing releases the temporary folder provider that holds any generated
 * configuration file.
 */
namespace Lannoto.Providers.Vmware.VDDK
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Reflection;
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Interfaces.Vmware;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Providers.Vmware.Vddk;

    #endregion

    public class VmwareConfigurationProvider : IVmwareConfigurationProvider, IDisposable
    {
        #region Constructor

        private bool disposed;

        private readonly IDisposableTemporaryFolderProvider tempFolderProvider;

        public VmwareConfigurationProvider(IDisposableTemporaryFolderProvider tempFolderProvider)
        {
            this.tempFolderProvider = tempFolderProvider;
        }

        /// <summary>
        /// The order matters: the native library is loaded from the version folder before
        /// VddkManaged.Initialize is given that folder and the chosen config path.
        /// </summary>
        public bool Initialise(int majorVersion, int minorVersion, string logFilePath, out string translatedErrorCode)
        {
            translatedErrorCode = null;

            // Starts at 0 and is overwritten by Initialize's out parameter, which Initialize
            // assigns before it throws for a non-NONE status. A VddkException raised earlier
            // therefore translates code 0.
            ulong vixErrorCode = 0;
            try
            {
                var libDir = this.GetVDDKLibDir(majorVersion, minorVersion);

                VddkNative.LoadVddkFromPath(libDir);

                var configFullPath = this.LoadVDDKConfig(libDir);

                VddkManaged.Initialize(libDir, configFullPath, logFilePath, out vixErrorCode);

                return true;
            }
            catch (VddkException vddkExcep)
            {
                // Only a VddkException produces translated text; any other failure leaves
                // translatedErrorCode null.
                translatedErrorCode = VddkManaged.TranslateVixErrorCode(vixErrorCode);

                Tracer.Warn($"VDDK Exception", vddkExcep, this, nameof(Initialise));

                return false;
            }
            catch (Exception ex)
            {
                Tracer.Warn($"General VDDK initialization error", ex, this, nameof(Initialise));

                return false;
            }
        }

        private string LoadVDDKConfig(string vddkLibPath)
        {
            // To load VDDK configurations, two locations are checked in order of preference:
            // 1 - if there's a config file in the VDDK dll folder, uses it  
            var productionConfigPath = Path.Combine(vddkLibPath, "bin", "vixDiskLib.cfg");

            string configFullPath = null;
            // A vixDiskLib.cfg in the version's bin folder takes priority; only when it is missing
            // is a default file generated.
            if (File.Exists(productionConfigPath))
            {
                configFullPath = productionConfigPath;
            }
            else
            {
                // 2 - Worst case, generate a default config and save in the temp folder.
                configFullPath = Path.Combine(this.tempFolderProvider.FolderPath, "VDDKConfig.txt");

                // Trailing backslashes or slashes are trimmed first, so a temp folder of "C:\tmp\"
                // is written as tmpDirectory "C:\tmp".
                VddkManaged.WriteConfig(
                    configFullPath,
                    this.tempFolderProvider.FolderPath.TrimEnd('\\').TrimEnd('/'),
                    enableCache: false,
                    verifyCertificates: true,
                    acceptTimeout: 180000,
                    requestTimeout: 180000,
                    readTimeout: 60000,
                    writeTimeout: 600000,
                    nfcFssrvrTimeout: 0, //0 means default value (30m) is set
                    nfcFssrvrwriteTimeout: 0
                );
            }

            Tracer.Debug($"Loading vddk config from {configFullPath}", this, nameof(LoadVDDKConfig));
            return configFullPath;
        }

        /// <summary>
        /// Version 6.7 resolves to the folder Vddk/v6_7 under the directory of the executing
        /// assembly, using the platform's path separator.
        /// </summary>
        private string GetVDDKLibDir(int majorVersion, int minorVersion)
        {
            // VDDK lib path is determined by its version type.
            string vddkLibDIR = $"Vddk{Path.DirectorySeparatorChar}v{majorVersion}_{minorVersion}";

            // dll folder + vddk folder
            var dir = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                vddkLibDIR
            );

            return dir;
        }
        
        private void Exit()
        {
            // Returns at once, so Dispose does nothing for VDDK itself and only releases the
            // temporary folder provider.
            return; // As per V2V we currently only log out once in Backup and this in filesystem processing context
        }

        #region Dispose

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. The temporary folder provider is
        /// released only on an explicit Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.Exit();

                    this.tempFolderProvider.Dispose();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, and then only sets the disposed flag.
        /// </summary>
        ~VmwareConfigurationProvider()
        {
            this.Dispose(false);
        }

        #endregion

        #endregion
    }
}
