namespace Lannoto.Providers.Vmware
{
    using System;
    using Lannoto.Contracts.Interfaces.Vmware;

    /// <summary>
    /// Wraps the process-wide VDDK start-up and shut-down through VddkManaged. Dispose shuts the
    /// library down through Exit.
    /// </summary>
    public class VmwareConfigurationProvider : IVmwareConfigurationProvider, IDisposable
    {
        /// <summary>
        ///     Path to the VDDK dll.
        /// </summary>
        private readonly string dllPath;

        /// <summary>
        ///     Path to the directory that contains the VDDK config file.
        /// </summary>
        private readonly string configPath;

        private bool disposed;

        /// <summary>
        ///     Initializes a new instance of the <see cref="VmwareConfigurationProvider"/> class.
        /// </summary>
        /// <param name="dllPath">
        ///     Path to the VDDK dll.
        /// </param>
        /// <param name="configPath">
        ///     Path to the directory that contains the VDDK config file.
        /// </param>
        public VmwareConfigurationProvider(string dllPath, string configPath)
        {
            this.dllPath = dllPath;
            this.configPath = configPath;
        }

        /// <summary>
        ///     Initialises the VDDK library.
        /// </summary>
        /// <param name="errorCode">
        ///     A numeric error code.
        /// </param>
        /// <returns>
        ///     A <see cref="bool"/> value indicating success, true or false.
        /// </returns>
        public bool Initialise(out ulong errorCode)
        {
            return VddkManaged.init(this.dllPath, this.configPath, out errorCode);
        }

        /// <summary>
        ///     Releases the resourceas of the configuration provider.
        /// </summary>
        public void Exit()
        {
            VddkManaged.exit_vddk();
        }

        /// <summary>
        ///     Disposes the <see cref="VmwareConfigurationProvider"/>.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls reach Exit at most once.
            if (!this.disposed)
            {
                // Exit runs only on an explicit Dispose. The finalizer passes false, so VDDK is
                // never shut down from the finalizer thread.
                if (disposing)
                {
                    this.Exit();
                }

                this.disposed = true;
            }
        }

        ~VmwareConfigurationProvider()
        {
            this.Dispose(false);
        }
    }
}
