/*
 * Exposes the store service as a launcher plugin: Init accepts any host and reports success, Start
 * runs the inherited Setup and reports success, and Stop calls the inherited Dispose.
 */
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server
{
    using Common.ServiceLauncher.Contracts;

    public class ServicePlugin : ServiceSimple, IServicePlugin
    {
        public string GetPluginName()
        {
            return "LannotoStoreService";
        }

        public bool Init(IServiceHost host)
        {
            return true;
        }

        public bool Start()
        {
            Setup();
            return true;
        }

        public void Stop()
        {
            Dispose();
        }
    }
}
