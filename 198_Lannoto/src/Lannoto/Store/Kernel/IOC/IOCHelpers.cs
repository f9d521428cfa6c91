using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using System;
namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Opens a container scope and lets the caller fill the scope's basket before anything is
    /// resolved in it.
    /// </summary>
    public static class IOCHelpers
    {
        public static IDisposable BeginScope(IWindsorContainer container, Action<IBasket> initBasket = null)
        {
            var scope = container.BeginScope();
            if (initBasket == null)
                return scope;

            IBasket basket = null;
            try
            {
                basket = container.Resolve<IBasket>();
                initBasket(basket);
                return scope;
            }
            catch
            {
                scope.Dispose();
                throw;
            }
            finally
            {
                if (basket != null)
                    container.Release(basket);
            }
        }
    }
}
