/*
 * Adapts a Castle Windsor kernel to Web API's dependency resolver. It resolves services from the
 * root kernel and hands out a CastleDependencyScope for each scope Web API begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using Castle.Core.Internal;
using Castle.MicroKernel;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Lannoto.Services.Agent.Worker.Ioc
{
    public sealed class CastleDependencyResolver : IDependencyResolver
    {
        private readonly IKernel kernel;

        public CastleDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Web API opens a scope per request, and scoped components such as controllers are
        /// resolved inside it.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            return new CastleDependencyScope(kernel);
        }

        public object GetService(Type type)
        {
            // Returning null for unregistered types lets Web API fall back to its own default
            // services instead of Windsor throwing.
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

        /// <summary>
        /// Nothing is disposed here; the kernel stays with whoever created it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
