using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperV;

namespace Lannoto.Services.Agent.Factory.Vss
{
    using JetBrains.Annotations;

    /// <summary>
    /// Agent's vsshadowcopy.conf factory.
    /// </summary>
    public class HyperVConfigFactory : IHyperVConfigFactory
    {
        /// <summary>
        /// Create a vsshadowcopy.conf provider based on arguments.
        /// </summary>
        /// <param name="configFilePath">The path to vsshadowconfig.conf relative to agent binaries folder.</param>
        /// <param name="logProvider">The log provider to report to.</param>
        /// <returns>The vsshadowcopy.conf provider.</returns>
        public IHyperVConfig CreateHyperVConfig([NotNull] string configFilePath, [CanBeNull] ILogProvider logProvider = null)
        {
            // The log provider is accepted but not passed on, so the config object gets no logger.
            return new HyperVConfig(configFilePath);
        }

        public void Release(IHyperVConfig hyperVConfig)
        {
            // Only the local parameter is set to null. The caller's reference and the object
            // itself are left untouched.
            hyperVConfig = null;
        }
    }
}
