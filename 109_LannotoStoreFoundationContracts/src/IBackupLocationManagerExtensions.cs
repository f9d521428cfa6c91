/*
 * Adds two helpers to IBackupLocationManager. One consolidates a file and treats an
 * InvalidRetentionPeriodSetError as proof that the file was already consolidated. The other tries
 * to delete each given path in turn and reports whether every deletion succeeded, without stopping
 * at the first failure.
 */
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Resource;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using Lannoto.Store.Foundation.Contracts.FileDetails;

using System.Collections.Generic;
using System.IO;

namespace Lannoto.Store.Foundation.Contracts
{
    public static class IBackupLocationManagerExtensions
    {
        public static bool EnsureConsolidateFile(
            this IBackupLocationManager backupLocationManager,
            string path, bool fileSecured = false)
        {
            try
            {
                // The result of TryConsolidateFile passes through unchanged, so false can still be
                // returned, and any other exception propagates.
                return backupLocationManager.TryConsolidateFile(path, fileSecured);
            }
            catch (ApiException x) when (x.Key == nameof(ApiException.Keys.InvalidRetentionPeriodSetError)) 
            {
                // The filter matches on the key name, so only this error is logged and turned into
                // success.
                Tracer.Info($"File {path} was already consolidated",
                    nameof(IBackupLocationManagerExtensions),
                    nameof(EnsureConsolidateFile));
                return true;
            }
        }

        /// <summary>
        /// Tries to delete each of the <paramref name="paths"/> from
        /// the BackupLocation.
        /// </summary>
        /// <returns>
        /// True iff all files for which deletion was attempted where
        /// successfully deleted.
        /// </returns>
        public static bool DeleteFilesBestEffort(
            this IBackupLocationManager backupLocationManager,
            IEnumerable<string> paths)
        {
            bool result = true;
            foreach (string path in paths)
            {
                // The delete runs before its result is combined, so every path is tried even after
                // an earlier failure.
                bool success = backupLocationManager.DeleteFile(path);
                // Once any delete fails, result stays false; for example, true, false, true gives
                // false, and an empty sequence gives true.
                result &= success;
            }
            return result;
        }
    }
}
