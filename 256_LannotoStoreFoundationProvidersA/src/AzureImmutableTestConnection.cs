/*
 * Extends the Azure connection test for containers that must hold immutable objects. The container
 * has to report immutability support, and the test file is written with a retention deadline. The
 * later delete is expected to leave that file's version in place. Because such objects cannot be
 * removed, version cleanup is switched off. Both the I/O check and the final checks look for a
 * clock difference with the server.
 */
using Lannoto.Common.Error;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Request;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.Exceptions;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Resource.Properties;
using Lannoto.Store.Utils;
using System;
using System.IO;
using System.Linq;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal class AzureImmutableTestConnection : AzureTestConnection
    {
        public AzureImmutableTestConnection(IBackupLocationManager backupLocationManager, IBackupLocationApi backupLocationApi, TestConnectionPathProvider pathProvider, global::Lannoto.Store.Contracts.Locations.BackupLocation backupLocation)
            : base(backupLocationManager, backupLocationApi, pathProvider, backupLocation)
        {
        }

        protected override void TestContainerVersioning(BucketVersioningStatus status)
        {
            // Throws unless the versioning status carries the immutability support flag; no other
            // flag is checked here.
            if (status.HasFlag(BucketVersioningStatus.ImmutabilitySupportEnabled) == false)
            {
                throw new LannotoError("AzureImmutabilitySupportDisabled", typeof(Resources));
            }
        }

        protected override void TestIOCore(string testConectionFilePath, byte[] src)
        {
            string uploadedObjectVersion;

            using (var mem = new MemoryStream(src))
            {
                try
                {
                    // KeepUntil is the truncated current UTC time plus ImmutablePeriod, so the
                    // test object stays locked for that long.
                    var request = new PutObjectRequest(testConectionFilePath, mem, false, null)
                    {
                        KeepUntil = TimeUtils.TruncatedUtcNow + ImmutablePeriod
                    };
                    uploadedObjectVersion = _backupLocationApi.PutObject(request).VersionId;
                }
                catch (global::Azure.RequestFailedException e) when (Azure.Helpers.AzureHelpers.IndicatesInvalidHeaderValue(e))
                {
                    // An Azure failure flagged as an invalid header value gets the clock
                    // discrepancy result attached, when there is one, and is then rethrown
                    // unchanged.
                    global::Lannoto.Common.Error.ErrorInfo? discrepancy = TestServerClockDiscrepancy();
                    if (discrepancy != null)
                    {
                        e.Add(discrepancy);
                    }
                    throw;
                }
            }

            DownloadAndVerifyTestFile(testConectionFilePath, src);

            try
            {
                // The immutability policy may refuse the delete, and that error is swallowed; any
                // other delete failure propagates.
                _backupLocationApi.DeleteObject(testConectionFilePath);
            }
            catch (ApiException eDeleteImmutabilityError) when (eDeleteImmutabilityError.Key == ApiException.Keys.ImmutabilityPolicyError)
            { }

            // Single throws unless exactly one version is listed, so the delete attempt must have
            // left the uploaded version as the only one. Its id must also equal the id returned by
            // the upload.
            string? delayedVersion = _backupLocationApi.ListVersions(testConectionFilePath, ListVersionsOrder.Descending).Single();
            if (delayedVersion != uploadedObjectVersion)
            {
                throw new InvalidOperationException("Version Id mismatch for object " + testConectionFilePath + ". Expected: " + uploadedObjectVersion + ", actual: " + delayedVersion);
            }
        }

        protected override void CleanupTestConnectionObjectVersions()
        {
            // Skip cleanup / permanent delete of test connection objects as it is not allowed for immutable objects
        }

        protected override void TestTheRestCore()
        {
            base.TestTheRestCore();
            // Runs after the base checks, so a clock discrepancy is reported only when those pass.
            ErrorInfo? discrepancy = TestServerClockDiscrepancy();
            if (discrepancy != null)
            {
                throw new LannotoError(discrepancy);
            }
        }
    }
}
