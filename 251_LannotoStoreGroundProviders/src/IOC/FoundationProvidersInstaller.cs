/*
 * Registers the foundation providers with a Castle Windsor container by running every installer
 * found in the assembly that holds FolderStore.
 */
using Lannoto.Store.Foundation.Providers;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Lannoto.Store.Ground.Providers.IOC
{
    public class FoundationProvidersInstaller : IWindsorInstaller
    {
        #region IWindsorInstaller Members
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // FolderStore only identifies the assembly to scan.
            container.Install(FromAssembly.Containing<FolderStore>());
        }
        #endregion
    }
}
