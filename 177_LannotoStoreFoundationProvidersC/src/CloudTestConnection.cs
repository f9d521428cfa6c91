/*
 * Adds a container check and a server clock check to the base round trip for cloud locations.
 * TestContainer reads the bucket versioning status once, warns when soft delete is on, and passes
 * the status to the subclass's TestContainerVersioning. TestServerClockDiscrepancy compares the
 * API's clock correction with a five-minute leeway and returns an error info, or null when the
 * correction is within it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.Common;

public abstract class CloudTestConnection : BaseTestConnection
{
    public static readonly TimeSpan ClockDiscrepancyLeeway = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Holds the same five-minute value as the leeway.
    /// </summary>
    public static readonly TimeSpan ImmutablePeriod = ClockDiscrepancyLeeway;
    protected readonly IBackupLocationApi _backupLocationApi;

    public CloudTestConnection(
        IBackupLocationManager backupLocationManager,
        IBackupLocationApi backupLocationApi,
        TestConnectionPathProvider pathProvider,
        BackupLocation backupLocation)
        : base(backupLocationManager, pathProvider, backupLocation)
    {
        _backupLocationApi = backupLocationApi;
    }

    protected override void TestContainer(IList<Exception> failures)
    {
        var status = _backupLocationApi.GetBucketVersioningStatus();
        if (status.HasFlag(BucketVersioningStatus.SoftDeleteEnabled))
        {
            Tracer.Warn("Soft-delete is enabled for the Azure storage account", this);
        }
        TestContainerVersioning(status);
    }

    protected abstract void TestContainerVersioning(BucketVersioningStatus status);

    protected ErrorInfo TestServerClockDiscrepancy()
    {
        TimeSpan discrepancy = _backupLocationApi.GetClockCorrection();
        // Each duration is logged both as a TimeSpan and in ISO 8601 form through XmlConvert, so
        // the five-minute leeway also appears as PT5M.
        var parameters = new Dictionary<string, object>
        {
            { "Local Time UTC", DateTime.UtcNow },
            { "Azure Time UTC", _backupLocationApi.GetCorrectedUtcNow() },
            { "Discrepancy", discrepancy },
            { "Discrepancy (ISO 8601)", XmlConvert.ToString(discrepancy) },
            { "Leeway", ClockDiscrepancyLeeway },
            { "Leeway (ISO 8601)", XmlConvert.ToString(ClockDiscrepancyLeeway) },
        };
        _backupLocationApi.RenderTo(parameters);
        Tracer.Info("Server time discrepancy", parameters, this);
        // Both bounds are inclusive, so a discrepancy of exactly plus or minus five minutes
        // passes. A discrepancy of six minutes, or minus six, returns the error.
        if (discrepancy < -ClockDiscrepancyLeeway || discrepancy > ClockDiscrepancyLeeway)
        {
            return new ErrorInfo("CloudServerTimeDiscrepancy", typeof(Resources));
        }
        return null;
    }
}
