/*
 * A Web API dependency scope backed by a Castle kernel scope. Resolution works the same way as in
 * the resolver, and disposing ends the Castle scope opened in the constructor, which releases the
 * scoped instances it created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using System.Web.Http.Dependencies;

namespace Lannoto.PhysicalBackup.Ioc
{
    [DebuggerStepThrough]
    public sealed class CastleDependencyScope : IDependencyScope
    {
        private readonly IKernel kernel;
        private readonly IDisposable disposable;

        public CastleDependencyScope(IKernel kernel)
        {
            this.kernel = kernel;
            // The Castle scope starts immediately, so scoped components resolved through this
            // object share one instance per scope until Dispose.
            this.disposable = this.kernel.BeginScope();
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
            this.disposable.Dispose();
        }
    }
}
