/*
 * Builds a product brand manager, a profile folder provider on top of it and a trace manager for
 * the given program type, and keeps the disposable parts on a stack. Dispose pops that stack, so
 * it releases the parts in reverse order of creation. The Logger property asks the trace manager
 * for a log provider on every read. Dispose can be called more than once; calls after the first do
 * nothing.
 */
using System;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;

// ReSharper disable once CheckNamespace
namespace Lannoto.Providers.PathBuilders
{
    /// <summary>
    /// This class is intended to be an easy one-line-of-code full program context wrapping branding, 
    /// logging and prooperly disposing when out of scope.
    /// </summary>
    public class ProgramContext: IDisposable
    {
        public readonly Contracts.Interfaces.Branding.IProductBrandManager BrandManager;
        public readonly Contracts.Interfaces.PathBuilders.IProfileFolderProvider ProfileFolderProvider;
        public readonly 
            AppTraceManager.Variety
            ProgramType;
        
        private readonly AppTraceManager traceManager;
        /// <summary>
        /// The trace source is pushed after the trace manager, so it is popped and disposed first,
        /// before the manager it came from.
        /// </summary>
        private Stack<IDisposable> disposables = new Stack<IDisposable>();

        public ProgramContext(AppTraceManager.Variety programType)
        {
            BrandManager = new ProductBrandManager();
            ProfileFolderProvider = new ProfileFolderProvider(BrandManager);
            ProgramType = programType;
            
            traceManager = new AppTraceManager(programType, ProfileFolderProvider);
            disposables.Push(traceManager);
            
            // The scoped trace source is not stored in any field; the stack is the only reference
            // kept to it.
            var traceSource = new ScopedTraceSource(traceManager.GetTraceSource(programType));
            disposables.Push(traceSource);
        }

        public Contracts.Interfaces.Logging.ILogProvider Logger => traceManager.GetLogProvider(ProgramType);
        /// <summary>
        /// Overriding Dispose. Disposing is best effort.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // A null stack marks a context that is already disposed, so a repeated Dispose
                // returns at once.
                if (disposables == null)
                {
                    return;
                }
                try
                {
                    while (disposables.Count > 0)
                    {
                        var d = disposables.Pop();
                        // Each Dispose call is wrapped on its own, so one part that throws does
                        // not stop the rest from being released.
                        try
                        {
                            d.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                // This runs even if the loop itself failed, so later calls never retry.
                disposables = null;
            }
        }
    }
}
