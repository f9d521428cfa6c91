/*
 * Scans the configured S3 backup locations in the background and returns the used size of each
 * Wasabi bucket for metrics. PopulateS3LocationDetails starts one long-running scan task under a
 * lock. GetS3LocationDetails takes the same lock, waits for that task, returns its list and clears
 * it, so the next populate call starts a fresh scan. The scan reads the S3 locations from config
 * and, for each Wasabi one, opens a store management session to read the used size. A get with no
 * prior populate returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Providers.Metrics.Contracts;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.SblStore.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Store.Utils;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Metrics
{
    internal class MetricS3Provider : IMetricS3Provider
    {
        /// <summary>
        /// This is the longest GetS3LocationDetails waits. On timeout the task is kept and null is
        /// returned, so a later get can still collect the same scan.
        /// </summary>
        private readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);
        private readonly IConfig _configProvider;
        /// <summary>
        /// A non-null value means a scan is running, or has finished but not been collected. While
        /// it is set, populate calls start nothing new.
        /// </summary>
        private Task<List<MetricS3LocationDetail>> _s3Task;
        private readonly object _lock = new object();

        public MetricS3Provider(IConfig configProvider)
        {
            _configProvider = configProvider;
        }

        public void PopulateS3LocationDetails()
        {
            lock (_lock)
            {
                // Repeated populate calls while a scan is pending do nothing, so at most one scan
                // exists at a time.
                if (_s3Task == null)
                {
                    _s3Task = new Task<List<MetricS3LocationDetail>>(() =>
                    {
                        return GetMetricS3Location();
                    }, TaskCreationOptions.LongRunning);
                    _s3Task.Start();    
                }
            }
        }

        public List<MetricS3LocationDetail> GetS3LocationDetails()
        {
            // The lock is held for the whole wait, so a populate call made meanwhile blocks until
            // this method returns.
            lock (_lock)
            {
                try
                {
                    // Wait returns false on timeout. If the task faulted, Wait throws instead, and
                    // the catch below handles it.
                    if (_s3Task != null && _s3Task.Wait(Timeout))
                    {
                        var details = _s3Task.Result;
                        _s3Task = null; //allow for next call to start populating
                        return details;
                    }
                }
                catch (Exception e)
                {
                    // A faulted task is cleared, so a later populate call can start a new scan.
                    _s3Task = null;
                    Tracer.Info($"Failed to get S3 details", e);
                }

                return null; //task is null or timeout expired.
            }
        }

        private List<MetricS3LocationDetail> GetMetricS3Location()
        {
            var s3DetailList = new List<MetricS3LocationDetail>();
            foreach (S3BackupLocation s3BackupLocation in GetS3BackupLocation())
            {
                // Only Wasabi locations produce entries. Other S3 types are skipped, so the list
                // can be empty.
                if (s3BackupLocation.S3Type == S3BackupLocationType.Wasabi)
                {
                    var size = GetBucketSize(s3BackupLocation);
                    var s3Detail = new MetricS3LocationDetail
                    {
                        S3Type               = s3BackupLocation.S3Type.ToString(),
                        BackupLocationPoolId = s3BackupLocation.BackupLocationPoolId.ToString(),
                        CurrentSize          = size,
                        BucketName = s3BackupLocation.BucketName
                    };
                    s3DetailList.Add(s3Detail);
                }
            }
            return s3DetailList;
        }

        /// <summary>
        /// Opens a management session for the location with a new operation id and the truncated
        /// UTC time, and reads the used size inside it. The session is disposed before the size is
        /// returned.
        /// </summary>
        private long GetBucketSize(S3BackupLocation s3BackupLocation)
        {
            var operationDescriptor = new LocationOperationDescriptor(Guid.NewGuid(),
                null,
                TimeUtils.Truncate(DateTime.UtcNow),
                SessionType.BackupLocationManagement,
                s3BackupLocation.ToSblBackupLocation(),
                "VMB9",
                null,
                true,
                false);
            var inception = SblStoreHelper.GetInception();
            using (inception.StartBackupLocationManagementSession(operationDescriptor, CancellationToken.None))
            {
                var backupLocationUsedSize = inception.CreateBackupLocationInfo().Component.GetBackupLocationUsedSize();
                return backupLocationUsedSize.Value;
            }
        }

        private IEnumerable<BackupLocation> GetS3BackupLocation()
        {
            using (var configUow = _configProvider.GetConfigUow(true))
            {
                // Only S3-type locations pass this filter. The foreach in GetMetricS3Location
                // casts each one to S3BackupLocation.
                return configUow.BackupLocations.Get().Where(l => l.LocationType == LocationType.S3);
            }
        }
    }
}
