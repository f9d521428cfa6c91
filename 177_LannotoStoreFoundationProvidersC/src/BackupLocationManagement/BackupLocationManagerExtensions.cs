using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.SFS;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement
{
    public static class BackupLocationManagerExtensions
    {
        /// <summary>
        /// Try to consolidate a file if needed (thread-safe way)
        /// </summary>
        /// <returns>False if securing fails</returns>
        public static bool TryConsolidateFileThreadSafe(this IBackupLocationManager backupLocationManager, string path, bool fileSecured)
        {
            // Only InvalidRetentionPeriodSet is absorbed; ImmutabilityPolicy refusals and all
            // other exceptions still reach the caller.
            try
            {
                return backupLocationManager.TryConsolidateFile(path, fileSecured);
            }
            catch (StoreFileOperationNotAllowedException ex) when (ex.Reason == OpertionNotAllowedReason.InvalidRetentionPeriodSet)
            {
                //When 2 threads are trying to clean a lock file, if one has already cleaned it, 
                //the second will get an error because the file has changed. If this is the case, we should ignore
                Tracer.Info($"Could not consolidate file {path}. It was already consolidated by another process");
                // True reports success on the assumption the file is already consolidated, so
                // callers cannot tell this apart from a real consolidation.
                return true;
            }
        }
    }

}
