using System;

namespace Lannoto.Common.ServiceLauncher.Contracts
{
    /// <summary>
    /// A unit the service host loads by class name from Settings.xml: Init, then Start; Stop and
    /// Dispose at shutdown, in reverse start order. False from Init or Start skips the plugin.
    /// </summary>
    public interface IServicePlugin : IDisposable
    {
        string GetPluginName();

        bool Init(IServiceHost host);

        bool Start();

        void Stop();
    }
}
