/*
 * Runs the Azure-specific parts of a cloud connection test. The container must not have a
 * time-based retention policy, and uploads must come back without a version id. Azure
 * authentication or missing-container failures get a readable error attached. Cleanup first
 * removes test files, logging any failure, then deletes the remaining object versions under the
 * test folder, a step subclasses can replace.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal class AzureTestConnection : CloudTestConnection
    {
        public AzureTestConnection(IBackupLocationManager backupLocationManager, IBackupLocationApi backupLocationApi, TestConnectionPathProvider pathProvider, global::Lannoto.Store.Contracts.Locations.BackupLocation backupLocation) : base(backupLocationManager, backupLocationApi, pathProvider, backupLocation)
        {
        }

        protected override void TestContainerVersioning(BucketVersioningStatus status)
        {
            if (status.HasFlag(BucketVersioningStatus.TimeBasedRetentionPolicyEnabled))
            {
                throw new LannotoError("AzureTimeBasedRetentionPolicyEnabled", typeof(Resources));
            }
        }

        /// <summary>
        /// Authentication and container-not-found failures are enriched and rethrown, which ends
        /// the test. A LannotoError is only collected in failures, so the remaining checks can
        /// still run.
        /// </summary>
        protected override void TestContainer(IList<Exception> failures)
        {
            try
            {
                base.TestContainer(failures);
            }
            catch (global::Azure.RequestFailedException e) when (Azure.Helpers.AzureHelpers.IndicatesAuthenticationError(e))
            {
                e.Add(new ErrorInfo("AzureInvalidConnectionString", typeof(Resources)));
                throw;
            }
            catch (global::Azure.RequestFailedException e) when (Azure.Helpers.AzureHelpers.IndicatesContainerNotFound(e))
            {
                e.Add(new ErrorInfo("AzureInvalidContianerName", typeof(Resources)));
                throw;
            }
            catch (LannotoError e)
            {
                failures.Add(e);
            }
        }

        protected override void UploadTestFile(string path, Stream src)
        {
            PutObjectRequest request = new PutObjectRequest(path, src, objectSecured: false, null);
            // A non-null version id means the container keeps object versions, which this plain
            // Azure path rejects.
            if (_backupLocationApi.PutObject(request).VersionId != null)
            {
                throw new LannotoError("AzureVersioningEnabled", typeof(Resources));
            }
        }

        protected override void CleanupTestConnectionFiles()
        {
            try
            {
                base.CleanupTestConnectionFiles();
            }
            catch (Exception e)
            {
                Tracer.Warn("Error while cleaning up test connection data", e);
            }

            // Runs even when the base cleanup failed; unlike that step, its exceptions are not
            // caught here.
            CleanupTestConnectionObjectVersions();
        }

        protected virtual void CleanupTestConnectionObjectVersions()
        {
            // Takes every version group under the test connection folder whose key
            // ShouldDeleteFile accepts and hands them to the location manager in one call.
            IEnumerable<IObjectInfoGroup> testConnectionObjects = _backupLocationApi.ListObjectVersionsDesc(_pathProvider.TestConnectionFolder, true).Where(versions => ShouldDeleteFile(versions.Key));
            _backupLocationManager.DeleteFiles(testConnectionObjects);
        }
    }
}
