/*
 * Builds the standalone VSS handler over a given VSS repository, passing the log provider through
 * as given, including null.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Repo;
using Lannoto.Providers.Vss.Cache;

namespace Lannoto.Services.Agent.Factory.Vss
{
    public static class VssFactory
    {
        public static IVssHandler GetVssHandler(IVssRepo vssRepo, ILogProvider logProvider = null)
        {
			return new StandaloneVssHandler(vssRepo, logProvider);
        }
    }
}
