/*
 * Adapts the Castle kernel to Web API's resolver. Each request gets a CastleDependencyScope, and
 * components outside any scope resolve straight from the kernel.
 */
using Castle.MicroKernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;
using IDependencyResolver = System.Web.Http.Dependencies.IDependencyResolver;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    public sealed class CastleDependencyResolver : IDependencyResolver
    {
        private readonly IKernel kernel;

        public CastleDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Web API calls this for each request. Scoped components, such as controllers, token
        /// providers and request data, live until that scope is disposed.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            return new CastleDependencyScope(kernel);
        }

        public object GetService(Type type)
        {
            // Returning null for unregistered types lets Web API fall back to its own default
            // services instead of failing.
            return !this.kernel.HasComponent(type) ? null : this.kernel.Resolve(type);
        }

        public IEnumerable<object> GetServices(Type type)
        {
            return this.kernel.ResolveAll(type).Cast<object>();
        }

        /// <summary>
        /// Nothing is released here. The kernel belongs to the container, which
        /// WebServerConfiguration disposes.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
