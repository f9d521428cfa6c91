/*
 * Per-request dependency scope. It opens a Castle lifestyle scope when it is built and closes it
 * on Dispose, so all scoped components resolved in between are shared and then released together.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Lifestyle;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http.Dependencies;

namespace Lannoto.EndPointBackup.Plugins.Manager.Ioc
{
    [DebuggerStepThrough]
    public sealed class CastleDependencyScope : IDependencyScope
    {
        private readonly IKernel kernel;
        private readonly IDisposable disposable;

        public CastleDependencyScope(IKernel kernel)
        {
            this.kernel = kernel;
            // Scoped registrations resolved through this object bind to this scope until Dispose
            // is called.
            disposable = kernel.BeginScope();
        }

        public object GetService(Type type)
        {
            // Null for unregistered types follows the Web API contract, so default services are
            // used instead.
            return !this.kernel.HasComponent(type) ? null : this.kernel.Resolve(type);
        }

        public IEnumerable<object> GetServices(Type type)
        {
            return this.kernel.ResolveAll(type).Cast<object>();
        }

        public void Dispose()
        {
            disposable.Dispose();
        }
    }
}
