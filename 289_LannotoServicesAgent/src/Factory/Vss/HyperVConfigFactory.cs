/*
 * Creates HyperVConfig objects from a config file path for the IHyperVConfigFactory contract;
 * Release does not dispose the instance it is given.
 */
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HyperV;

namespace Lannoto.Services.Agent.Factory.Vss
{
    public class HyperVConfigFactory : IHyperVConfigFactory
    {
        public IHyperVConfig CreateHyperVConfig(string configFilePath, ILogProvider logProvider = null)
        {
			return new HyperVConfig(configFilePath);
        }

        public void Release(IHyperVConfig hyperVConfig)
        {
			hyperVConfig = null;
        }
    }
}
