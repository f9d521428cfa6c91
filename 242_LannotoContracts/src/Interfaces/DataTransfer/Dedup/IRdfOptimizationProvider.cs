using System;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
    /// <summary>
    /// This optimizes RDF files and must be disposed after use.
    /// </summary>
    public interface IRdfOptimizationProvider : IDisposable
    {
        /// <summary>
        /// This event reports optimization progress.
        /// </summary>
        event EventHandler<RdfOptimizationEventArgs> ProgressEvent;

        /// <summary>
        /// Performs a single optimization pass by increasing the RDF Id in the already reclaimed or killed blocks in RDF files, and marking old entries as invalid, updating hashb.db
        /// </summary>
        /// <returns>Number of RDF files which were optimized/updated</returns>
        long PerformOptimizationPass();
    }
}
