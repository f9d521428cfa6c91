/*
 * Wraps a Windsor scope as a Web API dependency scope. Components with a scoped lifestyle that are
 * resolved while it is open live until Dispose ends the scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http.Dependencies;
using Castle.Core.Internal;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;

namespace Lannoto.Services.Agent.Worker.Ioc
{
    /// <summary>
    /// The debugger steps over these members instead of into them.
    /// </summary>
    [DebuggerStepThrough]
    public sealed class CastleDependencyScope : IDependencyScope
    {
        private readonly IKernel kernel;
        private readonly IDisposable disposable;

        public CastleDependencyScope(IKernel kernel)
        {
            this.kernel = kernel;
            // The scope opens when this object is constructed, so resolutions made through it
            // belong to this scope.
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
            // Ending the Windsor scope releases the scoped components it created, such as the
            // controllers registered by WebApiInstaller.
            disposable.Dispose();
        }
    }
}
