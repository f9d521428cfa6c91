/*
 * Collects, in the background, the used size of S3 backup locations of one cloud storage type and
 * hands the list to a later caller. PopulateS3LocationDetails starts a long-running task only when
 * none is pending. GetS3LocationDetails waits up to thirty minutes for that task under the same
 * lock, returns its list and clears it so that the next populate call starts a new collection. The
 * task reads the S3 locations from the config unit of work and opens a management session for each
 * matching location to read its size. A null result means no task was started, the wait timed out
 * or the collection failed.
 */
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Common.Tracing;
using System.Threading.Tasks;
using System.Threading;

namespace Lannoto.Providers.Metrics.Providers
{

    /// <summary>
    /// Collects the used size of S3 backup locations in the background.
    /// </summary>
    internal class MetricS3Provider : IMetricS3Provider
    {
        private readonly IConfig _configProvider;
        /// <summary>
        /// Holds at most one pending task. It is cleared after a successful or failed read, so a task
        /// that timed out is waited on again at the next report.
        /// </summary>
        private Task<List<MetricS3LocationDetail>> _s3Task;
        /// <summary>
        /// Bound for GetS3LocationDetails; if the wait runs past it, null is returned and the task
        /// stays pending.
        /// </summary>
        private readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// GetS3LocationDetails holds this lock for its whole wait, so a PopulateS3LocationDetails
        /// call blocks until that wait ends.
        /// </summary>
        private readonly object _lock = new object();

        public MetricS3Provider(IConfig configProvider)
        {
            _configProvider = configProvider;
        }

        public void PopulateS3LocationDetails() 
        {
            lock (_lock) 
            {
                // While a task is pending, repeated calls do nothing, so at most one collection
                // runs at a time.
                if (_s3Task == null) 
                {
                    // LongRunning hints to the scheduler that it should use a dedicated thread,
                    // since each location opens a storage session.
                    _s3Task = new Task<List<MetricS3LocationDetail>>( () =>
                    {
                        return GetMetricS3Location();  
                    }, TaskCreationOptions.LongRunning );
                    _s3Task.Start();
                }
            }
        }

        public List<MetricS3LocationDetail> GetS3LocationDetails() 
        {
            lock (_lock) 
            {
                try
                {
                    // Wait returns false on timeout, and throws an AggregateException if the task
                    // faulted, which the catch below handles.
                    if (_s3Task != null && _s3Task.Wait(Timeout))
                    {
                        var s3Locations = _s3Task.Result;
                        // A task that faulted is cleared in the catch block, so a new collection
                        // can start.
                        _s3Task = null;
                        return s3Locations;
                    }
                }
                catch (Exception e) 
                {
                    Tracer.Info("Failed to get S3 details", e, this);
                    // Clearing the task lets the next populate call start a fresh collection.
                    _s3Task = null;
                }

                return null;
            }
        }

        private List<MetricS3LocationDetail> GetMetricS3Location() 
        {
            var s3Details = new List<MetricS3LocationDetail>();
            var s3BackupLocations = GetS3BackupLocation();

            foreach (S3BackupLocation s3BackupLocation in s3BackupLocations)
            {
                // Only VellaRelCloudStorage locations are measured; with none, the task yields an
                // empty list.
                if(s3BackupLocation.S3Type == Store.Contracts.S3BackupLocationType.VellaRelCloudStorage)
                {
                    var currentSize = GetBucketSize(s3BackupLocation);
                    var s3Detail = new MetricS3LocationDetail {
                        S3Type = s3BackupLocation.S3Type.ToString(),
                        BackupLocationPoolId = s3BackupLocation.BackupLocationPoolId.ToString(),
                        CurrentSize = currentSize,
                        BucketName = s3BackupLocation.BucketName
                    };

                    s3Details.Add(s3Detail);
                }
            }
            return s3Details;
        }

        private long GetBucketSize(S3BackupLocation s3BackupLocation)
        {
            // A new Guid and the truncated current UTC time make each size read its own management
            // session.
            var backupLocationOperationDescriptor = new Store.Contracts.LocationOperationDescriptor(
                Guid.NewGuid(),
                null,
                Store.Utils.TimeUtils.Truncate(DateTime.UtcNow),
                Store.Contracts.SessionType.BackupLocationManagement,
                s3BackupLocation.ToSblBackupLocation(),
                "VMB9",
                null,
                true,
                false,
                null);

            var inception = SblStoreHelper.GetInception();
            // The session stays open only while the size is read and is disposed on return.
            using (inception.StartBackupLocationManagementSession(backupLocationOperationDescriptor, CancellationToken.None))
            {
                var info = inception.CreateBackupLocationInfo();
                var currentSize = info.Component.GetBackupLocationUsedSize();
                return currentSize.Value;
            }
        }

        private IEnumerable<BackupLocation> GetS3BackupLocation()
        {
            using (var uow = _configProvider.GetConfigUow(true))
            {
                // Filters the configured locations to LocationType.S3.
                var s3BackupLocations = uow.BackupLocations.Get().Where(l => l.LocationType == LocationType.S3);
                return s3BackupLocations;
            }
        }
    }
}
