/*
 * Resolves one T inside a new container scope, which the basket callback may seed, and keeps both
 * until Release. Release releases the component first and then disposes the scope.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Utils;
using Castle.Windsor;
using System;
namespace Lannoto.Store.Kernel.IOC
{
    public class ScopeComponentWrapper<T> : Releasable, IComponentWrapper<T> where T : class
    {
        private readonly IDisposable scope;
        private readonly IWindsorContainer container;
        private readonly T component;

        public T Component => component;
        public ScopeComponentWrapper(
            IWindsorContainer container,
            Action<IBasket> initBasket = null)
        {
            this.container = container ?? throw new ArgumentNullException("container");
            var scope = IOCHelpers.BeginScope(container, initBasket);
            try
            {
                component = container.Resolve<T>();
            }
            catch
            {
                // If resolving fails, the scope is disposed here, since no wrapper will exist to
                // release it later.
                scope.Dispose();
                throw;
            }
            this.scope = scope;
        }

        public override void Release()
        {
            container.Release(component);
            scope?.Dispose();
        }
    }
}
