using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Providers.Vss.Cache;

namespace Lannoto.Services.Agent.Factory.Vss
{
    using Lannoto.Contracts.Interfaces.VSS.Cache;

    using JetBrains.Annotations;

    /// <summary>
    /// Factory to provide instances of VssHandler based on configuration.
    /// </summary>
    public static class VssFactory
    {
        /// <summary>
        /// Returns the VSS backup provider.
        /// </summary>
        /// <param name="vssRepo">The VSS Repository</param>
        /// <param name="logProvider">The log provider to report to.</param>
        /// <returns>The VSS backup provider</returns>
        public static IVssHandler GetVssHandler(
            [NotNull] IVssRepo vssRepo,
            [CanBeNull] ILogProvider logProvider = null)
        {
            // Always returns a standalone handler, whatever the configuration is. The log provider
            // may be null.
            return new StandaloneVssHandler(vssRepo, logProvider);
        }
    }
}
