/*
 * Per-request Web API scope that opens a Castle lifestyle scope when built and closes it on
 * Dispose, so components registered as scoped live for one request.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;

namespace Lannoto.EndPointBackup.Plugins.Agent.Ioc
{
    using System.Diagnostics;

    [DebuggerStepThrough]
    public sealed class CastleDependencyScope : IDependencyScope
    {
        private readonly IKernel kernel;

        private readonly IDisposable disposable;

        public CastleDependencyScope(IKernel kernel)
        {
            this.kernel = kernel;
            // Scoped components resolved before this scope is disposed share one instance;
            // disposing ends the scope and releases them.
            this.disposable = kernel.BeginScope();
        }

        public object GetService(Type type)
        {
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
            disposable.Dispose();
        }

    }
}
