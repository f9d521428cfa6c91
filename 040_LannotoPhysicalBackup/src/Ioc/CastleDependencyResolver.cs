/*
 * Adapts a Castle Windsor kernel to the Web API dependency resolver. It returns null for types
 * that are not registered, so Web API falls back to its own default services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.MicroKernel;
using System.Web.Http.Dependencies;

namespace Lannoto.PhysicalBackup.Ioc
{
    public sealed class CastleDependencyResolver : System.Web.Http.Dependencies.IDependencyResolver
    {
        private readonly IKernel kernel;

        public CastleDependencyResolver(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Each scope opens a Castle scope on the shared kernel, so components registered as scoped
        /// live until that scope is disposed.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            return new CastleDependencyScope(this.kernel);
        }

        public object GetService(Type type)
        {
            if (!this.kernel.HasComponent(type))
            {
                return null;
            }

            return this.kernel.Resolve(type);
        }

        public IEnumerable<object> GetServices(Type type)
        {
            return this.kernel.ResolveAll(type).Cast<object>();
        }

        public void Dispose()
        {
        }
    }
}
