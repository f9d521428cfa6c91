/*
 * Supplies the offsite server's startup configuration as a list.
 */
using Lannoto.Contracts.OffsiteServer.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
    public interface IOffsiteServerSettingsProvider
    {
        List<OffsiteServerStartupConfiguration> GetStartupConfiguration();
    }
}
