/*
 * Adapts the Castle kernel to the Web API resolver, so controllers and services come from the
 * container; each request scope is a CastleDependencyScope over the same kernel.
 */
using Castle.MicroKernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    public sealed class CastleDependencyResolver : IDependencyResolver
    {
        private readonly IKernel kernel;

        public CastleDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public IDependencyScope BeginScope()
        {
            return new CastleDependencyScope(this.kernel);
        }

        public object GetService(Type type)
        {
            // Returning null for an unregistered type lets Web API fall back to its own default
            // services instead of the kernel throwing.
            if (!kernel.HasComponent(type))
            {
                return null;
            }

            return kernel.Resolve(type);
        }

        public IEnumerable<object> GetServices(Type type)
        {
            return kernel.ResolveAll(type).Cast<object>();
        }

        public void Dispose()
        {
        }
    }
}
