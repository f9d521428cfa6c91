/*
 * Decides whether a backup location needs an enforced encryption key, based on its storage medium,
 * and reads a location's tracked size under a time limit. The size lookup runs on its own
 * long-running task. The caller only waits until a self-cancelling token fires. Any failure or
 * timeout is absorbed: the method returns 0 and traces at Error level with the exception attached.
 * A successful lookup is traced at Debug level, with size and duration in the metadata either way.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Lannoto.Providers.Controllers.Helpers
{
    public static class BackupLocationHelper
    {
        /// <summary>
        /// True only when the location type's storage medium is NFS or Azure; every other medium
        /// returns false.
        /// </summary>
        public static bool ShouldEnforceEncKey(this Lannoto.Store.Contracts.Locations.BackupLocation backupLocation)
        {
            var storageMedium = backupLocation.BackupLocationType.GetStorageMedium();
            return storageMedium == Store.Contracts.StorageMedium.NFS ||
                storageMedium == Store.Contracts.StorageMedium.Azure;
        }

        public static long GetSafeBackupLocationSize(
                Inception inception,
                Guid installationId,
                TimeSpan timeout)
        {
            // A zero or negative timeout is rejected before any work starts or any trace is
            // written.
            if (timeout <= TimeSpan.Zero)
            {
                throw new ArgumentException("timeout");
            }

            // Stays 0 when the lookup throws or times out, so callers see 0 rather than an
            // exception.
            long backupLocationSizeInBytes = 0;
            Stopwatch watch = null;

            var logMetadata = new Dictionary<string, object>();
            Lannoto.Common.Tracing.TraceLevel level = Lannoto.Common.Tracing.TraceLevel.Debug;
            string comment = "Backup location size";
            Exception exception = null;
            try
            {
                logMetadata.Add("Installation ID", installationId);

                watch = Stopwatch.StartNew();

                // The source cancels its own token once the timeout elapses, which makes the Wait
                // below throw OperationCanceledException; the catch block handles that.
                using (
                    var cts = new CancellationTokenSource(timeout))
                {
                    var task =
                        new Task<long>(
                            () =>
                            {
                                //Creating new instance of the enumerator so that it's aborted and removed when task times out
                                using (var realmProvider = inception.CreateRealmEnumerationProvider())
                                {
                                    return realmProvider.Component.GetTrackedSize(installationId);
                                }
                            },
                            cts.Token,
                            TaskCreationOptions.LongRunning);

                    task.Start();
                    // Cancelling the token only ends this wait; it does not stop a lookup that is
                    // already running.
                    task.Wait(cts.Token);

                    // Read only after Wait returned normally, so this does not block; a faulted
                    // task makes Wait throw first.
                    backupLocationSizeInBytes = task.Result;
                }
            }
            catch (Exception exc)
            {
                level = Lannoto.Common.Tracing.TraceLevel.Error;
                comment = "Failed to get backup location size";
                exception = exc;
            }
            finally
            {
                watch.Stop();

                // Added on success and failure alike, so the trace records 0 bytes when the lookup
                // failed.
                logMetadata.Add("Size in bytes", backupLocationSizeInBytes);
                logMetadata.Add("Size", backupLocationSizeInBytes.FormatBytesAsHumanReadable());
                logMetadata.Add("Size check duration", (watch?.Elapsed ?? TimeSpan.Zero).FormatTimeSpanAsHumanReadable());
            }

            // Written once per call, after the finally block, using the level and comment chosen
            // above.
            Tracer.Trace(
                level,
                comment,
                logMetadata,
                exception,
                caller: typeof(BackupLocationHelper),
                memberName: nameof(GetSafeBackupLocationSize));

            return backupLocationSizeInBytes;
        }
    }
}
