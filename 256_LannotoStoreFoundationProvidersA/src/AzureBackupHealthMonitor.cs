/*
 * Azure backup health monitor that does no monitoring: starting it always throws
 * NotSupportedException, whatever parameters, progress reporter or deduplication service are
 * passed.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Services.Contracts;
using System;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    /// <summary>
    /// Implementation of <see cref="IBackupHealthMonitor"/> for Azure
    /// </summary>
    public class AzureBackupHealthMonitor : IBackupHealthMonitor
    {
        /// <summary>
        /// Callers get no progress reports and must handle the exception themselves.
        /// </summary>
        public void StartHealthMonitor(AnalyzeAllRdfParameters analyzeAllRdfParameters, IProgress<AllRdfProgress> progress, IDeduplicationService dedupService)
        {
            throw new NotSupportedException();
        }
    }
}
