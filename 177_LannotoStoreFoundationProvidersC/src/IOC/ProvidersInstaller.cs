/*
 * Part of a Castle Windsor installer class for the providers; this part adds only an empty public
 * constructor.
 */
using Castle.MicroKernel.Registration;

namespace Lannoto.Store.Foundation.Providers.Common.IOC
{
    public partial class ProvidersInstaller : IWindsorInstaller
    {
        public ProvidersInstaller()
        {

        }
    }
}
