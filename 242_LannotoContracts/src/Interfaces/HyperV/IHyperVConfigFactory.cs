/*
 * Builds IHyperVConfig objects from a config file path and takes them back through Release.
 */
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    public interface IHyperVConfigFactory
    {
        IHyperVConfig CreateHyperVConfig(string configFilePath, ILogProvider logProvider = null);
        void Release(IHyperVConfig hyperVConfig);
    }
}
